// Stand-in for the phone itself: its screen and its user, as a console.
// Usage: dotnet Phone.dll path/to/App.dll (PHONE_DATA = the phone's storage folder, default ./phone-data).
// It starts the app (`app: launching`), goes to the manifest's DefaultTask page, then reads commands from
// stdin, one a line; each is echoed as `> COMMAND` and run on the UI thread before the next is read:
//   show | tap NAME | type NAME TEXT | enter NAME | select NAME INDEX | button N | menu N | flick left|right
//   rotate landscape|portrait | back | deactivate | activate | network off|on | wait SECONDS
// What the phone does is printed when it happens: `navigated: URI`, `browser: URI`,
// `pictures: saved NAME.jpg (N bytes)`, `app: launching|closing|deactivated|activated`; a failed command
// or an exception of the app prints `error: ...` (the stack goes to stderr). A disabled app-bar item prints `disabled`;
// a rotation the page doesn't support prints `rotate: the page stays ORIENTATION`.
// `show` prints the screen:
//   page: /Page.xaml?query orientation: PortraitUp|LandscapeLeft|...
//   then each visible element (collapsed subtrees left out) that has a name, text, picture or value (and each
//   ProgressBar and Button), indented two spaces per depth in the element tree (the page's root at depth 1):
//     Type[ name][: "text"][ source: PICTURE][ on|off][ selected INDEX of ["item", ...]][ ad]
//   (PICTURE is the image's path, or the stored file's path and size as `CachedPictures\x.jpg (N bytes)`;
//   new lines in texts show as \n), then, if the page has an app bar:
//   appbar:
//     button N: TEXT (ICON)[ disabled]
//     menu N: TEXT[ disabled]
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Linq;
using Microsoft.Advertising.Mobile.UI;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace Phone
{
    public static class Program
    {
        internal static readonly string DataDir = Path.GetFullPath(Environment.GetEnvironmentVariable("PHONE_DATA") ?? "phone-data");
        static readonly object output = new object();
        static bool closed;

        class CommandException : Exception { public CommandException(string message) : base(message) { } }

        internal static void Print(string line)
        {
            lock (output) { Console.Out.WriteLine(line); Console.Out.Flush(); }
        }

        internal static void Error(Exception e)
        {
            while ((e is TargetInvocationException || e is AggregateException) && e.InnerException != null) e = e.InnerException;
            Print("error: " + (e is CommandException ? e.Message : e.GetType().Name + ": " + e.Message));
            if (!(e is CommandException)) Console.Error.WriteLine(e);
        }

        public static int Main(string[] args)
        {
            if (args.Length != 1) { Console.Error.WriteLine("usage: dotnet Phone.dll path/to/App.dll"); return 2; }
            string path = Path.GetFullPath(args[0]), dir = Path.GetDirectoryName(path);
            AssemblyLoadContext.Default.Resolving += (context, name) =>
            {
                string dll = Path.Combine(dir, name.Name + ".dll");
                return File.Exists(dll) ? context.LoadFromAssemblyPath(dll) : null;
            };
            var ui = Deployment.Current.Dispatcher;
            try
            {
                var app = AssemblyLoadContext.Default.LoadFromAssemblyPath(path);
                string page = XDocument.Load(Path.Combine(dir, "Properties", "WMAppManifest.xml")).Descendants()
                    .First(e => e.Name.LocalName == "DefaultTask").Attribute("NavigationPage").Value;
                ui.Invoke(() =>
                {
                    Xaml.Create(app.GetTypes().First(t => t.IsSubclassOf(typeof(Application))));
                    if (PhoneApplicationService.Current != null) PhoneApplicationService.Current.RaiseLaunching();
                    Print("app: launching");
                    if (PhoneApplicationFrame.Current == null) throw new InvalidOperationException("the app made no PhoneApplicationFrame");
                    PhoneApplicationFrame.Current.Navigate(new Uri("/" + page.TrimStart('/'), UriKind.Relative));
                });
            }
            catch (Exception e) { Error(e); return 1; }
            string line;
            while (!closed && (line = Console.In.ReadLine()) != null)
            {
                Print("> " + line);
                line = line.TrimStart();
                int space = line.IndexOf(' ');
                string verb = space < 0 ? line : line.Substring(0, space), arg = space < 0 ? "" : line.Substring(space + 1);
                try
                {
                    if (verb == "") continue;
                    if (verb == "wait") Thread.Sleep(TimeSpan.FromSeconds(double.Parse(arg, CultureInfo.InvariantCulture)));
                    else ui.Invoke(() => Run(verb, arg));
                }
                catch (Exception e) { Error(e); }
            }
            if (!closed) ui.Invoke(Close);
            return 0;
        }

        static void Close()
        {
            if (PhoneApplicationService.Current != null) PhoneApplicationService.Current.RaiseClosing();
            Print("app: closing");
            closed = true;
        }

        static void Run(string verb, string arg)
        {
            var frame = PhoneApplicationFrame.Current;
            var page = frame.Page;
            var service = PhoneApplicationService.Current ?? new PhoneApplicationService();
            string[] words = arg.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (verb)
            {
                case "show": Show(page); break;
                case "tap": Tap(Find(page, arg.Trim(), true)); break;
                case "type":
                    {
                        int space = arg.IndexOf(' ');
                        // The text replaces the box's content in a single assignment, whereas on
                        // the phone it is keyed in one character at a time.
                        TextBoxOf(page, space < 0 ? arg : arg.Substring(0, space)).Text = space < 0 ? "" : arg.Substring(space + 1);
                        break;
                    }
                case "enter":
                    {
                        var e = TextBoxOf(page, arg.Trim());
                        // Only KeyUp is raised here, with no KeyDown before it. On the phone,
                        // pressing Enter raises KeyDown and then KeyUp.
                        e.RaiseKeyUp(new KeyEventArgs { Key = Key.Enter, PlatformKeyCode = 13, OriginalSource = e });
                        break;
                    }
                case "select": Find<ItemsControl>(page, words.FirstOrDefault()).SelectedIndex = Number(words.Skip(1).FirstOrDefault()); break;
                case "button":
                case "menu":
                    {
                        if (page.ApplicationBar == null) throw new CommandException("the page has no app bar");
                        var items = verb == "button" ? page.ApplicationBar.Buttons : page.ApplicationBar.MenuItems;
                        int n = Number(arg);
                        if (n < 0 || n >= items.Count) throw new CommandException("no app-bar " + verb + " " + n);
                        var item = (ApplicationBarMenuItem)items[n];
                        if (item.IsEnabled) item.RaiseClick(); else Print("disabled");
                        break;
                    }
                case "flick":
                    {
                        if (arg.Trim() != "left" && arg.Trim() != "right") throw new CommandException("flick left or flick right");
                        var root = page.Content as FrameworkElement;
                        // A flick here always has a fixed horizontal speed of 1000 in the chosen
                        // direction and no vertical part, while a real flick's speed follows the
                        // finger.
                        var e = new FlickGestureEventArgs { OriginalSource = root, Direction = Orientation.Horizontal, HorizontalVelocity = arg.Trim() == "left" ? -1000 : 1000 };
                        Gesture(root, e, (listener, d) => listener.RaiseFlick(d, e));
                        break;
                    }
                case "rotate":
                    {
                        bool landscape = arg.Trim() == "landscape";
                        if (!landscape && arg.Trim() != "portrait") throw new CommandException("rotate landscape or rotate portrait");
                        var mask = landscape ? PageOrientation.Landscape : PageOrientation.Portrait;
                        if (((int)page.SupportedOrientations & (int)mask) == 0) Print("rotate: the page stays " + page.Orientation);
                        else if ((page.Orientation & mask) == 0) page.Rotate(landscape ? PageOrientation.LandscapeLeft : PageOrientation.PortraitUp);
                        break;
                    }
                case "back":
                    {
                        var e = new CancelEventArgs();
                        page.OnBackKeyPress(e);
                        if (e.Cancel) break;
                        if (frame.CanGoBack) frame.GoBack(); else Close();
                        break;
                    }
                case "deactivate":
                    // The app is never tombstoned here: its objects stay in memory until activate.
                    // The phone may end the process, so that Activated meets a fresh instance.
                    frame.Deactivate();
                    service.RaiseDeactivated();
                    Print("app: deactivated");
                    break;
                case "activate":
                    service.RaiseActivated();
                    Print("app: activated");
                    frame.Activate();
                    break;
                case "network":
                    if (arg.Trim() != "on" && arg.Trim() != "off") throw new CommandException("network on or network off");
                    System.Net.NetworkInformation.NetworkInterface.Available = arg.Trim() == "on";
                    break;
                default: throw new CommandException("unknown command " + verb);
            }
        }

        static int Number(string s)
        {
            int n;
            if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) throw new CommandException("not a number: " + s);
            return n;
        }

        static FrameworkElement Search(FrameworkElement e, Func<FrameworkElement, bool> match)
        {
            if (e == null || e.Visibility == Visibility.Collapsed) return null;
            if (match(e)) return e;
            foreach (var k in e.Kids)
            {
                var found = Search(k, match);
                if (found != null) return found;
            }
            return null;
        }

        static FrameworkElement Find(PhoneApplicationPage page, string name, bool byText)
        {
            var root = page.Content as FrameworkElement;
            var e = Search(root, x => x.Name == name) ?? (byText ? Search(root, x => Text(x) == name) : null);
            if (e == null) throw new CommandException("no element " + name + " on the page");
            return e;
        }

        static T Find<T>(PhoneApplicationPage page, string name) where T : class
        {
            var e = Find(page, name, false) as T;
            if (e == null) throw new CommandException(name + " is not a " + typeof(T).Name);
            return e;
        }

        // the TextBox NAME, or the first one inside the control NAME
        static TextBox TextBoxOf(PhoneApplicationPage page, string name)
        {
            var e = Search(Find(page, name, false), x => x is TextBox) as TextBox;
            if (e == null) throw new CommandException(name + " holds no TextBox");
            return e;
        }

        // a gesture goes to the listeners from the element up to the page, until one handles it
        static void Gesture(FrameworkElement target, Microsoft.Phone.Controls.GestureEventArgs e, Action<GestureListener, DependencyObject> raise)
        {
            for (DependencyObject d = target; d != null && !e.Handled; d = d is FrameworkElement ? ((FrameworkElement)d).Parent : null)
            {
                var listener = GestureService.Find(d);
                if (listener != null) raise(listener, d);
            }
        }

        static void Tap(FrameworkElement target)
        {
            var e = new Microsoft.Phone.Controls.GestureEventArgs { OriginalSource = target };
            Gesture(target, e, (listener, d) => listener.RaiseTap(d, e));
            for (var d = target; d != null; d = d.Parent as FrameworkElement)
            {
                if (d is Button) { ((Button)d).RaiseClick(); return; }
                if (d is ToggleSwitch) { ((ToggleSwitch)d).IsChecked = ((ToggleSwitch)d).IsChecked != true; return; }
                if (d is AdControl) { ((AdControl)d).Engage(); return; }
            }
        }

        static string Text(object e)
        {
            if (e is string) return (string)e;
            if (e is TextBlock) return ((TextBlock)e).Text;
            if (e is TextBox) return ((TextBox)e).Text;
            if (e is ContentControl) return ((ContentControl)e).Content as string;
            if (e is ToggleSwitch) return ((ToggleSwitch)e).Header as string;
            if (e is ListPicker) return ((ListPicker)e).Header as string;
            return null;
        }

        static string Quote(string s)
        {
            return "\"" + (s ?? "").Replace("\r\n", "\n").Replace("\n", "\\n") + "\"";
        }

        static void Show(PhoneApplicationPage page)
        {
            Print("page: " + page.Uri.OriginalString + " orientation: " + page.Orientation);
            Show(page.Content as FrameworkElement, 1);
            var bar = page.ApplicationBar;
            if (bar == null) return;
            Print("appbar:");
            for (int i = 0; i < bar.Buttons.Count; i++)
            {
                var b = (ApplicationBarIconButton)bar.Buttons[i];
                Print("  button " + i + ": " + b.Text + " (" + (b.IconUri == null ? "" : b.IconUri.OriginalString) + ")" + (b.IsEnabled ? "" : " disabled"));
            }
            for (int i = 0; i < bar.MenuItems.Count; i++)
            {
                var m = (ApplicationBarMenuItem)bar.MenuItems[i];
                Print("  menu " + i + ": " + m.Text + (m.IsEnabled ? "" : " disabled"));
            }
        }

        static void Show(FrameworkElement e, int depth)
        {
            if (e == null || e.Visibility == Visibility.Collapsed) return;
            string text = Text(e), details = "";
            if (!string.IsNullOrEmpty(text) || e is TextBox) details += " " + Quote(text);
            var image = e as System.Windows.Controls.Image;
            if (image != null && image.Source != null) details += " source: " + (image.Source.Description ?? "?");
            if (e is ToggleSwitch) details += ((ToggleSwitch)e).IsChecked == true ? " on" : " off";
            var items = e as ItemsControl;
            if (items != null) details += " selected " + items.SelectedIndex + " of [" + string.Join(", ", items.Items.Select(i => Quote(Text(i) ?? i.ToString()))) + "]";
            if (e is AdControl) details += " ad";
            if (details != "" || !string.IsNullOrEmpty(e.Name) || e is ProgressBar || e is Button)
                Print(new string(' ', 2 * depth) + e.GetType().Name + (string.IsNullOrEmpty(e.Name) ? "" : " " + e.Name) + (details == "" ? "" : ":" + details));
            foreach (var k in e.Kids) Show(k, depth + 1);
        }
    }
}
