/*
 * Builds HTML and inline JavaScript strings for Kendo widgets in ASP.NET Core views. GridWindow
 * wraps a grid in a hidden modal window with search boxes, and the talreniaSearch helpers render
 * an autocomplete box with buttons that open such a window or an edit page. All element IDs and
 * script function names come from one name argument plus fixed prefixes and suffixes, so a search
 * helper's searchWindow argument must equal "win" + the Name given to GridWindow for its button to
 * find the window. The emitted scripts call client functions such as kendoGridMultiFilter,
 * kendoGridSetFilter, kendoGridHeaderClick, enterKeyDown, gridVirtualReloadAll and
 * GridAfterChangingHandler, which must already be defined on the page.
 */
using Kendo.Mvc.Extensions;
using Kendo.Mvc.Infrastructure;
using Kendo.Mvc.UI;
using Kendo.Mvc.UI.Fluent;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Linq.Expressions;
using Kendo.Mvc;
namespace Talrenia.AspNetCore.Mvc.KendoExtensions
{
    public static class KendoExtensions
    {
        /// <summary>
        /// Settings read by GridWindow; the constructor turns on focus-on-open and starts with an
        /// empty secondary field list.
        /// </summary>
        public class GridWindowOptions
        {

            /// <summary>
            /// When true, the window's Activate event calls the generated focus function, which
            /// focuses the primary search box.
            /// </summary>
            public bool FocusSearchOnOpen { get; set; }

            public class SearchField
            {
                public string fieldName { get; set; } = "";
                public string labelText { get; set; } = "";
            }
            /// <summary>
            /// Extra search rows that are placed after the primary row. Each one filters the grid
            /// on its own fieldName through kendoGridSetFilter and gets its list position as an ID
            /// suffix.
            /// </summary>
            public List<SearchField> secondarySearchFields { get; set; }

            /// <summary>
            /// Raw HTML that is inserted before the first search row, inside the form-horizontal
            /// div.
            /// </summary>
            public string PreSearchHTML { get; set; }

            /// <summary>
            /// Label text for the primary search row. If it is set to null, the label falls back to
            /// the row's field name, Name + "SearchField".
            /// </summary>
            public string DefaultLabel { get; set; } = "";

            /// <summary>
            /// Name of a JS function to bind to the grid's DataBound event; when null,
            /// "gridWindowSelectSingle" is bound instead.
            /// </summary>
            public string DataBoundOverride { get; set; }
            public GridWindowOptions()
            {
                FocusSearchOnOpen = true;
                secondarySearchFields = new List<SearchField>();
            }
        }

