// Stand-in for the phone's Silverlight controls, the Windows Phone Toolkit's gestures, ToggleSwitch and
// ListPicker, and the advertising SDK's AdControl: they hold what the app sets and draw nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace System.Windows.Controls
{
    public enum Orientation { Vertical, Horizontal }

    public class Control : FrameworkElement
    {
        public bool IsTabStop { get; set; } = true;
        /// <summary>
        /// Always returns true and moves no focus, whereas Silverlight's Focus returns false when
        /// focus could not be set.
        /// </summary>
        public bool Focus() { return true; }
    }

    public class ContentControl : Control
    {
        object content;
        public object Content { get { return content; } set { Detach(content); content = value; Attach(this, value); } }
        internal override IEnumerable<FrameworkElement> Kids { get { return Only(Content); } }
    }

    public class UserControl : Control
    {
        UIElement content;
        public UIElement Content { get { return content; } set { Detach(content); content = value; Attach(this, value); } }
        internal override IEnumerable<FrameworkElement> Kids { get { return Only(Content); } }
    }

    public class Button : ContentControl
    {
        public event RoutedEventHandler Click;
        internal void RaiseClick() { if (Click != null) Click(this, new RoutedEventArgs { OriginalSource = this }); }
    }

    public class UIElementCollection : Collection<UIElement>
    {
        readonly FrameworkElement owner;
        internal UIElementCollection(FrameworkElement owner) { this.owner = owner; }
        protected override void InsertItem(int index, UIElement item) { base.InsertItem(index, item); FrameworkElement.Attach(owner, item); }
        protected override void SetItem(int index, UIElement item) { FrameworkElement.Detach(this[index]); base.SetItem(index, item); FrameworkElement.Attach(owner, item); }
        protected override void RemoveItem(int index) { var old = this[index]; base.RemoveItem(index); FrameworkElement.Detach(old); }
        protected override void ClearItems() { var old = this.ToList(); base.ClearItems(); foreach (var e in old) FrameworkElement.Detach(e); }
    }

    public class Panel : FrameworkElement
    {
        public UIElementCollection Children { get; private set; }
        public Panel() { Children = new UIElementCollection(this); }
        internal override IEnumerable<FrameworkElement> Kids { get { return Children.OfType<FrameworkElement>(); } }
    }

    public class Grid : Panel
    {
        public List<RowDefinition> RowDefinitions { get; } = new List<RowDefinition>();
    }

    public class RowDefinition : DependencyObject
    {
        public GridLength Height { get; set; } = GridLength.Parse("*");
    }

    public class StackPanel : Panel
    {
        public Orientation Orientation { get; set; }
    }

    public class Border : FrameworkElement
    {
        UIElement child;
        public UIElement Child { get { return child; } set { Detach(child); child = value; Attach(this, value); } }
        internal override IEnumerable<FrameworkElement> Kids { get { return Only(Child); } }
    }

    public class ScrollViewer : ContentControl { }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; } = "";
    }

    public class TextChangedEventArgs : RoutedEventArgs { }
    public delegate void TextChangedEventHandler(object sender, TextChangedEventArgs e);

    public class TextBox : Control
    {
        string text = "";
        public event TextChangedEventHandler TextChanged;
        public string Text
        {
            get { return text; }
            set
            {
                if (text == (value ?? "")) return;
                text = value ?? "";
                if (TextChanged != null) TextChanged(this, new TextChangedEventArgs { OriginalSource = this });
            }
        }
    }

    public class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }
    }

    /// <summary>
    /// This stub has no Value, Minimum, Maximum or IsIndeterminate, unlike Silverlight's
    /// ProgressBar, so the XAML reader here passes over any of them set in markup.
    /// </summary>
    public class ProgressBar : Control { }

    public class SelectionChangedEventArgs : RoutedEventArgs
    {
        public IList AddedItems { get; private set; }
        public IList RemovedItems { get; private set; }
        public SelectionChangedEventArgs(IList removedItems, IList addedItems) { RemovedItems = removedItems; AddedItems = addedItems; }
    }

    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    /// <summary>
    /// Selection lives on ItemsControl in this stub, whereas in Silverlight it belongs to Selector,
    /// from which ListBox derives, and a plain ItemsControl has no SelectedIndex, SelectedItem or
    /// SelectionChanged.
    /// </summary>
    public class ItemsControl : Control
    {
        int selectedIndex = -1;
        public List<object> Items { get; } = new List<object>();
        public event SelectionChangedEventHandler SelectionChanged;
        public object SelectedItem { get { return selectedIndex >= 0 && selectedIndex < Items.Count ? Items[selectedIndex] : null; } set { SelectedIndex = Items.IndexOf(value); } }

        public int SelectedIndex
        {
            get { return selectedIndex; }
            set
            {
                if (value < -1 || value >= Items.Count) throw new ArgumentOutOfRangeException("SelectedIndex", value + " is not an index of the " + Items.Count + " items");
                if (value == selectedIndex) return;
                object old = SelectedItem;
                selectedIndex = value;
                if (SelectionChanged != null)
                    SelectionChanged(this, new SelectionChangedEventArgs(old == null ? new object[0] : new[] { old }, value < 0 ? new object[0] : new[] { SelectedItem }) { OriginalSource = this });
            }
        }
    }

    public class ListBox : ItemsControl { }
}

