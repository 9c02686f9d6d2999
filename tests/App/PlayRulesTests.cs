/*
 * Tests of single rules call the player, the media hub, the ad client and the guide's web helpers
 * directly instead of through screen commands, then check states, events and requests. They share
 * the "App" collection fixture; Dispose resets the static Devices flags the FM tests change, so no
 * later test inherits a Zune connection or a signal. Station builds a minimal audio guide node
 * with an address from its id, and Tag reads the background audio track's tag, so comparing tags
 * shows whether a different address was loaded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using GarmeVik.Controllers;
using GarmeVik.Helpers.Ads;
using GarmeVik.Services;
using GarmeVik.Stubs.Services;
using GarmeVik.Tests.AppLogic;
using GarmeVik.Views;
using Microsoft.Devices;
using Microsoft.Phone.BackgroundAudio;
using Microsoft.Phone.Shell;
using WindowsPhone.Host;
using Xunit;

namespace GarmeVik.Tests.Play
{
    [Collection("App")]
    public class PlayRulesTests : IDisposable
    {
        private readonly AppFixture _fixture;

        public PlayRulesTests(AppFixture fixture)
        {
            _fixture = fixture;
        }

        public void Dispose()
        {
            // Devices is static and shared across tests, so every test leaves it disconnected and
            // without signal.
            Devices.ZuneConnected = false;
            Devices.FmSignal = 0;
            _fixture.Quiet();
        }

        /// <summary>
        /// An fm of 0, the default, gives a node that has no FM frequency.
        /// </summary>
        private static RadioGuideNode Station(string id, double fm = 0)
        {
            return new RadioGuideNode { GuideId = id, Title = "Station " + id, Type = RadioGuideNodeType.Audio, FmFrequency = fm, Url = "http://opml.renlalix.com/Tune.ashx?id=" + id };
        }

        private static string Tag()
        {
            // Tag is null when no track is loaded.
            AudioTrack track = BackgroundAudioPlayer.Instance.Track;
            return track == null ? null : track.Tag;
        }

        [Theory]
        [InlineData(true, true, false)]     // the user's stop ends it
        [InlineData(false, true, false)]    // a stop from outside after playing is left alone
        [InlineData(false, false, true)]    // an address stopped before it played: the watchdog tries the next
        public void WatchdogAfterAStop(bool byUser, bool played, bool nextAddress)
        {
            Player player = User.Start(_fixture);
            player.Play(Station("s1001"));
            // Stopped cases wait for Playing; the case without playing waits for Buffering, so the
            // stop lands before the address ever played.
            Assert.True(AppFixture.Run(() => player.State == (played ? PlayerState.Playing : PlayerState.Buffering), 40));
            PhoneShell.Pump(TimeSpan.FromMilliseconds(500));   // the whole playlist has come
            Assert.Equal(played ? PlayerState.Playing : PlayerState.Buffering, player.State);
            // The tag of the loaded address, kept to tell a retry on the next address from staying
            // put.
            string first = Tag();
            // PlayOrStop is the user's stop; stopping the background player directly acts as a
            // stop from outside the app.
            if (byUser) player.PlayOrStop();
            else BackgroundAudioPlayer.Instance.Stop();
            if (nextAddress) {
                Assert.True(AppFixture.Run(() => player.State == PlayerState.Playing, 40));
                Assert.NotEqual(first, Tag());
            } else {
                // No condition: the app is just run for a while, giving any watchdog time to act
                // before the checks.
                AppFixture.Run(null, 5);
                Assert.Equal(PlayerState.Stopped, player.State);
                Assert.Equal(PlayState.Stopped, BackgroundAudioPlayer.Instance.PlayerState);
                // An unchanged tag shows that no other address was tried.
                Assert.Equal(first, Tag());
            }
        }

        [Theory]
        [InlineData(false, 0.8, 101.1, null, true)]
        [InlineData(false, 0.0, 101.1, InfoEvent.FmNoHeadphones, false)]
        [InlineData(false, 0.1, 101.1, InfoEvent.FmWeakSignal, false)]
        [InlineData(false, 0.8, 50.0, null, false)]                        // a frequency out of band
        [InlineData(true, 0.8, 101.1, null, false)]                        // Zune: a failure, no stream
        public void FmErrorsFallBackToTheStream(bool zune, double signal, double frequency, InfoEvent? notice, bool fm)
        {
            Player player = User.Start(_fixture);
            var notices = new List<InfoEvent>();
            var failures = new List<string>();
            InformativeEventHandler noticed = (s, e) => notices.Add(e);
            PlayerErrorHandler failed = (s, e) => failures.Add(e.Message);
            player.InformativeEventOccured += noticed;
            player.PlaybackFailed += failed;
            try {
                // EnableFM is set back in finally so other tests start with the stream.
                player.EnableFM = true;
                Devices.ZuneConnected = zune;
                Devices.FmSignal = signal;
                player.Play(Station("s1001", frequency));
                // Waits for a failure, or for Playing; a case without FM must also have the
                // background player itself playing.
                Assert.True(AppFixture.Run(() => failures.Count > 0 || (player.State == PlayerState.Playing && (fm || BackgroundAudioPlayer.Instance.PlayerState == PlayState.Playing)), 40));
                AppFixture.Run(null, 1);
                Assert.Equal(fm, player.IsFM);
                // Exactly the one expected notice, or none at all.
                Assert.Equal(notice.HasValue ? new[] { notice.Value } : new InfoEvent[0], notices);
                // The Zune case fails with the localized error_zune_connected message and nothing
                // else.
                Assert.Equal(zune ? new[] { _fixture.App.L["error_zune_connected"] } : new string[0], failures);
                // A track is loaded only when the stream, not the tuner, plays and no failure
                // occurred.
                Assert.Equal(!fm && !zune, Tag() != null);
            } finally {
                player.EnableFM = false;
                player.InformativeEventOccured -= noticed;
                player.PlaybackFailed -= failed;
            }
        }

        [Theory]
        [InlineData("s1009", 2, 0)]   // nothing playable behind the guide's address: the guide is asked once more
        [InlineData("s1011", 1, 1)]   // the guide gives nothing: reported at once; a later play asks once more
        public void EmptyPlaylistAsksTheGuideOnceMore(string id, int tunes, int tunesAgain)
        {
            Player player = User.Start(_fixture);
            int failures = 0;
            PlayerErrorHandler failed = (s, e) => Interlocked.Increment(ref failures);
            // The trailing & keeps one id from matching a longer one that starts with it: s1009
            // matches id=s1009& but not id=s10091&.
            Func<int> asked = () => StubServices.Requests.Count(r => r.Contains("/Tune.ashx?id=" + id + "&"));
            // The request log is shared, so only requests made after this count are compared.
            int before = asked();
            player.PlaybackFailed += failed;
            try {
                player.Play(Station(id));
                Assert.True(AppFixture.Run(() => failures > 0, 40));
                AppFixture.Run(null, 3);
                // One failure either way; s1009 has asked twice by now, s1011 once.
                Assert.Equal(new[] { 1, tunes }, new[] { failures, asked() - before });
                player.PlayOrStop();
                Assert.True(AppFixture.Run(() => failures > 1, 40));
                AppFixture.Run(null, 3);
                // After a second play, s1009 makes no new request, for a total of 2, while s1011
                // asks once more, for a total of 2.
                Assert.Equal(new[] { 2, tunes + tunesAgain }, new[] { failures, asked() - before });
            } finally {
                player.PlaybackFailed -= failed;
            }
        }

        [Theory]
        [InlineData("s1001", 101.1, "Rock", "GuideId=s1001 FmFreq=101.1 Title=Rock")]
        [InlineData("s1003", 0.5, "Nine", "GuideId=s1003 Title=Nine")]
        [InlineData("e2001", 0, "Stream", "Url=http://opml.renlalix.com/Tune.ashx?id=e2001 Title=Stream")]
        [InlineData("s1004", 0, "", null)]
        public void MediaHubContexts(string id, double fm, string title, string context)
        {
            Assert.NotNull(_fixture.App);
            // Starts the device from a clean state so earlier tests' hub entries do not count
            // here.
            Devices.CleanStart();
            RadioGuideNode node = Station(id, fm);
            node.Title = title;
            int mark = User.Mark;
            new MediaHub().SetNowPlaying(node);
            MediaHistoryItem item = MediaHistory.Instance.NowPlaying;
            // PlayerContext is joined as key=value pairs; the expected context gains From=NP. Per
            // the rows, 101.1 adds FmFreq, 0.5 leaves it out, e2001's context has Url instead of
            // GuideId, and an empty title sets no now playing entry.
            Assert.Equal(context == null ? null : context + " From=NP", item == null ? null : string.Join(" ", item.PlayerContext.Select(kv => kv.Key + "=" + kv.Value)));
            // The recent hub line ends its launch address in From=H; an empty title prints no such
            // line, giving "".
            Assert.Equal(context == null ? "" : "From=H", Regex.Match(User.Text(User.Since(mark)), @"\[hub\] recent .*(From=H)").Groups[1].Value);
        }

        [Fact]
        public void MediaHubTakesNoLateImageOfAnEarlierStation()
        {
            Assert.NotNull(_fixture.App);
            Devices.CleanStart();
            RadioGuideNode first = Station("s1001");
            first.ImageUrl = "http://opml.renlalix.com/logos/s1001.png";
            int mark = User.Mark;
            var hub = new MediaHub();
            hub.SetNowPlaying(first);
            hub.SetNowPlaying(Station("s1003"));
            // Three seconds give the first station's late image time to arrive.
            PhoneShell.Pump(TimeSpan.FromSeconds(3));   // the first station's image has come
            // Only the later station may reach the recent list; the split drops the launch address
            // so just the title part is compared.
            Assert.Equal(new[] { "[hub] recent 'Station s1003'" }, User.Since(mark).Where(l => l.StartsWith("[hub] recent")).Select(l => l.Split(" /")[0]));
        }

        [Theory]
        [InlineData("jazz", "ad101", "TXT", "Harbor Jazz 890: live jazz every night from 8", "")]
        [InlineData("rock", "ad102", "IMG", "", "http://soma.smaato.net/oapi/img/ad102.png")]
        [InlineData("news", "ad103", "IMG", "", "http://soma.smaato.net/oapi/img/ad103.gif")]
        public void SmaatoReplyParsed(string keywords, string id, string type, string text, string image)
        {
            Assert.NotNull(_fixture.App);
            // The keywords pick which reply comes back.
            var ad = new SmaatoAd { Kws = keywords, AdSpaceWidth = 450, AdSpaceHeight = 75 };
            int replies = 0;
            ad.NewAdAvailable += (s, e) => replies++;
            ad.GetAd();
            Assert.True(AppFixture.Run(() => replies > 0, 30));
            // Text ads have no image and image ads no text; the second and third rows both come
            // back with type IMG.
            Assert.Equal(new[] { "success", type, text, image }, new[] { ad.Status, ad.AdType, ad.AdText, ad.AdImageUri });
            // The click and beacon addresses carry the ad's id followed by more parameters.
            Assert.StartsWith("http://soma.smaato.net/oapi/click.jsp?ad=" + id + "&", ad.Uri);
            Assert.StartsWith("http://soma.smaato.net/oapi/beacon.jsp?ad=" + id + "&", ad.BeaconUri);
        }

        [Theory]
        [InlineData("from:wgvkrock OR @wgvkrock", "wgvkrock 12 Morning Drive is live: Dan & Kim have the new Nova Lane single <3|bostonlistener 30 @wgvkrock play Northern Summer please!|wgvkrock 95 Rock Block starts at 10, all killer, no filler.")]
        [InlineData("nobody", "")]
        [InlineData("", null)]    // the service refuses an empty query
        public void TwitterSearchReplies(string query, string tweets)
        {
            string seen = null, error = null;
            bool done = false;
            // Each tweet is written as sender, age in whole minutes and decoded text, and the
            // tweets are joined with |.
            TwitterService.Search(query, twits => seen = string.Join("|", twits.Select(t =>
                t.from_user + " " + Math.Round((DateTime.UtcNow - t.created_at.ToUniversalTime()).TotalMinutes) + " " + t.DecodedText)),
                e => error = e.Message, () => done = true);
            // done is set after either the success or the error callback, so the wait ends either
            // way.
            Assert.True(SpinWait.SpinUntil(() => done, 30000));
            Assert.Equal(tweets, seen);
            // An error must occur exactly when no tweets are expected.
            Assert.Equal(tweets == null, error != null);
        }

        [Theory]
        [InlineData("Nova Lane", "Paper Planes", "http://userserve-ak.last.fm/serve/300x300/a4101.png")]
        [InlineData("Nova Lane", "Paper Planes (Live)", "http://userserve-ak.last.fm/serve/300x300/a4101.png")]
        [InlineData("Mira Okafor", "Slow Parade", "")]          // a track with no album
        [InlineData("Nobody", "Nothing", "")]                   // a track Last.fm does not know: an error reply
        [InlineData("", "", null)]                              // nothing to ask
        public void LastFmAlbumArt(string artist, string track, string art)
        {
            string got = null;
            // The error callback writes "error", so the rows expecting "" show that a track with
            // no album or an unknown track still reaches the success callback with an empty
            // address.
            LastFm.GetTrackInfo(artist, track, url => got = url, e => got = "error");
            // The short wait suits the empty row, where no callback runs and got stays null; the
            // result of SpinUntil is not checked.
            SpinWait.SpinUntil(() => got != null, art == null ? 2000 : 30000);
            Assert.Equal(art, got);
        }

        [Theory]
        [InlineData(true, "http://art.test/song.png", true, "Song", "Artist", "http://art.test/song.png")]
        [InlineData(true, "", true, "Song", "Artist", "http://img.test/listingq.png")]
        [InlineData(false, "", true, "On Now", "airtime", "http://img.test/showq.png")]
        [InlineData(false, "", false, "Listing", null, "http://img.test/listingq.png")]
        public void NowPlayingMetadataPrecedence(bool song, string art, bool onNow, string title, string subtitle, string image)
        {
            Player player = User.Start(_fixture);
            player.NowPlaying = Station("s1001");
            var page = new NowPlayingPage();
            var listing = new RadioListingNode();
            listing.InitWithGuideNode(new RadioGuideNode { GuideId = "s1001", Title = "Listing", ImageUrl = "http://img.test/listing.png" });
            page.CurrentElement = listing;
            if (song) {
                player.NowPlayingSong.Name = "Song";
                player.NowPlayingSong.Artist = "Artist";
                player.NowPlayingSong.AlbumArtUrl = art;
            }
            // Starting ten minutes ago with an hour's duration makes the show on now; starting ten
            // minutes ahead means nothing is on yet.
            var show = new RadioScheduleNode { Title = "On Now", ImageUrl = "http://img.test/show.png", Start = DateTime.Now.AddMinutes(onNow ? -10 : 10), Duration = 3600 };
            page.Schedule = new Schedule("s1001", new List<RadioScheduleNode> { show });
            page.UpdateMeta();
            // A subtitle of "airtime" stands for the show's own AirTime text.
            Assert.Equal(new[] { title, subtitle == "airtime" ? show.AirTime : subtitle, image }, new[] { page.MetaTitle, page.MetaSubtitle, page.MetaImageUrl });
            // The page's handler is removed from the shared song through a delegate built by name,
            // so this throwaway page no longer reacts to song changes in later tests.
            player.NowPlayingSong.PropertyChanged -= (PropertyChangedEventHandler)Delegate.CreateDelegate(typeof(PropertyChangedEventHandler), page, "NowPlayingSong_PropertyChanged");
        }

        [Fact]
        public void NowPlayingMetadataWithoutListingOrOnNowImage()
        {
            Player player = User.Start(_fixture);
            player.NowPlaying = Station("s1001");
            var page = new NowPlayingPage();
            // With no listing set, the title stays empty.
            page.UpdateMeta();   // no listing yet: nothing to show
            Assert.Equal("", page.MetaTitle);
            var listing = new RadioListingNode();
            listing.InitWithGuideNode(new RadioGuideNode { GuideId = "s1001", Title = "Listing", ImageUrl = "http://opml.renlalix.com/logos/s1001.png" });
            page.CurrentElement = listing;
            // A tile for this station must exist so that UpdateMeta has a pinned tile to redraw.
            ShellTile.Create(new Uri("/Views/NowPlayingPage.xaml?GuideId=s1001", UriKind.Relative), new StandardTileData());
            page.Schedule = new Schedule("s1001", new List<RadioScheduleNode> { new RadioScheduleNode { Title = "On Now", Start = DateTime.Now.AddMinutes(-10), Duration = 3600 } });
            int mark = User.Mark;
            page.UpdateMeta();   // an on-now entry with no image: the pinned tile takes the listing's title and image
            // The on-now show's title is used, and with no image the meta image stays empty.
            Assert.Equal(new[] { "On Now", "" }, new[] { page.MetaTitle, page.MetaImageUrl });
            Assert.True(AppFixture.Run(() => User.Text(User.Since(mark)).Contains("[tile] updated /Views/NowPlayingPage.xaml?GuideId=s1001 "), 20));
            player.NowPlayingSong.PropertyChanged -= (PropertyChangedEventHandler)Delegate.CreateDelegate(typeof(PropertyChangedEventHandler), page, "NowPlayingSong_PropertyChanged");
        }
    }
}