        /// <summary>
        /// Wraps the single field in a one-item list, so the primary search box filters on that
        /// field only.
        /// </summary>
        public static WindowBuilder GridWindow<TModel, T>(this IHtmlHelper<TModel> htmlHelper, string Name, string SearchField, GridBuilder<T> grid, GridWindowOptions options = null) where T : class
        {
            return GridWindow(htmlHelper, Name, new List<string>() { SearchField }, grid, options);
        }
        /// <summary>
        /// Renames the grid and returns the window builder, so the caller can still configure the
        /// window. The grid is rendered to a string here, so changes made to the grid builder after
        /// this call do not reach the output.
        /// </summary>
        public static WindowBuilder GridWindow<TModel, T>(this IHtmlHelper<TModel> htmlHelper, string Name, List<string> SearchFields, GridBuilder<T> grid, GridWindowOptions options = null) where T : class
        {
            if (options == null) options = new GridWindowOptions();
            // The primary row always comes first; its fieldName, Name + "SearchField", is the
            // marker the loop uses to tell it apart from secondary rows.
            var lstFields = new List<GridWindowOptions.SearchField>() { new GridWindowOptions.SearchField() { fieldName = Name + "SearchField", labelText = options.DefaultLabel } };
            lstFields.AddRange(options.secondarySearchFields);
            var gridName = "grid" + Name;
            var winName = "win" + Name;
            WindowBuilder win = htmlHelper.Kendo().Window();
            win.Visible(false);
            win.Draggable();
            win.Modal(true);
            win.Name(winName);
            grid.Name(gridName);
            // The handler name is written as-is into the grid's DataBound event.
            grid.Events(e => e.DataBound(options.DataBoundOverride ?? "gridWindowSelectSingle"));

            string strScript = "";
            string content = "<div class=\"form-horizontal\">";
            if (options.PreSearchHTML != null)
            {
                content += options.PreSearchHTML;
            }
            // i counts every row, including the primary one, so the first secondary row gets
            // suffix "1". For example, Name "Cust" with two secondary fields gives the box IDs
            // Cust_Search, Cust1_Search and Cust2_Search.
            int i = 0;
            foreach (var objField in lstFields)
            {
                string suffix = "";
                string sData = objField.fieldName;
                //ignore number for first textbox for legacy reasons
                if (sData != Name + "SearchField")
                {
                    // A secondary field whose fieldName equals Name + "SearchField" also gets no
                    // suffix and takes the primary branch below.
                    suffix = i.ToString();
                }
                string strID = Name + suffix;
                string strLabelID = strID + "_Label";
                string searchBoxID = strID + "_Search";
                string searchFunction = searchBoxID + "Click";
                string searchFunctionKeyDown = searchBoxID + "KeyDown";
                string searchBoxFocus = searchBoxID + "Focus";
                content += "<br/>";
                content += "<div class=\"row\">";
                content += "<div class=\"col-md-11\">";
                // The label ID is passed to kendoGridHeaderClick in the primary row's script; it
                // is the element that client call is given alongside the grid.
                content += $"<label class='col-md-3' id={strLabelID}>{ objField.labelText ?? objField.fieldName}:</label>";
                content += "<div class=\"col-md-9\">";
                content += "<div class=\"input-group\">";
                // Enter in the box goes through the page's enterKeyDown helper, which is given the
                // row's KeyDown function, and that function calls the same search function as the
                // button.
                content += "<input id=" + searchBoxID + " class=\"k-textbox\" onkeydown=\"enterKeyDown(event, " + searchFunctionKeyDown + ")\" />";
                content += "<span class=\"input-group-btn\">";
                content += "<button class=\"btn btn-default\" type=\"button\" onclick=\"" + searchFunction + "();\"><span class='fa fa-search'></span></button>";
                content += "</span>";
                content += "</div>";
                content += "</div>";
                content += "</div>";
                content += "</div>";
                if (sData == Name + "SearchField")
                {
                    string strSearchField = strID + "_Field";
                    // The primary script declares a global holding the field marker. Its search
                    // function passes the box value and every SearchFields entry, quoted, to
                    // kendoGridMultiFilter; for example, ["Name","City"] gives
                    // kendoGridMultiFilter(grid, value, 'Name','City'). The script also defines
                    // the focus function and, on document ready, hooks the grid header to the
                    // label through kendoGridHeaderClick.
                    strScript += "<script type=\"text/javascript\">var " + strSearchField + " = '" + sData + "';\r\nfunction " + searchFunction + "() {var value = $('#" + searchBoxID + "').val();\r\nvar grid = $('#" + gridName + "').data('kendoGrid');\r\nkendoGridMultiFilter(grid, value, " + string.Join(",", SearchFields.Select(a => "'" + a + "'")) + ")}\r\nfunction " + searchFunctionKeyDown+ "() {" + searchFunction + "();}\r\nfunction "+searchBoxFocus+"() {$('#"+ searchBoxID + "').focus();}\r\n$(document).ready(function(){kendoGridHeaderClick('#"+ gridName +"', '#"+ strLabelID+"', '"+strSearchField+"');});</script>";
                    if (options.FocusSearchOnOpen)
                    {
                        // Only the primary row can register this, so a window gets at most one
                        // Activate handler from this loop.
                        win.Events(e => e.Activate(searchBoxFocus));
                    }
                }
                else
                {
                    // A secondary row filters only on its own field, with the grid addressed by
                    // selector instead of the widget instance; it has no focus function or header
                    // hookup.
                    strScript += "<script type=\"text/javascript\">function "+ searchFunction + "() {var value = $('#" + searchBoxID + "').val();\r\nkendoGridSetFilter('#" + gridName + "', \"" + sData + "\", value)}\r\nfunction " + searchFunctionKeyDown + "() {" + searchFunction + "();}\r\n</script>";
                }
                i++;

            }
            content += "</div>";
            // The output order is search rows, then the grid in a 99%-wide div, then every row's
            // script block.
            win.Content(content + "<br/><div style='width:99%;'>" + grid.ToHtmlString() + "</div>"+strScript);
            return win;

        }

