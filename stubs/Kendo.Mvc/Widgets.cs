// Stand-in for the Kendo.Mvc server library: the window, grid and autocomplete builders that the
// HTML helpers use, written from what this project calls. Each renders its element and a script
// that starts the client widget on it with exactly the options that were set.
using Kendo.Mvc.UI.Fluent;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Kendo.Mvc.UI
{
    /// <summary>
    /// The HTTP verb of a data source read.
    /// </summary>
    public enum HttpVerbs
    {
        Get,
        Post
    }

    /// <summary>
    /// Gives views the widget factory.
    /// </summary>
    public static class HtmlHelperExtension
    {
        /// <summary>
        /// The factory of widgets rendered by <paramref name="helper"/>.
        /// </summary>
        public static WidgetFactory Kendo<TModel>(this IHtmlHelper<TModel> helper)
        {
            return new WidgetFactory(helper);
        }
    }

    /// <summary>
    /// Makes the widget builders of one view.
    /// </summary>
    public class WidgetFactory
    {
        private readonly IHtmlHelper helper;

        /// <summary>
        /// Makes builders that render through <paramref name="helper"/>.
        /// </summary>
        public WidgetFactory(IHtmlHelper helper)
        {
            this.helper = helper;
        }

        /// <summary>
        /// A window builder.
        /// </summary>
        public WindowBuilder Window()
        {
            return new WindowBuilder(helper);
        }

        /// <summary>
        /// A grid builder for rows of <typeparamref name="T"/>.
        /// </summary>
        public GridBuilder<T> Grid<T>() where T : class
        {
            return new GridBuilder<T>(helper);
        }

        /// <summary>
        /// An autocomplete builder.
        /// </summary>
        public AutoCompleteBuilder AutoComplete()
        {
            return new AutoCompleteBuilder(helper);
        }
    }
}

namespace Kendo.Mvc.UI.Fluent
{
    /// <summary>
    /// What all widget builders share: the name, the options in the order they were set, and the
    /// rendering of the element with the script that starts the widget.
    /// </summary>
    public abstract class WidgetBuilder<TBuilder> : IHtmlContent where TBuilder : WidgetBuilder<TBuilder>
    {
        private readonly string plugin;
        private readonly OrderedDictionary<string, string> options = new OrderedDictionary<string, string>();

        /// <summary>
        /// Makes a builder for the client plug-in <paramref name="plugin"/>.
        /// </summary>
        protected WidgetBuilder(IHtmlHelper helper, string plugin)
        {
            Helper = helper;
            this.plugin = plugin;
        }

        /// <summary>
        /// The view's HTML helper.
        /// </summary>
        protected IHtmlHelper Helper { get; }

        /// <summary>
        /// The element id.
        /// </summary>
        protected string Id { get; private set; }

        /// <summary>
        /// Sets the element id.
        /// </summary>
        public TBuilder Name(string name)
        {
            Id = name;
            return (TBuilder)this;
        }

        /// <summary>
        /// The element and the script that starts the widget on it.
        /// </summary>
        public string ToHtmlString()
        {
            return RenderElement(HtmlEncoder.Default.Encode(Id)) + "<script>jQuery(function(){jQuery(" + Script.Quote("#" + Id) + ")." + plugin
                + "(" + Script.Object(options) + ");});</script>";
        }

        /// <summary>
        /// Writes <see cref="ToHtmlString"/>.
        /// </summary>
        public void WriteTo(TextWriter writer, HtmlEncoder encoder)
        {
            writer.Write(ToHtmlString());
        }

        /// <summary>
        /// The element, with its encoded id.
        /// </summary>
        protected abstract string RenderElement(string id);

        /// <summary>
        /// Sets an option to a script expression.
        /// </summary>
        protected TBuilder Option(string name, string script)
        {
            options[name] = script;
            return (TBuilder)this;
        }
    }

    /// <summary>
    /// Writes script literals: a quoted string, and an object from its members.
    /// </summary>
    internal static class Script
    {
        internal static string Quote(string text)
        {
            return JsonSerializer.Serialize(text);
        }

        internal static string Object(IEnumerable<KeyValuePair<string, string>> members)
        {
            return "{" + string.Join(",", members.Select(member => member.Key + ":" + member.Value)) + "}";
        }
    }

    /// <summary>
    /// Client handlers, written as script expressions, set as widget options.
    /// </summary>
    public abstract class EventBuilder
    {
        private readonly Action<string, string> handle;

        internal EventBuilder(Action<string, string> handle)
        {
            this.handle = handle;
        }

        /// <summary>
        /// Sets the handler of <paramref name="name"/>.
        /// </summary>
        protected void Handle(string name, string handler)
        {
            handle(name, handler);
        }
    }

