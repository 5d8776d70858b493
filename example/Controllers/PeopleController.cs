using Example.Models;
using Microsoft.AspNetCore.Mvc;
using Talrenia.AspNetCore.Mvc;
using Talrenia.AspNetCore.Mvc.KendoExtensions;

namespace Example.Controllers
{
    /// <summary>
    /// The search page, the grid's read and the autocomplete's suggestions.
    /// </summary>
    public class PeopleController : Controller
    {
        private static readonly List<Person> People = new List<Person>
        {
            new Person { Id = 1, Name = "Ann", Number = 34, Joined = new DateTimeOffset(2024, 1, 10, 9, 0, 0, TimeSpan.Zero) },
            new Person { Id = 2, Name = "Bob", Number = 17, Joined = new DateTimeOffset(2024, 3, 5, 9, 0, 0, TimeSpan.Zero) },
            new Person { Id = 3, Name = "Cid", Number = 45, Joined = new DateTimeOffset(2024, 6, 1, 9, 0, 0, TimeSpan.Zero) },
            new Person { Id = 4, Name = "Dee", Number = 29, Joined = new DateTimeOffset(2025, 2, 14, 9, 0, 0, TimeSpan.Zero) },
            new Person { Id = 5, Name = "Annika", Number = 52, Joined = new DateTimeOffset(2025, 7, 20, 9, 0, 0, TimeSpan.Zero) },
        };

        /// <summary>
        /// The page with the search window and the search boxes.
        /// </summary>
        public IActionResult Index()
        {
            return View(new Person { Id = 1, Name = "Ann" });
        }

        /// <summary>
        /// The grid's read: the DataSource's query string in, the filtered, sorted page out.
        /// </summary>
        public async Task<IActionResult> Read(WebApiDataSourceRequest<Person> request, CancellationToken cancellationToken)
        {
            var result = await People.ToDataSourceResultAsyncCancellable(request.ToDataSourceRequest(), cancellationToken);
            return Json(new WebApiDataSourceResult<Person>(result));
        }

        /// <summary>
        /// The record that the search box's open-record button opens.
        /// </summary>
        public IActionResult Edit(int id)
        {
            var person = People.FirstOrDefault(person => person.Id == id);
            return person == null ? NotFound() : Json(person);
        }

        /// <summary>
        /// The autocomplete's suggestions: the people whose name holds the typed text.
        /// </summary>
        public IActionResult Search(string text)
        {
            return Json(People.Where(person => person.Name.Contains(text ?? "", StringComparison.OrdinalIgnoreCase)));
        }
    }
}
