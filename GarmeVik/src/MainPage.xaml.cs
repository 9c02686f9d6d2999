using System;
using System.ComponentModel;
using System.Device.Location;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using GarmeVik.Controllers;
using GarmeVik.Services;
using GarmeVik.Utils;

namespace GarmeVik
{
    public partial class MainPage : PhoneApplicationPage
    {
        //
        // The URL we are currently navigated to
        //
        protected string _url = null;

        //
        // Nodes from the guide contents, used for the main pages
        //
        ListBox _listNodes = null;

        //
        // Pivot used when the guide contents hold several groups
        //
        Pivot _pivot = null;

        //
        // The player object, statically initialized by the app
        //
        Player _player = null;

        //
        // Settings, we ned this to know if we can dsplay ads or not
        //
        GarmeVikSettings _settings = null;
        
        //
        // Set if we just started up and are being restored from a tombstoned (sleeping, not quite paused) app
        //
        static bool _inStartup = true;

        // 
        // Set if we have been navigated into from the History page (pressing on an item expands it)
        //
        bool _launchedFromHistory = false;

        //
        // Localized string dictionary, I really should wrap these with a "Localize()" function that always
        // localizes if it can
        //
        Localization _L = null;


        //
        // This is set by the "Loading" bool dependency property (kind of handy to have these)
        //
        public static readonly DependencyProperty IsLoadingProperty = DependencyProperty.Register("IsLoading",  typeof(bool), typeof(MainPage), new PropertyMetadata(false));


        //
        // This is used to expand the "browse" panel or search panel depending on what we are doing (setting it to false
        // collapses to be over "now playing", setting it to true expands it to fill the entire screen)
        //
        public static readonly DependencyProperty IsHomeProperty = DependencyProperty.Register("IsHome", typeof(bool), typeof(MainPage), new PropertyMetadata(true));


        //
        // Default search text
        //
        string DefaultSearchText;

        //
        // Cleared when navigating away from this page
        //
        bool _isLoaded = false;

        //
        // The creator
        //
        public MainPage()
        {
            InitializeComponent();

            //
            // Get the localization stuff and hook up events
            //
            _L = Application.Current.Resources["L"] as Localization;
            // The handler subscribes once per page instance and is removed when the page is left
            // by going back (OnNavigatedFrom), so the table does not keep closed pages reachable.
            _L.PropertyChanged += new PropertyChangedEventHandler(LocalizationUpdated);

            //
            // Get the player object from the app stuff
            //
            _player = (Application.Current as GarmeVik.App).Player;

            //
            // Set the localized text
            //
            browseText.Text = _L["home_browse"].ToLower();
            presetsText.Text = _L["home_presets"].ToLower();

            //
            // Hook up events to the presets list
            //
            presetNodes.SelectionChanged += new SelectionChangedEventHandler(listNodes_SelectionChanged);

            //
            // Create the list box that will be the list of all of our guide nodes
            //
            _listNodes                      = new ListBox();
            // The 22 pixel top margin leaves room for the page title above the list.
            _listNodes.Margin               = new Thickness(0, 22, 0, 0); // - title margin
            _listNodes.SelectionChanged     += new SelectionChangedEventHandler(listNodes_SelectionChanged);

            //
            // Create the pivot that will be used when there are categories (nodes of type "group") to display them
            //
            _pivot                          = new Pivot();
            // The negative top margin offsets the margin the list items carry, so the pivot
            // headers sit where the list would.
            _pivot.Margin                   = new Thickness(0, -12, 0, 0);  // -list item margin
            _pivot.HeaderTemplate           = Application.Current.Resources["PivotHeaderTemplate"] as DataTemplate;
            _pivot.SelectionChanged         += new SelectionChangedEventHandler(_pivot_SelectionChanged);
            
            //
            // Load means "page created", Unloaded means destroyed (only for this kind - when we go back to Browser from
            // Play, Loaded and Unloaded do not fire
            //
            Loaded                          += new RoutedEventHandler(MainPage_Loaded);
            Unloaded                        += new RoutedEventHandler(MainPage_Unloaded);

            //
            // Setup the default text
            //
            DefaultSearchText               = _L["search_default_text"];
            SearchQueryText.Text            = DefaultSearchText;
            
            //
            // The is the busy indicator
            //
            IsLoading = false;
            
            //
            // This is set later if we are coming from the HistoryPage (then we start playing)
            //
            _launchedFromHistory = false;
            
            //
            // Get settings, we need this to check for display ads
            //
            _settings = (Application.Current as GarmeVik.App).Settings;
        }
        