        public static HtmlString talreniaSearch<TModel>(this IHtmlHelper<TModel> helper, string modelProperty, string dataTextField, string actionName, string actionController, string changeEvent, string searchWindow)
        {

            // Uses no extra select handler and the default options (POST reads, default request
            // data).
            return talreniaSearch(helper, modelProperty, dataTextField, actionName, actionController, changeEvent, searchWindow, null, null);
        }
        /// <summary>
        /// The constructor defaults reads to POST. ReadyHandler is used only by talreniaSearch and
        /// AutoFillSearch only by talreniaSearchInfo; FieldDataHandler applies to all three search
        /// helpers.
        /// </summary>
        public class TalreniaSearchOptions
        {
            public HttpVerbs Type { get; set; }
            public string FieldDataHandler { get; set; }
            public string ReadyHandler { get; set; }
            public bool AutoFillSearch { get; set; }

            public TalreniaSearchOptions()
            {
                Type = HttpVerbs.Post;
            }
        }
        public static HtmlString talreniaSearch<TModel>(this IHtmlHelper<TModel> helper, string modelProperty, string dataTextField, string actionName, string actionController, string changeEvent, string searchWindow, string selectEventHandler, TalreniaSearchOptions options = null)
        {
            if (options == null) options = new TalreniaSearchOptions();

            // All names hang off modelProperty. For "Customer" they are the box ID Customer, the
            // functions CustomerFieldData, CustomerFieldSelect, CustomerKey and btnCustomerClick,
            // and the button ID btnCustomer.
            var fieldData = modelProperty + "FieldData";
            var txtSearchID = modelProperty;
            var selectEvent = modelProperty + "FieldSelect";
            var searchKeyUp = modelProperty + "Key";
            var searchKeyDown = searchKeyUp + "(event)";
            var btnSearchClickHandler = "btn" + modelProperty + "Click";
            var btnSearchID = "btn" + modelProperty;
            // The box is named after the model property and starts with its current model value.
            // Filtering happens on the server by calling actionName on actionController with the
            // fieldData function's result.
            var orgTxt = helper.Kendo().AutoComplete().Name(txtSearchID).Value(helper.Value(modelProperty)).DataTextField(dataTextField).DataSource(
                   d =>
                   {
                       d.ServerFiltering(true);
                       d.Read(r => r.Action(actionName, actionController).Data(fieldData).Type(options.Type));
                       d.Read(r => r.Action(actionName, actionController).Data(fieldData));
                   }
                   ).Events(e => e.Select(selectEvent).Change(changeEvent)).HtmlAttributes(new { @class = "k-input-group", onkeydown = searchKeyDown }).ToHtmlString();


            var textField = "<div class=\"input-group\">" + orgTxt + "<span class=\"input-group-btn\"><button class=\"btn btn-primary\" type=\"button\" onclick=\"" + btnSearchClickHandler + "();\" id=\"" + btnSearchID + "\"><span class=\"fa fa-search\"></span></button></span></div>";

            // The generated fieldData function supplies the request data for each read. It returns
            // the FieldDataHandler's result if one is given; otherwise it returns { text: the
            // box's current value }.
            string regularScript = "\r\n<script type=\"text/javascript\">\r\nfunction " + fieldData + "() { ";
            if (options.FieldDataHandler != null)
            {
                regularScript += "return " + options.FieldDataHandler + "();";
            }
            else
            {
                regularScript += "return { text: $(\"#" + modelProperty + "\").val()};\r\n";
            }
            // On select, the chosen item's dataTextField value is copied into the box, then
            // selectEventHandler(e) runs if it was given. Enter in the box calls changeEvent(e).
            // The search button opens the window, reloads it through gridVirtualReloadAll, then
            // centers it.
            regularScript += "}\r\nfunction " + selectEvent + "(e) { if (e.item == null) return;\r\nvar dataRecord = this.dataItem(e.item.index());\r\n$(\"#" + modelProperty + "\").val(dataRecord." + dataTextField + ");\r\n" + (selectEventHandler != null ? (selectEventHandler + "(e);\r\n") : "") + "}\r\nfunction " + searchKeyUp + "(e) { if (e.keyCode === 13){ event.preventDefault();\r\n" + changeEvent + "(e);\r\n}}\r\nfunction " + btnSearchClickHandler + "() {$(\"#" + searchWindow + "\").data(\"kendoWindow\").open();\r\n" +
            "gridVirtualReloadAll($(\"#" + searchWindow + "\"));\r\n$(\"#" + searchWindow + "\").data(\"kendoWindow\").center();\r\n}\r\n";
            regularScript += "</script>";

            // This script block is always emitted, even when it is empty because no ReadyHandler
            // is set.
            string readyScript = "<script>";
            if (options.ReadyHandler != null)
            {
                // The ready handler gets the box ID as its only argument.
                readyScript += "$(document).ready(function() { " + options.ReadyHandler + "('" + modelProperty + "'); });";
            }
            readyScript += "</script>";
            // Output order is the function script, then the widget markup, then the ready script.
            textField = regularScript + textField + readyScript;

            return new HtmlString(textField);
        }

