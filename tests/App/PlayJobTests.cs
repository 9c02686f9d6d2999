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
using Microsoft.Phone.BackgroundAudio;
using Microsoft.Phone.Controls;
using WindowsPhone.Host;
using Xunit;

namespace GarmeVik.Tests.Play
{
    /// <summary>The one App driven through the touchscreen shell, as the start drives it.</summary>
    internal static class Shell
    {
        /// <summary>Quits the app if it runs (its audio stopped by the user), then launches it at uri;
        /// clean: on a phone as at install.</summary>
        public static Player Start(AppFixture fixture, string uri = "/MainPage.xaml", bool clean = true)
        {
            GarmeVik.App app = fixture.App;
            Stop(app.Player);
            if (!PhoneShell.Closed && app.RootFrame.Content != null) PhoneShell.Execute("quit");
            app.Player.NowPlaying = null;   // as a new process: Launching restores the last played
            if (clean) Devices.CleanStart();
            BackgroundAudioPlayer.AgentType = typeof(ZensaVan.AudioTrackStreamer);
            PhoneShell.Launch();
            app.RootFrame.Navigate(new Uri(uri, UriKind.Relative));
            PhoneShell.Pump(TimeSpan.FromSeconds(1));
            return app.Player;
        }

        /// <summary>What the user's stop does, so that no watchdog or agent runs into the next start.</summary>
        public static void Stop(Player player)
        {
            if (player.IsBusy) player.PlayOrStop();
            AppFixture.Run(() => !player.IsBusy, 10);
            PhoneShell.Pump(TimeSpan.FromSeconds(1.5));
        }

        public static int Mark()
        {
            lock (HostLog.Lines) return HostLog.Lines.Count;
        }

        public static string Since(int mark)
        {
            lock (HostLog.Lines) return string.Join("\n", HostLog.Lines.Skip(mark));
        }

        /// <summary>Runs shell lines; what they printed.</summary>
        public static string Do(params string[] lines)
        {
            int mark = Mark();
            foreach (string line in lines) PhoneShell.Execute(line);
            return Since(mark);
        }

        /// <summary>Looks at the screen until it shows what is asked; every screen seen.</summary>
        public static string ScreenUntil(Func<string, bool> shows, string what, int seconds = 40)
        {
            int mark = Mark();
            var clock = Stopwatch.StartNew();
            string last = "";
            while (!shows(last) && clock.Elapsed.TotalSeconds < seconds) last = Do("screen");
            Assert.True(shows(last), "never shown: " + what + "\n" + last);
            return Since(mark);
        }

        public static string ScreenUntil(string text, int seconds = 40)
        {
            return ScreenUntil(s => s.Contains(text), text, seconds);
        }

        /// <summary>Runs shell lines, then waits until the text has been printed; all printed.</summary>
        public static string Expect(string text, params string[] lines)
        {
            int mark = Mark();
            foreach (string line in lines) PhoneShell.Execute(line);
            Assert.True(AppFixture.Run(() => Since(mark).Contains(text), 40), "never printed: " + text + "\n" + Since(mark));
            return Since(mark);
        }

