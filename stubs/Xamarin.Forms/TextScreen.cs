// Stand-in for a platform renderer: the host of this machine. It prints the page in view as text and
// turns typed commands into the input a renderer would hand to the app (taps, clicks, typing, toggles,
// picks, swipe items, web view links and scrolling, tabs, the back button, answers to dialogs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;

namespace Xamarin.Forms.Platform.Terminal
{
    public sealed class TextScreen
    {
        public const string Help = "commands: tap N|text, type [N] text, toggle N, pick N item, swipe N [item], link N, scroll Y, tab Name, back, answer text, wait [seconds], show, quit";
        private static readonly Dictionary<string, string> Icons = new Dictionary<string, string>
        {
            { "\uf004", "heart" }, { "\uf04b", "play" }, { "\uf04c", "pause" }, { "\uf14d", "share" }, { "\uf03a", "contents" }
        };

        private readonly List<(Element Target, string Line)> targets = new List<(Element, string)>();
        private readonly List<(WebView View, string Href)> links = new List<(WebView, string)>();

        public TextScreen(Func<Application> start)
        {
            Loop = new UiLoop();
            lock (Page.Dialogs) Page.Dialogs.Clear();
            Application.MainPageChanged += OnMainPageChanged;
            App = Loop.Invoke(() =>
            {
                var app = start();
                app.SendStart();
                app.MainPage?.SendAppearing();
                return app;
            });
        }

        public UiLoop Loop { get; }
        public Application App { get; }

        private void OnMainPageChanged(Page old, Page page)
        {
            if (App == null) return;
            old?.SendDisappearing();
            page?.SendAppearing();
        }

        /// <summary>Runs the text screen on standard input and output until quit.</summary>
        public static void Run(Func<Application> start)
        {
            var screen = new TextScreen(start);
            Console.WriteLine(Help);
            Thread.Sleep(1000);
            Console.WriteLine(screen.Render());
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var said = screen.Do(line);
                if (said != null) Console.WriteLine(said);
                if (line.Trim() == "quit" || said == "The app closes.") break;
                Thread.Sleep(500);
                Console.WriteLine(screen.Render());
            }
            screen.Stop();
        }

        /// <summary>Puts the app to sleep (saving its properties) and ends the main loop.</summary>
        public void Stop()
        {
            Application.MainPageChanged -= OnMainPageChanged;
            Loop.Invoke(() => { App.SendSleep(); return 0; });
            Loop.Stop();
        }

