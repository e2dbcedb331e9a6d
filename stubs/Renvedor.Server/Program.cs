// Stand-in for the web services the app calls: the medical wiki (MediaWiki api.php and its app-api),
// the newsletter backend and the WordPress portal. It answers from its own small data in data/:
// searches really search the stored articles, the article of the day is worked out for every day
// of the year, sign-ups are recorded. Start: dotnet run --project stubs/Renvedor.Server -- --urls http://127.0.0.1:5080
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Renvedor.Server
{
    public static class Program
    {
        public static void Main(string[] args) => Create(args).Run();

        public static WebApplication Create(params string[] args)
        {
            var data = Path.Combine(AppContext.BaseDirectory, "data");
            var articles = Directory.GetFiles(Path.Combine(data, "articles"), "*.html").OrderBy(f => f)
                .Select(f => (Name: Path.GetFileNameWithoutExtension(f), Html: File.ReadAllText(f))).ToList();
            var subscribers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string Title(string name) => name.Replace('_', ' ');
            string Origin(HttpRequest r) => $"{r.Scheme}://{r.Host}";

            var app = WebApplication.CreateBuilder(args).Build();

            IResult Wiki(HttpRequest request)
            {
                var q = request.Query;
                if (q["action"] == "query" && q["list"] == "search")
                {
                    string term = q["srsearch"];
                    int limit = int.TryParse(q["srlimit"], out var l) ? l : 10, offset = int.TryParse(q["sroffset"], out var o) ? o : 0;
                    // Only substring matches in the title or the tag-stripped HTML count, title
                    // hits first, and each hit carries just its title; MediaWiki ranks results
                    // with its search index and by default adds fields such as snippet and size.
                    var found = articles
                        .Where(a => Title(a.Name).Contains(term, StringComparison.OrdinalIgnoreCase)
                            || Regex.Replace(a.Html, "<[^>]+>", " ").Contains(term, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(a => Title(a.Name).Contains(term, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                        .Skip(offset).Take(limit).Select(a => new { title = Title(a.Name) });
                    return Results.Json(new { query = new { search = found } });
                }
                if (q["action"] == "parse")
                {
                    // Lookup ignores case throughout, whereas MediaWiki titles differ by case
                    // after the first letter.
                    var page = q["page"].ToString().Replace(' ', '_');
                    var article = articles.FirstOrDefault(a => a.Name.Equals(page, StringComparison.OrdinalIgnoreCase));
                    if (article.Name == null) return Results.Json(new { error = new { code = "missingtitle", info = "The page you specified doesn't exist." } });
                    return Results.Json(new { parse = new { title = Title(article.Name), text = new Dictionary<string, string> { ["*"] = article.Html } } });
                }
                return Results.Json(new { error = new { code = "badvalue", info = "Unrecognized action." } });
            }
            app.MapGet("/api.php", Wiki);

            app.MapGet("/app-api/article-of-the-day.json", (HttpRequest request) =>
            {
                var year = DateTime.Today.Year;
                return Results.Json(Enumerable.Range(0, DateTime.IsLeapYear(year) ? 366 : 365).Select(day =>
                {
                    var article = articles[day % articles.Count];
                    return new { date = new DateTime(year, 1, 1).AddDays(day).ToString("dd/MM/yyyy"), title = Title(article.Name), url = $"{Origin(request)}/{article.Name}" };
                }));
            });

            app.MapGet("/app-api/body-cats-pages.json", (HttpRequest request) =>
            {
                var menu = JsonNode.Parse(File.ReadAllText(Path.Combine(data, "body-cats-pages.json")));
                foreach (var page in menu.AsObject().SelectMany(area => area.Value.AsObject()).SelectMany(part => part.Value.AsObject()))
                {
                    page.Value["url"] = Origin(request) + page.Value["url"];
                }
                return Results.Text(menu.ToJsonString(), "application/json");
            });

            app.MapGet("/app-api/promo.php", () => Results.Content(File.ReadAllText(Path.Combine(data, "promo.html")), "text/html"));
            app.MapGet("/app-api/onboarding.json", () => Results.Text(File.ReadAllText(Path.Combine(data, "onboarding.json")), "application/json"));

            app.MapPost("/app-api/subscribe.php", (HttpRequest request) =>
            {
                string email = request.Form["email"];
                lock (subscribers)
                {
                    return subscribers.Add(email) ? Results.Text("success") : Results.Text($"The address {email} is already subscribed.");
                }
            });

            app.MapGet("/wp-json/wp/v2/pages/{id:int}", (int id) =>
            {
                var file = Path.Combine(data, "pages", id + ".html");
                // The WordPress REST API answers with many page fields and, for an unknown id, a
                // JSON error body; here only content.rendered is sent, and a missing file gives an
                // empty 404.
                return File.Exists(file) ? Results.Json(new { content = new { rendered = File.ReadAllText(file) } }) : Results.NotFound();
            });

            app.MapGet("/images/{name}", (string name) =>
            {
                var file = Path.Combine(data, "images", Path.GetFileName(name));
                return File.Exists(file) ? Results.File(file, "image/png") : Results.NotFound();
            });
            return app;
        }
    }
}
