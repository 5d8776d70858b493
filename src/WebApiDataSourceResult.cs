using Kendo.Mvc.Infrastructure;
using Kendo.Mvc.UI;
using System.Collections.Generic;
using System.Linq;

namespace Talrenia.AspNetCore.Mvc
{
    /// <summary>
    /// Strongly typed version of <see cref="DataSourceResult"/>.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class WebApiDataSourceResult<T> : IDataSourceResult<T>
    {
        /// <summary>
        /// Sets or gets a list of data.
        /// </summary>
        public IList<T> Data { get; set; }

        /// <summary>
        /// Sets or gets a total count of records.
        /// </summary>
        public int Total { get; set; }

        /// <summary>
        /// Sets or gets a list of record's aggregate.
        /// </summary>
        public IList<AggregateResult> AggregateResults { get; set; }

        /// <summary>
        /// Sets or gets a list of errors.
        /// </summary>
        public object Errors { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="WebApiDataSourceResult{T}"/> class.
        /// </summary>
        public WebApiDataSourceResult()
        {
            // A new result is never null for Data or AggregateResults, so an empty page serializes
            // as an empty list with Total 0. Errors stays null until it is set.
            Data = new List<T>();
            Total = 0;
            AggregateResults = new List<AggregateResult>();
        }

        /// <summary>
        /// Converts Kendo.Mvc.UI.DataSourceResult DataSourceResult to WebApiDataSourceResult.
        /// </summary>
        /// <param name="dataSourceResult"></param>
        public WebApiDataSourceResult(DataSourceResult dataSourceResult)
        {
            // Every item must be a T, or Cast throws InvalidCastException. Grouped results contain
            // group objects rather than T items, so they would fail here.
            Data = dataSourceResult.Data.Cast<T>().ToList();
            Total = dataSourceResult.Total;
            // A null AggregateResults is passed through as null, unlike the empty list set by the
            // default constructor.
            AggregateResults = dataSourceResult.AggregateResults?.ToList();
            Errors = dataSourceResult.Errors;
        }
    }
}
