/*
 * Checks the rules the guide service applies to each request, and what browse pages show, on the
 * shared app fixture. Asked starts one service call, waits for its success or failure callback,
 * and returns the guide requests recorded meanwhile. Tests that change sign-in, FM or the UI
 * culture set them back in finally, so later tests in the collection see the defaults.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using GarmeVik.Services;
using GarmeVik.Stubs.Services;
using Microsoft.Phone.Info;
using Microsoft.Phone.Shell;
using WindowsPhone.Host;
using Xunit;

namespace GarmeVik.Tests.AppLogic
{
    [Collection("App")]
    public class GuideRulesTests
    {
        private readonly AppFixture _f;

        public GuideRulesTests(AppFixture fixture)
        {
            _f = fixture;
            // Every test needs the app launched by the fixture.
            Assert.NotNull(_f.App);
        }

        /// <summary>Runs one guide call to its end; the urls the stand-in read meanwhile.</summary>
        static string[] Asked(Action<Action> call)
        {
            // Requests made before the call are taken as a snapshot and removed with Except.
            string[] before = StubServices.Requests;
            bool done = false;
            // The call must invoke its callback on success and on failure alike, or Wait fails
            // after 30 s.
            call(() => done = true);
            User.Wait(() => done);
            return StubServices.Requests.Except(before).Where(u => u.Contains("opml.renlalix.com/")).ToArray();
        }

        [Theory]
        [InlineData(true, false, "en-US", "mp3,wma,aac", "en")]
        [InlineData(false, true, "de-DE", "mp3,wma,aac,fm", "de")]
        public void RequestCarriesPartnerSerialFormatsLocaleAndRender(bool signedIn, bool fm, string culture, string formats, string locale)
        {
            CultureInfo ui = CultureInfo.CurrentUICulture;
            bool wasFm = RenlaLixService.EnableFM;
            try {
                Devices.SignedIn = signedIn;
                RenlaLixService.EnableFM = fm;
                CultureInfo.CurrentUICulture = new CultureInfo(culture);
                string url = Asked(done => RenlaLixService.Navigate("Browse.ashx?c=talk", p => done(), e => done())).Single(u => u.Contains("c=talk"));
                // When signed in, the serial is the A= value of the user's ANID; otherwise it is
                // the device id in Base64.
                string serial = signedIn ? Regex.Match((string)UserExtendedProperties.GetValue("ANID"), "A=([^&]*)").Groups[1].Value
                    : Convert.ToBase64String((byte[])DeviceExtendedProperties.GetValue("DeviceUniqueId"));
                // The call's own parameters come first, then partner, serial, formats (with fm
                // added when FM is on), the two-letter UI locale, and render=json.
                Assert.StartsWith("http://opml.renlalix.com/Browse.ashx?c=talk&partnerId=YOUR_PARTNER_ID&serial=wp7-" + serial
                                  + "&formats=" + formats + "&locale=" + locale + "&render=json&", url);
            } finally {
                // Sign-in is reset to true rather than to its earlier value.
                Devices.SignedIn = true;
                RenlaLixService.EnableFM = wasFm;
                CultureInfo.CurrentUICulture = ui;
            }
        }

        [Theory]
        [InlineData("preset", "https://opml.renlalix.com/Preset.ashx?c=remove&id=s1004&partnerId=")]
        [InlineData("account", "https://opml.renlalix.com/Account.ashx?c=claim&partnerId=")]
        [InlineData("updates", "https://opml.renlalix.com/Config.ashx?c=autoupdate&partnerId=")]
        [InlineData("config", "http://opml.renlalix.com/Config.ashx?c=time,contentquery&partnerId=")]
        [InlineData("tune", "http://opml.renlalix.com/Tune.ashx?id=s1004&partnerId=")]
        [InlineData("search", "http://opml.renlalix.com/Search.aspx?query=rock%20%26%20roll%3D1&partnerId=")]
        public void SchemeAndEscapingPerCall(string call, string start)
        {
            string url = Asked(done => {
                Action<Exception> failed = e => done();
                switch (call) {
                    case "preset": RenlaLixService.RemovePreset("s1004", done, failed); break;
                    case "account": RenlaLixService.ClaimAccount(a => done(), failed); break;
                    case "updates": RenlaLixService.CheckUpdates(o => done(), failed); break;
                    case "config": RenlaLixService.GetConfig(c => done(), failed); break;
                    case "tune": RenlaLixService.Tune("s1004", t => done(), failed); break;
                    default: RenlaLixService.Search("rock & roll=1", p => done(), failed); break;
                }
            }).Single(u => u.Contains(start.Substring(start.IndexOf("opml")).Split('&')[0]));
            Assert.StartsWith(start, url);
        }

        [Theory]
        [InlineData("http://opml.renlalix.com/NoSuch.ashx", "WebException")]
        [InlineData("http://opml.renlalix.com/link", "JsonReaderException")]
        [InlineData("Browse.ashx?id=zz99", "Exception: 400")]
        public void GuideFailuresReachOnError(string url, string error)
        {
            Exception failure = null;
            bool succeeded = false;
            Asked(done => RenlaLixService.Navigate(url, p => { succeeded = true; done(); }, e => { failure = e; done(); }));
            Assert.False(succeeded);
            // Joining the type name and the message lets one prefix cover both.
            Assert.StartsWith(error, failure.GetType().Name + ": " + failure.Message);
        }

        [Theory]
        [InlineData("/Browse/title/m/url/Browse.ashx%3Fc%3Dmusic", "pivot: [genres] | top stations | shows", "- genres")]
        [InlineData("/Browse/title/p/url/Browse.ashx%3Fid%3Dp2001", "- on the air", "pivot:")]
        [InlineData("/Browse/title/s/url/Browse.ashx%3Fc%3Dsports", "- Stadium Sports 98.5 · {on now}  (hold)", "pivot:")]
        [InlineData("/Browse/title/g/url/http%3A%2F%2Fopml.renlalix.com%2FBrowse.ashx", "- podcasts", "- settings|- presets")]
        public void BrowsePageContent(string uri, string shown, string notShown)
        {
            // the station's subtitle is its show on now: Game Night from 18:00 to 23:00, else Sports Desk
            shown = shown.Replace("{on now}", DateTime.Now.Hour >= 18 && DateTime.Now.Hour < 23 ? "Game Night" : "Sports Desk");
            User.Start(_f, true, uri);
            var screen = User.ScreenWith(shown);
            Assert.Contains(shown, screen);
            // notShown may hold several prefixes joined by |, and no screen line may start with
            // any of them.
            Assert.DoesNotContain(screen, l => notShown.Split('|').Any(l.StartsWith));
        }

        [Theory]
        [InlineData(true, IdleDetectionMode.Disabled, false)]
        [InlineData(false, IdleDetectionMode.Enabled, true)]
        public void LockScreenAnswerSetsIdleMode(bool ok, IdleDetectionMode mode, bool leavesOnLock)
        {
            User.Start(_f, true, before: () => Devices.Answer(ok));
            Assert.Equal(ok, _f.App.Settings.PlayWhenTheScreenIsLocked);
            Assert.Equal(mode, PhoneApplicationService.Current.ApplicationIdleDetectionMode);
            Assert.Equal(leavesOnLock, User.Do("lock").Contains("[app] deactivated (locked)"));
            // Unlocks so the next test starts on an unlocked phone.
            User.Do("unlock");
        }
    }
}
