// Stand-in of Silverlight's Application: the one app object, its resources (falling back to the
// host's theme), the root visual, XAML and resource loading from the app's embedded resources,
// and UnhandledException for what the UI thread throws.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Resources;
using System.Windows.Threading;

namespace System.Windows
{
    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception ex, bool handled) { ExceptionObject = ex; Handled = handled; }
        public Exception ExceptionObject { get; set; }
        public bool Handled { get; set; }
    }

    public class Application
    {
        private readonly ResourceDictionary _resources = new ResourceDictionary();
        private readonly List<object> _lifetime = new List<object>();
        private UIElement _rootVisual;

        public Application()
        {
            Current = this;
            _resources.Fallback = Theme.Resources;
            Dispatcher.Unhandled = RaiseUnhandled;
        }

        public static Application Current { get; private set; }

        public ResourceDictionary Resources { get { return _resources; } }
        public IList ApplicationLifetimeObjects { get { return _lifetime; } }

        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        // The root visual and what hangs under it are live: they get Loaded.
        public UIElement RootVisual
        {
            get { return _rootVisual; }
            set {
                var old = _rootVisual as FrameworkElement;
                if (old != null) old.SetLive(false);
                _rootVisual = value;
                var fe = value as FrameworkElement;
                if (fe != null) fe.SetLive(true);
            }
        }

        private bool RaiseUnhandled(Exception e)
        {
            if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
            var args = new ApplicationUnhandledExceptionEventArgs(e, false);
            if (UnhandledException != null) UnhandledException(this, args);
            return args.Handled;
        }

        internal static object FindAppResource(object key)
        {
            ResourceDictionary d = Current != null ? Current.Resources : Theme.Resources;
            return d.Contains(key) ? d[key] : null;
        }

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            Stream s = Open(resourceLocator);
            if (s == null) throw new ArgumentException("No XAML resource " + resourceLocator);
            using (var r = new StreamReader(s)) Markup.XamlReader.LoadComponent(component, r.ReadToEnd());
        }

        public static StreamResourceInfo GetResourceStream(Uri uriResource)
        {
            Stream s = Open(uriResource);
            return s == null ? null : new StreamResourceInfo(s, ContentType(uriResource.OriginalString));
        }

        // "/Asm;component/path" names an assembly; a plain relative path is the app's.
        private static Stream Open(Uri uri)
        {
            string path = uri.OriginalString.TrimStart('/');
            Assembly asm = null;
            int c = path.IndexOf(";component/", StringComparison.OrdinalIgnoreCase);
            if (c > 0) {
                string name = path.Substring(0, c);
                path = path.Substring(c + 11);
                asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
                if (asm == null) try { asm = Assembly.Load(name); } catch (IOException) { return null; }
            } else {
                asm = Current != null ? Current.GetType().Assembly : Assembly.GetEntryAssembly();
            }
            int q = path.IndexOfAny(new[] { '?', '#' });
            if (q >= 0) path = path.Substring(0, q);
            path = Uri.UnescapeDataString(path);
            // The path is read as the name of an embedded manifest resource. If no exact match is
            // found, the name is tried again ignoring case. Silverlight looks up such paths in the
            // assembly's .g.resources and in the XAP's content files, not in manifest resources.
            Stream s = asm.GetManifestResourceStream(path);
            if (s == null) {
                string found = asm.GetManifestResourceNames().FirstOrDefault(n => string.Equals(n, path, StringComparison.OrdinalIgnoreCase));
                if (found != null) s = asm.GetManifestResourceStream(found);
            }
            return s;
        }

        private static string ContentType(string path)
        {
            string ext = Path.GetExtension(path.Split('?')[0]).ToLowerInvariant();
            switch (ext) {
                case ".png": return "image/png";
                case ".jpg": case ".jpeg": return "image/jpeg";
                case ".gif": return "image/gif";
                case ".xaml": case ".xml": return "application/xaml+xml";
                case ".json": return "application/json";
                default: return "application/octet-stream";
            }
        }
    }
}
