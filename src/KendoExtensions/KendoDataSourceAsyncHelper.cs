using Kendo.Mvc;
using Kendo.Mvc.Extensions;
using Kendo.Mvc.Infrastructure;
using Kendo.Mvc.UI;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;

namespace Talrenia.AspNetCore.Mvc.KendoExtensions
{
    /// <summary>
    /// This extended helper class is intented to help solve complex queries that EF cannot resolve from within an asynchronous call such as SelectMany. Solution provided at: https://www.telerik.com/forums/complex-queries-and-performing-sync-over-async
    /// </summary>
    public static class KendoDataSourceAsyncHelper
    {
        #region Масрив содержащий основные типы

        internal static readonly Type[] PredefinedTypes = {
            typeof(Object),
            typeof(Boolean),
            typeof(Char),
            typeof(String),
            typeof(SByte),
            typeof(Byte),
            typeof(Int16),
            typeof(UInt16),
            typeof(Int32),
            typeof(UInt32),
            typeof(Int64),
            typeof(UInt64),
            typeof(Single),
            typeof(Double),
            typeof(Decimal),
            typeof(DateTime),
            typeof(TimeSpan),
            typeof(Guid),
            typeof(Math),
            typeof(Convert)
    };
        #endregion

        #region Async methods with cancellation-token

        /// <summary>
        /// Async processes an <see cref="IEnumerable"/> by using the specified <see cref="DataSourceRequest"/>.
        /// Make a request to the server and fetch the data with the requested filtering, sorting, aggregation and paging.
        /// </summary>
        /// <param name="enumerable"> The <see cref="IEnumerable"/> that will be processed. </param>
        /// <param name="request">
        /// The <see cref="DataSourceRequest"/> instance that contains information on how to process the <see cref="IEnumerable"/>.
        /// </param>
        /// <returns>
        ///  A <see cref="DataSourceResult"/> instance that contains the processed data.
        /// </returns>
        public static async Task<DataSourceResult> ToDataSourceResultAsyncCancellable(
            this IEnumerable enumerable, DataSourceRequest request, CancellationToken cancellationToken)
        {
            // A plain IEnumerable runs through LINQ-to-Objects. Only queryables from an async
            // provider take the asynchronous path in ExecuteAsyncCancellable.
            return await enumerable.AsQueryable().ToDataSourceResultAsyncCancellable(request, cancellationToken);
        }

        /// <summary>
        /// Asynchronously Execute the query as defined by the specified <see cref="DataSourceRequest"/>
        /// </summary>
        /// <param name="queryable">The query that will be executed.</param>
        /// <param name="request">
        /// The <see cref="DataSourceRequest"/> instance that contains information on how to process the <see cref="IEnumerable"/>.
        /// </param>
        /// <returns>
        /// A <see cref="DataSourceResult"/> instance that contains the processed data.
        /// </returns>
        public static async Task<DataSourceResult> ToDataSourceResultAsyncCancellable(
            this IQueryable queryable, DataSourceRequest request, CancellationToken cancellationToken)
        {
            return await queryable.ToDataSourceResultAsyncCancellable(request, null, cancellationToken);
        }

        /// <summary>
        /// Asynchronously executes the specified <see cref="DataSourceRequest"/> over the given <see cref="IQueryable"/>.
        /// </summary>
        /// <param name="queryable">The <see cref="IQueryable"/> that will be processed.</param>
        /// <param name="request">The <see cref="DataSourceRequest"/> instance that contains information on how to process the <see cref="IQueryable"/>.</param>
        /// <param name="modelState">The <see cref="ModelStateDictionary"/> instance where any model state errors that occur during the processing will be logged.</param>
        /// <returns>
        /// A <see cref="DataSourceResult"/> instance that contains the processed data.
        /// </returns>
        public static async Task<DataSourceResult> ToDataSourceResultAsyncCancellable(
            this IQueryable queryable, DataSourceRequest request, ModelStateDictionary modelState, CancellationToken cancellationToken)
        {
            // With a null selector, items are returned as they are and no projection is applied.
            return await queryable.CreateDataSourceResultAsyncCancellable<object, object>(request, modelState, null, cancellationToken);
        }