        /// <summary>
        /// Same as talreniaSearch, plus an info button that calls infoButtonMethod with no
        /// arguments. Here changeEvent is called without the event argument on Enter, and no select
        /// hook is offered.
        /// </summary>
        public static HtmlString talreniaSearchInfo<TModel>(this IHtmlHelper<TModel> helper, string modelProperty, string dataTextField, string actionName, string actionController, string changeEvent, string searchWindow, string infoButtonMethod, TalreniaSearchOptions options = null)
        {
            // Emits no ready script; ReadyHandler is ignored here.
            if (options == null) options = new TalreniaSearchOptions();
            var fieldData = modelProperty + "FieldData";
            var txtSearchID = modelProperty;
            var selectEvent = modelProperty + "FieldSelect";
            var searchKeyUp = modelProperty + "Key";
            var searchKeyDown = searchKeyUp + "(event)";
            var btnSearchClickHandler = "btn" + modelProperty + "Click";
            var btnSearchID = "btn" + modelProperty;
            var orgTxt = helper.Kendo().AutoComplete().Value(helper.Value(modelProperty)).Name(txtSearchID).DataTextField(dataTextField).DataSource(
                   d =>
                   {
                       d.ServerFiltering(true);
                       d.Read(r => r.Action(actionName, actionController).Data(fieldData).Type(options.Type));
                       d.Read(r => r.Action(actionName, actionController).Data(fieldData));
                   }
                   ).Events(e => e.Select(selectEvent).Change(changeEvent)).HtmlAttributes(new { @class = "k-input-group", onkeydown = searchKeyDown }).ToHtmlString();

            var textField = "<div class=\"input-group\">" + orgTxt + "<span class=\"input-group-btn\"><button class=\"btn btn-primary\" type=\"button\" onclick=\"" + btnSearchClickHandler + "();\" id=\"" + btnSearchID + "\"><span class=\"fa fa-search\"></span></button><button class=\"btn btn-primary\" type=\"button\" onclick=\"" + infoButtonMethod + "();\"><span class=\"fa fa-search-plus\"></span></button></span></div>";

            string regularScript = "\r\n<script type=\"text/javascript\">\r\nfunction " + fieldData + "() { ";
            if (options.FieldDataHandler != null)
            {
                regularScript += "return " + options.FieldDataHandler + "();";
            }
            else
            {
                regularScript += "return { text: $(\"#" + modelProperty + "\").val()};\r\n";
            }
            // With AutoFillSearch, opening the window copies the box value into "#" +
            // modelProperty + "_Search". That is GridWindow's primary search box when GridWindow's
            // Name equals modelProperty.
            regularScript += "}\r\nfunction " + selectEvent + "(e) { if (e.item == null) return;\r\nvar dataRecord = this.dataItem(e.item.index());\r\n$(\"#" + modelProperty + "\").val(dataRecord." + dataTextField + ");\r\n}\r\nfunction " + searchKeyUp + "(e) { if (e.keyCode === 13){ event.preventDefault();\r\n" + changeEvent + "();\r\n}}\r\nfunction " + btnSearchClickHandler + "() {$(\"#" + searchWindow + "\").data(\"kendoWindow\").open();\r\n" + (options.AutoFillSearch ?"$(\"#"+modelProperty+"_Search\").val($(\"#" + modelProperty + "\").val())\r\n" : "") +
            "gridVirtualReloadAll($(\"#" + searchWindow + "\"));\r\n$(\"#" + searchWindow + "\").data(\"kendoWindow\").center();\r\n}\r\n</script>";
            textField = regularScript + textField;

            return new HtmlString(textField);
        }

