// Stand-in for the Kendo.Mvc server library: the sort, group, aggregate and filter descriptors
// of a data source request, written from what this project calls.
using Kendo.Mvc.Infrastructure.Implementation;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;

namespace Kendo.Mvc
{
    /// <summary>
    /// A descriptor that reads itself from one "~"-separated part of a data source query string.
    /// </summary>
    public interface IDescriptor
    {
        /// <summary>
        /// Reads the descriptor from a part such as "Name-asc" or "Age-sum".
        /// </summary>
        void Deserialize(string source);
    }

    /// <summary>
    /// Sorts by one member.
    /// </summary>
    public class SortDescriptor : IDescriptor
    {
        /// <summary>
        /// The member to sort by; a dotted path reaches a nested property.
        /// </summary>
        public string Member { get; set; }

        /// <summary>
        /// The direction of the sort.
        /// </summary>
        public ListSortDirection SortDirection { get; set; }

        /// <summary>
        /// Reads "Member-asc" or "Member-desc".
        /// </summary>
        public void Deserialize(string source)
        {
            var dash = source.LastIndexOf('-');
            Member = source.Substring(0, dash);
            SortDirection = source.Substring(dash + 1) == "desc" ? ListSortDirection.Descending : ListSortDirection.Ascending;
        }
    }

    /// <summary>
    /// Groups by one member, in the given direction, with the aggregates of each group.
    /// </summary>
    public class GroupDescriptor : SortDescriptor
    {
        /// <summary>
        /// The aggregates computed for each group.
        /// </summary>
        public ICollection<AggregateFunction> AggregateFunctions { get; } = new List<AggregateFunction>();
    }

    /// <summary>
    /// One aggregate function (count, sum, average, min or max) over a member.
    /// </summary>
    public class AggregateFunction
    {
        /// <summary>
        /// The member the function reads.
        /// </summary>
        public string SourceField { get; set; }

        /// <summary>
        /// The function's name as the data source sends it: count, sum, average, min or max.
        /// </summary>
        public string FunctionName { get; set; }
    }

    /// <summary>
    /// The aggregates asked for one member.
    /// </summary>
    public class AggregateDescriptor : IDescriptor
    {
        /// <summary>
        /// The member the aggregates read.
        /// </summary>
        public string Member { get; set; }

        /// <summary>
        /// The aggregate functions over the member.
        /// </summary>
        public ICollection<AggregateFunction> Aggregates { get; } = new List<AggregateFunction>();

        /// <summary>
        /// Reads "Member-function".
        /// </summary>
        public void Deserialize(string source)
        {
            var dash = source.LastIndexOf('-');
            Member = source.Substring(0, dash);
            Aggregates.Add(new AggregateFunction { SourceField = Member, FunctionName = source.Substring(dash + 1) });
        }
    }

    /// <summary>
    /// A filter that builds a boolean expression over one row.
    /// </summary>
    public interface IFilterDescriptor
    {
        /// <summary>
        /// Builds the filter's predicate over <paramref name="instance"/>.
        /// </summary>
        Expression CreateFilterExpression(Expression instance);
    }

    /// <summary>
    /// The operators of a filter term.
    /// </summary>
    public enum FilterOperator
    {
        IsEqualTo,
        IsNotEqualTo,
        IsLessThan,
        IsLessThanOrEqualTo,
        IsGreaterThan,
        IsGreaterThanOrEqualTo,
        StartsWith,
        EndsWith,
        Contains,
        DoesNotContain,
        IsNull,
        IsNotNull,
        IsEmpty,
        IsNotEmpty
    }

    /// <summary>
    /// How the terms of a composite filter are joined.
    /// </summary>
    public enum FilterCompositionLogicalOperator
    {
        And,
        Or
    }

    /// <summary>
    /// One filter term: member, operator and value.
    /// </summary>
    public class FilterDescriptor : IFilterDescriptor
    {
        /// <summary>
        /// The member filtered; a dotted path reaches a nested property.
        /// </summary>
        public string Member { get; set; }

