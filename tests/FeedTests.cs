using System;
using System.IO;
using System.Net;
using Xunit;

namespace BraroNix.WebSetup.Tests
{
    public class FeedTests
    {
        static readonly long Now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;

        static string Refusal(string envelope, long now)
        {
            // The refusal code is carried in the exception message.
            return Assert.Throws<InvalidDataException>(() => Feed.Verify(envelope, now)).Message;
        }

        [Fact]
        public void VerifyTakesTheStandInFeedAndRefusesChangedKeyedOrExpiredDocuments()
        {
            string envelope;
            using (var feed = new TestFeed())
            using (var web = new WebClient())
                envelope = web.DownloadString(feed.Url + "latest.json");

            var m = Feed.Verify(envelope, Now);
            Assert.Equal("1.0.0", m.Version);
            // 5,000,000 bytes of level0 plus the 10 characters of "game 1.0.0" gives 5,000,010.
            Assert.Equal(5000000 + "game 1.0.0".Length, m.TotalSize);
            // 5,000,000 bytes over 4 MiB chunks gives 4,194,304 and then 805,696, which is two
            // chunks.
            Assert.Equal(2, m.Files.Find(f => f.Path == "BraroNix_Data/level0").Chunks.Count);

            Assert.Equal("UPDATE_SIGNATURE", Refusal(envelope.Replace("1.0.0", "1.0.1"), Now));
            Assert.Equal("UPDATE_KEY", Refusal(envelope.Replace("standin-1", "standin-2"), Now));
            Assert.Equal("UPDATE_EXPIRED", Refusal(envelope, Now + 2 * 86400000L));
        }

        [Fact]
        public void ChunkSizesMustAddUpToTheFileSize()
        {
            var sha = new string('a', 64);
            // A signed one-file payload with a single 4-byte chunk; Verify accepts it when the
            // file size is 4 and refuses it when the size is 5.
            Func<int, string> file = size => StubFeed.StubFeed.Envelope(
                "{\"schemaVersion\":1,\"channel\":\"unity-stable\",\"platform\":\"win32-x64\",\"version\":\"1.0.0\"," +
                "\"expiresAt\":" + (Now + 60000) + ",\"files\":[{\"path\":\"a.bin\",\"sha256\":\"" + sha + "\"," +
                "\"size\":" + size + ",\"chunks\":[[\"" + sha + "\",4]]}]}");

            Assert.Equal(4, Feed.Verify(file(4), Now).TotalSize);
            Assert.Equal("UPDATE_MANIFEST", Refusal(file(5), Now));
        }

        [Fact]
        public void SafePathTakesOnlyRelativeForwardSlashPaths()
        {
            Assert.True(Feed.SafePath("BraroNix_Data/level0"));
            foreach (var bad in new[] { "", "/etc/passwd", "a\\b", "C:a", "a/../b", "a//b", "a/" })
                Assert.False(Feed.SafePath(bad), bad);
        }

        [Fact]
        public void VersionsCompareByNumberAndABadOneIsBelowZero()
        {
            Assert.True(Feed.Compare("1.10.0", "1.9.0") > 0);
            Assert.Equal(0, Feed.Compare("1.2", "1.2.0"));
            Assert.True(Feed.Compare("1.x", "0.0.0") < 0);
            Assert.True(Feed.Compare("1.2.3.4", "0.0.0") < 0);
        }
    }
}
