using Kendo.Mvc.UI;
using System;

namespace Talrenia.AspNetCore.Mvc
{
    /// <summary>
    /// DataSource request model for Kendo UI DataSource.
    /// </summary>
    public class WebApiDataSourceRequest
    {
        /// <summary>
        /// Sets or gets a list sorts descriptors.
        /// </summary>
        public string sort { get; set; }

        /// <summary>
        /// Sets or gets a list of group descriptors.
        /// </summary>
        public string group { get; set; }

        /// <summary>
        /// Sets or gets a current page.
        /// </summary>
        public int? page { get; set; }

        /// <summary>
        /// Sets or gets a size of the page.
        /// </summary>
        public int? pageSize { get; set; }

        /// <summary>
        /// Sets or gets a list of filters descriptors.
        /// </summary>
        public string filter { get; set; }

        /// <summary>
        /// Sets or gets a mode.
        /// </summary>
        public string mode { get; set; }

        /// <summary>
        /// Sets or gets a list of aggregate descriptors.
        /// </summary>
        public string aggregate { get; set; }

        /// <summary>
        /// Sets or gets a flag groupped paging.
        /// </summary>
        public bool? groupPaging { get; set; }

        /// <summary>
        /// Sets or gets a number of skiping records.
        /// </summary>
        public int? skip { get; set; }

        /// <summary>
        /// Sets or gets a number of taking records.
        /// </summary>
        public int? take { get; set; }

        /// <summary>
        /// Flag for counting sub group count.
        /// </summary>
        public bool? includeSubGroupCount { get; set; }

        /// <summary>
        /// Converts the current model to Kendo.Mvc.UI.DataSourceRequest.
        /// </summary>
        /// <returns></returns>
        public virtual DataSourceRequest ToDataSourceRequest()
        {
            // Absent query parameters are left null and skipped, so the matching DataSourceRequest
            // properties keep their defaults. Only sort, page, pageSize, filter, group and
            // aggregate are copied here; the other properties of this model are not carried over.
            var result = new DataSourceRequest();

            var hasSortRequest = this.sort != null;
            var hasFilterRequest = this.filter != null;
            var hasGroupRequest = this.group != null;
            var hasPageRequest = this.page != null;
            var hasAggregateRequest = this.aggregate != null;

            if (hasSortRequest)
            {
                // The sort, group and aggregate strings are parsed by the Kendo descriptor
                // serializer, so they must use the format the Kendo DataSource sends.
                result.Sorts = Kendo.Mvc.UI.DataSourceDescriptorSerializer.Deserialize<Kendo.Mvc.SortDescriptor>(this.sort);
            }

            if (hasPageRequest)
            {
                result.Page = this.page.Value;
            }

            if (this.pageSize != null)
            {
                result.PageSize = this.pageSize.Value;
            }

            if (hasFilterRequest)
            {
                // Filter parsing goes through FilterDescriptorFactory rather than the descriptor
                // serializer, because a filter expression can nest composite and/or groups.
                result.Filters = Kendo.Mvc.Infrastructure.FilterDescriptorFactory.Create(this.filter);
            }

            if (hasGroupRequest)
            {
                result.Groups = Kendo.Mvc.UI.DataSourceDescriptorSerializer.Deserialize<Kendo.Mvc.GroupDescriptor>(this.group);
            }

            if (hasAggregateRequest)
            {
                result.Aggregates = Kendo.Mvc.UI.DataSourceDescriptorSerializer.Deserialize<Kendo.Mvc.AggregateDescriptor>(this.aggregate);
            }

            return result;
        }
    }

    /// <summary>
    /// Strongly typed version of <see cref="WebApiDataSourceRequest"/>.
    /// </summary>
    /// <typeparam name="T">Model</typeparam>
    public class WebApiDataSourceRequest<T> : WebApiDataSourceRequest
    {
        /// <summary>
        /// Converts the current model to Kendo.Mvc.UI.DataSourceRequest.
        /// </summary>
        /// <returns></returns>
        public override DataSourceRequest ToDataSourceRequest()
        {
            // Filter values are fixed up only after the base conversion, because they must already
            // be parsed into descriptors to be typed against T.
            var dataSourceRequest = base.ToDataSourceRequest();
            if (dataSourceRequest.Filters != null)
            {
                foreach (var filter in dataSourceRequest.Filters)
                {
                    // Each top-level filter is walked separately; composite filters are expanded
                    // recursively in ConvertFilterValues.
                    this.ConvertFilterValues(filter);
                }
            }
            return dataSourceRequest;
        }

        /// <summary>
        /// Converts values of filter with correct reference type
        /// </summary>
        /// <param name="filter">Filter</param>
        protected virtual void ConvertFilterValues(Kendo.Mvc.IFilterDescriptor filter)
        {
            if (filter is Kendo.Mvc.CompositeFilterDescriptor compositeFilterDescriptor)
            {
                foreach (var filterDescriptor in compositeFilterDescriptor.FilterDescriptors)
                {
                    this.ConvertFilterValues(filterDescriptor);
                }
            }
            else if (filter is Kendo.Mvc.FilterDescriptor filterDescriptor)
            {
                // The lookup uses the member name exactly as sent, and it is case-sensitive. A
                // dotted path to a nested member matches no property, so that filter is left
                // unchanged.
                var property = typeof(T).GetProperty(filterDescriptor.Member);
                if (property == null)
                {
                    return;
                }

                AdjustFilter(filterDescriptor, property);
            }
        }

        /// <summary>
        /// Converts value of <see cref="FilterDescriptor"/>
        /// </summary>
        /// <param name="f">Filter</param>
        /// <param name="property">Field's type</param>
        protected virtual void AdjustFilter(Kendo.Mvc.FilterDescriptor f, System.Reflection.PropertyInfo property)
        {
            // Only DateTimeOffset members, nullable or not, are adjusted. Filters on DateTime
            // members keep the value as it was bound.
            if (property.PropertyType == typeof(DateTimeOffset) || property.PropertyType == typeof(DateTimeOffset?))
            {
                if (f.Value is DateTime originalValue)
                {
                    // A filter value sent through JSON is treated as a UTC by WebAPI even if it contains no time zone
                    // This causes DateTime.Kind to be set to Utc instead of Unspecified when DateTime binding is done
                    // This, in turn, causes problems when local time zone offset is not 0

                    // The following interprets original value as UTC and creates a correct DateTimeOffset instance
                    f.Value = new DateTimeOffset(DateTime.SpecifyKind(originalValue, DateTimeKind.Utc));
                }
            }
        }
    }
}
