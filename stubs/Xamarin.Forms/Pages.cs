// Stand-in for Xamarin.Forms: pages with their lifecycle and dialogs, the application with its
// properties file, Shell navigation, and the main thread's loop.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    /// <summary>A dialog that the page has opened and the user has not answered yet.</summary>
    public sealed class Dialog
    {
        internal Dialog(string title, string message, string[] buttons) { Title = title; Message = message; Buttons = buttons; }
        public string Title { get; }
        public string Message { get; }
        public string[] Buttons { get; }
        internal readonly TaskCompletionSource<string> Answer = new TaskCompletionSource<string>();
    }

    public class Page : VisualElement
    {
        internal static readonly List<Dialog> Dialogs = new List<Dialog>();
        private bool appeared;
        private bool sized;

        public string Title { get; set; }
        public Thickness Padding { get; set; }

        protected virtual void OnAppearing() { }
        protected virtual void OnDisappearing() { }
        protected virtual void OnSizeAllocated(double width, double height) { }
        protected virtual bool OnBackButtonPressed() => false;
        public bool SendBackButtonPressed() => OnBackButtonPressed();

        public IPlatformElementConfiguration<T, Page> On<T>() where T : IConfigPlatform => new PlatformConfiguration<T, Page>();

        internal virtual Page Shown => this;

        /// <summary>
        /// Unlike Xamarin.Forms, which sizes a page from the device's screen and its layout and may
        /// call OnSizeAllocated again later, this stub gives the page and every element under it a
        /// fixed 411 by 797. It does this once, on the first appearance, after OnAppearing.
        /// </summary>
        internal virtual void SendAppearing()
        {
            if (appeared) return;
            appeared = true;
            OnAppearing();
            if (!sized)
            {
                sized = true;
                Size(this, 411, 797);
                OnSizeAllocated(411, 797);
            }
        }

        internal virtual void SendDisappearing()
        {
            if (!appeared) return;
            appeared = false;
            OnDisappearing();
        }

        /// <summary>Nothing is laid out: every element takes the screen's size.</summary>
        private static void Size(Element element, double width, double height)
        {
            if (element is VisualElement v) { v.Width = width; v.Height = height; }
            foreach (var kid in element.Kids) Size(kid, width, height);
        }

        public Task DisplayAlert(string title, string message, string cancel) => Open(title, message, cancel);

        public async Task<bool> DisplayAlert(string title, string message, string accept, string cancel) =>
            await Open(title, message, accept, cancel) == accept;

        public Task<string> DisplayActionSheet(string title, string cancel, string destruction, params string[] buttons) =>
            Open(title, null, buttons.Concat(new[] { destruction, cancel }).Where(b => b != null).ToArray());

        /// <summary>
        /// Unlike Xamarin.Forms, no dialog is shown. The dialog is queued in Dialogs, and the
        /// returned task finishes only when something sets its Answer.
        /// </summary>
        private static Task<string> Open(string title, string message, params string[] buttons)
        {
            var dialog = new Dialog(title, message, buttons);
            lock (Dialogs) Dialogs.Add(dialog);
            return dialog.Answer.Task;
        }
    }

    [ContentProperty("Content")]
    public class ContentPage : Page
    {
        private View content;
        public View Content { get => content; set { content = value; Adopt(value); } }
        internal override IEnumerable<Element> Kids => new Element[] { content }.Where(c => c != null);
    }

    public class Application : Element
    {
        private Page mainPage;
        internal static event Action<Page, Page> MainPageChanged;

        public Application()
        {
            Current = this;
            Properties = LoadProperties();
        }

        public static Application Current { get; set; }
        public IDictionary<string, object> Properties { get; }
        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();
        /// <summary>
        /// Always Light in this stub, unlike Xamarin.Forms, which follows the device's theme.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public Page MainPage
        {
            get => mainPage;
            set
            {
                var old = mainPage;
                mainPage = value;
                Adopt(value);
                MainPageChanged?.Invoke(old, value);
            }
        }

        protected virtual void OnStart() { }
        protected virtual void OnSleep() { }
        protected virtual void OnResume() { }
        internal void SendStart() => OnStart();

        internal void SendSleep()
        {
            OnSleep();
            SavePropertiesAsync().Wait();
        }

        private string PropertiesPath => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            GetType().Assembly.GetName().Name, "properties.json");

        /// <summary>Writes the properties with each value's type, to be read back at the next start.</summary>
        public Task SavePropertiesAsync()
        {
            var stored = Properties.ToDictionary(p => p.Key, p => p.Value == null
                ? new string[] { null, null }
                : new[] { p.Value.GetType().FullName, Convert.ToString(p.Value, CultureInfo.InvariantCulture) });
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(PropertiesPath));
            File.WriteAllText(PropertiesPath, JsonSerializer.Serialize(stored));
            return Task.CompletedTask;
        }

        private Dictionary<string, object> LoadProperties()
        {
            var properties = new Dictionary<string, object>();
            if (!File.Exists(PropertiesPath)) return properties;
            // Each value is stored as its type name and its invariant text. Only values that
            // Convert.ChangeType can rebuild from text, with a type that Type.GetType finds, come
            // back. Any other stored value makes loading throw, so the Application constructor
            // throws too.
            foreach (var p in JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(PropertiesPath)))
            {
                properties[p.Key] = p.Value[0] == null ? null
                    : Convert.ChangeType(p.Value[1], Type.GetType(p.Value[0]), CultureInfo.InvariantCulture);
            }
            return properties;
        }
    }

    public static class Routing
    {
        internal static readonly Dictionary<string, Type> Routes = new Dictionary<string, Type>();
        public static void RegisterRoute(string route, Type type) => Routes[route] = type;
    }

    public class ShellNavigationState
    {
        public ShellNavigationState(string location) { Location = new Uri(location, UriKind.Relative); }
        public Uri Location { get; }
    }

    public class ShellNavigatedEventArgs : EventArgs
    {
        public ShellNavigatedEventArgs(ShellNavigationState current) { Current = current; }
        public ShellNavigationState Current { get; }
    }

    public class ShellSection : Element
    {
        internal readonly List<Page> Stack = new List<Page>();
        public string Title { get; set; }
        public string Route { get; set; }
        internal override IEnumerable<Element> Kids => Stack;
    }

    public class ShellContent : ShellSection
    {
        public DataTemplate ContentTemplate { get; set; }
    }

    [ContentProperty("Items")]
    public class ShellItem : Element
    {
        private ShellSection currentItem;
        public ShellItem() { Items = new ElementCollection<ShellSection>(this); }
        public IList<ShellSection> Items { get; }
        internal override IEnumerable<Element> Kids => Items;

        public ShellSection CurrentItem
        {
            get => currentItem ?? Items.FirstOrDefault();
            set => (Parent as Shell)?.ShowSection(value);
        }

        internal void SetCurrent(ShellSection section) => currentItem = section;
    }

    public class TabBar : ShellItem { }

    public sealed class ShellNavigation
    {
        private readonly Shell shell;
        internal ShellNavigation(Shell shell) { this.shell = shell; }
        public IReadOnlyList<Page> NavigationStack => shell.CurrentItem?.CurrentItem?.Stack ?? new List<Page>();
    }

    [ContentProperty("Items")]
    public class Shell : Page
    {
        private bool shown;

        public Shell()
        {
            Items = new ElementCollection<ShellItem>(this);
            Navigation = new ShellNavigation(this);
        }

        public static Shell Current => Application.Current?.MainPage as Shell;
        public IList<ShellItem> Items { get; }
        /// <summary>
        /// Always the first item, unlike Xamarin.Forms, where Shell.CurrentItem can be set to
        /// switch items. Because of this, "//" routes below are looked up only among this item's
        /// sections.
        /// </summary>
        public ShellItem CurrentItem => Items.FirstOrDefault();
        public ShellNavigation Navigation { get; }
        internal override IEnumerable<Element> Kids => Items;
        internal override Page Shown => CurrentItem?.CurrentItem?.Stack.LastOrDefault();

        protected virtual void OnNavigated(ShellNavigatedEventArgs args) { }

        protected override bool OnBackButtonPressed()
        {
            if (Navigation.NavigationStack.Count > 1)
            {
                GoToAsync("..");
                return true;
            }
            return false;
        }

        internal override void SendAppearing()
        {
            if (!shown)
            {
                shown = true;
                ShowSection(CurrentItem.CurrentItem);
                return;
            }
            Shown?.SendAppearing();
        }

        internal override void SendDisappearing() => Shown?.SendDisappearing();

        internal void ShowSection(ShellSection section)
        {
            Shown?.SendDisappearing();
            CurrentItem.SetCurrent(section);
            if (!section.Stack.Any())
            {
                section.Stack.Add((Page)((ShellContent)section).ContentTemplate.CreateContent());
                section.Adopt(section.Stack[0]);
            }
            Shown.SendAppearing();
            Navigated();
        }

        private void Navigated()
        {
            var section = CurrentItem.CurrentItem;
            var location = "//" + section.Route + string.Concat(section.Stack.Skip(1).Select(p => "/" + p.GetType().Name));
            OnNavigated(new ShellNavigatedEventArgs(new ShellNavigationState(location)));
        }

        /// <summary>
        /// Unlike Xamarin.Forms, navigation is already done when the task is returned, with no
        /// animation. ".." with a single page on the stack does nothing. Query values reach the new
        /// page, made by its parameterless constructor, only through a matching QueryProperty
        /// attribute, URL-decoded.
        /// </summary>
        public Task GoToAsync(string state)
        {
            var parts = state.Split('?', 2);
            var route = parts[0];
            var section = CurrentItem.CurrentItem;
            if (route.StartsWith("//"))
            {
                ShowSection(CurrentItem.Items.First(s => s.Route == route.Substring(2)));
            }
            else if (route == "..")
            {
                if (section.Stack.Count < 2) return Task.CompletedTask;
                var top = section.Stack.Last();
                top.SendDisappearing();
                section.Stack.Remove(top);
                Shown.SendAppearing();
                Navigated();
            }
            else
            {
                if (!Routing.Routes.TryGetValue(route, out var type)) throw new ArgumentException($"unable to figure out route for: {state}");
                var page = (Page)Activator.CreateInstance(type);
                foreach (var pair in parts.Length > 1 ? parts[1].Split('&') : new string[0])
                {
                    var kv = pair.Split('=', 2);
                    var query = type.GetCustomAttributes<QueryPropertyAttribute>().FirstOrDefault(q => q.QueryId == kv[0]);
                    if (query != null) type.GetProperty(query.Name).SetValue(page, WebUtility.UrlDecode(kv.Length > 1 ? kv[1] : ""));
                }
                Shown.SendDisappearing();
                section.Stack.Add(page);
                section.Adopt(page);
                page.SendAppearing();
                Navigated();
            }
            return Task.CompletedTask;
        }
    }

    /// <summary>The main thread: one loop that runs what is posted to it, in order.</summary>
    public sealed class UiLoop : SynchronizationContext
    {
        private readonly BlockingCollection<(SendOrPostCallback, object)> queue = new BlockingCollection<(SendOrPostCallback, object)>();
        private readonly Thread thread;

        public UiLoop()
        {
            Current = this;
            thread = new Thread(Run) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        public static new UiLoop Current { get; private set; }

        /// <summary>What the app threw and nothing caught: on a phone, each would end the app.</summary>
        public List<Exception> Unhandled { get; } = new List<Exception>();

        private void Run()
        {
            SetSynchronizationContext(this);
            foreach (var (callback, state) in queue.GetConsumingEnumerable())
            {
                try
                {
                    callback(state);
                }
                catch (Exception ex)
                {
                    lock (Unhandled) Unhandled.Add(ex);
                    Console.Error.WriteLine("[unhandled] " + ex);
                }
            }
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            if (!queue.IsAddingCompleted) queue.TryAdd((d, state));
        }
        public override SynchronizationContext CreateCopy() => this;
        public void Stop() => queue.CompleteAdding();

        public T Invoke<T>(Func<T> func)
        {
            if (Thread.CurrentThread == thread) return func();
            var done = new TaskCompletionSource<T>();
            Post(_ =>
            {
                try { done.SetResult(func()); }
                catch (Exception ex) { done.SetException(ex); }
            }, null);
            return done.Task.GetAwaiter().GetResult();
        }
    }
}
