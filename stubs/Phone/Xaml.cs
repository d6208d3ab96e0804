// Stand-in for the phone's XAML reader (Application.LoadComponent): builds the elements of an embedded XAML
// file onto its component, setting the properties and events that matter and skipping what only shapes the look.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Phone.Shell;

namespace Phone
{
    class Xaml
    {
        const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
        static readonly object Skip = new object();
        object component;
        Dictionary<string, object> scope;
        Assembly assembly;
        string file;

        static XElement Read(Assembly assembly, string file)
        {
            using (var s = assembly.GetManifestResourceStream(file))
            {
                if (s == null) throw new InvalidOperationException("no XAML " + file + " embedded in " + assembly.GetName().Name);
                return XDocument.Load(s, LoadOptions.SetLineInfo).Root;
            }
        }

        internal static string ClassOf(Assembly assembly, string file)
        {
            string cls = (string)Read(assembly, file).Attribute(X + "Class");
            if (cls == null) throw new InvalidOperationException(file + " has no x:Class");
            return cls;
        }

        internal static object Create(Type type)
        {
            try { return Activator.CreateInstance(type); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }

        internal static void Load(object component, Uri uri)
        {
            string s = uri.OriginalString;
            var x = new Xaml { component = component, scope = new Dictionary<string, object>(), assembly = component.GetType().Assembly, file = s.Substring(s.LastIndexOf('/') + 1) };
            var fe = component as FrameworkElement;
            if (fe != null) fe.NameScope = x.scope;
            x.Fill(component, Read(x.assembly, x.file));
        }

        Exception Error(XElement at, string message)
        {
            // Errors come out as InvalidOperationException carrying the file and line, not the
            // XamlParseException the phone's parser throws.
            return new InvalidOperationException(file + "(" + ((IXmlLineInfo)at).LineNumber + "): " + message);
        }

        void Fill(object obj, XElement el)
        {
            // Attributes in another namespace or with a dot in their name, such as Grid.Row, are
            // dropped here, while the phone's parser applies attached properties.
            foreach (var a in el.Attributes())
            {
                if (a.IsNamespaceDeclaration) continue;
                if (a.Name == X + "Name")
                {
                    scope[a.Value] = obj;
                    if (obj is FrameworkElement) ((FrameworkElement)obj).Name = a.Value;
                }
                else if (a.Name.Namespace == XNamespace.None && !a.Name.LocalName.Contains('.'))
                {
                    try { SetMember(obj, a.Name.LocalName, a.Value); }
                    catch (Exception e) { throw Error(el, a.Name.LocalName + "=\"" + a.Value + "\": " + e.Message); }
                }
            }
            string text = "";
            foreach (var node in el.Nodes())
            {
                var c = node as XElement;
                if (node is XText) text += Regex.Replace(((XText)node).Value, @"\s+", " ");
                else if (c == null) continue;
                else if (c.Name.LocalName.Contains('.')) Property(obj, c);
                else if (obj is TextBlock && c.Name.LocalName == "LineBreak") text += "\n";
                else if (obj is TextBlock && c.Name.LocalName == "Run") text += (string)c.Attribute("Text") ?? c.Value;
                else AddChild(obj, Build(c), c);
            }
            text = Regex.Replace(text, " ?\n ?", "\n").Trim(' ');
            if (text != "") SetMember(obj, obj.GetType().GetProperty("Text") != null ? "Text" : "Content", text);
        }

        object Build(XElement el)
        {
            string ns = el.Name.NamespaceName, name = el.Name.LocalName;
            string[] spaces = ns == Presentation ? new[] { "System.Windows.Controls", "System.Windows" } : ns.StartsWith("clr-namespace:") ? new[] { ns.Substring(14).Split(';')[0] } : new string[0];
            Type type = spaces.Select(n => typeof(Xaml).Assembly.GetType(n + "." + name) ?? assembly.GetType(n + "." + name)).FirstOrDefault(t => t != null);
            if (type == null) throw Error(el, "unknown element " + el.Name.LocalName + " (" + ns + ")");
            object obj = Create(type);
            var fe = obj as FrameworkElement;
            if (fe != null && fe.NameScope == null) fe.NameScope = scope;
            Fill(obj, el);
            return obj;
        }