        //
        // Destroyed for real
        //
        private void MainPage_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        //
        // Localization table has been updated (read from disk)
        //
        private void LocalizationUpdated(object sender, PropertyChangedEventArgs e)
        {
            //
            // Set the default search text to localized text and update the search box if it has default text
            //
            if (SearchQueryText.Text == DefaultSearchText)
            {
                // This compares against the old DefaultSearchText before it is replaced below, so
                // only a box still showing the placeholder is retranslated; swapping these two
                // steps would leave the old text in the box.
                SearchQueryText.Text = _L["search_default_text"];
            }
            DefaultSearchText = _L["search_default_text"];

            //
            // Update title texts
            //
            browseText.Text = _L["home_browse"].ToLower();
            presetsText.Text = _L["home_presets"].ToLower();
        }

        //
        // Another page has been crated
        //
        private void MainPage_Loaded(object sender, RoutedEventArgs e)
        {            
            //
            // Setup the bottom app bar with presets, settings, etc
            //
            SetupAppBar();

            //
            // For debugging purposes, log the page load events (can be useful to see what hasn't been released yet
            //
            Log.WriteLine("MainPage_Loaded: " + _uri);

            //
            // Figure out what page we are supposed to show. If there is no querystring or if we are "coming
            // from the History page" then we want the home page (if we are coming from history we want to start playback)
            //
            if (NavigationContext.QueryString.Count > 0 && !NavigationContext.QueryString.ContainsKey("From"))
            {
                //
                // This is "Browse.xaml?Title=foo&Url=foo-url"
                //
                string Title, Url;
                NavigationContext.QueryString.TryGetValue("Title", out Title);
                if (Title != null)
                {
                    PageTitle.Text = Title.ToUpper();
                    Ad.KeyWords = Title;
                }
                NavigationContext.QueryString.TryGetValue("Url", out Url);
                if (Url != null)
                {
                    // The return skips the home-page fallback and the last-played panel, which
                    // apply only when no Url was passed.
                    NavigateTo(Url);
                    return;
                }
            }
            Log.WriteLine("No URL to load, load home");
            // Browse pages with a querystring return above, so this runs for the home page and for
            // a History launch carrying "From". Setting _url here is what makes IsHome true for
            // the block below.
            NavigateTo(RenlaLixService.HOME);

            //
            // If it is home, then show now_playing or last_played
            //
            if (IsHome)
            {
                bool showNowPlayingOrLast = false;
                if (_player.NowPlaying != null)
                {
                    // Transitional states leave showNowPlayingOrLast false, so the panel stays
                    // hidden rather than showing a station that is still being tuned or buffered.
                    switch (_player.State)
                    {
                        case PlayerState.Closed:
                        {
                            //
                            // Probably not playing anything - show last played
                            //
                            lastPlayedText.Text = _L["home_last_played"];
                            showNowPlayingOrLast = true;
                        }
                        break;
                        
                        case PlayerState.Playing:
                        {
                            //
                            // Already playing something that we know of - show now playing
                            //
                            lastPlayedText.Text = _L["on_now_wp7"];
                            showNowPlayingOrLast = true;
                        }
                        break;

                        case PlayerState.Paused:
                        {
                            //
                            // Not playing but was playing, but not stopped
                            //
                            lastPlayedText.Text = _L["home_last_played"];
                            showNowPlayingOrLast = true;
                        }
                        break;

                        case PlayerState.Stopped:
                        {
                            //
                            // Stopped, show last played
                            //
                            lastPlayedText.Text = _L["home_last_played"];
                            showNowPlayingOrLast = true;
                        }
                        break;

                        case PlayerState.FetchingPlaylist:
                        case PlayerState.Opening:
                        case PlayerState.Buffering:
                        case PlayerState.Tuning:
                        {
                            //
                            // These are all not "steady state" states, so don't show last played (nothing to show)
                            //
                        }
                        break;

                        default:
                        {
                            showNowPlayingOrLast = false;
                        }
                        break;
                    }
                    // The text is lowercased after the switch, whatever case set it. If no case
                    // set it, the current text is lowercased again, which does no harm.
                    lastPlayedText.Text = lastPlayedText.Text.ToLower();
                    if (showNowPlayingOrLast)
                    {
                        lastPlayedContent.DataContext = _player.NowPlaying;
                    }
                }
                else
                {
                    // Fall back to the GarmeVikSettings LastPlayed field if possible
                    var settings = GarmeVikSettings.Load();
                    // GarmeVikSettings.Load() gives a fresh settings object here instead of reading
                    // the _settings field.
                    if (settings.LastPlayed != null)
                    {
                        showNowPlayingOrLast = true;
                        lastPlayedText.Text = _L["home_last_played"].ToLower();
                        lastPlayedContent.DataContext = settings.LastPlayed;
                    }
                }
                if (showNowPlayingOrLast)
                {
                    lastPlayed.Visibility = Visibility.Visible;
                }
            }
        }

