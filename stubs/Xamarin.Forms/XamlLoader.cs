// Stand-in for Xamarin.Forms' XAML loader: builds the element tree of a XAML file at run time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Xamarin.Forms.Xaml
{
    public class XamlParseException : Exception
    {
        public XamlParseException(string message) : base(message) { }
    }

    public static class Extensions
    {
        public static TXaml LoadFromXaml<TXaml>(this TXaml view, string xaml)
        {
            new XamlLoader(view).Load(XDocument.Parse(xaml).Root);
            return view;
        }
    }

    internal sealed class XamlLoader
    {
        private const string FormsNs = "http://xamarin.com/schemas/2014/forms";
        private const string XNs = "http://schemas.microsoft.com/winfx/2009/xaml";
        private readonly object root;
        private XElement rootElement;

        public XamlLoader(object root) { this.root = root; }

        public void Load(XElement element) => Apply(root, rootElement = element, new List<ResourceDictionary>(), false);

        private object Create(XElement el, List<ResourceDictionary> scope, bool inTemplate, Type expected = null)
        {
            if (el.Name.NamespaceName == FormsNs && (el.Name.LocalName == "OnPlatform" || el.Name.LocalName == "OnIdiom"))
                return On(el, scope, inTemplate);
            var type = ResolveType(el.Name) ?? throw new XamlParseException($"Type {el.Name.LocalName} not found in xmlns {el.Name.NamespaceName}");
            if (type == typeof(Style)) return new Style(el);
            if (type == typeof(DataTemplate))
            {
                var content = el.Elements().First();
                var captured = scope.ToList();
                return new DataTemplate(() => Create(content, captured, true));
            }
            if (!el.HasElements && !string.IsNullOrWhiteSpace(el.Value) && type.GetCustomAttribute<ContentPropertyAttribute>(true) == null)
                return ConvertText(el.Value.Trim(), type);

            var source = el.Attribute("Source")?.Value;
            object obj;
            if (type == typeof(ResourceDictionary) && source != null)
            {
                var themed = root.GetType().Assembly.GetTypes().FirstOrDefault(t => t.GetCustomAttribute<XamlFilePathAttribute>()?.FilePath == source)
                    ?? throw new XamlParseException($"No ResourceDictionary found for Source {source}");
                obj = Activator.CreateInstance(themed);
            }
            else
            {
                var args = el.Elements(XName.Get("Arguments", XNs)).SelectMany(a => a.Elements()).Select(a => Create(a, scope, inTemplate)).ToArray();
                obj = Activator.CreateInstance(type, args);
            }
            Apply(obj, el, scope, inTemplate);
            return obj;
        }

        private void Apply(object obj, XElement el, List<ResourceDictionary> scope, bool inTemplate)
        {
            scope = scope.ToList();
            var type = obj.GetType();
            foreach (var resources in el.Elements().Where(e => e.Name.LocalName.EndsWith(".Resources")))
            {
                var dictionary = (ResourceDictionary)type.GetProperty("Resources").GetValue(obj);
                scope.Add(dictionary);
                foreach (var child in resources.Elements()) AddResource(dictionary, child, scope);
            }
            if (obj is ResourceDictionary own) scope.Add(own);

            foreach (var attr in el.Attributes())
            {
                var name = attr.Name;
                if (attr.IsNamespaceDeclaration || name.LocalName == "Source" && obj is ResourceDictionary) continue;
                if (name.NamespaceName == XNs)
                {
                    if (name.LocalName == "Name" && !inTemplate)
                        root.GetType().GetField(attr.Value, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.SetValue(root, obj);
                    continue;
                }
                if (name.NamespaceName != "" || name.LocalName.Contains('.'))
                {
                    SetAttached(obj, name, attr.Value, scope);
                    continue;
                }
                var evt = type.GetEvent(name.LocalName);
                if (evt != null)
                {
                    var handler = root.GetType().GetMethod(attr.Value, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                        ?? throw new XamlParseException($"No method {attr.Value} found on type {root.GetType()}");
                    evt.AddEventHandler(obj, Delegate.CreateDelegate(evt.EventHandlerType, root, handler));
                    continue;
                }
                var prop = type.GetProperty(name.LocalName);
                // An attribute that names no event and no writable property is kept in Kept
                // instead of failing, unlike Xamarin.Forms, which throws a XamlParseException for
                // a property it cannot find.
                if (prop?.CanWrite == true) SetValue(obj, prop.PropertyType, v => prop.SetValue(obj, v), attr.Value, scope);
                else if (obj is BindableObject b) b.Kept[name.LocalName] = attr.Value;
            }

            var contentName = type.GetCustomAttribute<ContentPropertyAttribute>(true)?.Name;
            foreach (var child in el.Elements())
            {
                var local = child.Name.LocalName;
                if (child.Name.NamespaceName == XNs || local.EndsWith(".Resources")) continue;
                if (obj is ResourceDictionary dictionary) { AddResource(dictionary, child, scope); continue; }
                if (!local.Contains('.'))
                {
                    AddContent(obj, type.GetProperty(contentName ?? "-"), Create(child, scope, inTemplate));
                    continue;
                }
                var propName = local.Substring(local.IndexOf('.') + 1);
                var owner = ResolveType(XName.Get(local.Substring(0, local.IndexOf('.')), child.Name.NamespaceName));
                var setter = owner?.GetMethod("Set" + propName, BindingFlags.Static | BindingFlags.Public);
                var property = type.GetProperty(propName);
                if (setter != null && obj is BindableObject attached)
                {
                    setter.Invoke(null, new[] { attached, Create(child.Elements().First(), scope, inTemplate) });
                }
                else if (property != null && (property.CanWrite || property.GetValue(obj) is IList))
                {
                    foreach (var value in child.Elements().Select(e => Create(e, scope, inTemplate, property.PropertyType)))
                    {
                        if (value != null) AddContent(obj, property, value);
                    }
                    if (!child.HasElements) property.SetValue(obj, ConvertText(child.Value.Trim(), property.PropertyType));
                }
                else if (obj is BindableObject b) b.Kept[local] = child;
            }
        }

        private static void AddContent(object obj, PropertyInfo property, object value)
        {
            if (property == null) throw new XamlParseException($"{obj.GetType().Name} has no content property for {value.GetType().Name}");
            if (property.PropertyType.IsInstanceOfType(value) && property.CanWrite) property.SetValue(obj, value);
            else ((IList)property.GetValue(obj)).Add(value);
        }

        private void AddResource(ResourceDictionary dictionary, XElement child, List<ResourceDictionary> scope)
        {
            var value = Create(child, scope, true);
            var key = child.Attribute(XName.Get("Key", XNs))?.Value;
            if (key != null) dictionary.Add(key, value);
            else if (value is ResourceDictionary merged) dictionary.Add(merged);
            else dictionary.Add(child.Attribute("TargetType")?.Value ?? child.Name.LocalName, value);
        }

        private void SetAttached(object obj, XName name, string value, List<ResourceDictionary> scope)
        {
            var dot = name.LocalName.IndexOf('.');
            if (name.NamespaceName == "" && dot > 0 && obj is BindableObject b)
            {
                // Only unprefixed attached properties whose owner is a Xamarin.Forms type are
                // applied. A prefixed one, such as an attached property of the app's own class, is
                // only kept in Kept, whereas Xamarin.Forms would set it.
                var owner = ResolveType(XName.Get(name.LocalName.Substring(0, dot), FormsNs));
                var setter = owner?.GetMethod("Set" + name.LocalName.Substring(dot + 1), BindingFlags.Static | BindingFlags.Public);
                if (setter != null)
                {
                    SetValue(obj, setter.GetParameters()[1].ParameterType, v => setter.Invoke(null, new[] { obj, v }), value, scope);
                    return;
                }
            }
            if (obj is BindableObject kept) kept.Kept[name.LocalName] = value;
        }

        private void SetValue(object obj, Type type, Action<object> set, string text, List<ResourceDictionary> scope)
        {
            if (!text.StartsWith("{") || text.StartsWith("{}"))
            {
                set(ConvertText(text, type));
                return;
            }
            var value = Markup(text, scope, out var binding);
            if (binding != null) ((BindableObject)obj).AddBinding(binding, type, set);
            else if (value != null) set(value is string s ? ConvertText(s, type) : value);
        }

        /// <summary>Evaluates a markup extension; a binding is handed back to be applied to its target.</summary>
        private object Markup(string text, List<ResourceDictionary> scope, out Binding binding)
        {
            binding = null;
            var inner = text.Trim().Substring(1, text.Trim().Length - 2).Trim();
            var space = inner.IndexOfAny(new[] { ' ', '\n', '\r', '\t' });
            var name = space < 0 ? inner : inner.Substring(0, space);
            var parts = Split(space < 0 ? "" : inner.Substring(space + 1));
            var positional = parts.FirstOrDefault(p => !p.Contains('=') || p.StartsWith("{"));
            var named = parts.Where(p => p != positional).Select(p => p.Split('=', 2)).ToDictionary(p => p[0].Trim(), p => p[1].Trim().Trim('\''));
            switch (name)
            {
                case "Binding":
                    binding = new Binding { Path = positional ?? (named.TryGetValue("Path", out var path) ? path : ".") };
                    if (named.TryGetValue("Converter", out var converter)) binding.Converter = (IValueConverter)Markup(converter, scope, out _);
                    if (named.TryGetValue("StringFormat", out var format)) binding.StringFormat = format;
                    return null;
                case "StaticResource":
                    return Lookup(positional, scope, out var found) ? found : throw new XamlParseException($"StaticResource not found for key {positional}");
                // Looked up once at load, and a missing key just leaves the property unset. Unlike
                // Xamarin.Forms, later changes to the resource never reach the target.
                case "DynamicResource":
                    return Lookup(positional, scope, out var dynamic) ? dynamic : null;
                case "DataTemplate":
                    var prefix = positional.Contains(':') ? positional.Split(':')[0] : "";
                    return new DataTemplate(ResolveType(XName.Get(positional.Split(':').Last(), NamespaceOf(prefix))));
                case "OnIdiom":
                    return named.TryGetValue("Phone", out var phone) ? phone : named.TryGetValue("Default", out var idiomDefault) ? idiomDefault : null;
                // Names here keep their prefix, so x:Static, x:Reference and x:Type land here and
                // throw, though Xamarin.Forms supports them.
                default:
                    throw new XamlParseException($"Markup extension {name} not found");
            }
        }

        private string NamespaceOf(string prefix) => prefix == "" ? FormsNs : rootElement.GetNamespaceOfPrefix(prefix)?.NamespaceName;

        private static List<string> Split(string args)
        {
            var parts = new List<string>();
            int depth = 0, start = 0;
            var quoted = false;
            for (var i = 0; i < args.Length; i++)
            {
                var c = args[i];
                if (c == '\'') quoted = !quoted;
                else if (!quoted && c == '{') depth++;
                else if (!quoted && c == '}') depth--;
                else if (!quoted && depth == 0 && c == ',') { parts.Add(args.Substring(start, i - start).Trim()); start = i + 1; }
            }
            if (args.Trim().Length > 0) parts.Add(args.Substring(start).Trim());
            return parts;
        }

        private static bool Lookup(string key, List<ResourceDictionary> scope, out object value)
        {
            foreach (var dictionary in Enumerable.Reverse(scope))
            {
                if (dictionary.TryGetValue(key, out value)) return true;
            }
            value = null;
            return Application.Current?.Resources?.TryGetValue(key, out value) == true;
        }

        /// <summary>OnPlatform and OnIdiom: the value for this device (an Android or iOS phone), or none.</summary>
        private object On(XElement el, List<ResourceDictionary> scope, bool inTemplate)
        {
            var type = TypeArgument(el);
            // OnIdiom always takes the Phone value here, unlike Xamarin.Forms, which picks by
            // Device.Idiom. OnPlatform goes by Device.RuntimePlatform.
            var key = el.Name.LocalName == "OnIdiom" ? "Phone" : Device.RuntimePlatform;
            var given = el.Attribute(key)?.Value;
            if (given != null) return ConvertText(given, type);
            var property = el.Element(XName.Get(el.Name.LocalName + "." + key, FormsNs));
            var on = el.Elements(XName.Get("On", FormsNs)).FirstOrDefault(o => o.Attribute("Platform").Value.Split(',').Any(p => p.Trim() == key));
            if (on != null) return ConvertText(on.Attribute("Value").Value, type);
            if (property == null) return el.Attribute("Default") != null ? ConvertText(el.Attribute("Default").Value, type) : null;
            return property.HasElements ? Create(property.Elements().First(), scope, inTemplate) : ConvertText(property.Value.Trim(), type);
        }

        private Type TypeArgument(XElement el)
        {
            var name = el.Attribute(XName.Get("TypeArguments", XNs)).Value;
            var prefix = name.Contains(':') ? name.Split(':')[0] : "";
            return ResolveType(XName.Get(name.Split(':').Last(), prefix == "" ? FormsNs : el.GetNamespaceOfPrefix(prefix).NamespaceName));
        }

        private Type ResolveType(XName name)
        {
            var ns = name.NamespaceName;
            if (ns == XNs)
            {
                // Any x: type other than Double, Boolean and Int32 becomes string here, unlike
                // Xamarin.Forms, which maps further x: types such as Int64 or Char to their own
                // types.
                return name.LocalName switch { "Double" => typeof(double), "Boolean" => typeof(bool), "Int32" => typeof(int), _ => typeof(string) };
            }
            if (ns == FormsNs) return typeof(Element).Assembly.GetType("Xamarin.Forms." + name.LocalName);
            if (!ns.StartsWith("clr-namespace:")) return null;
            var parts = ns.Substring("clr-namespace:".Length).Split(";assembly=");
            var assembly = parts.Length > 1 ? Assembly.Load(parts[1]) : root.GetType().Assembly;
            return assembly.GetType(parts[0] + "." + name.LocalName);
        }

        internal static object ConvertText(string text, Type type)
        {
            if (type == typeof(string) || type == typeof(object)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(double)) return double.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(uint)) return uint.Parse(text, CultureInfo.InvariantCulture);
            // Colors come only from text starting with # or from a public static field or property
            // of Color. Xamarin.Forms' color converter also accepts other textual forms.
            if (type == typeof(Color) && text.StartsWith("#")) return Color.FromHex(text);
            if (type == typeof(Thickness)) return Thickness.Parse(text);
            if (type == typeof(ImageSource)) return ImageSource.FromFile(text);
            var named = type.GetField(text, BindingFlags.Static | BindingFlags.Public)?.GetValue(null)
                ?? type.GetProperty(text, BindingFlags.Static | BindingFlags.Public)?.GetValue(null);
            return named ?? throw new XamlParseException($"Cannot convert \"{text}\" into {type}");
        }
    }
}
