/*
 * Checks the Kendo data source extensions against five fixed rows. It covers how
 * WebApiDataSourceRequest query string parts become a DataSourceRequest, and how
 * ToDataSourceResultAsyncCancellable and ToDataSourceResultAsyncGroupFix filter, sort, page, group
 * and aggregate a list, a LINQ queryable and an Entity Framework in-memory set. Most tests go
 * through Read, which converts a request and runs it over the shared Rows list. Others build a
 * DataSourceRequest by hand to set GroupPaging, Skip, Take or PageSize directly. Every expected id
 * and sum below is traced from the Rows values.
 */
using Kendo.Mvc;
using Kendo.Mvc.Infrastructure;
using Kendo.Mvc.UI;
using LinqKit;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Talrenia.AspNetCore.Mvc;
using Talrenia.AspNetCore.Mvc.KendoExtensions;
using Xunit;

namespace Talrenia.AspNetCore.Mvc.Tests
{
    /// <summary>
    /// Row gives the filters strings, ints, a nullable DateTimeOffset and a plain DateTime, so each
    /// kind of member and literal can be tested.
    /// </summary>
    public class Row
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Age { get; set; }
        public string City { get; set; }
        public DateTimeOffset Joined { get; set; }
        /// <summary>
        /// Only Bob sets Left, which lets isnotnull pick out exactly one row.
        /// </summary>
        public DateTimeOffset? Left { get; set; }
        /// <summary>
        /// No row sets Born, so it stays at DateTime's default.
        /// </summary>
        public DateTime Born { get; set; }
    }

    public class RowContext : DbContext
    {
        public DbSet<Row> Rows { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder options)
        {
            // The database is named after the context, so every RowContext in the test run shares
            // one in-memory store.
            options.UseInMemoryDatabase(nameof(RowContext));
        }
    }

    public class DataSourceTests
    {
        /// <summary>
        /// The ids run 3, 1, 2, 5, 4, so any ordered result shows that sorting happened, and
        /// unsorted results keep this order. O'Neil's apostrophe tests quote escaping in filters.
        /// </summary>
        private static readonly List<Row> Rows = new List<Row>
        {
            new Row { Id = 3, Name = "Cid", Age = 45, City = "Oslo", Joined = new DateTimeOffset(2024, 6, 1, 0, 0, 0, TimeSpan.Zero) },
            new Row { Id = 1, Name = "Ann", Age = 34, City = "Oslo", Joined = new DateTimeOffset(2024, 1, 10, 0, 0, 0, TimeSpan.Zero) },
            new Row { Id = 2, Name = "Bob", Age = 17, City = "Bergen", Joined = new DateTimeOffset(2024, 3, 5, 0, 0, 0, TimeSpan.Zero), Left = new DateTimeOffset(2024, 9, 1, 0, 0, 0, TimeSpan.Zero) },
            new Row { Id = 5, Name = "O'Neil", Age = 52, City = "Bergen", Joined = new DateTimeOffset(2025, 7, 20, 0, 0, 0, TimeSpan.Zero) },
            new Row { Id = 4, Name = "Dee", Age = 29, City = "Oslo", Joined = new DateTimeOffset(2025, 2, 14, 0, 0, 0, TimeSpan.Zero) },
        };

        private static Task<DataSourceResult> Read(WebApiDataSourceRequest query)
        {
            // Each call converts the query string parts first, then runs the request over the list
            // with a token that never cancels.
            return Rows.ToDataSourceResultAsyncCancellable(query.ToDataSourceRequest(), CancellationToken.None);
        }

        [Fact]
        public void QueryStringPartsBecomeTheRequest()
        {
            var request = new WebApiDataSourceRequest
            {
                sort = "Name-asc~Age-desc",
                page = 3,
                pageSize = 20,
                filter = "Name~eq~'Ann'~and~(Age~gt~30~or~Age~lt~18)",
                group = "City-desc",
                aggregate = "Age-sum~Id-count",
            }.ToDataSourceRequest();

            // Sort parts are split on '~', and each part reads as member, then '-', then
            // direction.
            Assert.Equal(new[] { "Name", "Age" }, request.Sorts.Select(sort => sort.Member));
            Assert.Equal(ListSortDirection.Descending, request.Sorts[1].SortDirection);
            Assert.Equal((3, 20), (request.Page, request.PageSize));
            // The top-level 'and' becomes one composite filter, and the parenthesised 'or' becomes
            // a nested composite as its second term.
            var and = Assert.IsType<CompositeFilterDescriptor>(Assert.Single(request.Filters));
            Assert.Equal("Name", Assert.IsType<FilterDescriptor>(and.FilterDescriptors[0]).Member);
            Assert.Equal(FilterCompositionLogicalOperator.Or, Assert.IsType<CompositeFilterDescriptor>(and.FilterDescriptors[1]).LogicalOperator);
            Assert.Equal("City", Assert.Single(request.Groups).Member);
            Assert.Equal(new[] { "sum", "count" }, request.Aggregates.SelectMany(aggregate => aggregate.Aggregates).Select(function => function.FunctionName));

            var empty = new WebApiDataSourceRequest().ToDataSourceRequest();
            // With nothing set, the request defaults to page 1 with page size 0, and it has no
            // sorts or filters.
            Assert.Equal((1, 0), (empty.Page, empty.PageSize));
            Assert.Empty(empty.Sorts);
            Assert.Empty(empty.Filters);
        }

        [Fact]
        public void TypedRequestReadsDateTimesOnDateTimeOffsetMembersAsUtc()
        {
            // The generic request knows Row's member types. A datetime literal compared with a
            // DateTimeOffset member therefore becomes a DateTimeOffset at offset zero, while one
            // compared with the DateTime member Born stays a DateTime.
            var request = new WebApiDataSourceRequest<Row>
            {
                filter = "Joined~gt~datetime'2024-03-01T10-00-00'~and~(Left~lt~datetime'2024-12-01T00-00-00'~or~Born~lt~datetime'2000-01-01T00-00-00')",
            }.ToDataSourceRequest();

            var and = (CompositeFilterDescriptor)request.Filters[0];
            var or = (CompositeFilterDescriptor)and.FilterDescriptors[1];
            Assert.Equal(new DateTimeOffset(2024, 3, 1, 10, 0, 0, TimeSpan.Zero), ((FilterDescriptor)and.FilterDescriptors[0]).Value);
            Assert.IsType<DateTimeOffset>(((FilterDescriptor)or.FilterDescriptors[0]).Value);
            Assert.IsType<DateTime>(((FilterDescriptor)or.FilterDescriptors[1]).Value);
        }

        [Fact]
        public async Task EnumerableIsFilteredSortedPagedAndAggregated()
        {
            var result = new WebApiDataSourceResult<Row>(await Read(new WebApiDataSourceRequest
            {
                filter = "Age~gte~18",
                sort = "Name-desc",
                page = 2,
                pageSize = 2,
                aggregate = "Age-sum~Age-max",
            }));

            // Age >= 18 drops Bob, which leaves four rows. Name descending orders them O'Neil,
            // Dee, Cid, Ann, and page 2 of size 2 is Cid, Ann.
            Assert.Equal(new[] { "Cid", "Ann" }, result.Data.Select(row => row.Name));
            Assert.Equal(4, result.Total);
            // The aggregates cover all four filtered rows, not just the page: 45+34+52+29 = 160,
            // and the max is 52.
            Assert.Equal(new object[] { 160, 52 }, result.AggregateResults.Select(aggregate => aggregate.Value));
            Assert.Empty(new WebApiDataSourceResult<Row>().Data);
        }

        [Theory]
        [InlineData("Name~startswith~'A'~or~Name~endswith~'e'", new[] { 1, 4 })]
        [InlineData("Name~doesnotcontain~'i'~and~Name~gte~'B'", new[] { 2, 4 })]
        [InlineData("City~eq~'Oslo'~and~(Age~lt~30~or~Age~gt~40)~or~Name~eq~'O''Neil'", new[] { 3, 5, 4 })]
        [InlineData("Left~isnotnull", new[] { 2 })]
        [InlineData("Name.Length~gt~3", new[] { 5 })]
        [InlineData("Joined~lt~datetime'2024-03-05T00-00-00'", new[] { 1 })]
        public async Task FilterTermsSelectTheRows(string filter, int[] ids)
        {
            var result = new WebApiDataSourceResult<Row>(await Read(new WebApiDataSourceRequest { filter = filter }));

            Assert.Equal(ids, result.Data.Select(row => row.Id));
        }

        [Fact]
        public async Task GroupsKeepTheirAggregatesOverAllTheirRows()
        {
            var result = await Read(new WebApiDataSourceRequest { group = "City-desc", sort = "Age-asc", aggregate = "Age-sum", page = 1, pageSize = 2 });

            // Grouping sorts by City descending first, so Oslo comes before Bergen, and Age
            // ascending inside Oslo gives Dee 29, Ann 34, Cid 45. The first two rows both fall in
            // Oslo.
            var oslo = (AggregateFunctionsGroup)Assert.Single(result.Data);
            Assert.Equal("Oslo", oslo.Key);
            Assert.Equal(new[] { "Dee", "Ann" }, oslo.Items.Cast<Row>().Select(row => row.Name));
            // The group aggregate sums all three Oslo rows, not only the two on the page: 29+34+45
            // = 108. The total 177 sums every age.
            Assert.Equal(108, Assert.Single(oslo.Aggregates).Value);
            Assert.Equal(177, Assert.Single(result.AggregateResults).Value);
            Assert.Equal(5, result.Total);
        }

        [Fact]
        public async Task GroupPagingCountsAndPagesGroups()
        {
            var request = new DataSourceRequest
            {
                Groups = { new GroupDescriptor { Member = "City" } },
                GroupPaging = true,
                Skip = 1,
                Take = 1,
            };

            // With GroupPaging, Skip and Take count groups instead of rows. Bergen is skipped and
            // Oslo taken.
            var result = await Rows.ToDataSourceResultAsyncCancellable(request, CancellationToken.None);

            var oslo = (AggregateFunctionsGroup)Assert.Single(result.Data);
            Assert.Equal("Oslo", oslo.Key);
            Assert.Empty(oslo.Items);
            // Total counts the two groups, and the page's group comes back without its items.
            Assert.Equal(2, result.Total);
        }

        [Fact]
        public async Task InvalidModelStateBringsItsErrors()
        {
            var modelState = new ModelStateDictionary();
            modelState.AddModelError("Name", "Name is required.");

            // A model state with errors is passed through, and the rows are still read.
            var result = await Rows.AsQueryable().ToDataSourceResultAsyncCancellable(new DataSourceRequest(), modelState, CancellationToken.None);
            var valid = await Rows.AsQueryable().ToDataSourceResultAsyncCancellable(new DataSourceRequest(), new ModelStateDictionary(), CancellationToken.None);

            // Errors maps each key to its messages. A valid model state leaves Errors null.
            var errors = Assert.IsAssignableFrom<IDictionary<string, string[]>>(result.Errors);
            Assert.Equal(new[] { "Name is required." }, errors["Name"]);
            Assert.Equal(5, result.Data.Cast<Row>().Count());
            Assert.Null(valid.Errors);
        }

        [Fact]
        public async Task EntityFrameworkSourceIsReadAsynchronouslyAndCancellably()
        {
            using var context = new RowContext();
            // This adds and saves the fixed rows' ids in the shared in-memory store.
            context.Rows.AddRange(Rows);
            context.SaveChanges();
            var request = new WebApiDataSourceRequest { filter = "City~eq~'Bergen'", sort = "Id-asc" }.ToDataSourceRequest();

            var result = await context.Rows.ToDataSourceResultAsyncCancellable(request, CancellationToken.None);

            Assert.Equal(new[] { 2, 5 }, result.Data.Cast<Row>().Select(row => row.Id));
            // A token that is already cancelled makes the read throw. ThrowsAnyAsync also accepts
            // types derived from OperationCanceledException.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => context.Rows.ToDataSourceResultAsyncCancellable(request, new CancellationToken(true)));
        }

        [Fact]
        public async Task GroupFixReturnsTheRowsOfLaterPages()
        {
            var request = new WebApiDataSourceRequest { group = "City-asc", sort = "Id-asc", aggregate = "Age-sum", page = 2, pageSize = 2 }.ToDataSourceRequest();

            // This reads the second page of a grouped request through the GroupFix variant and
            // checks that it still holds rows.
            var result = await Rows.AsQueryable().ToDataSourceResultAsyncGroupFix(request, CancellationToken.None);

            var oslo = (AggregateFunctionsGroup)Assert.Single(result.Data);
            Assert.Equal("Oslo", oslo.Key);
            Assert.Equal(new[] { 3, 4 }, oslo.Items.Cast<Row>().Select(row => row.Id));
            Assert.Equal(5, result.Total);
            // The overall aggregate still covers all five rows: 45+34+17+52+29 = 177.
            Assert.Equal(177, Assert.Single(result.AggregateResults).Value);
        }

        [Fact]
        public async Task EntityFrameworkProvidersGetADefaultSortForPaging()
        {
            // LinqKit's AsExpandable wraps the provider so that it counts as an Entity Framework
            // provider, while a plain AsQueryable does not.
            var expandable = Rows.AsQueryable().AsExpandable();
            Assert.True(expandable.Provider.IsEntityFrameworkProvider());
            Assert.False(Rows.AsQueryable().Provider.IsEntityFrameworkProvider());

            var result = await expandable.ToDataSourceResultAsyncCancellable(new DataSourceRequest { PageSize = 2 }, CancellationToken.None);

            // No sort is given, yet the page is 1 and 2 rather than the list's first rows 3 and 1.
            // This shows the default sort for Entity Framework providers is by Id.
            Assert.Equal(new[] { 1, 2 }, result.Data.Cast<Row>().Select(row => row.Id));
        }

        [Fact]
        public void FilterListBecomesACollectionInItsOrder()
        {
            var filters = new[] { new FilterDescriptor { Member = "Name" }, new FilterDescriptor { Member = "Age" } };

            // The collection holds the same descriptors, in the order they were given.
            Assert.Equal(filters, KendoExtensions.KendoExtensions.ListToFilterDescriptorCollection(filters));
        }
    }
}
