// Stand-in host (not part of the phone's API): the touchscreen shell. It reads one command a line,
// does to the app what the user and the phone would (taps, keys, back, switching away, locking,
// turning), and runs the UI dispatcher between commands so that async work lands. Tests may call
// Launch and Execute directly.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace WindowsPhone.Host
{
    public static class PhoneShell
    {
        private static string _away;            // why the app is off screen, or null
        private static ContextMenu _menu;       // the open context menu
        private static bool _hooked;

        /// <summary>How long the dispatcher runs before each command, so replies and timers land.</summary>
        public static TimeSpan Settle = TimeSpan.FromMilliseconds(500);

        /// <summary>True once the app has closed (quit, or back from its first page).</summary>
        public static bool Closed { get; private set; }

        private static PhoneApplicationFrame Frame { get { return Application.Current.RootVisual as PhoneApplicationFrame ?? PhoneApplicationFrame.Last; } }
        private static System.Windows.Threading.Dispatcher Ui { get { return Deployment.Current.Dispatcher; } }

        /// <summary>
        /// A fresh start: Launching, as the phone raises it. After a close the one App object starts
        /// again as a new process would: no pages, idle detection reset, the frame loads again.
        /// </summary>
        public static void Launch()
        {
            if (!_hooked) { _hooked = true; Devices.LauncherShown += () => Leave("launcher"); }
            if (Closed) {
                // On a phone, a launch after closing is a new process. Here the App object and all
                // static fields keep their values, and only the frame, the service with its State,
                // and the cached settings are started again.
                Frame.Restart();
                PhoneApplicationService.Current.Restart();
                PhoneApplicationService.Current.State.Clear();
                System.IO.IsolatedStorage.IsolatedStorageSettings.Forget();   // a new process reads the saved file
            }
            Closed = false;
            _away = null;
            _menu = null;
            HostLog.Print("[app] launching");
            PhoneApplicationService.Current.RaiseLaunching();
        }

        /// <summary>Runs commands until the input ends or the app closes; then the app closes.</summary>
        public static void Run(TextReader input)
        {
            string line;
            while (!Closed && (line = input.ReadLine()) != null) Execute(line);
            if (!Closed) Execute("quit");
        }

        /// <summary>One command; false once the app has closed.</summary>
        public static bool Execute(string line)
        {
            string[] w = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || w[0].StartsWith("#")) return !Closed;
            string cmd = w[0].ToLowerInvariant(), arg = string.Join(" ", w.Skip(1));
            bool setting = cmd == "answer" || cmd == "zune" || cmd == "fm" || cmd == "gps";
            try {
                // A phone's UI thread runs all the time. Here queued work, replies and timers run
                // only while the shell pumps: before each command other than the four setting
                // commands, during wait, and on closing.
                if (!setting) Pump(Settle);
                HostLog.Print("> {0}", line.Trim());
                if (_away != null && !setting && !" screen wait back return quit unlock tiles hub ".Contains(" " + cmd + " ")) {
                    HostLog.Print("(the app is away: {0}; back or return)", _away);
                    return true;
                }
                Do(cmd, arg, w);
            } catch (Exception e) {
                HostLog.Print("[unhandled] {0}", e);
            }
            return !Closed;
        }

        private static void Do(string cmd, string arg, string[] w)
        {
            switch (cmd) {
                case "screen": Screen(); break;
                case "tap": Tap(arg); break;
                case "hold": Hold(arg); break;
                case "type": TypeInto(w.Skip(1).ToArray()); break;
                case "enter":
                    Control box = Tree.Focused;
                    if (box == null || Frame.Page == null || !Visible(Frame.Page).Contains(box)) HostLog.Print("(no box on screen has the focus)");
                    else Tree.Key(box, Key.Enter);
                    break;
                case "swipe": Swipe(arg); break;
                case "back": Back(); break;
                case "wait": Pump(TimeSpan.FromSeconds(double.Parse(arg, CultureInfo.InvariantCulture))); break;
                case "answer": Devices.Answer(arg.ToLowerInvariant() != "cancel"); break;
                case "switch": Leave("switched"); break;
                case "return": Return(arg.ToLowerInvariant() == "tombstoned"); break;
                case "lock":
                    HostLog.Print("[phone] locked");
                    Frame.RaiseObscured(true);
                    if (PhoneApplicationService.Current.ApplicationIdleDetectionMode == IdleDetectionMode.Enabled) Leave("locked");
                    break;
                case "unlock":
                    HostLog.Print("[phone] unlocked");
                    if (_away == "locked") Return(false);
                    Frame.RaiseUnobscured();
                    break;
                case "rotate": HostLog.Print("[phone] turned; the page is {0}", Frame.Rotate()); break;
                case "zune": Devices.ZuneConnected = arg.ToLowerInvariant() == "on"; HostLog.Print("[phone] zune {0}", Devices.ZuneConnected ? "on" : "off"); break;
                case "fm": Devices.FmSignal = double.Parse(w.Last(), CultureInfo.InvariantCulture); HostLog.Print("[phone] fm signal {0}", Devices.FmSignal); break;
                case "gps": Devices.Gps(double.Parse(w[1], CultureInfo.InvariantCulture), double.Parse(w[2], CultureInfo.InvariantCulture)); break;
                case "tiles": Devices.PrintTiles(); break;
                case "hub": Devices.PrintHub(); break;
                case "quit": Close(); break;
                default: HostLog.Print("(unknown command: {0})", cmd); break;
            }
        }

        /// <summary>Runs the UI thread for this long (queued work, replies, timers).</summary>
        public static void Pump(TimeSpan time)
        {
            Ui.RunPending();
            Ui.RunUntil(null, time);
        }

        // ---- life cycle

        private static void Leave(string why)
        {
            if (_away != null || Closed) return;
            _away = why;
            _menu = null;
            Frame.LeaveForExternal();
            HostLog.Print("[app] deactivated ({0})", why);
            PhoneApplicationService.Current.RaiseDeactivated();
        }

        private static void Return(bool tombstoned)
        {
            if (_away == null) { HostLog.Print("(the app is on screen)"); return; }
            _away = null;
            HostLog.Print("[app] activated ({0})", tombstoned ? "tombstoned" : "preserved");
            // A tombstone on a phone ends the process. Here the same App object and static fields
            // live on, and only the service restart and a fresh read of the settings file stand
            // for the new process.
            if (tombstoned) { PhoneApplicationService.Current.Restart(); System.IO.IsolatedStorage.IsolatedStorageSettings.Forget(); }
            PhoneApplicationService.Current.RaiseActivated(!tombstoned);
            Frame.ReturnFromExternal(tombstoned);
        }

        private static void Back()
        {
            if (_away != null) { Return(false); return; }
            if (_menu != null) { _menu.IsOpen = false; _menu = null; return; }
            if (Tree.Focused is TextBox && Visible(Frame.Page).Contains(Tree.Focused)) {
                Tree.Focus(Frame.Page);   // the back key first puts the keyboard away
                HostLog.Print("(keyboard closed)");
                return;
            }
            if (!Frame.PressBack()) Close();
        }

        private static void Close()
        {
            if (Closed) return;
            HostLog.Print("[app] closing");
            PhoneApplicationService.Current.RaiseClosing();
            Closed = true;
            Pump(TimeSpan.Zero);
        }

        // ---- what is on screen

        private static bool IsShown(DependencyObject d)
        {
            var u = d as UIElement;
            return u == null || u.Visibility == Visibility.Visible;
        }

        private static IEnumerable<DependencyObject> Visible(DependencyObject d)
        {
            foreach (DependencyObject c in ChildrenShown(d)) {
                yield return c;
                foreach (DependencyObject x in Visible(c)) yield return x;
            }
        }

        // A pivot shows its headers and only its selected item.
        private static IEnumerable<DependencyObject> ChildrenShown(DependencyObject d)
        {
            var sel = d as Pivot;
            if (sel != null) {
                var item = sel.SelectedItem as DependencyObject;
                return sel.Headers.Cast<DependencyObject>().Concat(item != null ? new[] { item } : new DependencyObject[0]).Where(IsShown);
            }
            return Tree.Children(d).Where(IsShown);
        }

        // A check box without content is labelled by the text just before it in its panel.
        private static ToggleButton LabelledBy(TextBlock text)
        {
            var panel = text.Parent as Panel;
            if (panel == null) return null;
            int i = panel.Children.IndexOf(text);
            var t = i + 1 < panel.Children.Count ? panel.Children[i + 1] as ToggleButton : null;
            return t != null && t.Content == null ? t : null;
        }

        private static List<string> Texts(DependencyObject d)
        {
            var all = new List<string>();
            var toggle = d as ToggleButton;
            if (toggle != null && toggle.Content == null) {
                var panel = toggle.Parent as Panel;
                int i = panel == null ? -1 : panel.Children.IndexOf(toggle);
                var label = i > 0 ? panel.Children[i - 1] as TextBlock : null;
                if (label != null && IsShown(label) && !string.IsNullOrWhiteSpace(label.Text)) all.Add(label.Text.Trim());
            }
            foreach (DependencyObject x in new[] { d }.Concat(Visible(d))) {
                string t = x is TextBlock ? ((TextBlock)x).Text : x is TextBox ? ((TextBox)x).Text : null;
                if (!string.IsNullOrWhiteSpace(t)) all.Add(t.Trim());
            }
            return all;
        }

        private static string Shown(object o)
        {
            var d = o as DependencyObject;
            return d != null ? string.Join(" · ", Texts(d)) : Convert.ToString(o);
        }

        private static void Screen()
        {
            if (_away != null) { HostLog.Print("(the app is away: {0})", _away); return; }
            PhoneApplicationPage page = Frame.Page;
            if (page == null) { HostLog.Print("(no page)"); return; }
            HostLog.Print("== {0} {1} ({2})", page.GetType().Name, Frame.CurrentSource, page.Orientation);
            Print(page, "");
            IApplicationBar bar = page.ApplicationBar;
            if (bar != null && bar.IsVisible) {
                string buttons = string.Join(" ", bar.Buttons.Cast<ApplicationBarMenuItem>().Select(b => "[" + b.Text + (b.IsEnabled ? "" : " (disabled)") + "]"));
                string items = string.Join(" | ", bar.MenuItems.Cast<ApplicationBarMenuItem>().Select(b => b.Text + (b.IsEnabled ? "" : " (disabled)")));
                HostLog.Print("appbar:{0}{1}", buttons.Length > 0 ? " " + buttons : "", items.Length > 0 ? " menu: " + items : "");
            }
            if (_menu != null) PrintMenu();
        }

        private static void Print(DependencyObject d, string indent)
        {
            foreach (DependencyObject c in ChildrenShown(d)) {
                var sel = c as Pivot;
                if (sel != null) {
                    HostLog.Print("{0}pivot: {1}", indent, string.Join(" | ", sel.Items.Select((item, i) => {
                        string h = Shown(sel.Headers[i]);
                        return i == sel.SelectedIndex ? "[" + h + "]" : h;
                    })));
                    if (sel.SelectedItem is DependencyObject) Print((DependencyObject)sel.SelectedItem, indent + "  ");
                } else if (c is ListBoxItem || (c is ContentPresenter && d is ItemsControl)) {
                    HostLog.Print("{0}- {1}{2}", indent, Shown(c), HasMenu(c) ? "  (hold)" : "");
                } else if (c is ToggleButton) {
                    var t = (ToggleButton)c;
                    HostLog.Print("{0}[{1}] {2} ({3})", indent, t.IsChecked == true ? "x" : " ", string.Join(" · ", Texts(t)), t.Name);
                } else if (c is ButtonBase) {
                    HostLog.Print("{0}<{1}>{2}", indent, Shown(c), ((Control)c).IsEnabled ? "" : " (disabled)");
                } else if (c is TextBox) {
                    HostLog.Print("{0}box {1}: \"{2}\"{3}", indent, ((TextBox)c).Name, ((TextBox)c).Text, Tree.Focused == c ? " (focus)" : "");
                } else if (c is TextBlock) {
                    string t = ((TextBlock)c).Text;
                    if (!string.IsNullOrWhiteSpace(t) && LabelledBy((TextBlock)c) == null) HostLog.Print("{0}{1}{2}", indent, t.Trim(), ((UIElement)c).HasTapHandlers ? "  (tap)" : "");
                } else if (c is UIElement && ((UIElement)c).HasTapHandlers && !(c is WebBrowser)) {
                    string label = Shown(c);
                    HostLog.Print("{0}{{{1}}}  (tap)", indent, label.Length > 0 ? label : NameOf(c));
                } else {
                    Print(c, indent);
                }
            }
        }

        // A user control's content answers to the control's name (the ad: "Ad").
        private static string NameOf(DependencyObject d)
        {
            var fe = d as FrameworkElement;
            if (fe == null) return null;
            var uc = fe.Parent as UserControl;
            return uc != null && !string.IsNullOrEmpty(uc.Name) ? uc.Name : fe.Name;
        }

        private static bool HasMenu(DependencyObject d)
        {
            return new[] { d }.Concat(Visible(d)).Any(x => ContextMenuService.GetContextMenu(x) != null);
        }

        private static void PrintMenu()
        {
            HostLog.Print("menu: {0}", string.Join(" | ", _menu.Items.OfType<MenuItem>().Select(m => Convert.ToString(m.Header))));
        }

        // ---- finding what a finger touches

        private class Target
        {
            public object Element;
            public string Name;
            public List<string> Texts;
        }

        private static bool Tappable(DependencyObject d)
        {
            return d is ButtonBase || d is ListBoxItem || d is TextBox || (d is UIElement && ((UIElement)d).HasTapHandlers && !(d is WebBrowser));
        }

        private static List<Target> Targets(Func<DependencyObject, bool> which)
        {
            var all = new List<Target>();
            if (_menu != null)
                all.AddRange(_menu.Items.OfType<MenuItem>().Select(m => new Target { Element = m, Name = m.Name, Texts = new List<string> { Convert.ToString(m.Header) } }));
            PhoneApplicationPage page = Frame.Page;
            if (page == null) return all;
            foreach (DependencyObject d in Visible(page).Where(which))
                all.Add(new Target { Element = d, Name = NameOf(d), Texts = Texts(d) });
            IApplicationBar bar = page.ApplicationBar;
            if (bar != null && bar.IsVisible)
                foreach (ApplicationBarMenuItem b in bar.Buttons.Cast<ApplicationBarMenuItem>().Concat(bar.MenuItems.Cast<ApplicationBarMenuItem>()))
                    all.Add(new Target { Element = b, Texts = new List<string> { b.Text ?? "" } });
            return all;
        }

        // By name, then by a shown text (the most specific element first), then by part of one.
        private static object Find(string what, Func<DependencyObject, bool> which)
        {
            List<Target> all = Targets(which);
            var cmp = StringComparison.OrdinalIgnoreCase;
            Target t = all.FirstOrDefault(x => string.Equals(x.Name, what, cmp))
                ?? all.Where(x => x.Texts.Any(s => string.Equals(s, what, cmp))).OrderBy(x => x.Texts.Count).FirstOrDefault()
                ?? all.Where(x => string.Join(" ", x.Texts).IndexOf(what, cmp) >= 0).OrderBy(x => x.Texts.Count).FirstOrDefault();
            if (t == null) HostLog.Print("(nothing to touch named or showing \"{0}\")", what);
            return t?.Element;
        }

        private static void Tap(string what)
        {
            object e = Find(what, Tappable);
            if (e == null) return;
            if (_menu != null && !(e is MenuItem)) { _menu.IsOpen = false; _menu = null; }
            if (e is MenuItem) _menu = null;
            if (e is ApplicationBarMenuItem) {
                if (!((ApplicationBarMenuItem)e).PerformClick()) HostLog.Print("(disabled)");
            } else if (e is TextBox) {
                Tree.Focus((TextBox)e);
            } else if (e is Control && !((Control)e).IsEnabled) {
                HostLog.Print("(disabled)");
            } else {
                if (e is Control && ((Control)e).IsTabStop) Tree.Focus((Control)e);
                Tree.Tap((UIElement)e);
            }
        }

        private static void Hold(string what)
        {
            var e = Find(what, d => d is FrameworkElement) as DependencyObject;
            if (e == null) return;
            DependencyObject owner = new[] { e }.Concat(Visible(e)).FirstOrDefault(x => ContextMenuService.GetContextMenu(x) != null);
            for (DependencyObject p = e; owner == null && p != null; p = (p as FrameworkElement)?.Parent)
                if (ContextMenuService.GetContextMenu(p) != null) owner = p;
            Tree.Hold((UIElement)(owner ?? e));
            if (owner == null) { HostLog.Print("(no context menu)"); return; }
            _menu = ContextMenuService.GetContextMenu(owner);
            _menu.IsOpen = true;
            PrintMenu();
        }

        private static void TypeInto(string[] w)
        {
            var boxes = Targets(d => d is TextBox).Where(t => t.Element is TextBox).ToList();
            for (int i = w.Length - 1; i >= 1; i--) {
                string key = string.Join(" ", w.Take(i));
                Target t = boxes.FirstOrDefault(b => string.Equals(b.Name, key, StringComparison.OrdinalIgnoreCase))
                    ?? boxes.FirstOrDefault(b => b.Texts.Any(s => string.Equals(s, key, StringComparison.OrdinalIgnoreCase)));
                if (t != null) { Tree.Type((TextBox)t.Element, string.Join(" ", w.Skip(i))); return; }
            }
            if (boxes.Count == 1) Tree.Type((TextBox)boxes[0].Element, string.Join(" ", w));
            else HostLog.Print("(no such box)");
        }

        private static void Swipe(string header)
        {
            PhoneApplicationPage page = Frame.Page;
            foreach (Pivot sel in Visible(page).OfType<Pivot>()) {
                if (sel.Items.Count == 0) continue;
                int i = header.Length == 0 ? (sel.SelectedIndex + 1) % sel.Items.Count
                    : Enumerable.Range(0, sel.Items.Count).FirstOrDefault(k => string.Equals(Shown(sel.Headers[k]), header, StringComparison.OrdinalIgnoreCase), -1);
                if (i < 0) continue;
                sel.SelectedIndex = i;
                return;
            }
            HostLog.Print(header.Length == 0 ? "(no pivot on screen)" : "(no pivot item \"{0}\")", header);
        }
    }
}