        void SetMember(object obj, string name, string value)
        {
            Type t = obj.GetType();
            var ev = t.GetEvent(name);
            if (ev != null)
            {
                var m = component.GetType().GetMethod(value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (m == null) throw new MissingMethodException(component.GetType().Name + " has no method " + value + " for event " + name);
                ev.AddEventHandler(obj, Delegate.CreateDelegate(ev.EventHandlerType, component, m));
                return;
            }
            var p = t.GetProperty(name);
            var f = p == null ? t.GetField(name) : null;
            Type type = p != null && p.GetSetMethod() != null ? p.PropertyType : f != null ? f.FieldType : null;
            // A name with no settable property or field is dropped silently, where the phone's
            // parser fails the whole load on an unknown attribute.
            if (type == null) return;
            object v;
            if (value.StartsWith("{"))
            {
                // Only StaticResource is read. Binding and every other markup extension, and a
                // resource that is missing or of the wrong type, leave the member unset, unlike
                // the phone, which binds them or throws.
                if (!value.StartsWith("{StaticResource ")) return;
                v = Application.Current == null ? null : Application.Current.Resources[value.Substring(16).TrimEnd('}').Trim()];
                if (v == null || !type.IsInstanceOfType(v)) return;
            }
            else v = Convert(value, type);
            if (v == Skip) return;
            if (p != null) p.SetValue(obj, v); else f.SetValue(obj, v);
        }

        static object Convert(string s, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string) || type == typeof(object)) return s;
            if (type.IsEnum) return Enum.Parse(type, s, true);
            if (type == typeof(bool)) return bool.Parse(s);
            if (type == typeof(double) && s == "Auto") return double.NaN;
            if (type.IsPrimitive) return System.Convert.ChangeType(s, type, CultureInfo.InvariantCulture);
            if (type == typeof(Uri)) return new Uri(s, UriKind.RelativeOrAbsolute);
            if (type == typeof(GridLength)) return GridLength.Parse(s);
            if (type == typeof(ImageSource)) return new BitmapImage(new Uri(s, UriKind.RelativeOrAbsolute));
            // Types with no case above, such as brushes and thicknesses, give Skip, so the
            // attribute is dropped, where the phone's parser converts them.
            return Skip;
        }

        void Property(object obj, XElement el)
        {
            string[] parts = el.Name.LocalName.Split('.');
            var p = obj.GetType().GetProperty(parts[1]);
            if (p == null)
            {
                var owner = el.Name.NamespaceName.StartsWith("clr-namespace:") ? typeof(Xaml).Assembly.GetType(el.Name.NamespaceName.Substring(14).Split(';')[0] + "." + parts[0]) : null;
                var set = owner == null ? null : owner.GetMethod("Set" + parts[1], BindingFlags.Static | BindingFlags.Public);
                if (set != null) foreach (var c in el.Elements()) set.Invoke(null, new[] { obj, Build(c) });
                return;
            }
            object current = p.GetValue(obj);
            foreach (var c in el.Elements())
            {
                if (current is IDictionary)
                {
                    string key = (string)c.Attribute(X + "Key") ?? (string)c.Attribute(X + "Name");
                    if (key == null) throw Error(c, "a resource needs an x:Key");
                    ((IDictionary)current)[key] = Build(c);
                }
                else if (current is IList) ((IList)current).Add(Build(c));
                else if (p.GetSetMethod() != null) p.SetValue(obj, Build(c));
                else throw Error(c, "cannot set " + el.Name.LocalName);
            }
        }

        void AddChild(object obj, object child, XElement at)
        {
            if (obj is Panel && child is UIElement) ((Panel)obj).Children.Add((UIElement)child);
            else if (obj is Border && child is UIElement) ((Border)obj).Child = (UIElement)child;
            else if (obj is UserControl && child is UIElement) ((UserControl)obj).Content = (UIElement)child;
            else if (obj is ContentControl) ((ContentControl)obj).Content = child;
            else if (obj is ItemsControl) ((ItemsControl)obj).Items.Add(child);
            else if (obj is ApplicationBar) (child is ApplicationBarIconButton ? ((ApplicationBar)obj).Buttons : ((ApplicationBar)obj).MenuItems).Add(child);
            else throw Error(at, obj.GetType().Name + " cannot hold a " + child.GetType().Name);
        }
    }
}