    /// <summary>
    /// Builds a window holding raw HTML content.
    /// </summary>
    public class WindowBuilder : WidgetBuilder<WindowBuilder>
    {
        private string content;

        /// <summary>
        /// Makes a window builder.
        /// </summary>
        public WindowBuilder(IHtmlHelper helper) : base(helper, "kendoWindow")
        {
        }

        /// <summary>
        /// Whether the window shows at first.
        /// </summary>
        public WindowBuilder Visible(bool value)
        {
            return Option("visible", value ? "true" : "false");
        }

        /// <summary>
        /// Lets the window be dragged.
        /// </summary>
        public WindowBuilder Draggable()
        {
            return Option("draggable", "true");
        }

        /// <summary>
        /// Whether the window blocks the page behind it.
        /// </summary>
        public WindowBuilder Modal(bool value)
        {
            return Option("modal", value ? "true" : "false");
        }

        /// <summary>
        /// The window's HTML, written as it is.
        /// </summary>
        public WindowBuilder Content(string html)
        {
            content = html;
            return this;
        }

        /// <summary>
        /// Sets the window's handlers.
        /// </summary>
        public WindowBuilder Events(Action<WindowEventBuilder> configurator)
        {
            configurator(new WindowEventBuilder((name, handler) => Option(name, handler)));
            return this;
        }

        /// <inheritdoc/>
        protected override string RenderElement(string id)
        {
            return "<div id=\"" + id + "\">" + content + "</div>";
        }
    }

    /// <summary>
    /// The window's handlers.
    /// </summary>
    public class WindowEventBuilder : EventBuilder
    {
        internal WindowEventBuilder(Action<string, string> handle) : base(handle)
        {
        }

        /// <summary>
        /// Runs <paramref name="handler"/> each time the window opens.
        /// </summary>
        public WindowEventBuilder Activate(string handler)
        {
            Handle("activate", handler);
            return this;
        }
    }

    /// <summary>
    /// Builds a grid of rows of <typeparamref name="T"/>.
    /// </summary>
    public class GridBuilder<T> : WidgetBuilder<GridBuilder<T>> where T : class
    {
        /// <summary>
        /// Makes a grid builder.
        /// </summary>
        public GridBuilder(IHtmlHelper helper) : base(helper, "kendoGrid")
        {
        }

        /// <summary>
        /// Sets the grid's handlers.
        /// </summary>
        public GridBuilder<T> Events(Action<GridEventBuilder> configurator)
        {
            configurator(new GridEventBuilder((name, handler) => Option(name, handler)));
            return this;
        }

        /// <inheritdoc/>
        protected override string RenderElement(string id)
        {
            return "<div id=\"" + id + "\"></div>";
        }
    }

    /// <summary>
    /// The grid's handlers.
    /// </summary>
    public class GridEventBuilder : EventBuilder
    {
        internal GridEventBuilder(Action<string, string> handle) : base(handle)
        {
        }

        /// <summary>
        /// Runs <paramref name="handler"/> after the grid shows its rows.
        /// </summary>
        public GridEventBuilder DataBound(string handler)
        {
            Handle("dataBound", handler);
            return this;
        }

        /// <summary>
        /// Runs <paramref name="handler"/> when the grid's data is changing.
        /// </summary>
        public GridEventBuilder Changing(string handler)
        {
            Handle("changing", handler);
            return this;
        }
    }

    /// <summary>
    /// Builds an autocomplete input.
    /// </summary>
    public class AutoCompleteBuilder : WidgetBuilder<AutoCompleteBuilder>
    {
        private string value;
        private IDictionary<string, object> attributes = new Dictionary<string, object>();

        /// <summary>
        /// Makes an autocomplete builder.
        /// </summary>
        public AutoCompleteBuilder(IHtmlHelper helper) : base(helper, "kendoAutoComplete")
        {
        }

        /// <summary>
        /// The input's value.
        /// </summary>
        public AutoCompleteBuilder Value(string text)
        {
            value = text;
            return this;
        }

        /// <summary>
        /// The member of a suggestion shown and put in the input.
        /// </summary>
        public AutoCompleteBuilder DataTextField(string field)
        {
            return Option("dataTextField", Script.Quote(field));
        }

        /// <summary>
        /// Sets where the suggestions are read from.
        /// </summary>
        public AutoCompleteBuilder DataSource(Action<DataSourceBuilder> configurator)
        {
            var dataSource = new DataSourceBuilder(Helper);
            configurator(dataSource);
            return Option("dataSource", dataSource.ToScript());
        }

