using System.Collections;
using System.Collections.Generic;
using Kendo.Mvc.Infrastructure;

namespace Talrenia.AspNetCore.Mvc
{
    /// <summary>
    /// Paged result shape: Data holds the current page, and Total counts all matching rows across
    /// pages.
    /// </summary>
    public interface IDataSourceResult<T>
    {
        IList<T> Data { get; set; }
        int Total { get; set; }

        // Summary:
        //     Gets the aggregate results that were the result of grouping.
        IList<AggregateResult> AggregateResults { get; set; }

        // Summary:
        //     Gets the validation errors if any occurs within the request. Those are mapped
        //     by a Kendo.Mvc.UI.DataSourceRequest instance.
        object Errors { get; set; }
    }
}
