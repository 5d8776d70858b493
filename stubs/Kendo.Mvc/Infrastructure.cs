// Stand-in for the Kendo.Mvc server library: aggregate results, groups, and the reading of the
// filter part of a data source query string, written from what this project calls.
using Kendo.Mvc.Infrastructure.Implementation;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;

namespace Kendo.Mvc.Infrastructure.Implementation
{
    /// <summary>
    /// A list of filters.
    /// </summary>
    public class FilterDescriptorCollection : Collection<IFilterDescriptor>
    {
    }
}

namespace Kendo.Mvc.Infrastructure
{
    /// <summary>
    /// The value of one aggregate function over a member.
    /// </summary>
    public class AggregateResult
    {
        /// <summary>
        /// Makes the result of <paramref name="functionName"/> over <paramref name="member"/>.
        /// </summary>
        public AggregateResult(string member, string functionName, object value)
        {
            Member = member;
            FunctionName = functionName;
            Value = value;
        }

        /// <summary>
        /// The member aggregated.
        /// </summary>
        public string Member { get; }

        /// <summary>
        /// The function: count, sum, average, min or max.
        /// </summary>
        public string FunctionName { get; }

        /// <summary>
        /// The function's value.
        /// </summary>
        public object Value { get; }
    }

    /// <summary>
    /// One group of rows with its key and aggregates.
    /// </summary>
    public class AggregateFunctionsGroup
    {
        /// <summary>
        /// The member grouped by.
        /// </summary>
        public string Member { get; set; }

        /// <summary>
        /// The member's value shared by the group's rows.
        /// </summary>
        public object Key { get; set; }

        /// <summary>
        /// Whether Items holds subgroups rather than rows.
        /// </summary>
        public bool HasSubgroups { get; set; }

        /// <summary>
        /// The rows of the group, or its subgroups.
        /// </summary>
        public IEnumerable Items { get; set; }

        /// <summary>
        /// The group's aggregates over all its filtered rows.
        /// </summary>
        public IEnumerable<AggregateResult> Aggregates { get; set; }
    }

    /// <summary>
    /// Reads the filter part of a data source query string, such as
    /// "Name~eq~'Ann'~and~(Age~gt~30~or~Age~lt~18)".
    /// </summary>
    public static class FilterDescriptorFactory
    {
        /// <summary>
        /// Reads the filter into one descriptor; an empty filter gives none.
        /// </summary>
        public static IList<IFilterDescriptor> Create(string input)
        {
            var result = new FilterDescriptorCollection();
            if (!string.IsNullOrEmpty(input))
            {
                var position = 0;
                result.Add(ReadOr(input, ref position));
                if (position != input.Length)
                {
                    throw new FormatException("Unexpected '" + input.Substring(position) + "' in filter");
                }
            }
            return result;
        }

        private static IFilterDescriptor ReadOr(string input, ref int position)
        {
            return ReadJoined(input, ref position, FilterCompositionLogicalOperator.Or);
        }

        // "and" binds closer than "or"; parentheses nest a group.
        private static IFilterDescriptor ReadJoined(string input, ref int position, FilterCompositionLogicalOperator logicalOperator)
        {
            var composite = new CompositeFilterDescriptor { LogicalOperator = logicalOperator };
            var word = logicalOperator == FilterCompositionLogicalOperator.Or ? "~or~" : "~and~";
            do
            {
                composite.FilterDescriptors.Add(logicalOperator == FilterCompositionLogicalOperator.Or
                    ? ReadJoined(input, ref position, FilterCompositionLogicalOperator.And)
                    : ReadTerm(input, ref position));
            }
            while (Skip(input, ref position, word));
            return composite.FilterDescriptors.Count == 1 ? composite.FilterDescriptors[0] : composite;
        }

        private static IFilterDescriptor ReadTerm(string input, ref int position)
        {
            if (Skip(input, ref position, "("))
            {
                var group = ReadOr(input, ref position);
                if (!Skip(input, ref position, ")"))
                {
                    throw new FormatException("Missing ')' in filter");
                }
                return group;
            }

            var filter = new FilterDescriptor { Member = ReadWord(input, ref position) };
            Skip(input, ref position, "~");
            filter.Operator = ReadWord(input, ref position) switch
            {
                "eq" => FilterOperator.IsEqualTo,
                "neq" => FilterOperator.IsNotEqualTo,
                "lt" => FilterOperator.IsLessThan,
                "lte" => FilterOperator.IsLessThanOrEqualTo,
                "gt" => FilterOperator.IsGreaterThan,
                "gte" => FilterOperator.IsGreaterThanOrEqualTo,
                "startswith" => FilterOperator.StartsWith,
                "endswith" => FilterOperator.EndsWith,
                "contains" => FilterOperator.Contains,
                "doesnotcontain" => FilterOperator.DoesNotContain,
                "isnull" => FilterOperator.IsNull,
                "isnotnull" => FilterOperator.IsNotNull,
                "isempty" => FilterOperator.IsEmpty,
                "isnotempty" => FilterOperator.IsNotEmpty,
                var unknown => throw new FormatException("Unknown filter operator '" + unknown + "'")
            };

            // The value is optional for the null and empty operators.
            if (position < input.Length && input[position] == '~' && !IsAt(input, position, "~and~") && !IsAt(input, position, "~or~"))
            {
                position++;
                filter.Value = ReadValue(input, ref position);
            }
            return filter;
        }

        private static object ReadValue(string input, ref int position)
        {
            if (Skip(input, ref position, "datetime"))
            {
                return DateTime.ParseExact(ReadQuoted(input, ref position), "yyyy-MM-dd'T'HH-mm-ss", CultureInfo.InvariantCulture);
            }
            if (IsAt(input, position, "'"))
            {
                return ReadQuoted(input, ref position);
            }

            var word = ReadWord(input, ref position);
            switch (word)
            {
                case "null":
                    return null;
                case "true":
                case "false":
                    return word == "true";
            }
            return long.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
                ? number
                : double.Parse(word, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        // A quoted string; a doubled quote stands for one quote.
        private static string ReadQuoted(string input, ref int position)
        {
            var text = new StringBuilder();
            position++;
            while (true)
            {
                var end = input.IndexOf('\'', position);
                if (end < 0)
                {
                    throw new FormatException("Unclosed string in filter");
                }
                text.Append(input, position, end - position);
                position = end + 1;
                if (!IsAt(input, position, "'"))
                {
                    return text.ToString();
                }
                text.Append('\'');
                position++;
            }
        }

        private static string ReadWord(string input, ref int position)
        {
            var start = position;
            while (position < input.Length && input[position] != '~' && input[position] != ')')
            {
                position++;
            }
            return input.Substring(start, position - start);
        }

        private static bool IsAt(string input, int position, string text)
        {
            return string.CompareOrdinal(input, position, text, 0, text.Length) == 0;
        }

        private static bool Skip(string input, ref int position, string text)
        {
            if (!IsAt(input, position, text))
            {
                return false;
            }
            position += text.Length;
            return true;
        }
    }
}