        /// <summary>
        /// Sets the autocomplete's handlers.
        /// </summary>
        public AutoCompleteBuilder Events(Action<AutoCompleteEventBuilder> configurator)
        {
            configurator(new AutoCompleteEventBuilder((name, handler) => Option(name, handler)));
            return this;
        }

        /// <summary>
        /// Adds the members of <paramref name="htmlAttributes"/> to the input as attributes.
        /// </summary>
        public AutoCompleteBuilder HtmlAttributes(object htmlAttributes)
        {
            attributes = HtmlHelper.AnonymousObjectToHtmlAttributes(htmlAttributes);
            return this;
        }

        /// <inheritdoc/>
        protected override string RenderElement(string id)
        {
            var html = "<input id=\"" + id + "\" name=\"" + id + "\" value=\"" + HtmlEncoder.Default.Encode(value ?? "") + "\"";
            foreach (var attribute in attributes)
            {
                html += " " + HtmlEncoder.Default.Encode(attribute.Key) + "=\"" + HtmlEncoder.Default.Encode(Convert.ToString(attribute.Value)) + "\"";
            }
            return html + " />";
        }
    }

    /// <summary>
    /// The autocomplete's handlers.
    /// </summary>
    public class AutoCompleteEventBuilder : EventBuilder
    {
        internal AutoCompleteEventBuilder(Action<string, string> handle) : base(handle)
        {
        }

        /// <summary>
        /// Runs <paramref name="handler"/> when a suggestion is chosen.
        /// </summary>
        public AutoCompleteEventBuilder Select(string handler)
        {
            Handle("select", handler);
            return this;
        }

        /// <summary>
        /// Runs <paramref name="handler"/> when the value changes.
        /// </summary>
        public AutoCompleteEventBuilder Change(string handler)
        {
            Handle("change", handler);
            return this;
        }
    }

    /// <summary>
    /// Builds a data source that reads from a controller action.
    /// </summary>
    public class DataSourceBuilder
    {
        private readonly CrudOperationBuilder read;
        private bool? serverFiltering;

        /// <summary>
        /// Makes a data source builder whose URLs come from <paramref name="helper"/>'s view.
        /// </summary>
        public DataSourceBuilder(IHtmlHelper helper)
        {
            read = new CrudOperationBuilder(helper);
        }

        /// <summary>
        /// Whether the server filters the suggestions.
        /// </summary>
        public DataSourceBuilder ServerFiltering(bool enabled)
        {
            serverFiltering = enabled;
            return this;
        }

        /// <summary>
        /// Sets the read operation. Each call configures the same operation, so what a later call
        /// does not set stays as set before.
        /// </summary>
        public DataSourceBuilder Read(Action<CrudOperationBuilder> configurator)
        {
            configurator(read);
            return this;
        }

        internal string ToScript()
        {
            var members = new List<KeyValuePair<string, string>>();
            if (serverFiltering != null)
            {
                members.Add(new("serverFiltering", serverFiltering.Value ? "true" : "false"));
            }
            members.Add(new("transport", Script.Object(new[] { new KeyValuePair<string, string>("read", read.ToScript()) })));
            return Script.Object(members);
        }
    }

    /// <summary>
    /// Builds one operation of a data source: its URL, verb and data handler.
    /// </summary>
    public class CrudOperationBuilder
    {
        private readonly IHtmlHelper helper;
        private readonly OrderedDictionary<string, string> members = new OrderedDictionary<string, string>();

        /// <summary>
        /// Makes an operation builder whose URLs come from <paramref name="helper"/>'s view.
        /// </summary>
        public CrudOperationBuilder(IHtmlHelper helper)
        {
            this.helper = helper;
        }

        /// <summary>
        /// Reads from <paramref name="actionName"/> of <paramref name="controllerName"/>, with the
        /// URL made by the view's URL helper.
        /// </summary>
        public CrudOperationBuilder Action(string actionName, string controllerName)
        {
            var urls = helper.ViewContext.HttpContext.RequestServices.GetRequiredService<IUrlHelperFactory>().GetUrlHelper(helper.ViewContext);
            members["url"] = Script.Quote(urls.Action(actionName, controllerName));
            return this;
        }

        /// <summary>
        /// The script function whose result is sent with each read.
        /// </summary>
        public CrudOperationBuilder Data(string handler)
        {
            members["data"] = handler;
            return this;
        }

        /// <summary>
        /// The HTTP verb of the operation.
        /// </summary>
        public CrudOperationBuilder Type(HttpVerbs verb)
        {
            members["type"] = Script.Quote(verb.ToString().ToUpperInvariant());
            return this;
        }

        internal string ToScript()
        {
            return Script.Object(members);
        }
    }
}