        //
        // Setup the menu that is at the bottom on all pages except "now playing", which has a different one
        //
        private void SetupAppBar()
        {
            //
            // Minimized black bar with white text
            //
            ApplicationBar bar      = new ApplicationBar();
            bar.BackgroundColor     = Colors.Black;
            bar.ForegroundColor     = Colors.White;
            bar.Mode                = ApplicationBarMode.Minimized;
            bar.IsVisible           = true;

            //
            // Only have one menu item for now - settings
            //
            ApplicationBarMenuItem settings     = new ApplicationBarMenuItem();
            settings.Text                       = _L["settings"];
            settings.Click                      += new EventHandler(AppBarMenu_Settings);
            bar.MenuItems.Add(settings);
            
            // A new bar is built on every Loaded, so returning to the page swaps in a fresh bar
            // instead of adding a second Settings item.
            ApplicationBar = bar;
        }

        //
        // Start playback if we came to this page from the History page (e.g. pressed on a station instead of going to "now playing")
        //
        private void StartPlaybackFromHistory()
        {
            // Both the home list and the presets list call this when they fill; only the first plays.
            _launchedFromHistory = false;
            //
            // Get the information for the item we want to play - very annoying that we need to pass it around as fields to the
            // querystring - serializing a RadioGuideNode didn't work last time I tried it
            //
            string title, url, guideId, fmfreq;
            // Each field can be missing; TryGetValue leaves that one null, and the null checks
            // below handle it.
            NavigationContext.QueryString.TryGetValue("Title", out title);
            NavigationContext.QueryString.TryGetValue("Url", out url);
            NavigationContext.QueryString.TryGetValue("GuideId", out guideId);
            NavigationContext.QueryString.TryGetValue("FmFreq", out fmfreq);
            Log.WriteLine("Start from history: {0}, {1}, {2}, {3}", title, url, guideId, fmfreq);
            
            //
            // Ok, create a RadioGuideNode from these things
            //
            if (guideId != null || url != null)
            {
                RadioGuideNode node = new RadioGuideNode();
                node.Title = title;
                node.Type = RadioGuideNodeType.Audio;
                // Missing values become "" instead of null, so OpenRadioGuideNode, which ignores
                // nodes with a null Url, still accepts this node.
                node.Url = (url != null ? url : "");
                node.GuideId = (guideId != null ? guideId : "");
                double fmFrequency = 0.0;
                if (fmfreq != null)
                {
                    // A frequency that fails to parse leaves fmFrequency at 0.0, the same as no
                    // frequency being given.
                    double.TryParse(fmfreq, out fmFrequency);
                }
                node.FmFrequency = fmFrequency;
                OpenRadioGuideNode(node);
            }
        }
        
        //
        // Public API for navigating to a given url - fills the current page with the things it returns, or starts playing
        // that thing if it is an audio stream
        //
        public void NavigateTo(string url)
        {
            _url                            = url;
            // IsHome reads _url, so _url must be assigned before these visibility and ad checks.
            home.Visibility                 = (IsHome ? Visibility.Visible : Visibility.Collapsed);
            explorePanel.Visibility         = (IsHome ? Visibility.Collapsed : Visibility.Visible);
            // Ads run only on browse pages, and only when the settings allow them. The home page
            // always stops them.
            if (!IsHome && _settings.DisplayAds)
            {
                Ad.Start();
            }
            else
            {
                Ad.Stop();
            }
            DoNavigate(url);
        }

