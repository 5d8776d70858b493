/*
 * Hosts the example app in-process and checks the HTML and script its home page renders through
 * the Kendo builders, as well as the JSON its read action returns. The class fixture gives every
 * test one shared factory and client. The page tests match exact substrings, so any change in
 * option order, quoting or attribute order breaks them.
 */
using Microsoft.AspNetCore.Mvc.Testing;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace Talrenia.AspNetCore.Mvc.Tests
{
    /// <summary>
    /// The example app hosted in-process: its page rendered through ASP.NET Core's own
    /// HtmlHelper, and its read action from query string to JSON.
    /// </summary>
    public class ExampleTests : IClassFixture<WebApplicationFactory<Program>>
    {
        private readonly HttpClient client;

        public ExampleTests(WebApplicationFactory<Program> factory)
        {
            // The client sends requests to the in-process server instead of over a network.
            client = factory.CreateClient();
        }

        [Fact]
        public async Task GridWindowWrapsTheSearchRowsAndTheGrid()
        {
            var page = await client.GetStringAsync("/");

            Assert.Contains("<div id=\"winPeople\"><div class=\"form-horizontal\">", page);
            // The search input's id is written unquoted, exactly as the page emits it.
            Assert.Contains("<input id=People_Search class=\"k-textbox\" onkeydown=\"enterKeyDown(event, People_SearchKeyDown)\" />", page);
            Assert.Contains("kendoGridMultiFilter(grid, value, 'Name')", page);
            Assert.Contains("<label class='col-md-3' id=People1_Label>Number:</label>", page);
            Assert.Contains("kendoGridSetFilter('#gridPeople', \"Number\", value)", page);
            // Options appear in the order they were set. The changing handler and dataBound are
            // raw script expressions, not quoted strings.
            Assert.Contains("<div id=\"gridPeople\"></div><script>jQuery(function(){jQuery(\"#gridPeople\").kendoGrid({changing:new GridAfterChangingHandler(onPeopleChanging).Handle,dataBound:gridWindowSelectSingle});});</script>", page);
            // The window starts hidden, draggable and modal, and it focuses the search box each
            // time it opens.
            Assert.Contains("jQuery(\"#winPeople\").kendoWindow({visible:false,draggable:true,modal:true,activate:People_SearchFocus});", page);
        }

        [Fact]
        public async Task SearchBoxReadsSuggestionsAndOpensTheWindow()
        {
            var page = await client.GetStringAsync("/");

            // The input's value is HTML-encoded, and the extra attributes follow id, name and
            // value.
            Assert.Contains("<input id=\"Name\" name=\"Name\" value=\"Ann\" class=\"k-input-group\" onkeydown=\"NameKey(event)\" />", page);
            // The read URL comes from the app's routes. The verb is upper-cased and quoted, and
            // serverFiltering comes before transport.
            Assert.Contains("jQuery(\"#Name\").kendoAutoComplete({dataTextField:\"Name\",dataSource:{serverFiltering:true,transport:{read:{url:\"/People/Search\",data:NameFieldData,type:\"POST\"}}},select:NameFieldSelect,change:onPersonChange});", page);
            Assert.Contains("function btnNameClick() {$(\"#winPeople\").data(\"kendoWindow\").open();", page);
        }

        [Fact]
        public async Task SearchInfoAddsTheInfoButton()
        {
            var page = await client.GetStringAsync("/");

            Assert.Contains("jQuery(\"#Friend\").kendoAutoComplete({dataTextField:\"Name\",dataSource:{serverFiltering:true,transport:{read:{url:\"/People/Search\",data:FriendFieldData,type:\"POST\"}}},select:FriendFieldSelect,change:onPersonChange});", page);
            Assert.Contains("onclick=\"showPersonInfo();\"", page);
        }

        [Fact]
        public async Task SearchGotoOpensTheEditPageOfTheId()
        {
            var page = await client.GetStringAsync("/");

            Assert.Contains("read:{url:\"/People/Search\",data:ManagerFieldData,type:\"POST\"}", page);
            // The edit URL is built in the browser by joining the action URL, "/" and the current
            // value of the Id input.
            Assert.Contains("function btnManagerGotoClick() {parent.window.open(\"/People/Edit\" + \"/\" + $(\"#Id\").val(), '_blank');", page);
        }

        [Fact]
        public async Task ReadActionAnswersTheQueryStringWithJson()
        {
            // This query sorts by Number descending, keeps names starting with A or numbers under
            // 20, and asks for page 2 of size 2.
            var json = await client.GetStringAsync("/People/Read?sort=Number-desc&filter=Name~startswith~'A'~or~Number~lt~20&page=2&pageSize=2");

            var result = JsonDocument.Parse(json).RootElement;
            // A Total of 3 means three rows passed the filter, so page 2 holds only the third row,
            // Bob. The member names in the JSON are PascalCase.
            Assert.Equal(3, result.GetProperty("Total").GetInt32());
            Assert.Equal("Bob", result.GetProperty("Data")[0].GetProperty("Name").GetString());
            Assert.Equal(1, result.GetProperty("Data").GetArrayLength());
        }
    }
}
