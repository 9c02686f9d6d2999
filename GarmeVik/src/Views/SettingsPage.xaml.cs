/*
 * Settings page that mirrors the app's stored settings in checkboxes and writes changes back. The
 * constructor takes the localization resource and the App's settings object. Each time the page
 * loads, the checkboxes are refilled from those settings. Checkbox_Taped then stores a changed
 * checkbox and passes the new value on to the player, RenlaLixService, Location or Log. The
 * remaining handlers open the account page, a privacy web page or an email composer, or send the
 * log.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using GarmeVik.Controllers;
using GarmeVik.Services;
using GarmeVik.Utils;

namespace GarmeVik.Views
{
    public partial class SettingsPage : PhoneApplicationPage
    {
        /// <summary>
        /// Looked up as the "L" application resource, and used only for the restart message.
        /// </summary>
        private Localization _L;
        /// <summary>
        /// Settings object taken from the App; every checkbox change is written into it.
        /// </summary>
        private GarmeVikSettings _settings;

        public SettingsPage()
        {
            InitializeComponent();

            this._L = Application.Current.Resources["L"] as Localization;
            this._settings = (Application.Current as App).Settings;

            // Loaded fires each time the page is shown, so the checkboxes are filled again on
            // every return to it.
            this.Loaded += new RoutedEventHandler(SettingsPage_Loaded);
        }
        
        void SettingsPage_Loaded(object sender, RoutedEventArgs e)
        {
            this.SetupAppBar();
            // The title is the AppName resource followed by " (v. ", App.CurrentVersion and ")".
            this.ApplicationTitle.Text = Application.Current.Resources["AppName"] as string + " (v. " + App.CurrentVersion + ")";

            // Each checkbox starts from its stored setting, so a tap is the only way a value
            // changes.
            this.playWhenLockedCheckbox.IsChecked = this._settings.PlayWhenTheScreenIsLocked;
            this.enableDebugLogCheckbox.IsChecked = this._settings.EnableLogging;
            this.useFmTunerCheckbox.IsChecked = this._settings.UseFmTuner;
            this.useGPSCheckbox.IsChecked = this._settings.UseLocation;
            this.disableAutolockCheckbox.IsChecked = this._settings.DisableAutolock;
        }

        private void SetupAppBar()
        {
        }

        /// <summary>
        /// Relative navigation to the account page inside the app.
        /// </summary>
        private void Account_Click(object sender, RoutedEventArgs e)
        {
            this.NavigationService.Navigate(new Uri("/Account/", UriKind.Relative));
        }

        private void Privacy_Click(object sender, RoutedEventArgs e)
        {
            WebBrowserTask webBrowserTask = new WebBrowserTask();
            webBrowserTask.Uri = new Uri("http://radio.example/policies/privacy/");
            webBrowserTask.Show();
        }

        private void SendToSupport_Click(object sender, RoutedEventArgs e)
        {
            // Hands the collected debug log to Log.Send.
            Log.Send();
        }

        /// <summary>
        /// One handler serves every checkbox and picks the setting by the control's Name. A sender
        /// that is not a CheckBox, or a name not listed below, changes nothing.
        /// </summary>
        private void Checkbox_Taped(object sender, RoutedEventArgs e)
        {
            var cb = sender as CheckBox;
            if (cb != null)
            {
                switch (cb.Name)
                {
                    case "playWhenLockedCheckbox":
                        // Returns early when the checkbox already matches the stored value, so the
                        // idle detection mode is not set again without a change.
                        if (this.playWhenLockedCheckbox.IsChecked == this._settings.PlayWhenTheScreenIsLocked) return;
                        this._settings.PlayWhenTheScreenIsLocked = this.playWhenLockedCheckbox.IsChecked.Value;
                        // The setting is stored before this point. If the platform refuses the
                        // idle mode change with InvalidOperationException, the user is told a
                        // restart is needed instead.
                        try
                        {
                            if (this._settings.PlayWhenTheScreenIsLocked)
                            {
                                // Turning idle detection off lets the app keep running while the
                                // screen is locked.
                                Microsoft.Phone.Shell.PhoneApplicationService.Current.ApplicationIdleDetectionMode = Microsoft.Phone.Shell.IdleDetectionMode.Disabled;
                            }
                            else
                            {
                                Microsoft.Phone.Shell.PhoneApplicationService.Current.ApplicationIdleDetectionMode = Microsoft.Phone.Shell.IdleDetectionMode.Enabled;
                            }
                        }
                        catch (InvalidOperationException)
                        {
                            MessageBox.Show(this._L["app_restart_required"]);
                        }
                        break;
                    case "disableAutolockCheckbox":
                        this._settings.DisableAutolock = this.disableAutolockCheckbox.IsChecked.Value;
                        break;
                    case "useFmTunerCheckbox":
                        // After storing it, the flag is copied to the App's Player and to
                        // RenlaLixService, so both follow the change at once.
                        this._settings.UseFmTuner = this.useFmTunerCheckbox.IsChecked.Value;
                        (Application.Current as App).Player.EnableFM = this._settings.UseFmTuner;
                        RenlaLixService.EnableFM = this._settings.UseFmTuner;
                        break;
                    case "useGPSCheckbox":
                        this._settings.UseLocation = this.useGPSCheckbox.IsChecked.Value;
                        RenlaLixService.EnableLocation = this._settings.UseLocation;
                        // Only switching location on asks Location for a refresh. Switching it off
                        // only clears the service flag.
                        if (this._settings.UseLocation)
                        {
                            // initiate new location request
                            Location.Instance.StartIfOutdated();
                        }
                        break;
                    case "enableDebugLogCheckbox":
                        this._settings.EnableLogging = this.enableDebugLogCheckbox.IsChecked.Value;
                        // Logging takes effect at once, because Log.Enabled follows the stored
                        // value.
                        Log.Enabled = this._settings.EnableLogging;
                        break;
                }
            }
        }

        private void SendEmail_Click(object sender, RoutedEventArgs e)
        {
            // Opens the email composer with only the recipient filled, leaving the subject and
            // body for the user.
            var emailComposeTask = new EmailComposeTask();
            emailComposeTask.To = "support@radio.example";
            emailComposeTask.Subject = "";
            emailComposeTask.Body = "";
            emailComposeTask.Show();
        }
    }
}
