// Stand-in for the Kendo.Mvc server library: the query operations on a non-generic IQueryable,
// written from what this project calls. Each builds its expression tree on the source's own
// provider, so a database query stays a query; only grouping reads the rows into memory.
using Kendo.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Kendo.Mvc.Extensions
{
    /// <summary>
    /// Filtering, sorting, paging, aggregating and grouping of a query, and collection helpers.
    /// </summary>
    public static class QueryableExtensions
    {
        /// <summary>
        /// Keeps the rows that pass all <paramref name="filters"/>.
        /// </summary>
        public static IQueryable Where(this IQueryable source, IEnumerable<IFilterDescriptor> filters)
        {
            var row = Expression.Parameter(source.ElementType, "row");
            var body = filters.Select(filter => filter.CreateFilterExpression(row)).Aggregate(Expression.AndAlso);
            return CreateQuery(source, "Where", new[] { source.ElementType }, Expression.Lambda(body, row));
        }

        /// <summary>
        /// Orders the rows by <paramref name="sorts"/>, the first one outermost.
        /// </summary>
        public static IQueryable Sort(this IQueryable source, IEnumerable<SortDescriptor> sorts)
        {
            var method = "OrderBy";
            foreach (var sort in sorts)
            {
                var key = Selector(source.ElementType, sort.Member);
                var direction = sort.SortDirection == ListSortDirection.Descending ? "Descending" : "";
                source = CreateQuery(source, method + direction, new[] { source.ElementType, key.ReturnType }, key);
                method = "ThenBy";
            }
            return source;
        }

        /// <summary>
        /// Takes page <paramref name="pageIndex"/> (0-based) of <paramref name="pageSize"/> rows;
        /// a page size of 0 keeps all rows.
        /// </summary>
        public static IQueryable Page(this IQueryable source, int pageIndex, int pageSize)
        {
            return pageSize > 0 ? source.Skip(pageIndex * pageSize).Take(pageSize) : source;
        }

        /// <summary>
        /// Skips <paramref name="count"/> rows.
        /// </summary>
        public static IQueryable Skip(this IQueryable source, int count)
        {
            return CreateQuery(source, "Skip", new[] { source.ElementType }, Expression.Constant(count));
        }

        /// <summary>
        /// Takes <paramref name="count"/> rows.
        /// </summary>
        public static IQueryable Take(this IQueryable source, int count)
        {
            return CreateQuery(source, "Take", new[] { source.ElementType }, Expression.Constant(count));
        }

        /// <summary>
        /// Counts the rows.
        /// </summary>
        public static int Count(this IQueryable source)
        {
            return source.Provider.Execute<int>(Expression.Call(typeof(Queryable), "Count", new[] { source.ElementType }, source.Expression));
        }

        /// <summary>
        /// Computes each function over the rows. Average, min and max of no rows are null.
        /// </summary>
        public static IEnumerable<AggregateResult> Aggregate(this IQueryable source, IEnumerable<AggregateFunction> functions)
        {
            return functions.Select(function => new AggregateResult(function.SourceField, function.FunctionName, Compute(source, function))).ToList();
        }

        /// <summary>
        /// Groups the rows of <paramref name="source"/> by <paramref name="groups"/>, nested in
        /// their order; each group's aggregates are computed over its rows in
        /// <paramref name="notPagedData"/>, and without <paramref name="includeItems"/> the
        /// innermost groups hold no rows.
        /// </summary>
        public static IQueryable GroupBy(this IQueryable source, IQueryable notPagedData, IEnumerable<GroupDescriptor> groups, bool includeItems)
        {
            var method = typeof(QueryableExtensions).GetMethod(nameof(GroupRows), BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(source.ElementType);
            return ((List<AggregateFunctionsGroup>)method.Invoke(null, new object[] { source, notPagedData, groups.ToList(), 0, includeItems })).AsQueryable();
        }

        /// <summary>
        /// Runs <paramref name="action"/> on each item.
        /// </summary>
        public static void Each<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }

        /// <summary>
        /// Adds each of <paramref name="items"/>.
        /// </summary>
        public static void AddRange<T>(this ICollection<T> source, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                source.Add(item);
            }
        }

        /// <summary>
        /// Each invalid key with its error messages.
        /// </summary>
        public static object SerializeErrors(this ModelStateDictionary modelState)
        {
            return modelState.Where(entry => entry.Value.Errors.Count > 0)
                .ToDictionary(entry => entry.Key, entry => entry.Value.Errors.Select(error => error.ErrorMessage).ToArray());
        }

        private static List<AggregateFunctionsGroup> GroupRows<T>(IEnumerable<T> rows, IEnumerable<T> allRows, IList<GroupDescriptor> groups, int level, bool includeItems)
        {
            var group = groups[level];
            var key = Selector(typeof(T), group.Member);
            var keyOf = Expression.Lambda<Func<T, object>>(Expression.Convert(key.Body, typeof(object)), key.Parameters).Compile();
            var all = allRows.ToList();
            var innermost = level == groups.Count - 1;
            return rows.GroupBy(keyOf).Select(rowsOfGroup =>
            {
                var allOfGroup = all.Where(row => Equals(keyOf(row), rowsOfGroup.Key)).ToList();
                return new AggregateFunctionsGroup
                {
                    Member = group.Member,
                    Key = rowsOfGroup.Key,
                    HasSubgroups = !innermost,
                    Items = innermost ? (includeItems ? rowsOfGroup.ToList() : new List<T>()) : GroupRows(rowsOfGroup, allOfGroup, groups, level + 1, includeItems),
                    Aggregates = allOfGroup.AsQueryable().Aggregate(group.AggregateFunctions),
                };
            }).ToList();
        }

        private static object Compute(IQueryable source, AggregateFunction function)
        {
            var method = char.ToUpperInvariant(function.FunctionName[0]) + function.FunctionName.Substring(1);
            if (method == "Count")
            {
                return source.Count();
            }

            var selector = Selector(source.ElementType, function.SourceField);
            var body = selector.Body;
            if (body.Type.IsValueType && Nullable.GetUnderlyingType(body.Type) == null)
            {
                body = Expression.Convert(body, typeof(Nullable<>).MakeGenericType(body.Type));
            }
            var types = method == "Min" || method == "Max" ? new[] { source.ElementType, body.Type } : new[] { source.ElementType };
            var lambda = Expression.Quote(Expression.Lambda(body, selector.Parameters));
            return source.Provider.Execute(Expression.Call(typeof(Queryable), method, types, source.Expression, lambda));
        }

        private static LambdaExpression Selector(Type type, string member)
        {
            var row = Expression.Parameter(type, "row");
            return Expression.Lambda(member.Split('.').Aggregate((Expression)row, Expression.PropertyOrField), row);
        }

        private static IQueryable CreateQuery(IQueryable source, string method, Type[] types, Expression argument)
        {
            if (argument is LambdaExpression)
            {
                argument = Expression.Quote(argument);
            }
            return source.Provider.CreateQuery(Expression.Call(typeof(Queryable), method, types, source.Expression, argument));
        }
    }
}
