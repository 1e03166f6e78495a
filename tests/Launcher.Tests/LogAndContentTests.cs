/*
 * Covers the launcher's log helpers and its slide content. The tests check which lines the failure
 * record keeps for the current check, how exception types are written without messages, which
 * slide lists CarouselContent accepts, and how it wraps an index.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace FenroRio.Tests
{
    public class LogAndContentTests
    {
        [Fact]
        public void FailureRecordKeepsTheLastTwentyFileAndErrorLinesOfTheCurrentCheck()
        {
            using (var client = new TempDir())
            {
                // This line is written before BeginCheck, so the failure record for the new check
                // starts empty.
                LauncherLog.File(client.Path, "file-mismatch", "data/old.txt", null, "ab");
                LauncherLog.BeginCheck(client.Path);
                Assert.Equal("", LauncherLog.FailureDetails(client.Path));
                LauncherLog.Event(client.Path, "check-start");
                // The 21 file lines plus one error make 22, and only the last 20 are kept: data/2
                // to data/20, then the error. The null actual hash of data/20 is written as
                // missing, and the check-start event is not part of the record.
                for (int i = 0; i < 21; i++) LauncherLog.File(client.Path, "file-mismatch", "data/" + i + ".txt", i == 20 ? null : "cd", "ef");
                LauncherLog.Error(client.Path, "check-error", new IOException("disk gone"));
                // A trailing separator on the client path still finds the same record.
                string[] lines = LauncherLog.FailureDetails(client.Path + Path.DirectorySeparatorChar).Split('\n');
                Assert.Equal(20, lines.Length);
                Assert.Equal("file-mismatch path=data/2.txt actual=cd expected=ef", lines[0]);
                Assert.Equal("file-mismatch path=data/20.txt actual=missing expected=ef", lines[18]);
                Assert.StartsWith("check-error System.IO.IOException 0x", lines[19]);
                Assert.EndsWith(" disk gone", lines[19]);
                string log = Directory.GetFiles(Path.Combine(client.Path, ".ran-update", "launcher-logs")).Single();
                Assert.Contains("Z check-start", File.ReadAllText(log));
            }
        }

        [Fact]
        public void TypesNamesEachErrorWithItsHResultAndNoMessage()
        {
            var error = new InvalidDataException("secret path", new UnauthorizedAccessException("hidden"));
            // Each exception in the inner chain adds a space, its full type name and its HResult
            // as eight hex digits. Messages are left out, and null gives an empty string.
            Assert.Equal(" System.IO.InvalidDataException 0x" + error.HResult.ToString("X8") + " System.UnauthorizedAccessException 0x80070005", LauncherLog.Types(error));
            Assert.Equal("", LauncherLog.Types(null));
        }

        [Fact]
        public void CarouselRefusesIncompleteSlidesAndWraps()
        {
            using (var folder = new TempDir())
            {
                Func<string, LauncherSlide[]> load = json => CarouselContent.Load(folder.File("slides.json", json));
                Assert.Equal("hero.png", load("[{\"Id\":\"a\",\"Title\":\"T\",\"Image\":\"hero.png\",\"ActionLabel\":\"L\",\"Detail\":\"D\"}]").Single().Image);
                Assert.Throws<InvalidDataException>(() => load("[]"));
                // A slide without a Title is refused, and so are images given with a parent step
                // or inside a folder. Wrap(-1, 3) gives 2 and Wrap(3, 3) gives 0.
                Assert.Throws<InvalidDataException>(() => load("[{\"Id\":\"a\",\"Image\":\"hero.png\",\"ActionLabel\":\"L\",\"Detail\":\"D\"}]"));
                Assert.Throws<InvalidDataException>(() => load("[{\"Id\":\"a\",\"Title\":\"T\",\"Image\":\"../hero.png\",\"ActionLabel\":\"L\",\"Detail\":\"D\"}]"));
                Assert.Throws<InvalidDataException>(() => load("[{\"Id\":\"a\",\"Title\":\"T\",\"Image\":\"art/hero.png\",\"ActionLabel\":\"L\",\"Detail\":\"D\"}]"));
            }
            Assert.Equal(2, CarouselContent.Wrap(-1, 3));
            Assert.Equal(0, CarouselContent.Wrap(3, 3));
        }
    }
}
