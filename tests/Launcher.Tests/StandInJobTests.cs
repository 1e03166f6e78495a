using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace FenroRio.Tests
{
    /// <summary>
    /// The jobs through the program's real HTTPS code against the stand-ins in stubs/. The feed
    /// stand-in holds port 8443, so these tests run one at a time.
    /// </summary>
    [Collection("feed")]
    public class StandInJobTests
    {
        /// <summary>
        /// Starts a run with a no-op progress callback and no cancellation, with the remaining
        /// arguments null and false.
        /// </summary>
        static Task<UpdateResult> Run(UpdateEngine engine)
        {
            return engine.RunAsync(delegate { }, CancellationToken.None, null, null, false, false, false, false);
        }

        [Fact]
        public async Task UpdateJobInstallsTheReleaseThenReplacesOnlyTheChangedFile()
        {
            using (var files = new TempDir()) using (var feed = new TempDir()) using (var client = new TempDir())
            {
                files.File("data/gui/news.xml", "<news>one</news>");
                files.File("GameClient.exe", "game");
                // feed.py build writes version 1.0.1 of the two files into the feed folder.
                StandIn.Feed("build", files.Path, feed.Path, "--version", "1.0.1");
                // With the feed down, a resolver that knows no such name moves on to the next
                // resolver and then to the IPv4 route; the failure is the network's.
                feed.File("unknown-name.json", "{\"Status\":3}");
                using (new StandIn("stubs/feed/feed.py", 8444, "serve", feed.Path, "--port", "8444"))
                {
                    // LogRoot points the transport's log at the client folder, where the route it
                    // took is read back.
                    var offline = new HttpUpdateTransport(LauncherChecks.EmbeddedTrust()) { LogRoot = client.Path };
                    Assert.Throws<WebException>(() => offline.Metadata("latest", CancellationToken.None));
                    Assert.Contains("route=ipv4", File.ReadAllText(Directory.GetFiles(Path.Combine(client.Path, ".ran-update", "launcher-logs")).Single()));
                }
                using (new StandIn("stubs/feed/feed.py", 8443, "serve", feed.Path))
                {
                    var engine = new UpdateEngine(client.Path, LauncherChecks.EmbeddedTrust(), () => false);
                    // The first run installs both files into an empty client. The second run,
                    // after only news.xml changed and 1.0.2 was built, replaces just that file,
                    // and the count callback reports the same 1.
                    UpdateResult first = await Run(engine);
                    Assert.True(first.Ready, first.Error);
                    Assert.Equal("1.0.1", first.GameVersion);
                    Assert.Equal(2, first.UpdatedFiles);
                    Assert.Equal("<news>one</news>", client.Read("data/gui/news.xml"));
                    Assert.Equal(UpdateEngine.HashFile(Path.Combine(files.Path, "GameClient.exe")), UpdateEngine.HashFile(Path.Combine(client.Path, "GameClient.exe")));

                    files.File("data/gui/news.xml", "<news>two</news>");
                    StandIn.Feed("build", files.Path, feed.Path, "--version", "1.0.2");
                    int replaced = 0;
                    UpdateResult second = await Run(new UpdateEngine(client.Path, LauncherChecks.EmbeddedTrust(), () => false, null, count => replaced = count));
                    Assert.True(second.Ready, second.Error);
                    Assert.Equal("1.0.2", second.GameVersion);
                    Assert.Equal(1, second.UpdatedFiles);
                    Assert.Equal(1, replaced);
                    Assert.Equal("<news>two</news>", client.Read("data/gui/news.xml"));
                    // A fresh engine reads the installed version and patch title back without
                    // running an update.
                    UpdateResult installed = new UpdateEngine(client.Path, LauncherChecks.EmbeddedTrust(), () => false).InstalledInformation();
                    Assert.Equal("1.0.2", installed.GameVersion);
                    Assert.Equal("Stand-in release 1.0.2", installed.PatchTitle);
                }
            }
        }

        [Fact]
        public void NewsJobKeepsTheSignedSlidesAndRefusesAnotherKey()
        {
            using (var images = new TempDir()) using (var feed = new TempDir()) using (var client = new TempDir())
            {
                images.File("banner.png", "not really a picture");
                // The image is plain text; the test only compares its bytes after download, so it
                // need not be a real picture.
                string slides = feed.File("slides.json", "[{\"Id\":\"events\",\"Title\":\"Event\",\"Image\":\"banner.png\",\"ActionLabel\":\"Read\",\"Detail\":\"Soon\"}]");
                StandIn.Feed("content", slides, images.Path, feed.Path);
                using (new StandIn("stubs/feed/feed.py", 8443, "serve", feed.Path))
                {
                    // Refresh fetches the signed slides and their image into ImageDirectory, and
                    // Cached then returns the same slides.
                    var store = new LauncherContentStore(client.Path, LauncherChecks.EmbeddedTrust());
                    LauncherSlide[] fresh = store.Refresh(CancellationToken.None);
                    Assert.Equal("events", fresh.Single().Id);
                    Assert.Equal("not really a picture", File.ReadAllText(Path.Combine(store.ImageDirectory, "banner.png")));
                    Assert.Equal("Event", store.Cached().Single().Title);

                    // content.json is replaced by one signed with a fresh TestKey that the
                    // embedded trust does not hold, so Refresh returns null.
                    File.WriteAllBytes(Path.Combine(feed.Path, "player", "content.json"), new TestKey().Sign(new LauncherContent { schema_version = 1, channel = "player",
                        profile_id = "ep9-vm-test-v1", slides = fresh, images = new UpdateFile[0] }));
                    Assert.Null(store.Refresh(CancellationToken.None));
                }
            }
        }

        [Fact]
        public void ReportJobPostsOneLineOnlyWhileEnabled()
        {
            using (var feed = new TempDir())
            using (new StandIn("stubs/feed/feed.py", 8443, "serve", feed.Path))
            {
                string log = Path.Combine(feed.Path, "reports.log");
                // Enabled is static. With it off, Send posts nothing and the feed writes no
                // reports.log. The finally block turns it off again so later tests start from off.
                ClientReport.Enabled = false;
                ClientReport.Send("1.0.1", "startup-error", "disabled", true);
                Assert.False(File.Exists(log));
                try
                {
                    ClientReport.Enabled = true;
                    ClientReport.Send("1.0.1", "startup-error", "System.IO.IOException 0x80131620", true);
                }
                finally { ClientReport.Enabled = false; }
                // Exactly one line was posted, carrying the kind and the launcher version 0.5.33.
                string line = File.ReadAllLines(log).Single();
                Assert.Contains("\"kind\":\"startup-error\"", line);
                Assert.Contains("\"launcher_version\":\"0.5.33\"", line);
            }
        }

        [Fact]
        public async Task ReadinessProbeFindsTheGameServers()
        {
            using (new StandIn("stubs/game-server.py", 5502))
            {
                var open = await Task.WhenAll(LauncherChecks.Ports.Select(port => LauncherChecks.ProbePort("127.0.0.1", port, 1500)));
                Assert.All(open, Assert.True);
                Assert.False(await LauncherChecks.ProbePort("127.0.0.1", 5003, 1500));
                var services = LauncherChecks.Ports.Select((port, i) => new PortCheck { Port = port, Ready = open[i] }).ToArray();
                // ServerState is online when every service is ready, closed once one is not, and
                // unknown when Services is left unset.
                Assert.Equal("online", LauncherChecks.ServerState(new CheckResult { Services = services }));
                services[1].Ready = false;
                Assert.Equal("closed", LauncherChecks.ServerState(new CheckResult { Services = services }));
                Assert.Equal("unknown", LauncherChecks.ServerState(new CheckResult()));
            }
        }
    }
}
