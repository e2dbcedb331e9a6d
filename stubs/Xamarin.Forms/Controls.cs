// Stand-in for Xamarin.Forms: the views, layouts and gestures that the app uses, each holding the
// state a renderer would show and raising the events a renderer would raise.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    [ContentProperty("Content")]
    public class ContentView : View
    {
        private View content;
        public View Content { get => content; set { content = value; Adopt(value); } }
        internal override IEnumerable<Element> Kids => base.Kids.Concat(new Element[] { content }.Where(c => c != null));
    }

    public class Frame : ContentView { }

    public class ScrollView : ContentView { }

    [ContentProperty("Children")]
    public class Layout : View
    {
        private IEnumerable itemsSource;
        internal DataTemplate ItemTemplate;

        public Layout() { Children = new ElementCollection<View>(this); }
        public IList<View> Children { get; }
        internal override IEnumerable<Element> Kids => base.Kids.Concat(Children);

        internal IEnumerable ItemsSource
        {
            get => itemsSource;
            set
            {
                if (itemsSource is INotifyCollectionChanged old) old.CollectionChanged -= OnItemsChanged;
                itemsSource = value;
                if (value is INotifyCollectionChanged changing) changing.CollectionChanged += OnItemsChanged;
                MakeChildren();
            }
        }

        /// <summary>
        /// Every change rebuilds all children from the template, so existing views are replaced by
        /// new ones; Xamarin.Forms adds, removes or moves only the changed items.
        /// </summary>
        private void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e) => MakeChildren();

        internal void MakeChildren()
        {
            if (ItemTemplate == null) return;
            Children.Clear();
            foreach (var item in itemsSource?.Cast<object>().ToList() ?? new List<object>())
            {
                var view = (View)ItemTemplate.CreateContent();
                view.BindingContext = item;
                Children.Add(view);
            }
        }
    }

    public class StackLayout : Layout
    {
        public StackOrientation Orientation { get; set; }
    }

    public class Grid : Layout { }

    public class RelativeLayout : Layout { }

    public static class BindableLayout
    {
        public static void SetItemsSource(BindableObject b, IEnumerable value) => ((Layout)b).ItemsSource = value;

        public static void SetItemTemplate(BindableObject b, DataTemplate value)
        {
            ((Layout)b).ItemTemplate = value;
            ((Layout)b).MakeChildren();
        }
    }

    public class Label : View
    {
        public string Text { get; set; }
        public string FontFamily { get; set; }
    }

    public class Button : View
    {
        public string Text { get; set; }
        public event EventHandler Clicked;
        internal void SendClicked() => Clicked?.Invoke(this, EventArgs.Empty);
    }

    public class ImageButton : View
    {
        public ImageSource Source { get; set; }
        public event EventHandler Clicked;
        internal void SendClicked() => Clicked?.Invoke(this, EventArgs.Empty);
    }

    public class Image : View
    {
        public ImageSource Source { get; set; }
    }

    public class ActivityIndicator : View
    {
        public bool IsRunning { get; set; }
    }

    public class BoxView : View { }

    public class Path : View { }

    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(string oldTextValue, string newTextValue) { OldTextValue = oldTextValue; NewTextValue = newTextValue; }
        public string OldTextValue { get; }
        public string NewTextValue { get; }
    }

    public class Entry : View
    {
        private string text;
        public string Placeholder { get; set; }
        public Color TextColor { get; set; }
        public Color PlaceholderColor { get; set; }
        public event EventHandler<TextChangedEventArgs> TextChanged;

        public string Text
        {
            get => text;
            set
            {
                var old = text;
                text = value;
                if (old != value) TextChanged?.Invoke(this, new TextChangedEventArgs(old, value));
            }
        }
    }

    public class ToggledEventArgs : EventArgs
    {
        public ToggledEventArgs(bool value) { Value = value; }
        public bool Value { get; }
    }

    public class Switch : View
    {
        private bool isToggled;
        public event EventHandler<ToggledEventArgs> Toggled;

        public bool IsToggled
        {
            get => isToggled;
            set
            {
                if (isToggled == value) return;
                isToggled = value;
                Toggled?.Invoke(this, new ToggledEventArgs(value));
            }
        }
    }

    public class Picker : View
    {
        private int selectedIndex = -1;
        public IList<string> Items { get; } = new List<string>();
        public event EventHandler SelectedIndexChanged;

        public int SelectedIndex
        {
            get => selectedIndex;
            set
            {
                // Any index is stored as given; Xamarin.Forms clamps it between -1 and the last
                // item, so here an out-of-range index leaves SelectedItem null.
                if (selectedIndex == value) return;
                selectedIndex = value;
                SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public object SelectedItem
        {
            get => selectedIndex >= 0 && selectedIndex < Items.Count ? Items[selectedIndex] : null;
            set => SelectedIndex = Items.IndexOf(value as string);
        }
    }

    public class TappedEventArgs : EventArgs
    {
        public TappedEventArgs(object parameter) { Parameter = parameter; }
        public object Parameter { get; }
    }

    public class TapGestureRecognizer : Element, IGestureRecognizer
    {
        public object CommandParameter { get; set; }
        public int NumberOfTapsRequired { get; set; } = 1;
        public event EventHandler Tapped;
        /// <summary>
        /// NumberOfTapsRequired is ignored: each call raises Tapped once, even where Xamarin.Forms
        /// would wait for two taps.
        /// </summary>
        internal void SendTapped(View view) => Tapped?.Invoke(view, new TappedEventArgs(CommandParameter));
    }

    public class MenuItem : Element
    {
        public string Text { get; set; }
        public object CommandParameter { get; set; }
    }

    public class SwipeItem : MenuItem
    {
        public event EventHandler Invoked;
        internal void SendInvoked() => Invoked?.Invoke(this, EventArgs.Empty);
    }

    [ContentProperty("Items")]
    public class SwipeItems : Element
    {
        public SwipeItems() { Items = new ElementCollection<SwipeItem>(this); }
        public IList<SwipeItem> Items { get; }
        internal override IEnumerable<Element> Kids => Items;
    }

    public class SwipeView : ContentView
    {
        private SwipeItems rightItems;
        public SwipeItems RightItems { get => rightItems; set { rightItems = value; Adopt(value); } }
        internal override IEnumerable<Element> Kids => base.Kids.Concat(new Element[] { rightItems }.Where(i => i != null));
    }

    public abstract class WebViewSource : Element { }

    public class HtmlWebViewSource : WebViewSource
    {
        public string Html { get; set; }
        public string BaseUrl { get; set; }
    }

    public class WebNavigatingEventArgs : EventArgs
    {
        public WebNavigatingEventArgs(string url) { Url = url; }
        public string Url { get; }
        public bool Cancel { get; set; }
    }

    public class WebView : View
    {
        public WebViewSource Source { get; set; }
        public event EventHandler<WebNavigatingEventArgs> Navigating;

        /// <summary>No script engine runs here: every script answers null.</summary>
        public Task<string> EvaluateJavaScriptAsync(string script) => Task.FromResult<string>(null);

        internal WebNavigatingEventArgs SendNavigating(string url)
        {
            var args = new WebNavigatingEventArgs(url);
            Navigating?.Invoke(this, args);
            return args;
        }
    }

    public class SelectedItemChangedEventArgs : EventArgs
    {
        public SelectedItemChangedEventArgs(object selectedItem, int selectedItemIndex) { SelectedItem = selectedItem; SelectedItemIndex = selectedItemIndex; }
        public object SelectedItem { get; }
        public int SelectedItemIndex { get; }
    }

    /// <summary>A list: a row per item, made from the item template, following the collection.</summary>
    public class ListView : Layout
    {
        public event EventHandler<SelectedItemChangedEventArgs> ItemSelected;
        public new IEnumerable ItemsSource { get => base.ItemsSource; set => base.ItemsSource = value; }
        /// <summary>
        /// Rows here are the template's views, made at once for every item; a Xamarin.Forms
        /// ListView template makes cells and realizes them as they scroll into view.
        /// </summary>
        public new DataTemplate ItemTemplate { get => base.ItemTemplate; set { base.ItemTemplate = value; MakeChildren(); } }

        /// <summary>
        /// Raises ItemSelected on every call and keeps no selected item, so picking the same row
        /// twice raises it twice; Xamarin.Forms raises it only when the selection changes.
        /// </summary>
        internal void SendItemSelected(View row) => ItemSelected?.Invoke(this, new SelectedItemChangedEventArgs(row.BindingContext, Children.IndexOf(row)));
    }
}

namespace Xamarin.Forms
{
    public class SearchBar : View { }
}