        public static T Page<T>(AppFixture fixture) where T : class
        {
            return fixture.App.RootFrame.Content as T;
        }
    }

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
            _fixture.Quiet();
        }

        private static bool InOrder<T>(IList<T> seen, params T[] wanted)
        {
            int i = 0;
            foreach (T s in seen) if (i < wanted.Length && Equals(s, wanted[i])) i++;
            return i == wanted.Length;
        }

        [Fact]
        public void Job5_PlayStationStopPlayAndFailure()
        {
            Player player = Shell.Start(_fixture);
            var states = new List<PlayerState>();
            var titles = new List<string>();
            EventHandler seen = (s, e) => { lock (states) states.Add(player.State); };
            StreamTitleHandler titled = (t, stamp) => { lock (titles) titles.Add(t); };
            player.StateChanged += seen;
            player.StreamTitleAvailable += titled;
            try {
                Shell.Do("tap music", "swipe top stations", "tap WGVK");
                string screens = Shell.ScreenUntil("/ Live");
                Assert.Matches(@"Buffering \d+%", screens);
                Assert.Contains("appbar: [stop]", screens);
                lock (states) Assert.True(InOrder(states, PlayerState.FetchingPlaylist, PlayerState.Opening, PlayerState.Buffering, PlayerState.Playing), string.Join(",", states));
                // the stream title becomes the song (name · artist), with its album art from Last.fm
                Shell.ScreenUntil(screen => { lock (titles) return titles.Select(t => t.Split(" - ")).Any(t => screen.Contains("{" + t[1] + " · " + t[0] + "}")); }, "a stream title");
                Assert.True(AppFixture.Run(() => (player.NowPlayingSong.AlbumArtUrl ?? "").StartsWith("http://userserve-ak.last.fm/serve/"), 40));
            } finally {
                player.StateChanged -= seen;
                player.StreamTitleAvailable -= titled;
            }

            Shell.Expect("audio: Stopped", "tap stop");
            Assert.Contains("appbar: [play]", Shell.ScreenUntil("\n  stopped"));
            Shell.Expect("audio: BufferingStarted", "tap play");
            Shell.ScreenUntil("/ Live");

            Shell.Expect("[message box] Playback error: There was a problem connecting to the server", "swipe you may also like", "tap Dead Air", "tap play");
            Shell.ScreenUntil("appbar: [play]");
            Assert.False(player.IsBusy);
            Assert.Equal("s1009", player.NowPlaying.GuideId);
        }

        [Fact]
        public void Job6_StationDetails()
        {
            Player player = Shell.Start(_fixture);
            Shell.Do("tap music", "swipe top stations", "tap WGVK");
            string screen = Shell.ScreenUntil("pivot: [now playing] | lineup | twitter | on now | you may also like | options");
            Assert.Contains("WGVK Rock 101.1\n101.1 FM, Boston, MA\n", screen);
            Shell.Do("swipe twitter");
            Shell.ScreenUntil("- wgvkrock · Morning Drive is live: Dan & Kim have the new Nova Lane single <3");
            Assert.Matches(@"\[on now\].*\n  \w.*\n  \d\d:\d\d - \d\d:\d\d\n", Shell.Do("swipe on now", "screen"));

            Shell.Expect("navigated: /LineUp/id/p2001", "swipe lineup", "tap Morning Drive");
            Shell.ScreenUntil("| about |");
            Shell.Do("swipe about");
            Assert.DoesNotContain("appbar:", Shell.ScreenUntil("Rock, traffic and the morning's talk of the town."));
            Shell.Do("back");

            // the song panel asks the guide again once its song is stale
            Shell.Expect("audio: Stopped", "swipe now playing", "tap stop");
            player.NowPlayingSong.Name = "Stale";
            Shell.Do("tap SongArtistPanel", "wait 2");
            Assert.Equal("Stale", player.NowPlayingSong.Name);
            player.NowPlayingSong.LastUpdated = DateTime.Now.AddMinutes(-3);
            Shell.Do("tap SongArtistPanel");
            Assert.True(AppFixture.Run(() => player.NowPlayingSong.Name != "Stale", 30));
            Assert.Contains(player.NowPlayingSong.Name, new[] { "Paper Planes", "Northern Summer", "Slow Parade" });

            Shell.Expect("navigated: /Browse/title/choose%20a%20stream/", "swipe options", "tap choose a stream");
            Assert.Contains("- 128 kbps MP3", Shell.ScreenUntil("CHOOSE A STREAM"));
            Shell.Do("back");
            Shell.Expect("navigated: /Play/id/s1003", "swipe you may also like", "tap Classic Nine");
            Shell.Do("swipe on now");
            Shell.ScreenUntil("Symphonies, chamber music and opera, all day.");
        }

        [Fact]
        public void Job7_FmTuner()
        {
            Player player = Shell.Start(_fixture);
            Shell.Do("tap settings", "tap useFmTunerCheckbox", "back", "tap local radio", "tap WGVK");
            // no headset: the notice, then the stream
            string screens = Shell.ScreenUntil("/ Live");
            Assert.Contains("Headphones\nPlug in headphones: they are the FM radio's antenna.", screens);
            Assert.Contains("[fm]", screens);

            Shell.Expect("[fm] power on", "fm signal 0.8", "tap fm");
            screens = Shell.ScreenUntil("101.1 FM ↑↓80");
            Assert.Contains("\n  playing\n", screens);
            Assert.Contains("[stream]", screens);
            Assert.True(player.IsFM);

            Shell.Expect("[fm] power off", "tap stream");
            Shell.ScreenUntil("/ Live");
            Shell.Do("fm signal 0.1", "tap fm");
            Assert.Contains("Weak signal\nThe FM signal is weak.", Shell.ScreenUntil("/ Live"));
            Assert.False(player.IsFM);
        }

        [Fact]
        public void Job8_PresetsAddAndRemove()
        {
            Shell.Start(_fixture);
            Shell.Do("tap music", "swipe top stations", "tap Classic Nine");
            Shell.ScreenUntil("[add to presets]");
            Shell.Do("tap add to presets");
            Shell.ScreenUntil("[remove from presets]");
            Shell.Do("back", "back");
            Assert.Matches(@"my presets\n- Classic Nine 96\.3", Shell.ScreenUntil("- Classic Nine 96.3"));
            Shell.Do("tap Classic Nine");
            Shell.ScreenUntil("[remove from presets]");
            Shell.Do("tap remove from presets");
            Shell.ScreenUntil("[add to presets]");
            Shell.Do("back");
            Shell.ScreenUntil("my presets\nbrowse the guide");
        }

        [Fact]
        public void Job9_PinToStartAndLaunchFromTile()
        {
            Player player = Shell.Start(_fixture);
            Shell.Do("tap music", "swipe top stations", "tap Thames Pop");
            Shell.ScreenUntil("/ Live");
            Shell.Expect("[tile] pinned /Views/NowPlayingPage.xaml?GuideId=s1005 ", "tap pin to start");
            Shell.Expect("[app] deactivated (launcher)");
            // the tile follows what plays
            Shell.Expect("[tile] updated /Views/NowPlayingPage.xaml?GuideId=s1005 ", "back");

            Shell.Do("back", "swipe top stations", "hold Berlin Welle");
            Shell.Expect("[tile] pinned /Views/NowPlayingPage.xaml?GuideId=s1006 ", "tap pin to start");

            Shell.Start(_fixture, "/Views/NowPlayingPage.xaml?GuideId=s1005", false);
            Assert.Contains("[pin to start (disabled)]", Shell.ScreenUntil("/ Live"));
            Assert.Equal("s1005", player.NowPlaying.GuideId);
        }

        [Fact]
        public void Job12_AdsOnBrowsePages()
        {
            Shell.Start(_fixture);
            Func<FrameworkElement> ad = () => (FrameworkElement)Shell.Page<PhoneApplicationPage>(_fixture).FindName("Ad");
            Assert.True(AppFixture.Run(() => _fixture.App.Settings.DisplayAds, 20));
            Shell.Do("wait 2");
            Assert.Equal(Visibility.Collapsed, ad().Visibility);
            var shown = new List<string>();
            foreach (string category in new[] { "music", "talk", "local radio" }) {
                Shell.Do("tap " + category);
                Func<string> kind = () => ad().Visibility == Visibility.Collapsed ? null
                    : new[] { "AdText", "AdImage", "AdGifImage" }.SingleOrDefault(n => ((UIElement)ad().FindName(n)).Visibility == Visibility.Visible);
                Assert.True(AppFixture.Run(() => kind() != null, 20), category);
                shown.Add(kind());
                if (category != "local radio") Shell.Do("back");
            }
            Assert.Equal(new[] { "AdGifImage", "AdImage" }, shown.Skip(1));
            Assert.Contains(shown[0], new[] { "AdText", "AdImage" });
            Shell.Expect("[browser] http://soma.smaato.net/oapi/click.jsp?ad=ad102&", "tap Ad");
        }

        [Fact]
        public void Job13_HubItemsAndLaunchFromHistory()
        {
            Player player = Shell.Start(_fixture);
            Shell.Do("tap music", "swipe top stations", "tap WGVK");
            Shell.ScreenUntil("/ Live");
            string hub = Shell.Do("hub");
            Assert.Contains("[hub] now playing: 'WGVK Rock 101.1' /MainPage.xaml?GuideId=s1001&", hub);
            string item = Regex.Match(hub, @"\[hub\] history: 'WGVK Rock 101\.1' (\S+From=H)").Groups[1].Value;
            Assert.NotEqual("", item);

            int mark = Shell.Mark();
            Shell.Start(_fixture, item, false);
            Shell.ScreenUntil("/ Live");
            Assert.Single(Regex.Matches(Shell.Since(mark), "navigated: /Play/id/s1001 "));
            Assert.Equal("s1001", player.NowPlaying.GuideId);
        }

        static void Ip(string ns, string args)
        {
            var p = Process.Start(new ProcessStartInfo("ip", (ns == null ? "" : "netns exec " + ns + " ip ") + args) { RedirectStandardError = true });
            string error = p.StandardError.ReadToEnd();
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, "ip " + args + ": " + error);
        }

        [Fact]
        public void Job15_NetworkLossStopsPlayback()
        {
            // The start in a network namespace of its own: loopback for the stand-ins, and a veth pair as the machine's network.
            string ns = "gvplay" + Environment.ProcessId;
            Ip(null, "netns add " + ns);
            Process phone = null;
            try {
                Ip(ns, "link set lo up");
                Ip(ns, "link add gva type veth peer name gvb");
                foreach (string[] l in new[] { new[] { "gva", "10.79.0.1/24" }, new[] { "gvb", "10.79.0.2/24" } }) {
                    Ip(ns, "addr add " + l[1] + " dev " + l[0]);
                    Ip(ns, "link set " + l[0] + " up");
                }
                var start = new ProcessStartInfo("ip", "netns exec " + ns + " dotnet " + Path.Combine(AppContext.BaseDirectory, "Phone.dll")) {
                    RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
                };
                start.Environment["GARMEVIK_PORT"] = "0";
                phone = Process.Start(start);
                var output = new List<string>();
                phone.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
                phone.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
                phone.BeginOutputReadLine();
                phone.BeginErrorReadLine();
                Func<string, bool> printed = text => SpinWait.SpinUntil(() => { lock (output) return output.Any(o => o.Contains(text)); }, TimeSpan.FromSeconds(60));
                phone.StandardInput.WriteLine("tap music\nswipe top stations\ntap WGVK\nwait 40");
                phone.StandardInput.Flush();
                Assert.True(printed("audio: Playing"), string.Join("\n", output));

                // the network goes away: the links drop, and their addresses with them
                foreach (string link in new[] { "gva", "gvb" }) {
                    Ip(ns, "link set " + link + " down");
                    Ip(ns, "addr flush dev " + link);
                }
                phone.StandardInput.WriteLine("screen\nquit");
                phone.StandardInput.Flush();
                Assert.True(phone.WaitForExit(60000));
                phone.WaitForExit();
                string all = string.Join("\n", output);
                Assert.Contains("audio: Stopped", all.Substring(all.IndexOf("audio: Playing")));
                Assert.Contains("\n  stopped\n", all.Substring(all.LastIndexOf("> screen")));
            } finally {
                if (phone != null && !phone.HasExited) phone.Kill(true);
                Ip(null, "netns del " + ns);
            }
        }
    }
}
