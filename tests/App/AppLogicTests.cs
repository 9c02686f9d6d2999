using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows;
using GarmeVik.Controllers;
using GarmeVik.Services;
using GarmeVik.Streaming;
using GarmeVik.Stubs.Services;
using GarmeVik.Utils;
using Xunit;

namespace GarmeVik.Tests.AppLogic
{
    /// <summary>
    /// The stand-in services behind the web proxy, and the one GarmeVik.App of the process, made
    /// when a test first asks for it.
    /// </summary>
    public sealed class AppFixture : IDisposable
    {
        /// <summary>
        /// Lazy so that the App is built only when a test first reads App; Quiet checks
        /// IsValueCreated so that it never builds one just to stop it.
        /// </summary>
        private readonly Lazy<GarmeVik.App> _app = new Lazy<GarmeVik.App>(() => new GarmeVik.App());

        public StubServices Services { get; private set; }
        public GarmeVik.App App { get { return _app.Value; } }

        public AppFixture()
        {
            Services = StubServices.Start(0);
            WebRequest.DefaultWebProxy = Services.Proxy;
            StubServices.TrustCertificate();
            WindowsPhone.Host.Devices.PrepareStore();
        }

        /// <summary>
        /// Returns true as soon as until holds, and false if the seconds pass first. With a null
        /// until it pumps for the whole time and returns true.
        /// </summary>
        public static bool Run(Func<bool> until, int seconds)
        {
            return Deployment.Current.Dispatcher.RunUntil(until, TimeSpan.FromSeconds(seconds));
        }

        /// <summary>The player stopped by the user and left with no station: as a closed app, it no longer
        /// acts on the phone's audio (the agent tests play it next).</summary>
        public void Quiet()
        {
            if (!_app.IsValueCreated) return;
            Player player = App.Player;
            // PlayOrStop toggles playback, so it is called only while the player is busy, so that
            // it stops it rather than starts it.
            if (player.IsBusy) player.PlayOrStop();
            Run(() => !player.IsBusy, 10);
            // Sets the private _userStop field to true through reflection, since the test has no
            // public way to set it.
            typeof(Player).GetField("_userStop", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(player, true);
            // A null condition pumps queued work and timers for the full 1.5 seconds, letting
            // anything the stop set off run before the station is cleared.
            Deployment.Current.Dispatcher.RunUntil(null, TimeSpan.FromSeconds(1.5));
            player.NowPlaying = null;
        }

        public void Dispose()
        {
            Quiet();
            Services.Stop();
        }
    }

    /// <summary>
    /// The fixture's App, player and dispatcher are process-wide, so the tests in this collection
    /// must not run at once.
    /// </summary>
    [CollectionDefinition("App", DisableParallelization = true)]
    public class AppCollection : ICollectionFixture<AppFixture> { }

    [Collection("App")]
    public class AppLogicTests
    {
        private readonly AppFixture _fixture;

        public AppLogicTests(AppFixture fixture)
        {
            _fixture = fixture;
        }

        [Theory]
        [InlineData(typeof(GarmeVik.MainPage))]
        [InlineData(typeof(GarmeVik.Views.NowPlayingPage))]
        [InlineData(typeof(GarmeVik.Views.SettingsPage))]
        [InlineData(typeof(GarmeVik.Views.AccountPage))]
        [InlineData(typeof(Ads.AdControl))]
        [InlineData(typeof(GarmeVik.Helpers.TileControl.TileFront))]
        public void XamlGivesEveryNamedElement(Type type)
        {
            // Reading App builds the application first, so its resources exist before a page or
            // control is made.
            Assert.NotNull(_fixture.App);
            object made = Activator.CreateInstance(type);
            // Only internal instance fields of a DependencyObject type are checked; these are the
            // fields that the type's XAML names fill. If one stays null, the failure message lists
            // its name.
            var named = type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                .Where(f => f.IsAssembly && typeof(DependencyObject).IsAssignableFrom(f.FieldType)).ToList();
            Assert.NotEmpty(named);
            Assert.Empty(named.Where(f => f.GetValue(made) == null).Select(f => f.Name));
            // a Now Playing page follows the player's song from its making; one never shown leaves it
            if (made is GarmeVik.Views.NowPlayingPage)
                _fixture.App.Player.NowPlayingSong.PropertyChanged -= (System.ComponentModel.PropertyChangedEventHandler)Delegate.CreateDelegate(typeof(System.ComponentModel.PropertyChangedEventHandler), made, "NowPlayingSong_PropertyChanged");
        }

        [Theory]
        [InlineData("7 - Blue Hour|Lou Marchetti_123", "Lou Marchetti", "Blue Hour")]
        [InlineData(" Nova Lane - Paper Planes ", "Nova Lane", "Paper Planes")]
        [InlineData("Nova Lane CD: Best - Paper Planes CD:2 - Live", "Nova Lane", "Paper Planes")]
        [InlineData("Celia Brandt|Late Tram", "Celia Brandt", "Late Tram")]
        [InlineData("Station jingle", "", "Station jingle")]
        public void SongFromStreamTitle(string title, string artist, string name)
        {
            var song = new Song();
            // Set beforehand so that the check below proves an artist-less title clears the art
            // URL rather than leaving it empty by default.
            song.AlbumArtUrl = "http://old.test/art.png";
            song.FromStreamTitle(title);
            Assert.Equal(artist, song.Artist);
            Assert.Equal(name, song.Name);
            if (artist == "") {
                Assert.Equal("", song.AlbumArtUrl);
            }
        }