        /// <summary>
        /// Unlike the other helpers, selectEventHandler comes before searchWindow in this
        /// signature. The extra goto button opens the record in a new tab.
        /// </summary>
        public static HtmlString talreniaSearchGoto<TModel>(this IHtmlHelper<TModel> helper, string modelProperty, string dataTextField, string actionName, string actionController, string changeEvent, string selectEventHandler, string searchWindow, string editActionController, string editIDField, TalreniaSearchOptions options = null)
        {
            if (options == null) options = new TalreniaSearchOptions();
            var fieldData = modelProperty + "FieldData";
            var txtSearchID = modelProperty;
            var selectEvent = modelProperty + "FieldSelect";
            var searchKeyUp = modelProperty + "Key";
            var searchKeyDown = searchKeyUp + "(event)";
            var btnSearchClickHandler = "btn" + modelProperty + "Click";
            var btnSearchID = "btn" + modelProperty;
            var btnGotoClickHandler = "btn" + modelProperty + "GotoClick";
            // Resolves the URL of the Edit action on editActionController through the request's
            // IUrlHelperFactory, at render time.
            var editUrl = helper.ViewContext.HttpContext.RequestServices.GetRequiredService<IUrlHelperFactory>().GetUrlHelper(helper.ViewContext).Action("Edit", editActionController);
            var orgTxt = helper.Kendo().AutoComplete().Name(txtSearchID).Value(helper.Value(modelProperty)).DataTextField(dataTextField).DataSource(
                   d =>
                   {
                       d.ServerFiltering(true);
                       d.Read(r => r.Action(actionName, actionController).Data(fieldData).Type(options.Type));
                       d.Read(r => r.Action(actionName, actionController).Data(fieldData));
                   }
                   ).Events(e => e.Select(selectEvent).Change(changeEvent)).HtmlAttributes(new { @class = "k-input-group", onkeydown = searchKeyDown }).ToHtmlString();

            var textField = "<div class=\"input-group\">" + orgTxt + "<span class=\"input-group-btn\"><button class=\"btn btn-primary\" type=\"button\" onclick=\"" + btnSearchClickHandler + "();\" id=\"" + btnSearchID + "\"><span class=\"fa fa-search\"></span></button><button class=\"btn btn-primary\" type=\"button\" onclick=\"" + btnGotoClickHandler + "();\"><span class=\"fas fa-share-square\"></span></button></span></div>";

            string regularScript = "\r\n<script type=\"text/javascript\">\r\nfunction " + fieldData + "() { ";
            if (options.FieldDataHandler != null)
            {
                regularScript += "return " + options.FieldDataHandler + "();";
            }
            else
            {
                regularScript += "return { text: $(\"#" + modelProperty + "\").val()};\r\n";
            }
            // The goto function builds editUrl + "/" + the value of the element with ID
            // editIDField, read on click. For example, "/Orders/Edit" and a value of 42 open
            // "/Orders/Edit/42" through parent.window.open in a new tab.
            regularScript += "}\r\nfunction " + selectEvent + "(e) { if (e.item == null) return;\r\nvar dataRecord = this.dataItem(e.item.index());\r\n$(\"#" + modelProperty + "\").val(dataRecord." + dataTextField + ");\r\n" + (selectEventHandler != null ? (selectEventHandler + "(e);\r\n") : "") + "}\r\nfunction " + searchKeyUp + "(e) { if (e.keyCode === 13){ event.preventDefault();\r\n" + changeEvent + "(e);\r\n}}\r\nfunction " + btnSearchClickHandler + "() {$(\"#" + searchWindow + "\").data(\"kendoWindow\").open();\r\n" +
            "gridVirtualReloadAll($(\"#" + searchWindow + "\"));\r\n$(\"#" + searchWindow + "\").data(\"kendoWindow\").center();\r\n}\r\n" +
            "function " + btnGotoClickHandler + "() {parent.window.open(\"" + editUrl + "\" + \"/\" + $(\"#" + editIDField + "\").val(), '_blank');\r\n}\r\n</script>";
            textField = regularScript + textField;

            return new HtmlString(textField);
        }
        
        /// <summary>
        /// Copies the filters into a new collection in enumeration order. An empty input gives an
        /// empty collection, and a null input throws in the foreach.
        /// </summary>
        public static Kendo.Mvc.Infrastructure.Implementation.FilterDescriptorCollection ListToFilterDescriptorCollection(IEnumerable<FilterDescriptor> filters)
        {
            var collection = new Kendo.Mvc.Infrastructure.Implementation.FilterDescriptorCollection();

            foreach (var filter in filters)
            {
                collection.Add(filter);
            }

            return collection;
        }



        /// <summary>
        /// Writes a JS expression as the grid's Changing handler. For handler "onChg" it is "new
        /// GridAfterChangingHandler(onChg).Handle", so the grid calls the Handle method of an
        /// object built around the named function.
        /// </summary>
        public static GridEventBuilder AfterChanging(this GridEventBuilder builder, string handler)
        {
            string script = "new GridAfterChangingHandler(" + handler + ").Handle";

            return builder.Changing(script);
        }
    }
}
