// Stand-in for Xamarin.Forms: bindable objects, bindings, the element tree and the basic types.
// Nothing is laid out or drawn; layout and look values given in XAML are kept as given (Kept).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public delegate void BindingPropertyChangedDelegate(BindableObject bindable, object oldValue, object newValue);

    public sealed class BindableProperty
    {
        public string PropertyName { get; private set; }
        internal object DefaultValue;
        internal BindingPropertyChangedDelegate Changed;

        public static BindableProperty Create(string propertyName, Type returnType, Type declaringType, object defaultValue = null,
            BindingPropertyChangedDelegate propertyChanged = null) => new BindableProperty
            {
                PropertyName = propertyName,
                DefaultValue = defaultValue ?? (returnType.IsValueType ? Activator.CreateInstance(returnType) : null),
                Changed = propertyChanged
            };
    }

    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    public sealed class Binding
    {
        public string Path { get; set; } = ".";
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
        public string StringFormat { get; set; }
    }

    /// <summary>A one-way binding of one target, following the source's INotifyPropertyChanged.</summary>
    internal sealed class BindingExpression
    {
        private readonly Binding binding;
        private readonly Type targetType;
        private readonly Action<object> set;
        private INotifyPropertyChanged source;

        public BindingExpression(Binding binding, Type targetType, Action<object> set)
        {
            this.binding = binding;
            this.targetType = targetType;
            this.set = set;
        }

        public void Apply(object context)
        {
            if (source != null) source.PropertyChanged -= OnSourceChanged;
            source = context as INotifyPropertyChanged;
            if (source != null) source.PropertyChanged += OnSourceChanged;
            if (context != null) Update(context);
        }

        private void OnSourceChanged(object sender, PropertyChangedEventArgs e)
        {
            var first = binding.Path.Split('.')[0];
            // Only the context object is watched: for a path A.B, a change to B raised by the
            // object held in A is not seen, whereas Xamarin.Forms listens at each step of the
            // path.
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == first || binding.Path == ".") Update(sender);
        }

        private void Update(object context)
        {
            object value = context;
            if (binding.Path != ".")
            {
                foreach (var part in binding.Path.Split('.'))
                {
                    if (value == null) return;
                    value = value.GetType().GetProperty(part)?.GetValue(value);
                }
            }
            if (binding.Converter != null) value = binding.Converter.Convert(value, targetType, binding.ConverterParameter, CultureInfo.CurrentCulture);
            if (binding.StringFormat != null) value = string.Format(binding.StringFormat, value);
            if (value == null && targetType.IsValueType) return;
            if (value is string s && targetType != typeof(string) && targetType != typeof(object)) value = Xaml.XamlLoader.ConvertText(s, targetType);
            else if (value != null && targetType == typeof(string)) value = value.ToString();
            set(value);
        }
    }

    /// <summary>
    /// Unlike Xamarin.Forms, BindableObject does not implement INotifyPropertyChanged: SetValue
    /// only calls the property's own changed delegate, and bindings set their targets through a
    /// given action instead of a BindableProperty.
    /// </summary>
    public class BindableObject
    {
        private readonly Dictionary<BindableProperty, object> values = new Dictionary<BindableProperty, object>();
        private readonly List<BindingExpression> bindings = new List<BindingExpression>();
        private object bindingContext;
        private bool contextSet;

        /// <summary>Layout and look values given in XAML, kept as given and never applied.</summary>
        public Dictionary<string, object> Kept { get; } = new Dictionary<string, object>();

        public object BindingContext
        {
            get => bindingContext;
            // Setting an equal context again re-applies every binding and passes the context to
            // all children; in Xamarin.Forms an unchanged value does nothing.
            set { contextSet = true; SetContext(value); }
        }

        internal void InheritContext(object context)
        {
            if (!contextSet) SetContext(context);
        }

        private void SetContext(object context)
        {
            bindingContext = context;
            foreach (var b in bindings.ToList()) b.Apply(context);
            foreach (var child in ContextChildren.ToList()) child.InheritContext(context);
        }

        internal virtual IEnumerable<BindableObject> ContextChildren => Enumerable.Empty<BindableObject>();

        internal void AddBinding(Binding binding, Type targetType, Action<object> set)
        {
            var expression = new BindingExpression(binding, targetType, set);
            bindings.Add(expression);
            expression.Apply(bindingContext);
        }

        public object GetValue(BindableProperty property) => values.TryGetValue(property, out var v) ? v : property.DefaultValue;

        public void SetValue(BindableProperty property, object value)
        {
            var old = GetValue(property);
            values[property] = value;
            if (!Equals(old, value)) property.Changed?.Invoke(this, old, value);
        }
    }

    public class Element : BindableObject
    {
        public Element Parent { get; set; }

        /// <summary>The elements below this one: content, children, gesture recognizers, swipe items.</summary>
        internal virtual IEnumerable<Element> Kids => Enumerable.Empty<Element>();

        internal override IEnumerable<BindableObject> ContextChildren => Kids;

        internal void Adopt(Element child)
        {
            if (child == null) return;
            child.Parent = this;
            child.InheritContext(BindingContext);
        }
    }

    /// <summary>A list of the elements below an owner, which adopts each one added.</summary>
    internal sealed class ElementCollection<T> : Collection<T>
    {
        private readonly Element owner;
        public ElementCollection(Element owner) { this.owner = owner; }
        /// <summary>
        /// Removing or clearing leaves the old element's Parent and binding context as they were,
        /// whereas Xamarin.Forms clears the Parent of a removed child.
        /// </summary>
        protected override void InsertItem(int index, T item) { base.InsertItem(index, item); owner.Adopt(item as Element); }
        protected override void SetItem(int index, T item) { base.SetItem(index, item); owner.Adopt(item as Element); }
    }

    public class VisualElement : Element
    {
        private ResourceDictionary resources;
        public bool IsVisible { get; set; } = true;
        public bool IsEnabled { get; set; } = true;
        public Color BackgroundColor { get; set; }
        public double TranslationX { get; set; }
        public double TranslationY { get; set; }
        /// <summary>
        /// No layout pass runs, so both stay -1, the value Xamarin.Forms gives before layout,
        /// unless code in this assembly sets them.
        /// </summary>
        public double Width { get; internal set; } = -1;
        public double Height { get; internal set; } = -1;
        public ResourceDictionary Resources { get => resources ??= new ResourceDictionary(); set => resources = value; }

        /// <summary>
        /// Moves at once and ignores length; Xamarin.Forms animates over length milliseconds, and
        /// its true result means the move was cancelled, while here true comes after a finished
        /// move.
        /// </summary>
        public Task<bool> TranslateTo(double x, double y, uint length = 250)
        {
            TranslationX = x;
            TranslationY = y;
            return Task.FromResult(true);
        }
    }

    public interface IGestureRecognizer { }

    public class View : VisualElement
    {
        public View() { GestureRecognizers = new ElementCollection<IGestureRecognizer>(this); }
        public IList<IGestureRecognizer> GestureRecognizers { get; }
        public LayoutOptions HorizontalOptions { get; set; }
        public LayoutOptions VerticalOptions { get; set; }
        internal override IEnumerable<Element> Kids => GestureRecognizers.OfType<Element>();
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class QueryPropertyAttribute : Attribute
    {
        public QueryPropertyAttribute(string name, string queryId) { Name = name; QueryId = queryId; }
        public string Name { get; }
        public string QueryId { get; }
    }

    public struct Color : IEquatable<Color>
    {
        public Color(double r, double g, double b, double a = 1) { R = r; G = g; B = b; A = a; }
        public double R { get; }
        public double G { get; }
        public double B { get; }
        public double A { get; }
        public static Color White => new Color(1, 1, 1);
        public static Color Black => new Color(0, 0, 0);
        public static Color Transparent => new Color(1, 1, 1, 0);

        /// <summary>
        /// Short forms differ from Xamarin.Forms: #FFF is read as the number 0xFFF, giving red 0,
        /// green 15/255 and blue 1 rather than white; only eight digits carry alpha, taken from the
        /// first two (ARGB).
        /// </summary>
        public static Color FromHex(string hex)
        {
            hex = hex.TrimStart('#');
            var v = uint.Parse(hex, NumberStyles.HexNumber);
            return hex.Length == 8
                ? new Color(((v >> 16) & 255) / 255.0, ((v >> 8) & 255) / 255.0, (v & 255) / 255.0, (v >> 24) / 255.0)
                : new Color(((v >> 16) & 255) / 255.0, ((v >> 8) & 255) / 255.0, (v & 255) / 255.0);
        }

        public bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
        public override bool Equals(object obj) => obj is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(R, G, B, A);
        public static bool operator ==(Color a, Color b) => a.Equals(b);
        public static bool operator !=(Color a, Color b) => !a.Equals(b);
        /// <summary>
        /// Alpha 0 prints Transparent whatever the channels, and alpha is dropped otherwise;
        /// Xamarin.Forms lists the components instead.
        /// </summary>
        public override string ToString() => A == 0 ? "Transparent" : $"#{(int)(R * 255):X2}{(int)(G * 255):X2}{(int)(B * 255):X2}";
    }

    public struct Thickness
    {
        public Thickness(double left, double top, double right, double bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public double Left { get; }
        public double Top { get; }
        public double Right { get; }
        public double Bottom { get; }

        internal static Thickness Parse(string text)
        {
            var p = text.Split(',').Select(s => double.Parse(s.Trim(), CultureInfo.InvariantCulture)).ToArray();
            return p.Length == 1 ? new Thickness(p[0], p[0], p[0], p[0])
                : p.Length == 2 ? new Thickness(p[0], p[1], p[0], p[1]) : new Thickness(p[0], p[1], p[2], p[3]);
        }
    }

    public struct LayoutOptions
    {
        private LayoutOptions(string name) { Name = name; }
        public string Name { get; }
        public static readonly LayoutOptions Start = new LayoutOptions("Start");
        public static readonly LayoutOptions Center = new LayoutOptions("Center");
        public static readonly LayoutOptions End = new LayoutOptions("End");
        public static readonly LayoutOptions Fill = new LayoutOptions("Fill");
        public static readonly LayoutOptions StartAndExpand = new LayoutOptions("StartAndExpand");
        public static readonly LayoutOptions CenterAndExpand = new LayoutOptions("CenterAndExpand");
        public static readonly LayoutOptions EndAndExpand = new LayoutOptions("EndAndExpand");
        public static readonly LayoutOptions FillAndExpand = new LayoutOptions("FillAndExpand");
    }

    public enum StackOrientation { Vertical, Horizontal }
    public enum OSAppTheme { Unspecified, Light, Dark }

    public abstract class ImageSource : Element
    {
        public static ImageSource FromFile(string file) => new FileImageSource { File = file };
        public static ImageSource FromStream(Func<Stream> stream) => new StreamImageSource { Stream = stream };
        public static implicit operator ImageSource(string file) => FromFile(file);
    }

    public sealed class FileImageSource : ImageSource
    {
        public string File { get; set; }
        public override string ToString() => File;
    }

    public sealed class StreamImageSource : ImageSource
    {
        public Func<Stream> Stream { get; set; }

        /// <summary>What a renderer would decode: the image's kind and size.</summary>
        public override string ToString()
        {
            using var stream = Stream();
            var head = new byte[4];
            stream.ReadExactly(head);
            return (System.Text.Encoding.ASCII.GetString(head, 1, 3) == "PNG" ? "PNG" : "image") + $" of {stream.Length} bytes";
        }
    }

    public sealed class SolidColorBrush : Element
    {
        public Color Color { get; set; }
    }

    /// <summary>A style is kept as given and never applied.</summary>
    public sealed class Style
    {
        internal Style(System.Xml.Linq.XElement given) { Given = given; }
        public System.Xml.Linq.XElement Given { get; }
    }

    public class ResourceDictionary : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly Dictionary<string, object> items = new Dictionary<string, object>();
        public ICollection<ResourceDictionary> MergedDictionaries { get; } = new List<ResourceDictionary>();
        public int Count => items.Count;
        /// <summary>
        /// A repeated key overwrites the earlier value, whereas Xamarin.Forms throws
        /// ArgumentException when the key is already present.
        /// </summary>
        public void Add(string key, object value) => items[key] = value;
        public void Add(ResourceDictionary merged) => MergedDictionaries.Add(merged);
        public bool ContainsKey(string key) => TryGetValue(key, out _);

        public object this[string key]
        {
            get => TryGetValue(key, out var v) ? v : throw new KeyNotFoundException($"The resource '{key}' is not present in the dictionary.");
            set => items[key] = value;
        }

        public bool TryGetValue(string key, out object value)
        {
            if (items.TryGetValue(key, out value)) return true;
            foreach (var merged in MergedDictionaries.Reverse())
            {
                if (merged.TryGetValue(key, out value)) return true;
            }
            return false;
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DataTemplate
    {
        private readonly Type type;
        private readonly Func<object> create;

        public DataTemplate(Type type) { this.type = type; }
        internal DataTemplate(Func<object> create) { this.create = create; }

        public object CreateContent() => create != null ? create() : Activator.CreateInstance(type);
    }

    public static class DependencyService
    {
        private static readonly Dictionary<Type, Type> types = new Dictionary<Type, Type>();
        private static readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();

        public static void Register<T, TImpl>() where T : class where TImpl : class, T
        {
            lock (types) { types[typeof(T)] = typeof(TImpl); instances.Remove(typeof(T)); }
        }

        public static T Get<T>() where T : class
        {
            lock (types)
            {
                if (instances.TryGetValue(typeof(T), out var instance)) return (T)instance;
                if (!types.TryGetValue(typeof(T), out var impl)) return null;
                return (T)(instances[typeof(T)] = Activator.CreateInstance(impl));
            }
        }
    }

    public static class Device
    {
        public const string Android = "Android";
        public const string iOS = "iOS";
        public static string RuntimePlatform => Essentials.DeviceInfo.Platform == Essentials.DevicePlatform.iOS ? iOS : Android;
        public static void BeginInvokeOnMainThread(Action action) => UiLoop.Current.Post(_ => action(), null);
    }

    public static class Forms
    {
        /// <summary>Readies the device's folders, as a phone has them.</summary>
        public static void Init()
        {
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify));
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify));
        }
    }

    public interface IConfigPlatform { }
    public interface IPlatformElementConfiguration<out TPlatform, out TElement> where TPlatform : IConfigPlatform { }
    internal sealed class PlatformConfiguration<TPlatform, TElement> : IPlatformElementConfiguration<TPlatform, TElement> where TPlatform : IConfigPlatform { }
}

namespace Xamarin.Forms.PlatformConfiguration
{
    public sealed class iOS : IConfigPlatform { }
}

namespace Xamarin.Forms.PlatformConfiguration.iOSSpecific
{
    public static class Page
    {
        /// <summary>This screen has no notch: no insets.</summary>
        public static Thickness SafeAreaInsets(this IPlatformElementConfiguration<iOS, Xamarin.Forms.Page> config) => default;
    }
}

namespace Xamarin.Forms.Xaml
{
    public enum XamlCompilationOptions { Skip = 1, Compile = 2 }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly | AttributeTargets.Module)]
    public sealed class XamlCompilationAttribute : Attribute
    {
        public XamlCompilationAttribute(XamlCompilationOptions options) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class XamlFilePathAttribute : Attribute
    {
        public XamlFilePathAttribute(string filePath) { FilePath = filePath; }
        public string FilePath { get; }
    }
}
