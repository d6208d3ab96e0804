// Stand-in for the phone's Silverlight runtime: System.Windows core types (application, dependency
// properties, elements), the UI thread's dispatcher, bindings, images, storyboards as timers, key input.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace System.Windows
{
    public class Application
    {
        public static Application Current { get; private set; }
        /// <summary>
        /// The theme is fixed to dark here: PhoneDarkThemeVisibility is always Visible and
        /// PhoneLightThemeVisibility Collapsed, unlike the phone, where they follow the user's
        /// theme.
        /// </summary>
        public ResourceDictionary Resources { get; } = new ResourceDictionary { { "PhoneLightThemeVisibility", Visibility.Collapsed }, { "PhoneDarkThemeVisibility", Visibility.Visible } };
        public UIElement RootVisual { get; set; }
        public List<object> ApplicationLifetimeObjects { get; } = new List<object>();
        public Application() { Current = this; }
        public static void LoadComponent(object component, Uri resourceLocator) { global::Phone.Xaml.Load(component, resourceLocator); }
    }

    public class ResourceDictionary : Dictionary<object, object>
    {
        public new object this[object key] { get { object v; return TryGetValue(key, out v) ? v : null; } set { base[key] = value; } }
    }

    public class Deployment
    {
        public static Deployment Current { get; } = new Deployment();
        public Dispatcher Dispatcher { get { return Dispatcher.UI; } }
    }

    public class DependencyObject
    {
        readonly Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();
        readonly Dictionary<DependencyProperty, Binding> bindings = new Dictionary<DependencyProperty, Binding>();
        public Dispatcher Dispatcher { get { return Dispatcher.UI; } }

        public object GetValue(DependencyProperty dp)
        {
            object v;
            return values.TryGetValue(dp, out v) ? v : dp.Default;
        }

        public void SetValue(DependencyProperty dp, object value)
        {
            object old = GetValue(dp);
            values[dp] = value;
            if (Equals(old, value)) return;
            if (dp.Metadata != null && dp.Metadata.Callback != null) dp.Metadata.Callback(this, new DependencyPropertyChangedEventArgs(dp, old, value));
            Binding b;
            if (bindings.TryGetValue(dp, out b)) b.ToSource(value);
        }

        internal void Bind(DependencyProperty dp, Binding binding)
        {
            Binding old;
            if (bindings.TryGetValue(dp, out old)) old.Detach();
            bindings[dp] = binding;
            binding.Attach(this, dp);
        }
    }

    public class DependencyProperty
    {
        internal string Name;
        internal PropertyMetadata Metadata;
        internal object Default;

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata)
        {
            object d = typeMetadata != null ? typeMetadata.DefaultValue : null;
            if (d == null && propertyType.IsValueType && Nullable.GetUnderlyingType(propertyType) == null) d = Activator.CreateInstance(propertyType);
            return new DependencyProperty { Name = name, Metadata = typeMetadata, Default = d };
        }
    }

    public delegate void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e);

    public class PropertyMetadata
    {
        internal object DefaultValue;
        internal PropertyChangedCallback Callback;
        public PropertyMetadata(object defaultValue, PropertyChangedCallback propertyChangedCallback) { DefaultValue = defaultValue; Callback = propertyChangedCallback; }
    }

    public class DependencyPropertyChangedEventArgs : EventArgs
    {
        public DependencyProperty Property { get; private set; }
        public object OldValue { get; private set; }
        public object NewValue { get; private set; }
        public DependencyPropertyChangedEventArgs(DependencyProperty property, object oldValue, object newValue) { Property = property; OldValue = oldValue; NewValue = newValue; }
    }

    public enum Visibility { Visible, Collapsed }
    public enum VerticalAlignment { Top, Center, Bottom, Stretch }

    public class RoutedEventArgs : EventArgs
    {
        public object OriginalSource { get; internal set; }
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class UIElement : DependencyObject
    {
        public Visibility Visibility { get; set; }
        public event KeyEventHandler KeyUp;
        internal void RaiseKeyUp(KeyEventArgs e) { if (KeyUp != null) KeyUp(this, e); }
    }

    public class FrameworkElement : UIElement
    {
        internal Dictionary<string, object> NameScope;
        internal bool IsLoaded;
        public string Name { get; set; }
        public double Width { get; set; } = double.NaN;
        public double Height { get; set; } = double.NaN;
        public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Stretch;
        public DependencyObject Parent { get; internal set; }
        public event RoutedEventHandler Loaded;

        public object FindName(string name)
        {
            for (FrameworkElement e = this; e != null; e = e.Parent as FrameworkElement)
            {
                if (e.NameScope == null) continue;
                object found;
                return e.NameScope.TryGetValue(name, out found) ? found : null;
            }
            return null;
        }

        public void SetBinding(DependencyProperty dp, Binding binding) { Bind(dp, binding); }

        internal virtual IEnumerable<FrameworkElement> Kids { get { yield break; } }

        // the child as the only kid, if it is an element
        internal static IEnumerable<FrameworkElement> Only(object child) { return child is FrameworkElement ? new[] { (FrameworkElement)child } : new FrameworkElement[0]; }

        internal static void Attach(FrameworkElement parent, object child)
        {
            FrameworkElement e = child as FrameworkElement;
            if (e == null) return;
            e.Parent = parent;
            if (parent.IsLoaded) Load(e);
        }

        internal static void Detach(object child)
        {
            FrameworkElement e = child as FrameworkElement;
            if (e == null) return;
            e.Parent = null;
            Unload(e);
        }

        internal static void Load(FrameworkElement e)
        {
            var kids = new List<FrameworkElement>(e.Kids);
            e.IsLoaded = true;
            if (e.Loaded != null) e.Loaded(e, new RoutedEventArgs { OriginalSource = e });
            foreach (var k in kids) if (k.Parent == e) Load(k);
        }

        internal static void Unload(FrameworkElement e)
        {
            e.IsLoaded = false;
            foreach (var k in e.Kids) Unload(k);
        }
    }

    public struct GridLength
    {
        public double Value { get; private set; }
        public bool IsAuto { get; private set; }
        public bool IsStar { get; private set; }
        public GridLength(double pixels) : this() { Value = pixels; }
        internal static GridLength Parse(string s)
        {
            s = s.Trim();
            if (s.Equals("Auto", StringComparison.OrdinalIgnoreCase)) return new GridLength { IsAuto = true, Value = 1 };
            if (s.EndsWith("*")) return new GridLength { IsStar = true, Value = s.Length == 1 ? 1 : double.Parse(s.TrimEnd('*'), Globalization.CultureInfo.InvariantCulture) };
            return new GridLength(double.Parse(s, Globalization.CultureInfo.InvariantCulture));
        }
        public override string ToString() { return IsAuto ? "Auto" : IsStar ? Value + "*" : Value.ToString(); }
    }

    public struct Duration
    {
        public TimeSpan TimeSpan { get; private set; }
        public Duration(TimeSpan timeSpan) : this() { TimeSpan = timeSpan; }
    }

    public class PropertyPath
    {
        public string Path { get; private set; }
        public PropertyPath(string path) { Path = path; }
    }
}

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        internal static readonly Dispatcher UI = new Dispatcher();
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly Thread thread;

        Dispatcher()
        {
            thread = new Thread(() => { foreach (var work in queue.GetConsumingEnumerable()) Run(work); }) { IsBackground = true, Name = "UI" };
            thread.Start();
        }

        static void Run(Action work)
        {
            try { work(); }
            catch (Exception e) { global::Phone.Program.Error(e); }
        }

        /// <summary>
        /// Every dispatcher is this one background thread. Invoke, which Silverlight's Dispatcher
        /// does not offer, runs the action on it and waits, rethrowing the action's exception in
        /// the caller.
        /// </summary>
        public bool CheckAccess() { return Thread.CurrentThread == thread; }
        public void BeginInvoke(Action a) { queue.Add(a); }

        public void Invoke(Action a)
        {
            if (CheckAccess()) { a(); return; }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                queue.Add(() => { try { a(); } catch (Exception e) { error = e; } finally { done.Set(); } });
                done.Wait();
            }
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }
    }
}

