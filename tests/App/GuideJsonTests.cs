/*
 * Checks how guide JSON becomes node, page, listing, schedule, config and option objects, without
 * running the app. Inputs are written with single quotes and turned into JSON by replacing every
 * one of them with a double quote, so the test data cannot contain apostrophes. Parse builds any
 * RadioNodeBase type through FromJson. The last tests build cipher text with the same alphabet,
 * which they read by reflection, and check that Decoders reverses it.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using GarmeVik.Services;
using GarmeVik.Utils;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GarmeVik.Tests.AppLogic
{
    public class GuideJsonTests
    {
        static T Parse<T>(string json) where T : RadioNodeBase, new()
        {
            return RadioNodeBase.FromJson<T>(JObject.Parse(json.Replace('\'', '"')));
        }

        /// <summary>
        /// A link with item url counts as audio. Children without a type make a group, and text
        /// alone makes a text node. Link and group titles come back lower-cased, while audio and
        /// text titles keep their case. A node with no text has type None and a null title.
        /// </summary>
        [Theory]
        [InlineData("{'type':'audio','text':'Radio One'}", RadioGuideNodeType.Audio, "Radio One")]
        [InlineData("{'type':'link','item':'url','text':'My Stream'}", RadioGuideNodeType.Audio, "My Stream")]
        [InlineData("{'type':'link','text':'By Genre'}", RadioGuideNodeType.Link, "by genre")]
        [InlineData("{'text':'Local Radio','children':[{'type':'audio','text':'A'}]}", RadioGuideNodeType.Group, "local radio")]
        [InlineData("{'text':'No Stations'}", RadioGuideNodeType.Text, "No Stations")]
        [InlineData("{'type':'text'}", RadioGuideNodeType.None, null)]
        public void NodeTypeAndTitle(string json, RadioGuideNodeType type, string title)
        {
            var node = Parse<RadioGuideNode>(json);
            Assert.Equal(type, node.Type);
            Assert.Equal(title, node.Title);
        }

        /// <summary>
        /// An is_preset field of any value makes the node presettable, and its string value sets
        /// IsPreset.
        /// </summary>
        [Theory]
        [InlineData("{'type':'audio','is_preset':'true'}", true, true)]
        [InlineData("{'type':'audio','is_preset':'false'}", true, false)]
        [InlineData("{'type':'audio'}", false, false)]
        public void GuidePresetFlags(string json, bool canBePreset, bool isPreset)
        {
            var node = Parse<RadioGuideNode>(json);
            Assert.Equal(canBePreset, node.CanBePreset);
            Assert.Equal(isPreset, node.IsPreset);
        }

        /// <summary>
        /// Only a local, non-HD FM node with a numeric frequency gets FmFrequency; every other row
        /// gives 0.
        /// </summary>
        [Theory]
        [InlineData("'band':'fm','frequency':'101.1','is_local':'true'", 101.1)]
        [InlineData("'band':'fm','frequency':'101.1','is_local':'false'", 0.0)]
        [InlineData("'band':'fm','frequency':'101.1','is_local':'true','hd':'1'", 0.0)]
        [InlineData("'band':'am','frequency':'810','is_local':'true'", 0.0)]
        [InlineData("'band':'fm','frequency':'x','is_local':'true'", 0.0)]
        public void FmFrequencyOnlyForLocalFm(string fields, double frequency)
        {
            Assert.Equal(frequency, Parse<RadioGuideNode>("{'type':'audio'," + fields + "}").FmFrequency);
        }

        [Fact]
        public void ChildrenParsedAndFlattenedOneLevel()
        {
            // G holds a subgroup and a stream. Flatten lists g, its subgroup and its streams, but
            // not the subgroup's own children, so Deep is missing.
            var group = Parse<RadioGuideNode>("{'text':'G','children':[{'text':'Sub','children':[{'type':'audio','text':'Deep'}]},"
                + "{'type':'audio','text':'S','guide_id':'e7','station_id':'42','image':'http://i.test/l.png'}]}");
            Assert.Single(group.Children[0].Children);
            var flat = RadioGuideNode.Flatten(new[] { group }.ToList());
            Assert.Equal(new[] { "g", "sub", "S" }, flat.Select(n => n.Title));
            var stream = group.Children[1];
            Assert.True(stream.IsStream);
            // A station_id of 42 gives the content id s42. The square image url gets a q before
            // its extension, so l.png becomes lq.png.
            Assert.Equal("s42", stream.ContentGuideId);
            Assert.Equal("http://i.test/lq.png", stream.SquareImageUrl);
        }

        [Theory]
        [InlineData("{'head':{'title':'Music'},'body':[{'type':'audio','text':'A'},{'type':'link','text':'B'}]}", "music", 2)]
        [InlineData("{'head':{},'body':[]}", "", 0)]
        public void GuidePage(string json, string title, int count)
        {
            var page = new RadioGuidePage();
            page.LoadJson(JObject.Parse(json.Replace('\'', '"')), "Browse.ashx");
            Assert.Equal(title, page.Title);
            Assert.Equal(count, page.Nodes.Count);
        }

        /// <summary>
        /// The subtitle prefers frequency, band and location, as in "101.1 FM, Boston", then the
        /// slogan, then the genre. Location alone gives an empty subtitle.
        /// </summary>
        [Theory]
        [InlineData("'frequency':'101.1','band':'FM','location':'Boston','slogan':'Hits'", "101.1 FM, Boston")]
        [InlineData("'slogan':'Hits','genre_name':'Pop'", "Hits")]
        [InlineData("'genre_name':'Pop'", "Pop")]
        [InlineData("'location':'Boston'", "")]
        public void StationSubtitle(string fields, string subtitle)
        {
            var station = Parse<RadioStationListingNode>("{'name':'R','has_song':true,'has_schedule':false," + fields + "}");
            Assert.Equal(subtitle, station.Subtitle);
        }

        [Theory]
        [InlineData("station", "{'name':'Radio','location':'Oslo','is_preset':true,'has_song':true,'has_schedule':true}", "Radio", "")]
        [InlineData("show", "{'title':'Morning Show','location':'Oslo','hosts':'Ann;Bo','has_topics':false}", "Morning Show", "Oslo")]
        [InlineData("topic", "{'title':'Episode 4','show_title':'Morning Show','hosts':'Ann'}", "Episode 4", "Morning Show")]
        [InlineData("other", "{'name':'Other','has_song':false,'has_schedule':false}", "Other", "")]
        public void DescribeListingByElement(string element, string listing, string title, string subtitle)
        {
            // The start is written in US format, 30 minutes ago, so the one-hour Now program is
            // current.
            var start = DateTime.Now.AddMinutes(-30).ToString("M/d/yyyy h:mm:ss tt", new System.Globalization.CultureInfo("en-US"));
            // The element field is added by trimming the listing's closing brace and appending it.
            // Only recommendations fill Related. The Bad schedule row has an unparsable duration
            // and no start, so it gives 0 and a default DateTime.
            string json = "{'body':[{'key':'listing','children':[" + listing.TrimEnd('}') + ",'element':'" + element + "'}]},"
                + "{'key':'recommendations','children':[{'type':'audio','text':'Rel'}]},"
                + "{'key':'topics','children':[]},{'key':'unknown','children':[]},"
                + "{'key':'schedules','children':[{'text':'Now','duration':'3600','start':'" + start + "'},{'text':'Bad','duration':'x'}]}]}";
            var response = new RadioGuideDescribeResponse();
            response.LoadJson(JObject.Parse(json.Replace('\'', '"')));
            Assert.Equal(title, response.Listing.Title);
            Assert.Equal(subtitle, response.Listing.Subtitle ?? "");
            // An unknown element falls back to a station listing. The type name, without "Radio"
            // and "ListingNode", is compared in lower case.
            Assert.Equal(element == "other" ? "station" : element,
                response.Listing.GetType().Name.Replace("Radio", "").Replace("ListingNode", "").ToLower());
            Assert.Single(response.Related);
            Assert.Equal("Now", response.CurrentProgram.Title);
            Assert.Equal(new DateTime(), response.Schedule[1].Start);
            Assert.Equal(0, response.Schedule[1].Duration);
        }

        [Fact]
        public void ShowHostsSplit()
        {
            var show = Parse<RadioShowListingNode>("{'title':'S','hosts':'Ann;Bo','has_topics':true}");
            Assert.Equal(new[] { "Ann", "Bo" }, show.Hosts);
            // A topic without hosts gives an empty array, not null.
            Assert.Empty(Parse<RadioTopicListingNode>("{'title':'T'}").Hosts);
        }

        [Theory]
        [InlineData(-120, 60, false, false)]
        [InlineData(-10, 3600, true, false)]
        [InlineData(30, 3600, false, true)]
        public void ScheduleNodeTimes(int startMinutes, int duration, bool current, bool future)
        {
            var start = DateTime.Now.AddMinutes(startMinutes).ToString("M/d/yyyy h:mm:ss tt", new System.Globalization.CultureInfo("en-US"));
            var node = Parse<RadioScheduleNode>("{'text':'P','guide_id':'p1','duration':'" + duration + "','start':'" + start + "'}");
            Assert.Equal(current, node.IsCurrent);
            Assert.Equal(future, node.IsFuture);
            Assert.Equal("p1", node.GuideId);
        }

        [Fact]
        public void ConfigStrings()
        {
            var config = new RadioGuideConfig();
            config.LoadJson(JObject.Parse("{'body':[{'key':'time','children':[{'key':'x','value':'y'}]},{'key':'strings','children':[{'key':'home_browse','value':'<b>Browse</b>'},{'key':'settings','value':'Options'}]}]}".Replace('\'', '"')));
            // Only the strings section fills Locale, and values such as markup are kept as given.
            Assert.Equal(2, config.Locale.Count);
            Assert.Equal("<b>Browse</b>", config.Locale["home_browse"]);
        }

        static string Encode(string plain)
        {
            // Maps each printable ASCII character, from space to '~', to the alphabet character at
            // the same offset from space, and leaves all other characters alone. It needs the
            // private field to keep the name CIPHER_ALPHABET.
            var alphabet = (string)typeof(Decoders).GetField("CIPHER_ALPHABET", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return new string(plain.Select(c => c >= ' ' && c <= '~' ? alphabet[c - ' '] : c).ToArray());
        }

        [Theory]
        [InlineData("bannerads.enabled=true|albumart.enabled=true", true, true)]
        [InlineData("bannerads.enabled=false|albumart.enabled=true|other=1", false, true)]
        [InlineData("bannerads.enabled=|albumart.enabled=TRUE", false, false)]
        [InlineData("bannerads.enabled=false|bannerads.enabled=true", true, false)]
        public void ClientOptions(string options, bool ads, bool albumArt)
        {
            // The encoded options are turned into ASCII bytes and Base64, then placed as options
            // in the first body object.
            var json = new JObject(new JProperty("body", new JArray(new JObject(
                new JProperty("options", Convert.ToBase64String(Encoding.ASCII.GetBytes(Encode(options))))))));
            var result = new RadioGuideClientOptions();
            result.LoadJson(json);
            Assert.Equal(ads, result.ShowAds);
            Assert.Equal(albumArt, result.ShowAlbumArt);
        }

        [Theory]
        [InlineData("Hello, World ~ 42!")]
        [InlineData("line\nnext\u00e9")]
        public void DecoderInvertsTheTable(string plain)
        {
            // Latin1 keeps the newline and é, which Encode leaves unchanged, as one byte each.
            Assert.Equal(plain, Decoders.DecodeAlphabetCipher(Encoding.Latin1.GetBytes(Encode(plain))));
        }

        [Fact]
        public void DecoderNullAndSha1()
        {
            // Null input gives an empty string, and SHA1 is compared against a lower-case hex
            // digest.
            Assert.Equal("", Decoders.DecodeAlphabetCipher(null));
            Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", Decoders.SHA1("abc"));
        }
    }
}