        //
        // Reloads the currently displayed page
        //
        public void Reload()
        {
            // The list is emptied before fetching, so a failed reload does not leave stale entries
            // on screen.
            _listNodes.Items.Clear();
            BrowsePanel.Children.Clear();
            DoNavigate(_url);
        }

        //
        // Called from NavigateTo and Reload
        //
        private void DoNavigate(string url)
        {
            IsLoading = true;
            if (IsHome)
            {
                // On home the shared list goes into BrowsePanel with the app bar shown. On browse
                // pages it fills ContentPanel and the bar is hidden to make room.
                BrowsePanel.Children.Clear();
                BrowsePanel.Children.Add(_listNodes);
                ApplicationBar.IsVisible = true;
                FillContent(url, _listNodes);

            }
            else
            {
                ContentPanel.Children.Clear();
                ContentPanel.Children.Add(_listNodes);
                ApplicationBar.IsVisible = false;
                FillContent(url, _listNodes);
            }
        }

        //
        // Fills the page given via url (which should not currently be visible) with guide contents
        //
        private void FillContent(string url, ListBox nodes)
        {
            //
            // Fetch the content async - usually this operation should never fail since the phone has already downloaded the url
            // and saved that but you never know
            //
            RenlaLixService.Navigate(url,
                (page) =>
                {
                    //
                    // Since the delegates (callbacks) will be executed on a random thread, make sure to post to UI thread again
                    //
                    this.Dispatcher.BeginInvoke(() => {
                        
                        //
                        // The following code needs access to things like Resources["app-icon.png"], which is only possible to do
                        // on the UI thread
                        //
                        nodes.Items.Clear();

                        if (!IsHome)
                        {
                            // Tabs are used only on browse pages with more than one top-level
                            // group. A single group, or none, falls through to the plain flat list
                            // below.
                            var flatNodes = RadioGuideNode.Flatten(page.Nodes);
                            bool hasGroups = flatNodes.Any(r => r.Type == RadioGuideNodeType.Group);
                            if (hasGroups)
                            {
                                // Only top-level groups in page.Nodes become pivot items, so only
                                // they are counted; groups nested deeper stay in the flat list.
                                int groups = page.Nodes.Where(r => r.Type == RadioGuideNodeType.Group).Count();
                                if (groups > 1)
                                {
                                    // Loaded runs again on each return to the page, so the tabs are made anew.
                                    _pivot.Items.Clear();
                                    foreach (var groupNode in page.Nodes)
                                    {
                                        if (groupNode.Type == RadioGuideNodeType.Group)
                                        {
                                            PivotItem item = new Microsoft.Phone.Controls.PivotItem() { Header = groupNode.Title.ToLower() };
                                            _pivot.Items.Add(item);
                                            ListBox listGroupNodes = new ListBox();
                                            listGroupNodes.SelectionChanged += new SelectionChangedEventHandler(listNodes_SelectionChanged);
                                            item.Content = listGroupNodes;
                                            foreach (var node in groupNode.Children)
                                            {
                                                string key;
                                                if (node.HasImage)
                                                {
                                                    key = "ImageNodeTemplate";
                                                }
                                                else
                                                {
                                                    key = "SimpleNodeTemplate";
                                                }
                                                DataTemplate template = Application.Current.Resources[key] as DataTemplate;
                                                ListBoxItem listBoxItem = new ListBoxItem();
                                                listBoxItem.ContentTemplate = template;
                                                // The -12 left margin cancels the PivotItem's own
                                                // inset so entries line up with the headers.
                                                listBoxItem.Margin = new Thickness(-12, listBoxItem.Margin.Top, listBoxItem.Margin.Right, listBoxItem.Margin.Bottom);
                                                listBoxItem.Content = node;
                                                listGroupNodes.Items.Add(listBoxItem);
                                            }
                                        }
                                    }
                                    // The pivot replaces the shared list in ContentPanel, and the
                                    // early return skips building the flat list.
                                    ContentPanel.Children.Clear();
							        ContentPanel.Children.Add(_pivot);
                                    IsLoading = false;
                                    this.UpdateLayout();
                                    // Playback from History waits until the content is on screen,
                                    // so the navigation to Play runs on top of a finished page.
                                    if (_launchedFromHistory)
                                    {
                                        StartPlaybackFromHistory();
                                    }
                                    return;
                                }
                            }
                        }
                        //
                        // And create list boxes for each content item (this is how you do it in XAML)
                        //
                        foreach (var node in RadioGuideNode.Flatten(page.Nodes))
                        {
                            // Settings nodes are left out of the guide list; the app bar menu
                            // holds the Settings entry.
                            if (node.Key == "settings")
                            {
                                continue;
                            }
                            string key;
                            if (node.IsPreset && IsHome)
                            {
                                key = "HomePresetTemplate";
                            }
                            else if (node.HasImage)
                            {
                                key = "ImageNodeTemplate";
                            }
                            else if (!IsHome)
                            {
                                key = "SimpleNodeTemplate";
                            }
                            else
                            {
                                // A home category icon is chosen by node.Key. Keys not listed keep
                                // whatever CategoryIcon they already had, possibly none.
                                key = "SimpleNodeTemplateHomePano";
                                switch (node.Key)
                                {
									case "language":
                                        node.CategoryIcon = "/Assets/Icons/icon-by-language.png";
                                        break;
									case "location":
                                        node.CategoryIcon = "/Assets/Icons/icon-by-location.png";
                                        break;
                                    case "local":
                                        node.CategoryIcon = "/Assets/Icons/icon-local-radio.png";
                                        break;
                                    case "music":
                                        node.CategoryIcon = "/Assets/Icons/icon-music.png";
                                        break;
                                    case "podcast":
                                        node.CategoryIcon = "/Assets/Icons/icon-podcasts.png";
                                        break;
                                    case "sports":
                                        node.CategoryIcon = "/Assets/Icons/icon-sports.png";
                                        break;
                                    case "talk":
                                        node.CategoryIcon = "/Assets/Icons/icon-talk.png";
                                        break;
                                }
                            }
                            if (node.Key == "presets")
                            {
                                // The presets node is not listed. Its Url is fetched separately,
                                // recursively, into the presetNodes list, whose own callback
                                // starts another fetch on its own.
                                FillContent(node.Url, presetNodes);
                            }
                            else
                            {
                                // On home, entries without a Url are skipped because tapping them
                                // would do nothing. On browse pages every entry is shown.
                                if (!IsHome || (IsHome && !String.IsNullOrEmpty(node.Url)) )
                                {
                                    DataTemplate template = Application.Current.Resources[key] as DataTemplate;
                                    ListBoxItem item = new ListBoxItem();
                                    item.ContentTemplate = template;
                                    item.Content = node;
                                    nodes.Items.Add(item);
                                }
                            }
                        }
                        IsLoading = false;
                        this.UpdateLayout();
                        if (_launchedFromHistory)
                        {
                            StartPlaybackFromHistory();
                        }
                    });
                },
                (e) =>
                {
                    //
                    // On error this is executed, usually it is a network error
                    //
                    this.Dispatcher.BeginInvoke(() => {
                        // Errors always draw into BrowsePanel, whatever page this is.
                        _listNodes.Items.Clear();
                        BrowsePanel.Children.Clear();
                        TextBlock errorText         = new TextBlock();
                        errorText.Foreground        = new SolidColorBrush(Colors.White);
                        errorText.FontSize          = 32;
                        errorText.Margin            = new Thickness(80, 0, 0, 0);
                        // The message is picked by whether any network is available at all: with a
                        // connection the network error text is shown, without one the connection
                        // error text.
                        if (NetworkInterface.GetIsNetworkAvailable())
                            errorText.Text = _L["error_network_error"];
                        else
                            errorText.Text = _L["guide_connection_error"];
                        Button reload               = new Button();
                        reload.Content              = _L["reload_screen"];
                        reload.Template             = Resources["emptyButtonContent"] as ControlTemplate;
                        reload.FontSize             = 32;
                        reload.Margin               = new Thickness(0, 0, 0, 24);
                        reload.Background           = new SolidColorBrush(Colors.Transparent);
                        reload.Foreground           = new SolidColorBrush(Colors.White);
                        reload.VerticalAlignment    = System.Windows.VerticalAlignment.Bottom;
                        // The reload button re-runs the fetch for the current _url through Reload.
                        reload.Click                += (object sender, RoutedEventArgs ev) => Reload();
                        Image icon                  = new Image();
                        icon.Stretch = System.Windows.Media.Stretch.None;
                        icon.VerticalAlignment      = System.Windows.VerticalAlignment.Top;
                        icon.HorizontalAlignment    = System.Windows.HorizontalAlignment.Left;
                        icon.Source = (Resources["ErrorIcon"] as Image).Source;
                        BrowsePanel.Children.Add(icon);
                        BrowsePanel.Children.Add(errorText);
                        BrowsePanel.Children.Add(reload);
                        IsLoading = false;
                        this.UpdateLayout();
                    });
                 });
        }
         
