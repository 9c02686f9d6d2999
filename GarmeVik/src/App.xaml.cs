/*
 * Hosts the phone application: it builds the root frame, loads localized strings and creates the
 * single Player, then restores and saves settings across the app lifecycle events. Launching and a
 * non-preserved Activation both reload GarmeVikSettings and push its flags into Player,
 * RenlaLixService and Location, while a preserved Activation only notifies the Player. Deactivated
 * and Closing write the current station back into Settings and save it. The first time the root
 * frame loads, the user is asked whether playback should continue under the lock screen, and idle
 * detection is set from that answer. The launch, activation, deactivation and closing handlers
 * lock the App instance while they reload or save Settings.
 */
using System;
using System.IO.IsolatedStorage;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Windows;
using System.Reflection;
using System.Net.NetworkInformation;
using System.Windows.Navigation;

using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

using GarmeVik.Controllers;
using GarmeVik.Services;
using GarmeVik.Helpers;
using GarmeVik.Utils;
using System.Windows.Controls;

namespace GarmeVik
{
    public class App : Application
    {
        /// <summary>
        /// The Localization instance taken from the "L" application resource in the constructor;
        /// indexing it by key returns the localized text, or the key itself when no text is known.
        /// </summary>
        public Localization L;
        /// <summary>
        /// Stays null until Application_Launching or a non-preserved Application_Activated loads
        /// it; RootFrame_Loaded and the save handlers read it afterwards.
        /// </summary>
        public GarmeVikSettings Settings { get; set; }
        /// <summary>
        /// True after a launch, false after a reactivation whose instance was not preserved, and
        /// left unchanged on a preserved reactivation.
        /// </summary>
        public bool IsFresh { get; private set; }

        public Player Player { get; private set; }
        public PhoneApplicationFrame RootFrame { get; private set; }

        public App()
        {
            UnhandledException += Application_UnhandledException;

            InitializeComponent();

            // Must run before the RootFrame lines below, because this call is what creates
            // RootFrame.
            InitializePhoneApplication();

            // The "L" resource exists only once InitializeComponent has loaded App.xaml. Its
            // constructor has already loaded the bundled strings, and LoadFromService overlays
            // strings from the service when they arrive.
            L = Resources["L"] as Localization;
            L.LoadFromService();

            // Created here so the lifecycle handlers can set its EnableFM and NowPlaying.
            Player = new Player();
            Player.PlaybackFailed += Player_PlaybackFailed;

            RootFrame.UriMapper = Resources["UriMapper"] as UriMapper;
            RootFrame.Loaded += RootFrame_Loaded;
            RootFrame.Obscured += RootFrame_Obscured;
            RootFrame.Unobscured += RootFrame_Unobscured;
        }

        public static String CurrentVersion
        {
            get {
                Regex VersionRegex = new Regex(", Version=(?<Version>\\d+.\\d+.\\d+.\\d+)",
                                               RegexOptions.Singleline);

                Match VersionMatch = VersionRegex.Match(Assembly.GetExecutingAssembly().FullName);
                if (VersionMatch.Success) {
                    return VersionMatch.Groups["Version"].Value;
                }
                return String.Empty;
            }
        }

        /// <summary>
        /// OK stores true and Cancel stores false. Clearing IsFirstRun keeps the question from
        /// repeating, but both values reach storage only when Settings is next saved on
        /// deactivation or closing.
        /// </summary>
        private void OnFirstRun()
        {
            MessageBoxResult result = MessageBox.Show(L["play_when_locked_tip"],
                                                      L["play_when_locked_title"] + "?",
                                                      MessageBoxButton.OKCancel);
            Settings.PlayWhenTheScreenIsLocked = (MessageBoxResult.OK == result);
            Settings.IsFirstRun = false;
        }

        private void RootFrame_Loaded(object sender, RoutedEventArgs e)
        {
            Log.WriteLine("RootFrame has loaded");

            // Relies on Settings already having been loaded by the launch or activation handler.
            if (Settings.IsFirstRun) {
                OnFirstRun();
            }
            // With idle detection disabled the app keeps running while the screen is locked; with
            // it enabled the app is suspended on lock.
            if (Settings.PlayWhenTheScreenIsLocked) {
                Log.WriteLine("Disable ApplicationIdleDetectionMode");
                PhoneApplicationService.Current.ApplicationIdleDetectionMode = IdleDetectionMode.Disabled;
            } else {
                Log.WriteLine("Enable ApplicationIdleDetectionMode");
                PhoneApplicationService.Current.ApplicationIdleDetectionMode = IdleDetectionMode.Enabled;
            }
            Log.WriteLine("App idle detection mode: {0}",
                          PhoneApplicationService.Current.ApplicationIdleDetectionMode);
        }

        private void RootFrame_Unobscured(object sender, EventArgs e)
        {
            Log.WriteLine("Application unobscured");
        }

