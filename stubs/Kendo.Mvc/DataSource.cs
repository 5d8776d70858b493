// Stand-in for the Kendo.Mvc server library: the data source request and result, and the reading
// of the sort, group and aggregate parts of its query string, written from what this project calls.
using Kendo.Mvc.Infrastructure;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Kendo.Mvc.UI
{
    /// <summary>
    /// What a data source asks for: page, sorts, filters, groups and aggregates.
    /// </summary>
    public class DataSourceRequest
    {
        /// <summary>
        /// The page, 1-based.
        /// </summary>
        public int Page { get; set; } = 1;

        /// <summary>
        /// The rows of a page; 0 reads all rows.
        /// </summary>
        public int PageSize { get; set; }

        /// <summary>
        /// The sorts, in order.
        /// </summary>
        public IList<SortDescriptor> Sorts { get; set; } = new List<SortDescriptor>();

        /// <summary>
        /// The filters, all of which a row must pass.
        /// </summary>
        public IList<IFilterDescriptor> Filters { get; set; } = new List<IFilterDescriptor>();

        /// <summary>
        /// The groups, outermost first.
        /// </summary>
        public IList<GroupDescriptor> Groups { get; set; } = new List<GroupDescriptor>();

        /// <summary>
        /// The aggregates over the filtered rows.
        /// </summary>
        public IList<AggregateDescriptor> Aggregates { get; set; } = new List<AggregateDescriptor>();

        /// <summary>
        /// With group paging, the groups skipped.
        /// </summary>
        public int Skip { get; set; }

        /// <summary>
        /// With group paging, the groups taken.
        /// </summary>
        public int Take { get; set; }

        /// <summary>
        /// Pages groups rather than rows.
        /// </summary>
        public bool GroupPaging { get; set; }

        /// <summary>
        /// Asks for the counts of subgroups only.
        /// </summary>
        public bool IncludeSubGroupCount { get; set; }
    }

    /// <summary>
    /// What a data source reads back.
    /// </summary>
    public class DataSourceResult
    {
        /// <summary>
        /// The rows of the page, or its groups.
        /// </summary>
        public IEnumerable Data { get; set; }

        /// <summary>
        /// The count of all filtered rows, or of the groups with group paging.
        /// </summary>
        public int Total { get; set; }

        /// <summary>
        /// The aggregates over all filtered rows.
        /// </summary>
        public IEnumerable<AggregateResult> AggregateResults { get; set; }

        /// <summary>
        /// The model state errors, if any.
        /// </summary>
        public object Errors { get; set; }
    }

    /// <summary>
    /// Reads the sort, group and aggregate parts of a data source query string.
    /// </summary>
    public static class DataSourceDescriptorSerializer
    {
        /// <summary>
        /// Reads parts joined by "~", such as "Name-asc~Age-desc", into descriptors.
        /// </summary>
        public static IList<T> Deserialize<T>(string from) where T : IDescriptor, new()
        {
            return from.Split('~', StringSplitOptions.RemoveEmptyEntries).Select(part =>
            {
                var descriptor = new T();
                descriptor.Deserialize(part);
                return descriptor;
            }).ToList();
        }
    }
}
