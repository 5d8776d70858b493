// A short MVC app that hosts the library as its users run it: a controller reads the Kendo
// DataSource's query, and a Razor view calls the HTML helpers.
var builder = WebApplication.CreateBuilder(args);
// Property names are kept as the model spells them, as the view's dataTextField and the
// DataSource's schema read them.
builder.Services.AddControllersWithViews().AddJsonOptions(options => options.JsonSerializerOptions.PropertyNamingPolicy = null);

var app = builder.Build();
app.MapControllerRoute("default", "{controller=People}/{action=Index}/{id?}");
app.Run();