        /// <summary>
        /// Asynchronously processes the <paramref name="queryable"/> instance with the specified <paramref name="request"/>.
        /// </summary>
        /// <typeparam name="TModel">The type of the model.</typeparam>
        /// <typeparam name="TResult">The type of the result.</typeparam>
        /// <param name="queryable">The queryable.</param>
        /// <param name="request">The request.</param>
        /// <param name="modelState">State of the model.</param>
        /// <param name="selector">The selector.</param>
        /// <returns>A <see cref="DataSourceResult"/> instance that contains the processed data.</returns>
        private static async Task<DataSourceResult> CreateDataSourceResultAsyncCancellable<TModel, TResult>(
            this IQueryable queryable, DataSourceRequest request, ModelStateDictionary modelState, Func<TModel, TResult> selector, CancellationToken cancellationToken)
        {
            var dataSourceResult = new DataSourceResult();

            var preFilteredQuery = queryable;

            var filters = new List<IFilterDescriptor>();
            if (request.Filters != null)
            {
                filters.AddRange(request.Filters);
            }

            if (filters.Any())
            {
                // All later steps start from this filtered query, so the total, the aggregates and
                // the page all reflect the filter.
                preFilteredQuery = preFilteredQuery.Where(filters);
            }

            var sort = new List<SortDescriptor>();
            if (request.Sorts != null)
            {
                sort.AddRange(request.Sorts);
            }

            var temporarySortDescriptors = new List<SortDescriptor>();

            IList<GroupDescriptor> groups = new List<GroupDescriptor>();
            if (request.Groups != null)
            {
                groups.AddRange(request.Groups);
            }

            var aggregates = new List<AggregateDescriptor>();
            if (request.Aggregates != null)
            {
                aggregates.AddRange(request.Aggregates);
            }

            var includeSubGroupCount = request.IncludeSubGroupCount;
            var groupPaging = request.GroupPaging;

            if (aggregates.Any() && !includeSubGroupCount)
            {
                // Aggregates are computed over the whole filtered set, not just the current page.
                dataSourceResult.AggregateResults = preFilteredQuery.Aggregate(aggregates.SelectMany(a => a.Aggregates));

                if (groups.Any() && aggregates.Any())
                {
                    // This adds the aggregate functions to the GroupDescriptor objects taken from
                    // the request, so the request's own descriptors are changed too.
                    groups.Each(g => g.AggregateFunctions.AddRange(aggregates.SelectMany(a => a.Aggregates)));
                }
            }

            // In effect, the total is counted here unless group paging is on and groups exist. In
            // that case it is set later from the number of groups.
            if (groupPaging && !(request.Groups != null && request.Groups.Any()) || !groupPaging)
            {
                dataSourceResult.Total = preFilteredQuery.Count();
            }

            // Entity Framework requires an ordering before Skip/Take. When no sort is given, the
            // first sortable property is used, so paging stays stable.
            if (!sort.Any() && queryable.Provider.IsEntityFrameworkProvider())
            {
                var sortDescriptor = new SortDescriptor { Member = queryable.ElementType.FirstSortableProperty() };

                sort.Add(sortDescriptor);

                temporarySortDescriptors.Add(sortDescriptor);
            }

            if (groups.Any())
            {
                // Each group member is inserted at the front, working backwards through the
                // groups. The final order is therefore group 1, group 2, and so on, followed by
                // the user sorts, which keeps the rows of each group contiguous.
                groups.Reverse().Each(groupDescriptor =>
                {
                    var sortDescriptor = new SortDescriptor { Member = groupDescriptor.Member, SortDirection = groupDescriptor.SortDirection };
                    sort.Insert(0, sortDescriptor);

                    temporarySortDescriptors.Add(sortDescriptor);
                });
            }

            var orderedData = preFilteredQuery;
            if (sort.Any())
            {
                orderedData = preFilteredQuery.Sort(sort);
            }

            var notPagedData = orderedData;

            if (groupPaging && !(request.Groups != null && request.Groups.Any())
                || !groupPaging)
            {
                // Page is 1-based. For example, Page 3 with PageSize 20 skips 40 rows and takes
                // 20.
                orderedData = orderedData.Page((request.Page - 1), request.PageSize);
            }
            else if (groupPaging && !request.Groups.Any())
            {
                orderedData = orderedData.Skip(request.Skip).Take(request.Take);
            }

            if (groups.Any())
            {
                // Grouping receives the unpaged query so group aggregates can span all rows. The
                // last argument is true only when group paging is off.
                orderedData = orderedData.GroupBy(notPagedData, groups, !request.GroupPaging);

                if (groupPaging)
                {
                    // With group paging on, Total is the number of groups, and Skip/Take count
                    // groups rather than rows.
                    dataSourceResult.Total = orderedData.Count();
                    orderedData = orderedData.Skip(request.Skip).Take(request.Take);
                }
            }

            if (!includeSubGroupCount)
            {
                // When includeSubGroupCount is set, no query is run here and Data keeps the
                // DataSourceResult default.
                dataSourceResult.Data = await orderedData.ExecuteAsyncCancellable(selector, cancellationToken);
            }

            if (modelState != null && !modelState.IsValid)
            {
                dataSourceResult.Errors = modelState.SerializeErrors();
            }

            // This only affects the local sort list. The request's Sorts collection was copied and
            // is not changed.
            temporarySortDescriptors.Each(sortDescriptor => sort.Remove(sortDescriptor));

            return dataSourceResult;
        }

        /// <summary>
        /// Asynchronously Returns the result of the query execution.
        /// If a <paramref name="selector"/> func is provided, the result will be transformed, by applying the selector function on each item of the queryable before it is returned.
        /// </summary>
        /// <typeparam name="TModel"></typeparam>
        /// <typeparam name="TResult"></typeparam>
        /// <param name="source">The queryable to be executed.</param>
        /// <param name="selector">A transform function to apply to each element.</param>
        /// <returns></returns>
        private static async Task<IEnumerable> ExecuteAsyncCancellable<TModel, TResult>(
            this IQueryable source, Func<TModel, TResult> selector, CancellationToken cancellationToken)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            var elementType = source.ElementType;