        /// <summary>
        /// The comparison.
        /// </summary>
        public FilterOperator Operator { get; set; }

        /// <summary>
        /// The value compared with, converted to the member's type when the query is built.
        /// </summary>
        public object Value { get; set; }

        /// <summary>
        /// Builds the term's predicate over <paramref name="instance"/>.
        /// </summary>
        public Expression CreateFilterExpression(Expression instance)
        {
            var member = Member.Split('.').Aggregate(instance, Expression.PropertyOrField);
            switch (Operator)
            {
                case FilterOperator.IsNull:
                    return Expression.Equal(member, Expression.Constant(null, member.Type));
                case FilterOperator.IsNotNull:
                    return Expression.NotEqual(member, Expression.Constant(null, member.Type));
                case FilterOperator.IsEmpty:
                    return Expression.Equal(member, Expression.Constant(""));
                case FilterOperator.IsNotEmpty:
                    return Expression.NotEqual(member, Expression.Constant(""));
            }

            var value = Expression.Constant(ChangeType(Value, member.Type), member.Type);
            switch (Operator)
            {
                case FilterOperator.StartsWith:
                case FilterOperator.EndsWith:
                case FilterOperator.Contains:
                    return Expression.AndAlso(Expression.NotEqual(member, Expression.Constant(null, member.Type)), Expression.Call(member, Operator.ToString(), null, value));
                case FilterOperator.DoesNotContain:
                    return Expression.Not(new FilterDescriptor { Member = Member, Operator = FilterOperator.Contains, Value = Value }.CreateFilterExpression(instance));
            }

            var comparison = Operator switch
            {
                FilterOperator.IsEqualTo => ExpressionType.Equal,
                FilterOperator.IsNotEqualTo => ExpressionType.NotEqual,
                FilterOperator.IsLessThan => ExpressionType.LessThan,
                FilterOperator.IsLessThanOrEqualTo => ExpressionType.LessThanOrEqual,
                FilterOperator.IsGreaterThan => ExpressionType.GreaterThan,
                _ => ExpressionType.GreaterThanOrEqual
            };
            Expression left = member, right = value;
            if (member.Type == typeof(string) && comparison != ExpressionType.Equal && comparison != ExpressionType.NotEqual)
            {
                // Strings are ordered through string.Compare, which query providers translate.
                left = Expression.Call(typeof(string), nameof(string.Compare), null, member, value);
                right = Expression.Constant(0);
            }
            return Expression.MakeBinary(comparison, left, right);
        }

        private static object ChangeType(object value, Type type)
        {
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null || target.IsInstanceOfType(value))
            {
                return value;
            }
            if (target == typeof(DateTimeOffset))
            {
                return new DateTimeOffset((DateTime)value);
            }
            if (target.IsEnum)
            {
                return value is string name ? Enum.Parse(target, name, true) : Enum.ToObject(target, value);
            }
            if (target == typeof(Guid))
            {
                return Guid.Parse((string)value);
            }
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Filter terms joined by and or or.
    /// </summary>
    public class CompositeFilterDescriptor : IFilterDescriptor
    {
        /// <summary>
        /// How the terms are joined.
        /// </summary>
        public FilterCompositionLogicalOperator LogicalOperator { get; set; }

        /// <summary>
        /// The joined terms; each may be a composite itself.
        /// </summary>
        public FilterDescriptorCollection FilterDescriptors { get; set; } = new FilterDescriptorCollection();

        /// <summary>
        /// Builds the joined predicate over <paramref name="instance"/>.
        /// </summary>
        public Expression CreateFilterExpression(Expression instance)
        {
            Func<Expression, Expression, Expression> join = LogicalOperator == FilterCompositionLogicalOperator.Or ? Expression.OrElse : Expression.AndAlso;
            return FilterDescriptors.Select(filter => filter.CreateFilterExpression(instance)).Aggregate(join);
        }
    }
}
