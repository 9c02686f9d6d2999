using System;
using System.Threading;
using GarmeVik.Utils;
using Xunit;

namespace GarmeVik.Tests.Streaming
{
    [Collection("Phone")]
    public class HttpLoaderTests
    {
        private static string Load(string url, bool cancelOnHeaders, out Exception failure)
        {
            PhoneCollection.Services();
            var done = new ManualResetEventSlim();
            var loader = new HttpLoader(false);
            string body = null;
            Exception error = null;
            loader.HeadersReceived += (s, e) => { if (cancelOnHeaders) { loader.Cancel(); done.Set(); } };
            loader.DataReceived += (s, e) => { body = loader.ResponseString; done.Set(); };
            loader.RequestFailed += (s, e) => { error = e; done.Set(); };
            loader.Open(url);
            Assert.True(done.Wait(TimeSpan.FromSeconds(20)));
            Thread.Sleep(cancelOnHeaders ? 1000 : 0);
            failure = error;
            return body;
        }

        [Fact]
        public void FollowsRedirect()
        {
            Exception failure;
            string body = Load("http://radio-one.stream.test/tune", false, out failure);
            Assert.Null(failure);
            Assert.StartsWith("[playlist]", body);
            Assert.Contains("File2=http://radio-one.stream.test/live.aac", body);
        }

        [Theory]
        [InlineData("http://radio-one.stream.test/nothing")]
        [InlineData("http://dead.stream.test/live.mp3")]
        public void ReportsFailureAfterRetries(string url)
        {
            Exception failure;
            Assert.Null(Load(url, false, out failure));
            Assert.IsType<System.Net.WebException>(failure);
        }

        [Fact]
        public void CancelEndsEndlessStreamSilently()
        {
            Exception failure;
            Assert.Null(Load("http://radio-one.stream.test/live.mp3", true, out failure));
            Assert.Null(failure);
        }
    }
}
