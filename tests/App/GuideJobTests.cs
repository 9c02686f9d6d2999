/*
 * Drives the whole app end to end through the simulated phone shell, then checks what the user
 * would see on screen and which guide requests were made. Every shell command appends its printed
 * lines to the shared HostLog. For that reason the User helpers first take a Mark, which is the
 * log's line count, and then read only the lines printed after it with Since. Start resets the app
 * to a launch. Do runs commands and lets the shell settle. Look, ScreenWith and ScreenUntil repeat
 * the "screen" command until the expected text appears or a time limit passes. All tests share one
 * AppFixture, so each test starts the app itself and puts back any global it changes in a finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using GarmeVik.Controllers;
using GarmeVik.Services;
using GarmeVik.Stubs.Services;
using GarmeVik.Utils;
using Microsoft.Phone.BackgroundAudio;
using Microsoft.Phone.Shell;
using WindowsPhone.Host;
using Xunit;

namespace GarmeVik.Tests.AppLogic
{
    /// <summary>The one App as the example starts it and a user drives it through the shell.</summary>
    internal static class User
    {
        /// <summary>
        /// Both Mark and Since lock HostLog.Lines, so a count and a later slice are taken from a
        /// consistent list.
        /// </summary>
        public static int Mark { get { lock (HostLog.Lines) return HostLog.Lines.Count; } }

        public static List<string> Since(int from)
        {
            // Copies the lines after the mark while the lock is held. A mark at or past the end
            // gives an empty list. When Mark is read just before a command, the result is exactly
            // that command's output.
            lock (HostLog.Lines) return HostLog.Lines.Skip(from).ToList();
        }

        public static string Text(IEnumerable<string> lines)
        {
            return string.Join("\n", lines);
        }

        /// <summary>A new start: the user's stop and a quit first if the app runs, on a newly installed
        /// phone if clean.</summary>
        public static Player Start(AppFixture f, bool clean = true, string uri = "/MainPage.xaml", Action before = null)
        {
            Assert.NotNull(f.App);
            // Stops playback first, so no watchdog or agent from the previous test keeps running
            // into this launch.
            Stop(f.App.Player);
            // Quits only when a page is showing and the shell is not already closed, so a first
            // start does not send quit to an app that is not running.
            if (f.App.RootFrame.Content != null && !PhoneShell.Closed) PhoneShell.Execute("quit");
            f.App.Player.NowPlaying = null;   // as a new process: Launching restores the last played
            // A clean start wipes device state, which is why the lock-screen question is asked
            // again. The before action runs after the wipe, so the settings and presets it saves
            // are still there at launch.
            if (clean) Devices.CleanStart();
            if (before != null) before();
            BackgroundAudioPlayer.AgentType = typeof(ZensaVan.AudioTrackStreamer);
            PhoneShell.Launch();
            // The uri is relative, and tests pass deep links such as Browse pages whose embedded
            // url is escaped.
            f.App.RootFrame.Navigate(new Uri(uri, UriKind.Relative));
            // Gives the shell one second to process the launch and navigation before the player is
            // returned.
            PhoneShell.Pump(TimeSpan.FromSeconds(1));
            return f.App.Player;
        }

        public static List<string> Do(params string[] lines)
        {
            // Executes all lines first and pumps only once at the end, for PhoneShell.Settle. The
            // result is therefore everything the whole batch printed, including output that
            // arrives while settling.
            int from = Mark;
            foreach (string line in lines) PhoneShell.Execute(line);
            PhoneShell.Pump(PhoneShell.Settle);
            return Since(from);
        }

        /// <summary>Looks at the screen until the text is printed (since the mark, if given; 30 s at
        /// most); gives the last look.</summary>
        public static List<string> ScreenWith(string text, int from = -1)
        {
            // With a negative from, only the latest screen dump is searched. Otherwise everything
            // printed since from is searched, so text that appeared on an earlier screen still
            // counts. The last dump is returned even if the text never appeared, so callers make
            // their own assertions.
            return Look(shown => (from < 0 ? shown : Since(from)).Any(l => l.Contains(text)), 30);
        }

        /// <summary>Runs the taps, holds and swipes one by one, each once the screen shows what it touches, as
        /// the guide's answers fill lists and tabs after the page shows.</summary>
        public static void DoWhenShown(params string[] lines)
        {
            foreach (string line in lines) {
                // The awaited text is whatever follows the first space, so "swipe top stations"
                // waits for "top stations". A line with no space gives IndexOf -1, and the whole
                // line is awaited.
                ScreenWith(line.Substring(line.IndexOf(' ') + 1));
                Do(line);
            }
        }

        /// <summary>Looks at the screen until it shows what is asked (or fails); every screen seen.</summary>
        public static string ScreenUntil(Func<string, bool> shows, string what, int seconds = 40)
        {
            int from = Mark;
            // Unlike ScreenWith, this asserts, and it returns every screen printed during the wait
            // rather than only the last one.
            string last = Text(Look(shown => shows(Text(shown)), seconds));
            // Runs shows again on the last dump, so a timeout fails with that screen in the
            // message.
            Assert.True(shows(last), "never shown: " + what + "\n" + last);
            return Text(Since(from));
        }

        public static string ScreenUntil(string text, int seconds = 40)
        {
            return ScreenUntil(s => s.Contains(text), text, seconds);
        }

        static List<string> Look(Func<List<string>, bool> shows, int seconds)
        {
            var time = Stopwatch.StartNew();
            List<string> shown;
            // Always takes at least one look. Each look is a full Do("screen") with its pump, so
            // the loop can run a little past the limit.
            do shown = Do("screen"); while (!shows(shown) && time.Elapsed.TotalSeconds < seconds);
            return shown;
        }

        /// <summary>Runs shell lines, then waits until the text has been printed; all printed.</summary>
        public static string Expect(string text, params string[] lines)
        {
            int from = Mark;
            // The lines are not pumped here; the waiting is left to AppFixture.Run, with a 40
            // second limit, before the printed text is returned.
            foreach (string line in lines) PhoneShell.Execute(line);
            Assert.True(AppFixture.Run(() => Text(Since(from)).Contains(text), 40), "never printed: " + text + "\n" + Text(Since(from)));
            return Text(Since(from));
        }

        public static T Page<T>(AppFixture f) where T : class
        {
            // Null when the frame shows no page, or a page that is not a T.
            return f.App.RootFrame.Content as T;
        }

        /// <summary>The guide requests the stand-in has read whose url contains the text.</summary>
        public static string[] Asked(string text)
        {
            // Keeps the order of StubServices.Requests, which AskedBy relies on when it takes the
            // last new match.
            return StubServices.Requests.Where(u => u.Contains("opml.renlalix.com/") && u.Contains(text)).ToArray();
        }

        /// <summary>Runs the lines; the new guide request with the text that they caused.</summary>
        public static string AskedBy(string text, params string[] lines)
        {
            // Takes a snapshot of the matching requests before the lines run, then waits up to 30
            // s for one that is not in the snapshot. Except compares strings, so a url identical
            // to an earlier one does not count as new.
            string[] before = Asked(text);
            string url = null;
            Do(lines);
            Wait(() => (url = Asked(text).Except(before).LastOrDefault()) != null);
            return url;
        }

        /// <summary>What the user's stop does, so that no watchdog or agent plays on into other tests.</summary>
        public static void Stop(Player player)
        {
            // Presses PlayOrStop only while the player is busy or tuning, then asserts within 30 s
            // that both states have ended.
            if (player.IsBusy || player.State == PlayerState.Tuning) player.PlayOrStop();
            Wait(() => !player.IsBusy && player.State != PlayerState.Tuning);
            // The extra 1.5 s pump lets the shell finish the stop before the next launch or test.
            PhoneShell.Pump(TimeSpan.FromSeconds(1.5));
        }

        public static void Wait(Func<bool> until)
        {
            // Fails the test if until is not true within 30 seconds.
            Assert.True(AppFixture.Run(until, 30));
        }

        /// <summary>How many pages of the type the source's PropertyChanged still calls.</summary>
        public static int Listening<T>(object source)
        {
            Type type = source.GetType();
            // Reads the private instance field named PropertyChanged, which must be declared on
            // the source's own type. A null delegate means there are no subscribers, and only
            // invocation targets that are a T are counted.
            FieldInfo field = type.GetField("PropertyChanged", BindingFlags.NonPublic | BindingFlags.Instance);
            var handler = (Delegate)field.GetValue(source);
            return handler == null ? 0 : handler.GetInvocationList().Count(d => d.Target is T);
        }
    }

    /// <summary>
    /// The App collection makes these tests share one AppFixture and never run in parallel with
    /// other tests in that collection.
    /// </summary>
    [Collection("App")]
    public class GuideJobTests
    {
        private readonly AppFixture _f;

        public GuideJobTests(AppFixture fixture)
        {
            _f = fixture;
        }

        [Fact]
        public void FirstStartAsksOnceAndStoresTheAnswer()
        {
            int mark = User.Mark;
            // The answer is set before launch so the first-run message box is answered ok. Single
            // then checks that it was asked exactly once.
            User.Start(_f, true, before: () => Devices.Answer(true));
            var shown = User.Since(mark);
            Assert.Single(shown, l => l.StartsWith("[message box] Play when the screen is locked?") && l.EndsWith("-> ok"));
            mark = User.Mark;
            // A non-clean second start keeps the stored settings, so no message box may appear and
            // the stored answer must still hold.
            User.Start(_f, false);
            shown = User.Since(mark);
            User.ScreenWith("- music");
            Assert.DoesNotContain(shown, l => l.StartsWith("[message box]"));
            Assert.False(_f.App.Settings.IsFirstRun);
            Assert.True(_f.App.Settings.PlayWhenTheScreenIsLocked);
        }

        [Fact]
        public void HomeListsCategoriesPresetsAndLastPlayed()
        {
            bool added = false;
            try {
                User.Start(_f, true, before: () => {
                    // Written in before, after the wipe and before launch, so the home page starts
                    // with a last-played station and a preset. AddPreset calls back later, hence
                    // the wait on added.
                    new GarmeVikSettings { IsFirstRun = false, LastPlayed = new RadioGuideNode { Title = "Metro News 24", GuideId = "s1004", Type = RadioGuideNodeType.Audio } }.Save();
                    RenlaLixService.AddPreset("s1007", () => added = true);
                    User.Wait(() => added);
                });
                var shown = User.ScreenWith("- Radio Seine Jazz");
                // The categories are the "- " lines after the "browse the guide" heading, in
                // exactly this order.
                Assert.Equal(new[] { "- local radio", "- music", "- talk", "- sports", "- by location", "- by language", "- podcasts" },
                             shown.SkipWhile(l => l != "browse the guide").Skip(1).Where(l => l.StartsWith("- ")));
                Assert.Equal(new[] { "last played", "<Metro News 24>" }, shown.SkipWhile(l => l != "last played").Take(2));
                // Walks the page's visual tree to check item data and templates that the text dump
                // does not show.
                var items = Tree.Descendants((DependencyObject)_f.App.RootFrame.Content).OfType<ListBoxItem>().ToList();
                var music = items.Single(i => ((RadioGuideNode)i.Content).Title == "music");
                Assert.Equal("/Assets/Icons/icon-music.png", ((RadioGuideNode)music.Content).CategoryIcon);
                Assert.Same(Application.Current.Resources["SimpleNodeTemplateHomePano"], music.ContentTemplate);
                Assert.Same(Application.Current.Resources["HomePresetTemplate"], items.Single(i => ((RadioGuideNode)i.Content).GuideId == "s1007").ContentTemplate);
            } finally {
                // Removed even on failure, so the preset does not show up in later tests.
                RenlaLixService.RemovePreset("s1007");
            }
        }

        [Fact]
        public void CategoryOpensBrowsePageAndErrorPageReloads()
        {
            const string tabs = "pivot: [genres] | top stations | shows";
            User.Start(_f, true);
            User.ScreenWith("- music");
            Assert.Contains("navigated: /Browse/title/music/url/http%3A%2F%2Fopml.renlalix.com%2FBrowse.ashx%3Fc%3Dmusic (MainPage)", User.Do("tap music"));
            Assert.Contains(tabs, User.ScreenWith("- rock"));
            // Counts the MainPage handlers on _f.App.L's PropertyChanged before a page is opened
            // and left. A page that stayed subscribed would raise the count.
            int pages = User.Listening<MainPage>(_f.App.L);
            User.Do("tap rock");
            User.ScreenWith("ROCK");
            // Waits for the new c=music request after back, so the page gone back to has reloaded
            // before the handlers are counted again.
            User.AskedBy("c=music", "back");
            // the page gone back from no longer hangs on the app's strings
            Assert.Equal(pages, User.Listening<MainPage>(_f.App.L));
            // The pivot line after going back must be the same as before.
            Assert.Equal(tabs, Assert.Single(User.ScreenWith("- rock"), l => l.StartsWith("pivot:")));

            // A deep link to a browse url that the guide answers with an error puts the page into
            // its error state.
            User.Start(_f, false, "/Browse/title/Bad/url/Browse.ashx%3Fid%3Dzz99");
            var shown = User.ScreenWith(_f.App.L["error_network_error"]);
            Assert.Contains("<" + _f.App.L["reload_screen"] + ">", shown);
            // Reload must send a new request for the same url. The error shows again because the
            // answer is the same.
            User.AskedBy("id=zz99", "tap " + _f.App.L["reload_screen"]);
            Assert.Contains(_f.App.L["error_network_error"], User.ScreenWith(_f.App.L["error_network_error"]));
        }

        [Fact]
        public void SearchOpensResultsAndEnterOnEmptyBoxLeavesIt()
        {
            User.Start(_f, true);
            User.ScreenWith("- music");
            // Enter on the empty box must not navigate. The box keeps its hint text and the app
            // bar stays.
            var shown = User.Do("tap SearchQueryText", "enter", "screen");
            Assert.DoesNotContain(shown, l => l.StartsWith("navigated"));
            Assert.Contains("box SearchQueryText: \"Search stations and shows\"", shown);
            Assert.Contains("appbar: menu: Settings", shown);
            shown = User.Do("tap SearchQueryText", "type SearchQueryText jazz", "enter");
            // The query ends up escaped in the browse url and, upper-cased, in the page title.
            Assert.Contains(shown, l => l.StartsWith("navigated: /Browse/title/Results%20for%20jazz/url/Search.aspx%3Fquery%3Djazz"));
            shown = User.ScreenWith("- Harbor Jazz 890");
            Assert.Contains("RESULTS FOR JAZZ", shown);
        }

        [Fact]
        public void SettingsShowTakeEffectAndStay()
        {
            // Answering no leaves locked play off at the start.
            User.Start(_f, true, before: () => Devices.Answer(false));
            User.ScreenWith("- music");
            var shown = User.Do("tap Settings", "screen");
            Assert.Contains("GarmeVik (v. " + App.CurrentVersion + ")", shown);
            // Counts the check boxes, each shown as "[ ] " or "[x] ".
            Assert.Equal(5, shown.Count(l => l.StartsWith("[ ] ") || l.StartsWith("[x] ")));
            User.Do("tap playWhenLockedCheckbox");
            // The first tap turns locked play on, and idle detection is disabled at once.
            Assert.Equal(IdleDetectionMode.Disabled, PhoneApplicationService.Current.ApplicationIdleDetectionMode);
            // The second tap turns it off again, which asks for a restart; the box is answered ok.
            Assert.Contains("[message box] : " + _f.App.L["app_restart_required"] + " [ok] -> ok", User.Do("tap playWhenLockedCheckbox"));
            User.Do("tap playWhenLockedCheckbox", "tap Disable auto-lock", "tap Use FM tuner", "tap Use my location", "tap Enable debug log");
            Assert.True(RenlaLixService.EnableFM && _f.App.Player.EnableFM && RenlaLixService.EnableLocation);
            Assert.False(Log.Enabled);
            // Each external action is followed by back or return to bring the app to the front
            // again.
            Assert.Contains(User.Do("tap Send log to support", "back"), l => l.StartsWith("[email] to: " + _f.App.L["log_mail_address"]));
            Assert.Contains(User.Do("tap E-mail support", "return"), l => l.StartsWith("[email] to: support@radio.example"));
            Assert.Contains("[browser] http://radio.example/policies/privacy/", User.Do("tap Privacy policy", "back"));
            Assert.Contains("navigated: /Account/ (AccountPage)", User.Do("tap Account"));
            User.Start(_f, false);
            shown = User.Do("tap Settings", "screen");
            // After a non-clean start every choice must still be set. Each checkbox line must
            // contain " (" because Substring cuts the label there.
            Assert.Equal(new[] { "[x] Play when the screen is locked", "[x] Disable auto-lock", "[x] Use FM tuner", "[x] Use my location", "[ ] Enable debug log" },
                         shown.Where(l => l.StartsWith("[ ] ") || l.StartsWith("[x] ")).Select(l => l.Substring(0, l.IndexOf(" ("))));
        }

        [Fact]
        public void AccountShowsCodeThenLinkedNameOrError()
        {
            User.Start(_f, true);
            User.ScreenWith("- music");
            User.Do("tap Settings", "tap Account");
            var shown = User.ScreenWith("Use this code");
            // The code is the line right after the prompt, and it must be six upper-case letters
            // or digits.
            string code = shown[shown.FindIndex(l => l.Contains("Use this code")) + 1];
            Assert.Matches("^[A-Z0-9]{6}$", code);
            // Links the code through a direct web call. After that, "check again" must show the
            // linked name.
            using (var web = new WebClient())
                Assert.Contains("linked to the account Alice", web.DownloadString("http://opml.renlalix.com/link?code=" + code + "&name=Alice"));
            User.Do("tap check again");
            Assert.Contains("Alice", User.ScreenWith("Alice"));

            // Reserves a free loopback port and closes it, then points the default proxy there so
            // every later web request fails to connect. The old proxy is restored in finally.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", ((IPEndPoint)closed.LocalEndpoint).Port);
            closed.Stop();
            try {
                User.Do("back", "tap Account");
                Assert.Contains(User.ScreenWith(_f.App.L["error_account_service"]), l => l.StartsWith(_f.App.L["error_account_service"]));
            } finally {
                WebRequest.DefaultWebProxy = proxy;
            }
        }

        [Fact]
        public void SwitchReturnQuitAndStartKeepSettingsAndLastPlayed()
        {
            try {
                User.Start(_f, true);
                User.ScreenWith("- music");
                User.Do("tap Settings", "tap Disable auto-lock", "back");
                User.DoWhenShown("tap music", "swipe top stations");
                User.ScreenWith("WGVK Rock 101.1");
                int mark = User.Mark;
                Assert.Contains("navigated: /Play/id/s1001 (NowPlayingPage)", User.Do("tap WGVK Rock 101.1"));
                // The mark limits the search to output after the tap, so an earlier "audio:
                // Playing" does not count.
                User.ScreenWith("audio: Playing", mark);
                User.Do("back", "back");
                Assert.Contains("<WGVK Rock 101.1>", User.ScreenWith("<WGVK Rock 101.1>"));
                Assert.Contains("(the app is away: switched)", User.Do("switch", "screen"));
                Assert.Contains("returned: /MainPage.xaml (MainPage)", User.Do("return"));
                Assert.Contains("<WGVK Rock 101.1>", User.ScreenWith("<WGVK Rock 101.1>"));
                // Leaves the app again and resumes it as tombstoned. The auto-lock setting must
                // survive this as well as the plain switch and return.
                User.Do("switch", "return tombstoned");
                Assert.True(_f.App.Settings.DisableAutolock);
                User.Stop(_f.App.Player);
                User.Start(_f, false);
                var shown = User.ScreenWith("<WGVK Rock 101.1>");
                Assert.Equal(new[] { "last played", "<WGVK Rock 101.1>" }, shown.SkipWhile(l => l != "last played").Take(2));
                Assert.True(_f.App.Settings.DisableAutolock);
            } finally {
                // Stops in finally so playback never carries into other tests.
                User.Stop(_f.App.Player);
            }
        }

        [Fact]
        public void LocationGoesIntoGuideRequestsOnlyWhenOnAndKnown()
        {
            User.Start(_f, true);
            User.ScreenWith("- music");
            // Runs the given lines, taps local radio, and returns the new local-category request,
            // so only that request's query is checked.
            Func<string[], string> localRadio = lines => User.AskedBy("Browse.ashx?c=local&", lines.Concat(new[] { "tap local radio" }).ToArray());
            // Location turned on but no fix known yet gives no latlon.
            Assert.DoesNotContain("latlon=", localRadio(new[] { "tap Settings", "tap Use my location", "back" }));
            // After a gps fix of 51.5, -0.12, the request carries it with ten decimals.
            Assert.Contains("&latlon=51.5000000000,-0.1200000000&", localRadio(new[] { "back", "tap Settings", "gps 51.5 -0.12", "back" }));
            Assert.Equal(new[] { "- Thames Pop 98.8 · London's hit music  (hold)" }, User.ScreenWith("- Thames").Where(l => l.StartsWith("- ")));
            // Turning location off drops latlon even though a fix is known.
            Assert.DoesNotContain("latlon=", localRadio(new[] { "back", "tap Settings", "tap Use my location", "back" }));
        }

        [Fact]
        public void ServiceStringsOverlayTheBundledOnes()
        {
            int mark = User.Mark;
            User.Start(_f, true);
            var shown = User.Since(mark);
            // The first-run box text must run on past the question's colon into the explanation.
            Assert.Contains(shown, l => l.StartsWith("[message box] Play when the screen is locked?: Keep playing while"));
            shown = User.ScreenWith("- music");
            Assert.Contains("my presets", shown);
            Assert.Contains("browse the guide", shown);
            Assert.Equal("The guide could not be reached.", _f.App.L["error_network_error"]);
        }
    }
}