namespace Microsoft.Phone.Controls
{
    public class GestureEventArgs : EventArgs
    {
        public object OriginalSource { get; internal set; }
        public bool Handled { get; set; }
    }

    public class FlickGestureEventArgs : GestureEventArgs
    {
        public Orientation Direction { get; internal set; }
        public double HorizontalVelocity { get; internal set; }
    }

    public class GestureListener : DependencyObject
    {
        public event EventHandler<GestureEventArgs> Tap;
        public event EventHandler<FlickGestureEventArgs> Flick;
        internal void RaiseTap(object sender, GestureEventArgs e) { if (Tap != null) Tap(sender, e); }
        internal void RaiseFlick(object sender, FlickGestureEventArgs e) { if (Flick != null) Flick(sender, e); }
    }

    public static class GestureService
    {
        static readonly ConditionalWeakTable<DependencyObject, GestureListener> listeners = new ConditionalWeakTable<DependencyObject, GestureListener>();
        public static GestureListener GetGestureListener(DependencyObject obj) { return listeners.GetValue(obj, o => new GestureListener()); }
        public static void SetGestureListener(DependencyObject obj, GestureListener value) { listeners.AddOrUpdate(obj, value); }
        internal static GestureListener Find(DependencyObject obj) { GestureListener l; return listeners.TryGetValue(obj, out l) ? l : null; }
    }

    public class ToggleSwitch : Control
    {
        bool? isChecked = false;
        public object Header { get; set; }
        public event EventHandler<RoutedEventArgs> Checked;
        public event EventHandler<RoutedEventArgs> Unchecked;

        public bool? IsChecked
        {
            get { return isChecked; }
            set
            {
                if (isChecked == value) return;
                isChecked = value;
                // Setting null raises Unchecked here, whereas the toolkit's ToggleSwitch raises
                // its separate Indeterminate event for null.
                var handler = value == true ? Checked : Unchecked;
                if (handler != null) handler(this, new RoutedEventArgs { OriginalSource = this });
            }
        }
    }

    public class ListPicker : ItemsControl
    {
        public object Header { get; set; }
    }
}

namespace Microsoft.Advertising.Mobile.UI
{
    public class AdControl : Control
    {
        public string ApplicationId { get; set; }
        public string AdUnitId { get; set; }
        public bool IsAutoRefreshEnabled { get; set; } = true;
        public event EventHandler IsEngagedChanged;
        internal void Engage() { if (IsEngagedChanged != null) IsEngagedChanged(this, EventArgs.Empty); }
    }
}