        /// <summary>
        /// Start is relative to now, and Duration is in seconds; for example, Slot("Now", -10, 40)
        /// began 10 minutes ago and ends 30 minutes from now.
        /// </summary>
        static RadioScheduleNode Slot(string title, int startMinutes, int minutes)
        {
            return new RadioScheduleNode { Title = title, Start = DateTime.Now.AddMinutes(startMinutes), Duration = minutes * 60 };
        }

        [Theory]
        [InlineData(true, "Now", "Next Later")]
        [InlineData(false, null, "Next Later")]
        public void ScheduleOnNowAndLineup(bool withCurrent, string onNow, string lineup)
        {
            var slots = new List<RadioScheduleNode> { Slot("Past", -120, 60), Slot("Next", 30, 60), Slot("Later", 90, 60) };
            if (withCurrent) {
                slots.Insert(1, Slot("Now", -10, 40));
            }
            var schedule = new Schedule("s1", slots);
            Assert.Equal(withCurrent, schedule.IsCurrent);
            Assert.Equal(onNow, schedule.OnNow.Title);
            Assert.Equal(lineup, string.Join(" ", schedule.Lineup.Select(s => s.Title)));
        }

        [Theory]
        [InlineData("home_browse", false)]
        [InlineData("no_such_key", true)]
        public void LocalizationLookupOverBundledFile(string key, bool showsKey)
        {
            Localization L = _fixture.App.L;
            Assert.Same(L, Application.Current.Resources["L"]);
            Assert.Equal(showsKey, L[key] == key);
            Assert.NotEqual("", L[key]);
            Assert.Equal("", L[null]);
        }

        [Fact]
        public void SettingsSavedAndLoadedAgain()
        {
            var saved = new GarmeVikSettings {
                IsFirstRun = false, PlayWhenTheScreenIsLocked = true, EnableLogging = false, DisplayAds = false,
                UseFmTuner = true, UseLocation = true, DisableAutolock = true, WasPlaying = true,
                LastPlayed = new RadioGuideNode { Title = "Radio One", GuideId = "s1", Url = "http://g.test/Tune.ashx?id=s1", FmFrequency = 101.1 }
            };
            saved.Save();
            // Forget is non-public, so it is reached through reflection. It is called between Save
            // and Load, and NotSame then checks that Load made a new object.
            typeof(IsolatedStorageSettings).GetMethod("Forget", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            var loaded = GarmeVikSettings.Load();
            Assert.NotSame(saved, loaded);
            // The two objects differ, so their values, LastPlayed's nested ones included, are
            // compared as arrays in a fixed order.
            Func<GarmeVikSettings, object[]> values = s => new object[] {
                s.IsFirstRun, s.PlayWhenTheScreenIsLocked, s.EnableLogging, s.DisplayAds, s.UseFmTuner, s.UseLocation,
                s.DisableAutolock, s.WasPlaying, s.LastPlayed.Title, s.LastPlayed.GuideId, s.LastPlayed.Url, s.LastPlayed.FmFrequency };
            Assert.Equal(values(saved), values(loaded));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void NetworkDetectorSeesZuneAsEthernet(bool zune)
        {
            WindowsPhone.Host.Devices.ZuneConnected = zune;
            try {
                Assert.Equal(zune, NetworkDetector.Instance.GetZuneStatus());
            } finally {
                // Reset in finally so that later tests always see no Zune connection, even when
                // the assert fails.
                WindowsPhone.Host.Devices.ZuneConnected = false;
            }
        }

        [Theory]
        [InlineData("http://radio-one.stream.test/listen.m3u", "http://radio-one.stream.test:80/live.mp3")]
        [InlineData("http://radio-one.stream.test/listen.pls", "http://radio-one.stream.test:80/live.aac http://radio-one.stream.test:80/live.mp3")]
        [InlineData("http://radio-one.stream.test/listen.asx", "http://radio-one.stream.test:80/live.mp3")]
        [InlineData("http://radio-one.stream.test/listen.smil", "http://radio-one.stream.test:80/live.aac")]
        [InlineData("http://talk-radio.stream.test/talk.m3u", "http://talk-radio.stream.test:80/talk.mp3")]
        [InlineData("http://radio-one.stream.test/live.mp3", "http://radio-one.stream.test:80/live.mp3")]
        [InlineData("http://radio-one.stream.test/fallback.m3u", "http://radio-one.stream.test:80/live.mp3")]
        [InlineData("http://dead.stream.test/live.mp3", "")]
        [InlineData("http://jazz-cafe.stream.test/jazz.pls", "http://jazz-cafe.stream.test:8000/stream")]
        public void PlaylistResolvesToStreams(string link, string streams)
        {
            var playlist = new Playlist();
            int completed = 0;
            playlist.Completed += p => completed++;
            playlist.Fetch(new List<RadioAudioElement> { new RadioAudioElement { Url = link } });
            // Completed is raised asynchronously, so the dispatcher is pumped for up to 30 seconds
            // until it arrives.
            Assert.True(AppFixture.Run(() => completed > 0, 30));
            // One more second of pumping lets a second Completed show up, which the count check
            // below would then catch.
            AppFixture.Run(null, 1);
            Assert.Equal(1, completed);
            Assert.True(playlist.FullyLoaded);
            // The stream URLs are sorted before joining, so the check does not depend on the order
            // in which the fetches finished.
            Assert.Equal(streams, string.Join(" ", Enumerable.Range(0, playlist.Count).Select(i => playlist[i].Value).OrderBy(v => v)));
        }
    }
}