        /// <summary>Waits until the screen shows the text; returns the screen.</summary>
        public string WaitFor(string text, int seconds = 15)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            string screen;
            while (!(screen = Render()).Contains(text, StringComparison.OrdinalIgnoreCase))
            {
                if (DateTime.UtcNow > until) throw new TimeoutException($"'{text}' not shown; the screen:\n{screen}");
                Thread.Sleep(100);
            }
            return screen;
        }

        public string Render() => Loop.Invoke(() =>
        {
            targets.Clear();
            links.Clear();
            var lines = new List<string>();
            var page = App.MainPage?.Shown;
            if (App.MainPage is Shell shell)
            {
                lines.Add("tabs: " + string.Join(" ", shell.CurrentItem.Items.Select(s => s == shell.CurrentItem.CurrentItem ? $"[{s.Title}]" : s.Title)));
            }
            if (page == null) return string.Join("\n", lines);
            lines.Add($"== {page.Title} ==");
            Walk(page, lines);
            lock (Page.Dialogs)
            {
                foreach (var dialog in Page.Dialogs)
                {
                    lines.Add($"-- {dialog.Title} -- {dialog.Message}");
                    lines.Add("answer: " + string.Join(" / ", dialog.Buttons));
                }
            }
            return string.Join("\n", lines.Where(l => !string.IsNullOrWhiteSpace(l)));
        });

        private static bool Shows(Element e) =>
            !(e is VisualElement v) || v.IsVisible && !(v.Height > 0 && v.TranslationY <= -v.Height);

        private string Target(Element e, string text)
        {
            targets.Add((e, text));
            return $"[{targets.Count}] {text}";
        }

        private void Walk(Element e, List<string> lines)
        {
            if (!Shows(e)) return;
            var tappable = e is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any()
                || e.Parent is ListView;
            switch (e)
            {
                case Label label:
                    lines.Add(tappable ? Target(e, Describe(label)) : Describe(label));
                    return;
                case Button button:
                    lines.Add(Target(e, $"<{button.Text}>"));
                    return;
                case ImageButton imageButton:
                    lines.Add(Target(e, $"<image button {imageButton.Source}>"));
                    return;
                case Image image:
                    if (image.Source != null) lines.Add(tappable ? Target(e, $"image: {image.Source}") : $"image: {image.Source}");
                    return;
                case Entry entry:
                    lines.Add(Target(e, $"entry: \"{entry.Text}\" ({entry.Placeholder})"));
                    return;
                case Switch toggle:
                    lines.Add(Target(e, $"switch: {(toggle.IsToggled ? "on" : "off")}"));
                    return;
                case Picker picker:
                    lines.Add(Target(e, $"picker: {picker.SelectedItem} ({string.Join(" | ", picker.Items)})"));
                    return;
                case ActivityIndicator busy:
                    if (busy.IsRunning) lines.Add("(busy)");
                    return;
                case WebView web:
                    if (web.Source is HtmlWebViewSource html) lines.Add(Document(web, html));
                    return;
                case SwipeView swipe when swipe.RightItems != null && swipe.IsEnabled:
                    lines.Add(Target(e, "swipe: " + string.Join(", ", swipe.RightItems.Items.Select(i => i.Text))));
                    break;
            }
            if (tappable)
            {
                var texts = new List<string>();
                foreach (var kid in e.Kids.OfType<VisualElement>()) Walk(kid, texts);
                lines.Add(Target(e, string.Join(" ", texts.Select(t => Regex.Replace(t, @"^\[\d+\] ", "")))));
                return;
            }
            foreach (var kid in e.Kids.OfType<VisualElement>()) Walk(kid, lines);
        }

        private static string Describe(Label label)
        {
            var text = label.Text ?? "";
            if (text.Length != 1 || text[0] < '\ue000' || text[0] > '\uf8ff') return text;
            var family = label.FontFamily?.Replace("FontAwesome", "").ToLowerInvariant();
            return $"[{(Icons.TryGetValue(text, out var name) ? name : "icon")} {family}]";
        }

        private string Document(WebView web, HtmlWebViewSource source)
        {
            var document = new HtmlParser().ParseDocument(source.Html ?? "");
            var text = new StringBuilder();
            void Add(INode node)
            {
                if (node is IText t) { text.Append(Regex.Replace(t.Data, @"\s+", " ")); return; }
                if (!(node is IElement el) || el.LocalName is "style" or "script" or "meta" or "link"
                    || (el.GetAttribute("style") ?? "").Replace(" ", "").Contains("display:none")) return;
                var block = Regex.IsMatch(el.LocalName, "^(p|div|h[1-6]|li|tr|br|table|ul|ol|iframe)$");
                if (block) text.Append('\n');
                if (el.LocalName == "img") text.Append($"[image {el.GetAttribute("src")?.Split(',')[0]}]");
                if (el.LocalName == "iframe") text.Append($"[frame {el.GetAttribute("src")}]");
                foreach (var child in el.ChildNodes) Add(child);
                if (el.LocalName == "a" && el.HasAttribute("href"))
                {
                    links.Add((web, el.GetAttribute("href")));
                    text.Append($" [L{links.Count}]");
                }
                if (block) text.Append('\n');
            }
            Add(document.Body);
            return "| " + Regex.Replace(text.ToString().Trim(), @"\s*\n\s*", "\n| ");
        }

        /// <summary>Does one command as the user's input; returns what the screen says back, if anything.</summary>
        public string Do(string command)
        {
            Render();
            var words = command.Trim().Split(' ', 2);
            var arg = words.Length > 1 ? words[1].Trim() : "";
            return Loop.Invoke(() =>
            {
                switch (words[0])
                {
                    case "tap":
                        var target = Find(arg);
                        if (target is Button button) button.SendClicked();
                        else if (target is ImageButton imageButton) imageButton.SendClicked();
                        else if (target is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
                        {
                            foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList()) tap.SendTapped(view);
                        }
                        else if (target?.Parent is ListView list) list.SendItemSelected((View)target);
                        else return $"nothing to tap: {arg}";
                        return null;
                    case "type":
                        var parts = arg.Split(' ', 2);
                        var numbered = int.TryParse(parts[0], out _);
                        var entry = (numbered ? Find(parts[0]) : targets.Select(t => t.Target).FirstOrDefault(t => t is Entry)) as Entry;
                        if (entry == null) return "no entry";
                        entry.Text = numbered ? (parts.Length > 1 ? parts[1] : "") : arg;
                        return null;
                    case "toggle":
                        if (!(Find(arg) is Switch toggle)) return "no switch";
                        toggle.IsToggled = !toggle.IsToggled;
                        return null;
                    case "pick":
                        var pick = arg.Split(' ', 2);
                        if (!(Find(pick[0]) is Picker picker) || pick.Length < 2) return "pick N item";
                        picker.SelectedIndex = int.TryParse(pick[1], out var index) ? index : picker.Items.IndexOf(pick[1]);
                        return null;
                    case "swipe":
                        var swipeArgs = arg.Split(' ', 2);
                        if (!(Find(swipeArgs[0]) is SwipeView swipe)) return "no swipe view";
                        var item = swipe.RightItems.Items.FirstOrDefault(i => swipeArgs.Length < 2 || i.Text == swipeArgs[1]);
                        item?.SendInvoked();
                        return null;
                    case "link":
                        if (!int.TryParse(arg, out var number) || number < 1 || number > links.Count) return "no such link";
                        var (web, href) = links[number - 1];
                        var baseUrl = (web.Source as HtmlWebViewSource)?.BaseUrl;
                        var url = Uri.TryCreate(href, UriKind.Absolute, out _) || string.IsNullOrEmpty(baseUrl) ? href : new Uri(new Uri(baseUrl), href).ToString();
                        return web.SendNavigating(url).Cancel ? null : $"the web view goes to {url}";
                    case "scroll":
                        var scrolled = Visible(App.MainPage?.Shown).OfType<WebView>().FirstOrDefault();
                        scrolled?.GetType().GetMethod("RaiseScrollPositionUpdated")?.Invoke(scrolled, new object[] { 0, int.Parse(arg) });
                        return null;
                    case "tab":
                        var shell = (Shell)App.MainPage;
                        shell.CurrentItem.CurrentItem = shell.CurrentItem.Items.First(s => string.Equals(s.Title, arg, StringComparison.OrdinalIgnoreCase));
                        return null;
                    case "back":
                        return App.MainPage.SendBackButtonPressed() ? null : "The app closes.";
                    case "answer":
                        Dialog dialog;
                        lock (Page.Dialogs) dialog = Page.Dialogs.FirstOrDefault();
                        var answer = dialog?.Buttons.FirstOrDefault(b => string.Equals(b, arg, StringComparison.OrdinalIgnoreCase));
                        if (answer == null) return "no such answer";
                        lock (Page.Dialogs) Page.Dialogs.Remove(dialog);
                        dialog.Answer.SetResult(answer);
                        return null;
                    case "wait":
                        return null;
                    case "show":
                    case "quit":
                    case "":
                        return null;
                    default:
                        return Help;
                }
            }) ?? Wait(words[0] == "wait" ? arg : null);
        }

        private static string Wait(string seconds)
        {
            if (seconds != null) Thread.Sleep(TimeSpan.FromSeconds(double.TryParse(seconds, out var s) ? s : 1));
            return null;
        }

        private static IEnumerable<Element> Visible(Element e) =>
            e == null || !Shows(e) ? Enumerable.Empty<Element>() : new[] { e }.Concat(e.Kids.SelectMany(Visible));

        private Element Find(string what) => int.TryParse(what, out var n)
            ? (n >= 1 && n <= targets.Count ? targets[n - 1].Target : null)
            : targets.FirstOrDefault(t => t.Line.Contains(what, StringComparison.OrdinalIgnoreCase)).Target;
    }
}