namespace System.Windows.Data
{
    public enum BindingMode { OneWay, OneTime, TwoWay }

    public class Binding
    {
        public PropertyPath Path { get; set; }
        public BindingMode Mode { get; set; }
        public object Source { get; set; }
        DependencyObject target;
        DependencyProperty dp;
        PropertyInfo property;
        bool busy;

        internal void Attach(DependencyObject target, DependencyProperty dp)
        {
            this.target = target;
            this.dp = dp;
            // Binding here reads only its Source and a single property name as path, with no
            // DataContext, converters or nested paths as in Silverlight. A null Source throws.
            property = Source.GetType().GetProperty(Path.Path);
            var npc = Source as INotifyPropertyChanged;
            if (npc != null && Mode != BindingMode.OneTime) npc.PropertyChanged += SourceChanged;
            ToTarget();
        }

        internal void Detach()
        {
            var npc = Source as INotifyPropertyChanged;
            if (npc != null) npc.PropertyChanged -= SourceChanged;
        }

        void SourceChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == Path.Path) ToTarget();
        }

        void ToTarget()
        {
            if (busy) return;
            busy = true;
            try { target.SetValue(dp, property.GetValue(Source)); }
            finally { busy = false; }
        }

        internal void ToSource(object value)
        {
            if (busy || Mode != BindingMode.TwoWay) return;
            busy = true;
            try { property.SetValue(Source, value); }
            finally { busy = false; }
        }
    }
}