        //
        // Busy indicator
        //
        public bool IsLoading
        {
            get { return (bool)GetValue(IsLoadingProperty); }
            set { SetValue(IsLoadingProperty, value); }
        }

        //
        // Is this the first page (home - present radio presets)
        //
        public bool IsHome
        {
            get
            {
                // Home is identified only by the exact relative url "Browse.ashx"; any other url,
                // including null, counts as a browse page.
                return RenlaLixService.HOME.Equals(_url);
            }
        }

        //
        // Is this the presets page (add current preset button)
        //
        public bool IsPresets
        {
            get
            {
                // This is a substring test, so any url containing "c=presets" counts as the
                // presets page.
                return _url != null && _url.Contains("c=presets");
            }
        }

        //
        // Navigating away from this page (e.g. pressing on a page), detach the Player listener
        //
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            _isLoaded = false;
            Log.WriteLine("OnNavigatedFrom: " + e.Uri);
            Ad.Stop();
            // The handler is detached here and attached again in OnNavigatedTo, so returning to
            // the page never subscribes twice.
            _player.StateChanged -= _player_StateChanged;
            // Going back leaves the page for good: the localization table lets go of it.
            if (e.NavigationMode == NavigationMode.Back)
            {
                _L.PropertyChanged -= LocalizationUpdated;
            }
        }

