/*
 * End-to-end tests drive the app through User's scripted commands (tap, swipe, back, wait and the
 * like) and assert on the printed screens and log lines, and on the shared Player's state. Every
 * test starts from User.Start on the fixture of the "App" collection, so these tests share one app
 * and run one after another. Handlers hooked onto the player are always unhooked in finally
 * blocks, so later tests see no leftover listeners. The network test runs the phone host as a
 * separate process inside a Linux network namespace of its own, and takes that namespace's links
 * down during playback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using GarmeVik.Controllers;
using GarmeVik.Streaming;
using GarmeVik.Tests.AppLogic;
using GarmeVik.Views;
using Microsoft.Phone.Controls;
using Xunit;

namespace GarmeVik.Tests.Play
{
    /// <summary>
    /// Being in the "App" collection makes xUnit hand every test the same AppFixture and keeps
    /// these tests from running in parallel with the collection's other tests.
    /// </summary>
    [Collection("App")]
    public class PlayJobTests : IDisposable
    {
        private readonly AppFixture _fixture;

        public PlayJobTests(AppFixture fixture)
        {
            _fixture = fixture;
        }

        public void Dispose()
        {
            // xUnit disposes the test class instance after each test, so this runs after every
            // test in the class.
            _fixture.Quiet();
        }

        /// <summary>
        /// True when wanted occurs in seen as a subsequence, in order but with any other entries
        /// between them; matching is greedy from the left. For example, seen Fetching, Opening,
        /// Opening, Buffering, Playing against wanted Fetching, Opening, Buffering, Playing moves i
        /// to 1, 2, 2, 3, 4 and returns true. If Playing only comes before Buffering, i stops at 3
        /// and the result is false. An empty wanted is always true.
        /// </summary>
        private static bool InOrder<T>(IList<T> seen, params T[] wanted)
        {
            int i = 0;
            foreach (T s in seen) if (i < wanted.Length && Equals(s, wanted[i])) i++;
            return i == wanted.Length;
        }

        [Fact]
        public void PlayStationStopPlayAndFailure()
        {
            Player player = User.Start(_fixture);
            var states = new List<PlayerState>();
            var titles = new List<string>();
            // The handlers may be raised off the test's thread, so each list is locked on itself
            // both when adding and when read in the asserts.
            EventHandler seen = (s, e) => { lock (states) states.Add(player.State); };
            StreamTitleHandler titled = (t, stamp) => { lock (titles) titles.Add(t); };
            player.StateChanged += seen;
            player.StreamTitleAvailable += titled;
            try {
                User.DoWhenShown("tap music", "swipe top stations", "tap WGVK");
                // ScreenUntil returns every screen printed up to the one holding the text, so the
                // earlier buffering percentage is still in the string.
                string screens = User.ScreenUntil("/ Live");
                Assert.Matches(@"Buffering \d+%", screens);
                Assert.Contains("appbar: [stop]", screens);
                // The failure message lists every recorded state, so a missing or misordered step
                // shows up.
                lock (states) Assert.True(InOrder(states, PlayerState.FetchingPlaylist, PlayerState.Opening, PlayerState.Buffering, PlayerState.Playing), string.Join(",", states));
                // the stream title becomes the song (name · artist), with its album art from Last.fm
                User.ScreenUntil(screen => { lock (titles) return titles.Select(t => t.Split(" - ")).Any(t => screen.Contains("{" + t[1] + " · " + t[0] + "}")); }, "a stream title");
                // AlbumArtUrl may still be null before the lookup answers; the ?? "" keeps
                // StartsWith from throwing while Run polls with a limit of 40.
                Assert.True(AppFixture.Run(() => (player.NowPlayingSong.AlbumArtUrl ?? "").StartsWith("http://userserve-ak.last.fm/serve/"), 40));
            } finally {
                // Unhooking here keeps the lambdas from capturing lists that outlive this test on
                // the shared player.
                player.StateChanged -= seen;
                player.StreamTitleAvailable -= titled;
            }

            User.Expect("audio: Stopped", "tap stop");
            Assert.Contains("appbar: [play]", User.ScreenUntil("\n  stopped"));
            User.Expect("audio: BufferingStarted", "tap play");
            User.ScreenUntil("/ Live");

            // Dead Air cannot be reached: the error box appears, and afterwards the player is no
            // longer busy while NowPlaying still names the failed station.
            User.Expect("[message box] Playback error: There was a problem connecting to the server", "swipe you may also like", "tap Dead Air", "tap play");
            User.ScreenUntil("appbar: [play]");
            Assert.False(player.IsBusy);
            Assert.Equal("s1009", player.NowPlaying.GuideId);
        }

        [Fact]
        public void StationDetails()
        {
            Player player = User.Start(_fixture);
            User.DoWhenShown("tap music", "swipe top stations", "tap WGVK");
            string screen = User.ScreenUntil("pivot: [now playing] | lineup | twitter | on now | you may also like | options");
            // The station page opens with its name line and then its frequency and city line.
            Assert.Contains("WGVK Rock 101.1\n101.1 FM, Boston, MA\n", screen);
            User.Do("swipe twitter");
            User.ScreenUntil("- wgvkrock · Morning Drive is live: Dan & Kim have the new Nova Lane single <3");
            // The on now tab must list a show name and then a time range such as 06:00 - 10:00,
            // both indented by two spaces.
            Assert.Matches(@"\[on now\].*\n  \w.*\n  \d\d:\d\d - \d\d:\d\d\n", User.Text(User.Do("swipe on now", "screen")));

            // Listener counts on the app's strings and the player's song are taken before the
            // lineup page opens, so the later comparison shows what the visited page left behind.
            int pages = User.Listening<NowPlayingPage>(_fixture.App.L), songs = User.Listening<NowPlayingPage>(player.NowPlayingSong);
            User.Expect("navigated: /LineUp/id/p2001", "swipe lineup", "tap Morning Drive");
            User.ScreenUntil("| about |");
            User.Do("swipe about");
            // The lineup's about tab shows its text with no app bar at all.
            Assert.DoesNotContain("appbar:", User.ScreenUntil("Rock, traffic and the morning's talk of the town."));
            User.Do("back");
            // the page gone back from no longer hangs on the app's strings or the player's song
            Assert.Equal(new[] { pages, songs }, new[] { User.Listening<NowPlayingPage>(_fixture.App.L), User.Listening<NowPlayingPage>(player.NowPlayingSong) });

            // the song panel asks the guide again once its song is stale
            User.Expect("audio: Stopped", "swipe now playing", "tap stop");
            player.NowPlayingSong.Name = "Stale";
            User.Do("tap SongArtistPanel", "wait 2");
            // The wait gave any refresh time to run; the name being unchanged shows that a tap on
            // a freshly updated song does not ask the guide.
            Assert.Equal("Stale", player.NowPlayingSong.Name);
            // Moving LastUpdated three minutes back makes the song stale, so the next tap must
            // fetch it anew.
            player.NowPlayingSong.LastUpdated = DateTime.Now.AddMinutes(-3);
            User.Do("tap SongArtistPanel");
            Assert.True(AppFixture.Run(() => player.NowPlayingSong.Name != "Stale", 30));
            // The refreshed name must be one of the songs the guide gives for this station.
            Assert.Contains(player.NowPlayingSong.Name, new[] { "Paper Planes", "Northern Summer", "Slow Parade" });

            // The browse address carries the title with its space escaped as %20.
            User.Expect("navigated: /Browse/title/choose%20a%20stream/", "swipe options", "tap choose a stream");
            // the title shows at once, the streams once the guide answers
            User.ScreenUntil(screen => screen.Contains("CHOOSE A STREAM") && screen.Contains("- 128 kbps MP3"), "the streams to choose");
            User.Do("back");
            // Another station opens from the suggestions, and its on now tab shows that station's
            // description.
            User.Expect("navigated: /Play/id/s1003", "swipe you may also like", "tap Classic Nine");
            User.Do("swipe on now");
            User.ScreenUntil("Symphonies, chamber music and opera, all day.");
        }

        [Fact]
        public void FmTuner()
        {
            Player player = User.Start(_fixture);
            // Ticks the FM tuner setting and returns to the home page before a station is chosen.
            User.Do("tap settings", "tap useFmTunerCheckbox", "back");
            User.DoWhenShown("tap local radio", "tap WGVK");
            // no headset: the notice, then the stream
            string screens = User.ScreenUntil("/ Live");
            // With the setting on but no headset, the notice is shown and playback still reaches
            // the stream.
            Assert.Contains("Headphones\nPlug in headphones: they are the FM radio's antenna.", screens);
            Assert.Contains("[fm]", screens);

            // With a signal of 0.8 set, tapping fm powers the tuner on, and the screen then shows
            // the frequency line with 80 for that signal.
            User.Expect("[fm] power on", "fm signal 0.8", "tap fm");
            screens = User.ScreenUntil("101.1 FM ↑↓80");
            Assert.Contains("\n  playing\n", screens);
            Assert.Contains("[stream]", screens);
            // IsFM must be true while the tuner, not the stream, is playing.
            Assert.True(player.IsFM);
            User.Expect("[fm] power off", "tap stop");
            Assert.Contains("appbar: [play]", User.ScreenUntil("\n  stopped"));
            User.Expect("[fm] power on", "tap play");
            User.ScreenUntil("\n  playing\n");

            // back to the stream: the tuner's power-off stops nothing, the first address plays
            int from = User.Mark;
            User.Expect("[fm] power off", "tap stream");
            User.ScreenUntil("/ Live");
            string printed = User.Text(User.Since(from));
            // Switching from the tuner back to the stream must not pass through a stopped state or
            // report an error.
            Assert.DoesNotContain("audio: Stopped", printed);
            Assert.DoesNotContain("Playback error", printed);
            // A signal of 0.1 counts as weak: tapping fm shows the weak-signal notice and stays on
            // the stream.
            User.Do("fm signal 0.1", "tap fm");
            Assert.Contains("Weak signal\nThe FM signal is weak.", User.ScreenUntil("/ Live"));
            Assert.False(player.IsFM);
        }

        [Fact]
        public void PresetsAddAndRemove()
        {
            User.Start(_fixture);
            User.DoWhenShown("tap music", "swipe top stations", "tap Classic Nine");
            User.ScreenUntil("[add to presets]");
            // The button swaps between add and remove, which is how the preset's state is read
            // back.
            User.Do("tap add to presets");
            User.ScreenUntil("[remove from presets]");
            // Two backs return to the home page, where the preset list now holds the station.
            User.Do("back", "back");
            Assert.Matches(@"my presets\n- Classic Nine 96\.3", User.ScreenUntil("- Classic Nine 96.3"));
            User.Do("tap Classic Nine");
            User.ScreenUntil("[remove from presets]");
            User.Do("tap remove from presets");
            User.ScreenUntil("[add to presets]");
            User.Do("back");
            // Once the preset is removed, browse the guide follows straight after the my presets
            // header, so the list is empty again.
            User.ScreenUntil("my presets\nbrowse the guide");
        }

        [Fact]
        public void PinToStartAndLaunchFromTile()
        {
            Player player = User.Start(_fixture);
            User.DoWhenShown("tap music", "swipe top stations", "tap Thames Pop");
            User.ScreenUntil("/ Live");
            // The pinned tile's address carries the station's GuideId; pinning takes the app to
            // the launcher, which is why deactivation is expected next.
            User.Expect("[tile] pinned /Views/NowPlayingPage.xaml?GuideId=s1005 ", "tap pin to start");
            User.Expect("[app] deactivated (launcher)");
            // the tile follows what plays
            User.Expect("[tile] updated /Views/NowPlayingPage.xaml?GuideId=s1005 ", "back");

            // back on the music page, its tabs are filled anew while the tile redraws
            User.Do("back");
            // Holding a list entry opens its menu, which pins a station that is not playing.
            User.DoWhenShown("swipe top stations", "hold Berlin Welle");
            User.Expect("[tile] pinned /Views/NowPlayingPage.xaml?GuideId=s1006 ", "tap pin to start");

            // Starting with false and the tile's address relaunches as from the tile; pin to start
            // is disabled because that tile already exists, and the tile's station plays.
            User.Start(_fixture, false, "/Views/NowPlayingPage.xaml?GuideId=s1005");
            Assert.Contains("[pin to start (disabled)]", User.ScreenUntil("/ Live"));
            Assert.Equal("s1005", player.NowPlaying.GuideId);
        }

        [Fact]
        public void AdsOnBrowsePages()
        {
            User.Start(_fixture);
            // The page is looked up on every call because each navigation puts a different page on
            // screen.
            Func<FrameworkElement> ad = () => (FrameworkElement)User.Page<PhoneApplicationPage>(_fixture).FindName("Ad");
            // Ads only show once the settings allow them, which may come after start-up.
            Assert.True(AppFixture.Run(() => _fixture.App.Settings.DisplayAds, 20));
            User.Do("wait 2");
            // The home page never shows an ad, even with ads allowed.
            Assert.Equal(Visibility.Collapsed, ad().Visibility);
            var shown = new List<string>();
            foreach (string category in new[] { "music", "talk", "local radio" }) {
                User.Do("tap " + category);
                // kind names the single visible ad element, or null while the ad is collapsed;
                // SingleOrDefault throws if more than one element is visible.
                Func<string> kind = () => ad().Visibility == Visibility.Collapsed ? null
                    : new[] { "AdText", "AdImage", "AdGifImage" }.SingleOrDefault(n => ((UIElement)ad().FindName(n)).Visibility == Visibility.Visible);
                Assert.True(AppFixture.Run(() => kind() != null, 20), category);
                shown.Add(kind());
                // The last category's page is kept, so the final tap hits the ad on the local
                // radio page.
                if (category != "local radio") User.Do("back");
            }
            // The second and third ads are always the same kinds; the first may be either text or
            // image, so it is checked on its own.
            Assert.Equal(new[] { "AdGifImage", "AdImage" }, shown.Skip(1));
            Assert.Contains(shown[0], new[] { "AdText", "AdImage" });
            User.Expect("[browser] http://soma.smaato.net/oapi/click.jsp?ad=ad102&", "tap Ad");
        }

        [Fact]
        public void HubItemsAndLaunchFromHistory()
        {
            Player player = User.Start(_fixture);
            User.DoWhenShown("tap music", "swipe top stations", "tap WGVK");
            User.ScreenUntil("/ Live");
            string hub = User.Text(User.Do("hub"));
            // The hub's now playing entry launches the main page with the station's GuideId.
            Assert.Contains("[hub] now playing: 'WGVK Rock 101.1' /MainPage.xaml?GuideId=s1001&", hub);
            // Captures the history entry's launch address, which ends in From=H; with no match the
            // group is empty, which the next assert rejects.
            string item = Regex.Match(hub, @"\[hub\] history: 'WGVK Rock 101\.1' (\S+From=H)").Groups[1].Value;
            Assert.NotEqual("", item);

            int mark = User.Mark;
            User.Start(_fixture, false, item);
            User.ScreenUntil("/ Live");
            // Launching from history must navigate to the station's play page exactly once.
            Assert.Single(Regex.Matches(User.Text(User.Since(mark)), "navigated: /Play/id/s1001 "));
            Assert.Equal("s1001", player.NowPlaying.GuideId);
        }

        static void Ip(string ns, string args)
        {
            // With a namespace, the command runs as ip netns exec inside it; without one, ip runs
            // on the host.
            var p = Process.Start(new ProcessStartInfo("ip", (ns == null ? "" : "netns exec " + ns + " ip ") + args) { RedirectStandardError = true });
            // Reading stderr to the end before waiting keeps a full pipe from stalling the child.
            string error = p.StandardError.ReadToEnd();
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, "ip " + args + ": " + error);
        }

        [Fact]
        public void NetworkLossStopsPlayback()
        {
            // The start in a network namespace of its own: loopback for the stand-ins, and a veth pair as the machine's network.
            string ns = "gvplay" + Environment.ProcessId;
            Ip(null, "netns add " + ns);
            Process phone = null;
            try {
                Ip(ns, "link set lo up");
                // Both ends of the veth pair live inside the namespace and get addresses on one
                // /24, giving the app a network it can lose.
                Ip(ns, "link add gva type veth peer name gvb");
                foreach (string[] l in new[] { new[] { "gva", "10.79.0.1/24" }, new[] { "gvb", "10.79.0.2/24" } }) {
                    Ip(ns, "addr add " + l[1] + " dev " + l[0]);
                    Ip(ns, "link set " + l[0] + " up");
                }
                // The phone host runs through netns exec, so it sees only the namespace's loopback
                // and veth links.
                var start = new ProcessStartInfo("ip", "netns exec " + ns + " dotnet " + Path.Combine(AppContext.BaseDirectory, "Phone.dll")) {
                    RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
                };
                start.Environment["GARMEVIK_PORT"] = "0";
                phone = Process.Start(start);
                var output = new List<string>();
                // stdout and stderr feed one list under a lock; a null Data marks the end of a
                // stream and is skipped.
                phone.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
                phone.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
                phone.BeginOutputReadLine();
                phone.BeginErrorReadLine();
                // printed polls the collected output for up to 60 seconds.
                Func<string, bool> printed = text => SpinWait.SpinUntil(() => { lock (output) return output.Any(o => o.Contains(text)); }, TimeSpan.FromSeconds(60));
                // The commands go in one per line; the wait keeps the host playing while the links
                // are taken down.
                phone.StandardInput.WriteLine("tap music\nswipe top stations\ntap WGVK\nwait 40");
                phone.StandardInput.Flush();
                Assert.True(printed("audio: Playing"), string.Join("\n", output));

                // the network goes away: the links drop, and their addresses with them
                foreach (string link in new[] { "gva", "gvb" }) {
                    Ip(ns, "link set " + link + " down");
                    Ip(ns, "addr flush dev " + link);
                }
                // screen prints the current screen and quit ends the host.
                phone.StandardInput.WriteLine("screen\nquit");
                phone.StandardInput.Flush();
                Assert.True(phone.WaitForExit(60000));
                // The timed wait does not wait for the async output handlers; this untimed call
                // does, so the output list is complete.
                phone.WaitForExit();
                string all = string.Join("\n", output);
                // Only output after the first Playing line is searched, so the stop must follow
                // playback.
                Assert.Contains("audio: Stopped", all.Substring(all.IndexOf("audio: Playing")));
                // The last printed screen must show the player stopped.
                Assert.Contains("\n  stopped\n", all.Substring(all.LastIndexOf("> screen")));
            } finally {
                // Kill(true) ends the whole process tree, and the namespace is always deleted,
                // even when an assert failed.
                if (phone != null && !phone.HasExited) phone.Kill(true);
                Ip(null, "netns del " + ns);
            }
        }
    }
}