namespace System.Windows.Input
{
    /// <summary>
    /// Only None, Enter and Unknown exist here, while Silverlight's Key has a value for each key.
    /// </summary>
    public enum Key { None = 0, Enter = 3, Unknown = 255 }

    public class KeyEventArgs : RoutedEventArgs
    {
        public Key Key { get; internal set; }
        public int PlatformKeyCode { get; internal set; }
        public bool Handled { get; set; }
    }

    public delegate void KeyEventHandler(object sender, KeyEventArgs e);
}

namespace System.Windows.Media
{
    public class ImageSource : DependencyObject
    {
        internal string Description;
    }

    public static class VisualTreeHelper
    {
        /// <summary>
        /// Gives only a FrameworkElement's Parent, and null for anything else, unlike Silverlight,
        /// which walks the visual tree, template parts included.
        /// </summary>
        public static DependencyObject GetParent(DependencyObject reference)
        {
            var e = reference as FrameworkElement;
            return e == null ? null : e.Parent;
        }
    }
}

namespace System.Windows.Media.Imaging
{
    public class BitmapImage : ImageSource
    {
        public Uri UriSource { get; set; }
        public BitmapImage() { }
        public BitmapImage(Uri uriSource) { UriSource = uriSource; Description = uriSource.OriginalString; }

        /// <summary>
        /// Reads the stream to its end and records only the file name and length. No picture is
        /// decoded, so bad image data raises no error here, unlike Silverlight.
        /// </summary>
        public void SetSource(Stream streamSource)
        {
            var bytes = new MemoryStream();
            streamSource.CopyTo(bytes);
            var iso = streamSource as IO.IsolatedStorage.IsolatedStorageFileStream;
            var file = streamSource as FileStream;
            string name = iso != null ? iso.PhonePath : file != null ? Path.GetFileName(file.Name) : null;
            Description = (name != null ? name + " (" : "(") + bytes.Length + " bytes)";
        }
    }
}

namespace System.Windows.Media.Animation
{
    public class Storyboard : DependencyObject
    {
        public Duration Duration { get; set; }
        public event EventHandler Completed;
        static readonly HashSet<Storyboard> running = new HashSet<Storyboard>();
        Timer timer;
        int run;

        /// <summary>
        /// Animates nothing: Begin only waits Duration, then raises Completed once on the UI thread
        /// unless Stop or another Begin came first, which bumps run.
        /// </summary>
        public void Begin()
        {
            Stop();
            int mine = run;
            lock (running) running.Add(this);
            timer = new Timer(_ => Dispatcher.BeginInvoke(() =>
            {
                if (mine != run) return;
                Stop();
                if (Completed != null) Completed(this, EventArgs.Empty);
            }), null, (long)Duration.TimeSpan.TotalMilliseconds, Timeout.Infinite);
        }

        public void Stop()
        {
            run++;
            lock (running) running.Remove(this);
            if (timer != null) timer.Dispose();
            timer = null;
        }
    }
}

namespace System.ComponentModel
{
    public static class DesignerProperties
    {
        public static bool IsInDesignTool { get { return false; } }
    }
}

namespace System.Windows.Ink { public static class Placeholder { } }
namespace System.Windows.Documents { public static class Placeholder { } }
namespace System.Windows.Shapes { public static class Placeholder { } }
namespace System.Windows.Resources { public static class Placeholder { } }
namespace System.Windows.Automation { public static class Placeholder { } }
namespace Microsoft.Phone.Info { public static class Placeholder { } }
namespace Microsoft.Xna.Framework.GamerServices { public static class Placeholder { } }