        //
        // Remember Uri navigated to, figured this would be useful sometime
        //
        private Uri _uri = null;

        //
        // Navigating to this page, attach for state changes
        //
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            Log.WriteLine("OnNavigatedTo: " + e.Uri);
            
            //
            // Used for logging purposed only
            //
            _uri = e.Uri;

            //
            // If this is the first manued page, and we are coming from "From=play" (history), then we should start playing now
            //
            if (_inStartup && NavigationContext.QueryString.ContainsKey("From") && (Application.Current as App).IsFresh)
            {
                //
                // Yep we are creating
                //
                _launchedFromHistory = true;

                //
                // Start it in "LoadedFromHistory"
                //
                _inStartup = false;
            }
            else
            {
                //
                // IT's too late to start playback
                //
                _launchedFromHistory = false;
            }

            // StateChanged is attached on every navigation to the page and paired with the removal
            // in OnNavigatedFrom.
            _player.StateChanged += _player_StateChanged;
        }
        private void _player_StateChanged(object sender, EventArgs e)
        {
        }

    #region Event Handlers

        //
        // Node selected (or deselected)
        //
        private void listNodes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListBox list = (ListBox)sender;
            if (list.SelectedItem != null)
            {
                // The row animates before navigation starts, so the user sees which entry was
                // tapped.
                this.AnimateListItem(list.SelectedItem as ListBoxItem);
                RadioGuideNode node = ((list.SelectedItem as ListBoxItem).Content as RadioGuideNode);
                OpenRadioGuideNode(node);
            }
            // Clearing the selection lets the same entry be tapped again. This reset raises
            // SelectionChanged once more with no item, which the null check ignores.
            list.SelectedIndex = -1;
        }   

        //
        // Pivot selected
        //
        private void _pivot_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Pivot pivot = (Pivot)sender;
        }


        //
        // This should be in the services file, parse a RadioGuideNode object into a URL, add it to the nodes history
        // and navigate there - callde when a node is clicked on or "play" button is pressed
        //
        private void OpenRadioGuideNode(RadioGuideNode node)
        {
            // A node with a null Url is ignored, even for audio nodes that navigate by GuideId.
            if (node != null && node.Url != null)
            {
                string url;
                if (node.Type == RadioGuideNodeType.Audio)
                {
                    //
                    // Before navigating, put this node into the DataPocket so that the playback code
                    // can retrieve it later (without doing a serialize/deserialize step)
                    //
                    DataPocket.Put(node.GuideId, node);

                    //
                    // By putting this into the URL, we tombstone when we put the app to sleep,
                    // keep it running or not.  This "Play" URL will launch playback when the page is constructed
                    //
                    url = "/Play/id/" + node.GuideId;
                }
                else
                {
                    //
                    // These are various browse urls that we get back from renlalix
                    //
                    url = "/Browse/title/" + Uri.EscapeDataString(node.Title) + "/url/" + Uri.EscapeDataString(node.Url);
                }
                
                //
                // Now navigate to the above URL, which will launch playback or expand the guide tree
                //
                NavigationService.Navigate(new Uri(url, UriKind.Relative));
            }
        }

        //
        // Search bar got focus
        //
        private void SearchQueryText_GotFocus(object sender, RoutedEventArgs e)
        {
            SearchQueryText.Foreground = new SolidColorBrush(Colors.Black);
            if (DefaultSearchText == SearchQueryText.Text)
            {
                SearchQueryText.Text = "";
            }
            if (ApplicationBar != null)
            {
                ApplicationBar.IsVisible = false;
            }
        }

        //
        // Search box lost focus
        //
        private void SearchQueryText_LostFocus(object sender, RoutedEventArgs e)
        {
            if ("" == SearchQueryText.Text)
            {
                SearchQueryText.Text = DefaultSearchText;
            }
            // The near-white colour (254 blue) is used in place of pure white.
            SearchQueryText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 255, 255, 254));
            if (ApplicationBar != null)
            {
                ApplicationBar.IsVisible = true;
            }
        }

        //
        // Search box got a keyboard event
        //
        private void SearchQueryText_KeyUp(object sender, KeyEventArgs e)
        {
            //
            // On "Enter" start a search, else ignore and update browse nodes
            //
            if (Key.Enter == e.Key)
            {
                // An empty query while Enter is pressed only moves focus off the box. That blur
                // brings back the placeholder and the app bar.
                if (SearchQueryText.Text.Length > 0)
                {
                    string text = _L["search_results_title"];
                    // The localized "%(count)%" token becomes a String.Format slot and is filled
                    // with the query text.
                    text = text.Replace("%(count)%", "{0}");
                    string Title = String.Format(text, SearchQueryText.Text);
                    string Url = RenlaLixService.GetSearchUrl(SearchQueryText.Text);
                    string s = "/Browse/title/" + Uri.EscapeDataString(Title) + "/url/" + Uri.EscapeDataString(Url);
                    NavigationService.Navigate(new Uri(s, UriKind.Relative));
                }
                else
                {
                    _listNodes.Focus();
                }
            }
        }

        //
        // Play/pause
        //
        private void AppBar_PlayClick(object sender, EventArgs e)
        {
            _player.PlayOrStop();
        }

        //
        // Show "now playing" page (because phone)
        //
        private void AppBar_DetailsClick(object sender, EventArgs e)
        {
            // The trailing empty id opens the Play page with no station id.
            NavigationService.Navigate(new Uri("/Play/id/", UriKind.Relative));
        }

        //
        // Settings
        //
        private void AppBarMenu_Settings(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/Settings/", UriKind.Relative));
        }

        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            Log.WriteLine("Back button pressed");
        }

        private void Image_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
        }

        private void LastPlayedButton_Click(object sender, RoutedEventArgs e)
        {
            // Use the current playing node, if available
            if (_player.NowPlaying != null)
            {
                OpenRadioGuideNode(_player.NowPlaying);
            }
            else
            {
                // Fall back to the GarmeVikSettings LastPlayed field if possible
                var settings = GarmeVikSettings.Load();
                if (settings.LastPlayed != null)
                {
                    OpenRadioGuideNode(settings.LastPlayed);
                }
            }
        }
    #endregion
    }
}
