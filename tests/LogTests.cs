/*
 * LogTests sends page messages through the shared fixture, then opens log.bin beside the test
 * binary to find the lines the GUI wrote. RingloggerTests drives a Ringlogger on temporary files
 * and needs no server: the ring wrapping and following a cursor, cutting long text, and wiping a
 * file with another magic. xUnit builds a new RingloggerTests for each test, so each gets its own
 * empty file.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace DS_Defender_VPN
{
    [Collection("Server")]
    public class LogTests
    {
        readonly ServerFixture server;

        public LogTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void PageLogUnknownMethodAndActionLandInLogBin()
        {
            server.Send("{\"method\":\"log\",\"args\":{\"log\":\"page error 42\"}}");
            server.Send("{\"method\":\"noSuchMethod\"}");
            server.Send("{\"method\":\"requestAction\",\"args\":{\"type\":\"noSuchAction\"}}");
            server.Send("{\"method\":\"requestConnectionStatus\"}");
            // One more round trip, on top of Send's pauses, gives the server time to log the three
            // earlier messages.
            server.Receive("updateConnectionStatus");

            uint cursor = Ringlogger.CursorAll;
            // The file already holds the magic, so opening it keeps the entries, and CursorAll
            // reads them all.
            var lines = new Ringlogger(Path.Combine(ServerFixture.Folder, "log.bin"), "TEST").FollowFromCursor(ref cursor);

            Assert.Contains(lines, line => line.EndsWith(": [GUI] page error 42"));
            Assert.Contains(lines, line => line.EndsWith(": [GUI] Unknwon: noSuchMethod"));
            Assert.Contains(lines, line => line.EndsWith(": [GUI] Unknown action type: noSuchAction"));
        }
    }

    public class RingloggerTests
    {
        readonly Ringlogger logger = new Ringlogger(Path.GetTempFileName(), "T");

        [Fact]
        public void RingKeepsTheLastEntriesOldestFirstAndFollowsFromTheCursor()
        {
            // 2100 writes into 2048 slots overwrite the first 52 entries.
            for (int i = 0; i < 2100; ++i)
                logger.Write(i.ToString());

            uint cursor = Ringlogger.CursorAll;
            var lines = logger.FollowFromCursor(ref cursor);

            // The timestamp "HH:mm:ss.ffffff" has no colon followed by a space, so the first ": "
            // is the one after it.
            Assert.Equal(Enumerable.Range(52, 2048).Select(i => ": [T] " + i), lines.Select(line => line.Substring(line.IndexOf(": "))));
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{6}: ", lines[0]);

            logger.Write("after");
            // The cursor now stands at 2100, so only the one new line comes back, and a further
            // call gets none.
            Assert.Equal(new[] { ": [T] after" }, logger.FollowFromCursor(ref cursor).Select(line => line.Substring(line.IndexOf(": "))));
            Assert.Empty(logger.FollowFromCursor(ref cursor));
        }

        [Fact]
        public void TextLongerThanAnEntryIsCut()
        {
            logger.Write(new string('a', 600));
            logger.Write("next");

            uint cursor = Ringlogger.CursorAll;
            var lines = logger.FollowFromCursor(ref cursor);

            Assert.Equal(2, lines.Count);
            // "[T] " takes 4 of the 511 bytes, leaving 507 'a'.
            Assert.EndsWith(": [T] " + new string('a', 511 - 4), lines[0]);
            Assert.EndsWith(": [T] next", lines[1]);
        }

        [Fact]
        public void FileWithAnotherMagicIsCleared()
        {
            string file = Path.GetTempFileName();
            // Exactly the ring's size, all 0xff, so the magic does not match.
            File.WriteAllBytes(file, Enumerable.Repeat((byte)0xff, 8 + 2048 * 520).ToArray());

            uint cursor = Ringlogger.CursorAll;
            Assert.Empty(new Ringlogger(file, "T").FollowFromCursor(ref cursor));
            // Little-endian magic, then a next index of zero.
            Assert.Equal(new byte[] { 0xbe, 0xba, 0xad, 0x0b, 0, 0, 0, 0 }, File.ReadAllBytes(file).Take(8));
        }
    }
}