        private void RootFrame_Obscured(object sender, ObscuredEventArgs e)
        {
            Log.WriteLine("Application obscured, isLocked: {0}", e.IsLocked);
        }

        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
            lock (this) {
                IsFresh = true;
                Settings = GarmeVikSettings.Load();
                Log.Enabled = Settings.EnableLogging;
                Log.WriteLine("GarmeVik launching...");

                Player.EnableFM = Settings.UseFmTuner;
                RenlaLixService.EnableFM = Settings.UseFmTuner;
                RenlaLixService.EnableLocation = Settings.UseLocation;
                if (Settings.UseLocation) {
                    Location.Instance.StartIfOutdated();
                }
                // The callback runs when the service answers, possibly after this lock is
                // released, and only sets DisplayAds. This check is made on launch, not on
                // reactivation.
                RenlaLixService.CheckUpdates(options => {
                    Settings.DisplayAds = options.ShowAds;
                }, null);

                // Restores the station that the last deactivation or close saved.
                if (Settings.LastPlayed != null) {
                    Player.NowPlaying = Settings.LastPlayed;
                }
            }
        }

        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
            // If the instance was not preserved, in-memory state was lost, so the launch steps run
            // again, apart from the update check. If it was preserved, only the Player is told.
            if (!e.IsApplicationInstancePreserved) {
                lock (this) {
                    IsFresh = false;
                    Settings = GarmeVikSettings.Load();
                    Log.Enabled = Settings.EnableLogging;
                    Log.WriteLine("GarmeVik activated");

                    Player.EnableFM = Settings.UseFmTuner;
                    RenlaLixService.EnableFM = Settings.UseFmTuner;
                    RenlaLixService.EnableLocation = Settings.UseLocation;
                    if (Settings.UseLocation) {
                        Location.Instance.StartIfOutdated();
                    }
                    if (Settings.LastPlayed != null) {
                        Player.NowPlaying = Settings.LastPlayed;
                    }
                }
            } else {
                Player.ApplicationActivated();
            }
        }

        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
            lock (this) {
                Log.WriteLine("GarmeVik deactivated");
                // WasPlaying is recorded here only; the closing handler does not write it.
                Settings.WasPlaying = Player.IsBusy;
                // LastPlayed is cleared when nothing is loaded, so a stale station is not restored
                // on the next start.
                if (Player.HasMedia) {
                    Settings.LastPlayed = Player.NowPlaying;
                } else {
                    Settings.LastPlayed = null;
                }
                Settings.Save();
            }
        }

        private void Application_Closing(object sender, ClosingEventArgs e)
        {
            lock (this) {
                Log.WriteLine("GarmeVik closing...");
                if (Player.HasMedia) {
                    Settings.LastPlayed = Player.NowPlaying;
                } else {
                    Settings.LastPlayed = null;
                }
                Settings.Save();
                Settings.Save();
                // The log is flushed after the settings are saved.
                Log.Flush();
            }
        }

        void Player_PlaybackFailed(object sender, Exception e)
        {
            // Goes through the UI dispatcher so the message box works whatever thread raises
            // PlaybackFailed.
            Deployment.Current.Dispatcher.BeginInvoke(
                () => {
                    // No network and a server failure get different messages under the same
                    // localized title.
                    if (!NetworkInterface.GetIsNetworkAvailable()) {
                        MessageBox.Show("Network unavailable", L["error_playback_error"], MessageBoxButton.OK);
                    } else {
                        MessageBox.Show(@"There was a problem connecting to the server",
                                        L["error_playback_error"], MessageBoxButton.OK);
                    }
                }
            );
        }

        /// <summary>
        /// Breaks only when a debugger is attached; otherwise the failure is ignored here.
        /// </summary>
        private void RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            if (System.Diagnostics.Debugger.IsAttached) {
                System.Diagnostics.Debugger.Break();
            }
        }

        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (System.Diagnostics.Debugger.IsAttached) {
                System.Diagnostics.Debugger.Break();
            }
        }

        private bool phoneApplicationInitialized = false;

        private void InitializePhoneApplication()
        {
            if (phoneApplicationInitialized) {
                return;
            }

            // The black TransitionFrame stays off screen until CompleteInitializePhoneApplication
            // sets it as RootVisual after the first navigation.
            RootFrame = new TransitionFrame() {
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black),
            };
            RootFrame.Navigated += CompleteInitializePhoneApplication;
            RootFrame.NavigationFailed += RootFrame_NavigationFailed;

            phoneApplicationInitialized = true;
        }

        /// <summary>
        /// Runs on the first Navigated event and then unsubscribes, so later navigations skip it.
        /// </summary>
        private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
        {
            if (RootVisual != RootFrame) {
                RootVisual = RootFrame;
            }

            RootFrame.Navigated -= CompleteInitializePhoneApplication;
        }

        #region PhoneApplicationInitialized events

        /// <summary>
        /// Stores the tagged node in isolated settings under "Guide." plus its GuideId, e.g.
        /// GuideId "s123" gives key "Guide.s123", saves at once and then creates the Start tile;
        /// senders that are not MenuItems are ignored.
        /// </summary>
        private void pinToStartMenuItem_Click(Object sender, RoutedEventArgs e)
        {
            Microsoft.Phone.Controls.MenuItem mi = sender as Microsoft.Phone.Controls.MenuItem;
            if (mi != null) {
                RadioNodeBase node = mi.Tag as RadioNodeBase;
                IsolatedStorageSettings.ApplicationSettings["Guide." + node.GuideId] = node;
                IsolatedStorageSettings.ApplicationSettings.Save();
                TilesHelper.CreateTile(node);
            }
        }

        #endregion

        #region IComponent Connector

        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode()]
        public void InitializeComponent()
        {
            if (_contentLoaded) {
                return;
            }

            _contentLoaded = true;

            System.Windows.Application.LoadComponent(this, new System.Uri("/GarmeVik;component/App.xaml", System.UriKind.Relative));
        }

        private bool _contentLoaded;

        #endregion
    }
}
