// Stand-in of Microsoft.Phone.Shell: the application's lifetime service (Launching, Activated,
// Deactivated, Closing, State, idle detection), the application bar and the system tray.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Microsoft.Phone.Shell
{
    public enum IdleDetectionMode { Enabled, Disabled }

    public sealed class LaunchingEventArgs : EventArgs { }
    public sealed class DeactivatedEventArgs : EventArgs { }
    public sealed class ClosingEventArgs : EventArgs { }

    public sealed class ActivatedEventArgs : EventArgs
    {
        internal ActivatedEventArgs(bool preserved) { IsApplicationInstancePreserved = preserved; }
        public bool IsApplicationInstancePreserved { get; private set; }
    }

    /// <summary>The lifetime object App.xaml declares; the host raises its events.</summary>
    public class PhoneApplicationService
    {
        private IdleDetectionMode _appIdle = IdleDetectionMode.Enabled;
        private bool _appIdleWasDisabled;

        public PhoneApplicationService()
        {
            Current = this;
            State = new Dictionary<string, object>();
        }

        public static PhoneApplicationService Current { get; private set; }

        public IDictionary<string, object> State { get; private set; }

        public event EventHandler<LaunchingEventArgs> Launching;
        public event EventHandler<ActivatedEventArgs> Activated;
        public event EventHandler<DeactivatedEventArgs> Deactivated;
        public event EventHandler<ClosingEventArgs> Closing;

        /// <summary>Once disabled, it cannot be enabled again while the app runs (as on the phone).</summary>
        public IdleDetectionMode ApplicationIdleDetectionMode
        {
            get { return _appIdle; }
            set {
                if (value == IdleDetectionMode.Enabled && _appIdleWasDisabled)
                    throw new InvalidOperationException("ApplicationIdleDetectionMode cannot be enabled again once it was disabled.");
                if (value == IdleDetectionMode.Disabled) _appIdleWasDisabled = true;
                _appIdle = value;
            }
        }

        public IdleDetectionMode UserIdleDetectionMode { get; set; }

        // A new process: idle detection as the phone starts it.
        internal void Restart()
        {
            _appIdle = UserIdleDetectionMode = IdleDetectionMode.Enabled;
            _appIdleWasDisabled = false;
        }

        internal void RaiseLaunching() { if (Launching != null) Launching(this, new LaunchingEventArgs()); }
        internal void RaiseActivated(bool preserved) { if (Activated != null) Activated(this, new ActivatedEventArgs(preserved)); }
        internal void RaiseDeactivated() { if (Deactivated != null) Deactivated(this, new DeactivatedEventArgs()); }
        internal void RaiseClosing() { if (Closing != null) Closing(this, new ClosingEventArgs()); }
    }

    public enum ApplicationBarMode { Default, Minimized }

    public interface IApplicationBarMenuItem
    {
        bool IsEnabled { get; set; }
        string Text { get; set; }
        event EventHandler Click;
    }

    public interface IApplicationBarIconButton : IApplicationBarMenuItem
    {
        Uri IconUri { get; set; }
    }

    public interface IApplicationBar
    {
        bool IsVisible { get; set; }
        Color BackgroundColor { get; set; }
        Color ForegroundColor { get; set; }
        ApplicationBarMode Mode { get; set; }
        IList Buttons { get; }
        IList MenuItems { get; }
    }

    [System.Windows.Markup.ContentProperty("Buttons")]
    public class ApplicationBar : IApplicationBar
    {
        private readonly ArrayList _buttons = new ArrayList();
        private readonly ArrayList _menuItems = new ArrayList();

        public ApplicationBar()
        {
            IsVisible = true;
        }

        public bool IsVisible { get; set; }
        public Color BackgroundColor { get; set; }
        public Color ForegroundColor { get; set; }
        public ApplicationBarMode Mode { get; set; }
        /// <summary>
        /// Both lists are plain ArrayLists, so they take any object and any number of entries. The
        /// phone shows at most four icon buttons. The phone's ApplicationBar also has Opacity,
        /// IsMenuEnabled and a StateChanged event, which this stub lacks.
        /// </summary>
        public IList Buttons { get { return _buttons; } }
        public IList MenuItems { get { return _menuItems; } }
    }

    public class ApplicationBarMenuItem : IApplicationBarMenuItem
    {
        public ApplicationBarMenuItem() { IsEnabled = true; }

        public bool IsEnabled { get; set; }
        public string Text { get; set; }
        public event EventHandler Click;

        // Host-only: the shell taps it (nothing happens while it is disabled).
        internal bool PerformClick()
        {
            if (!IsEnabled) return false;
            if (Click != null) Click(this, EventArgs.Empty);
            return true;
        }
    }

    public class ApplicationBarIconButton : ApplicationBarMenuItem, IApplicationBarIconButton
    {
        public ApplicationBarIconButton() { }
        public ApplicationBarIconButton(Uri iconUri) { IconUri = iconUri; }

        public Uri IconUri { get; set; }
    }

    public static class SystemTray
    {
        /// <summary>
        /// Only IsVisible is kept, and it defaults to true. The phone's SystemTray also has
        /// Opacity, BackgroundColor, ForegroundColor and ProgressIndicator, which this stub lacks.
        /// </summary>
        public static readonly DependencyProperty IsVisibleProperty =
            DependencyProperty.RegisterAttached("IsVisible", typeof(bool), typeof(SystemTray), new PropertyMetadata(true));

        public static bool GetIsVisible(DependencyObject element) { return (bool)element.GetValue(IsVisibleProperty); }
        public static void SetIsVisible(DependencyObject element, bool isVisible) { element.SetValue(IsVisibleProperty, isVisible); }
    }
}