            if (selector != null)
            {
                // With a selector, groups are rebuilt by projecting each group's items
                // recursively, so nested groups are handled at every level.
                if (elementType == typeof(AggregateFunctionsGroup))
                {
                    var list = new List<AggregateFunctionsGroup>();

                    foreach (AggregateFunctionsGroup item in source)
                    {
                        item.Items = await item.Items.AsQueryable().ExecuteAsyncCancellable(selector, cancellationToken);
                        list.Add(item);
                    }

                    return list;
                }

                List<TResult> selectList = new List<TResult>();

                // IAsyncEnumerable is covariant, so a query over a reference type also matches
                // IAsyncEnumerable of object. Queries over value types, and sources that do not
                // implement it, are enumerated synchronously and cannot be cancelled.
                if (source is IAsyncEnumerable<TModel> asyncSource)
                {
                    await foreach (var item in asyncSource.WithCancellation(cancellationToken))
                    {
                        selectList.Add(selector(item));
                    }
                }
                else
                {
                    foreach (var item in source)
                    {
                        selectList.Add(selector((TModel)item));
                    }
                }

                return selectList;
            }
            else
            {
                // A List of the actual element type is built, so the result stays strongly typed
                // even though TModel is object.
                IList list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType));

                if (source is IAsyncEnumerable<TModel> asyncSource)
                {
                    await foreach (object item in asyncSource.WithCancellation(cancellationToken))
                    {
                        list.Add(item);
                    }
                }
                else
                {
                    foreach (object item in source)
                    {
                        list.Add(item);
                    }
                }

                return list;
            }
        }

        /// <summary>
        /// Finds the first property of <see cref="Type"/> which type is not <see cref="Enum"/> and is a predefined type
        /// </summary>
        /// <param name="type">The type of the object to inspect.</param>
        /// <returns>The name of the first such property.</returns>
        internal static string FirstSortableProperty(this Type type)
        {
            // Only exact types from PredefinedTypes qualify, so nullable and enum properties are
            // never chosen. If there is no match, NotSupportedException is thrown.
            var property = type.GetProperties().Where(property => property.PropertyType.IsPredefinedType() && !property.PropertyType.IsEnum).FirstOrDefault();
            if (property == null)
            {
                throw new NotSupportedException("CannotFindPropertyToSortBy");
            }

            return property.Name;
        }

        /// <summary>
        /// Determines whether the query provider is Entity Framework
        /// </summary>
        public static bool IsEntityFrameworkProvider(this IQueryProvider provider)
        {
            // The provider is identified by type name only, so a provider type that is not listed
            // gets no default sort.
            var name = provider.GetType().FullName ?? "";

            return name == "System.Data.Objects.ELinq.ObjectQueryProvider"
                || name == "System.Data.Entity.Core.Objects.ELinq.ObjectQueryProvider"
                || name.StartsWith("LinqKit.ExpandableQueryProvider")
                || name.StartsWith("Microsoft.Data.Entity.Query.EntityQueryProvider")
                ||
                // EF6 query provider
                name.StartsWith("System.Data.Entity.Internal.Linq");
        }

        /// <summary>
        /// Determines whether the specified type is one of the predefined types
        /// </summary>
        /// <param name="type">The type to check.</param>
        /// <returns>True if the type is predefined, otherwise false</returns>
        internal static bool IsPredefinedType(this Type type)
        {
            foreach (Type t in PredefinedTypes)
            {
                if (t == type)
                {
                    return true;
                }
            }
            return false;
        }

        #endregion

        #region ToDataSourceResultAsyncGroupFix

        /// <summary>
        /// Same as ToDataSourceResultAsyncCancellable() but resolves a problem that occurrs when combining aggregates and group descriptors
        /// </summary>
        /// <param name="queryable"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        public static async Task<DataSourceResult> ToDataSourceResultAsyncGroupFix(this IQueryable queryable,
                                                                            DataSourceRequest request, CancellationToken cancellationToken)
        {
            // Without groups, the normal path is used directly.
            if (request.Groups.Count == 0)
            {
                return await queryable.ToDataSourceResultAsyncCancellable(request, cancellationToken);
            }

            // get aggregates
            var dataSourceRequest = new DataSourceRequest
            {
                Aggregates = request.Aggregates,
                Filters = request.Filters,
                Page = request.Page,
                PageSize = request.PageSize,
                Sorts = request.Sorts,
                Skip = request.Skip,
                Take = request.Take,
            };

            var temp = await queryable.ToDataSourceResultAsyncCancellable(dataSourceRequest, cancellationToken);

            // get our "normal" data from the page already read, without paging it again
            var data = await temp.Data.ToDataSourceResultAsyncCancellable(new DataSourceRequest { Groups = request.Groups, Aggregates = request.Aggregates, Sorts = request.Sorts }, cancellationToken);

            // preserve our row counts and the aggregates over all filtered rows
            data.Total = temp.Total;
            data.AggregateResults = temp.AggregateResults;

            return data;
        }
        #endregion
    }
}
