/*
 * Tests how the launcher decides which file hashes count as reviewed and whether the game may
 * start. Reviewed files combine a built-in list, the signed installed release and pending patch
 * records. A protected release must carry its whole signed asset set and no plaintext DLL. The
 * alpha viewport trims a picture to its opaque pixels, the Vulkan mode file is switched and
 * settled from the previous run's log, and a protected start is checked against the approved
 * inventory and the files on disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace FenroRio.Tests
{
    public class ReadinessAndLaunchTests
    {
        static UpdateFile Entry(string path, string hash = null, long bytes = 10)
        {
            // By default each path gets the hash of its own UTF-8 bytes, so no two entries share
            // one, and the object path is named after that hash. The size of 10 bytes is not tied
            // to any content.
            hash = hash ?? UpdateEngine.Hash(Encoding.UTF8.GetBytes(path));
            return new UpdateFile { path = path, bytes = bytes, sha256 = hash, object_path = "objects/" + hash };
        }

        /// <summary>
        /// Records a signed release as installed, as the update engine does.
        /// </summary>
        static void Install(string root, FolderFeed feed, params UpdateFile[] files)
        {
            // The signed manifest goes to .ran-update/installed-release.json, where ReviewedFiles
            // reads it with the matching trust.
            Directory.CreateDirectory(Path.Combine(root, ".ran-update"));
            File.WriteAllBytes(Path.Combine(root, ".ran-update", "installed-release.json"), feed.Key.Sign(feed.Manifest(files)));
        }

        [Fact]
        public void ReviewedFilesFollowTheInstalledReleaseAndPendingRecords()
        {
            using (var feed = new FolderFeed()) using (var client = new TempDir())
            {
                // With no client folder the built-in list is returned, and an empty client folder
                // gives exactly the same keys and hashes.
                var reviewed = LauncherChecks.ReviewedFiles();
                var alone = LauncherChecks.ReviewedFiles(client.Path, feed.Key.Trust());
                Assert.Equal(reviewed.Keys, alone.Keys);
                Assert.All(reviewed, entry => Assert.Equal(entry.Value, alone[entry.Key]));

                UpdateFile game = Entry("GameClient.exe");
                Install(client.Path, feed, game, Entry("data/gui/other.xml"));
                string pendingHash = UpdateEngine.Hash(new byte[] { 1 });
                client.File(".ran-update/pending.json", "{\"schema_version\":1,\"files\":[{\"path\":\"param.ini\",\"sha256\":\"" + pendingHash +
                    "\",\"patch_id\":\"" + Guid.NewGuid().ToString("D") + "\",\"title\":\"Test patch\"}]}");
                // The installed release replaces the hash of GameClient.exe, and the pending
                // record adds param.ini. RPThai43.dll keeps its built-in hash, while
                // RANPerfHUD.dll and the backslash-separated gameintext.xml key are absent.
                var files = LauncherChecks.ReviewedFiles(client.Path, feed.Key.Trust());
                Assert.Equal(new[] { game.sha256 }, files["GameClient.exe"]);
                Assert.Equal(new[] { pendingHash }, files["param.ini"]);
                Assert.Equal(reviewed["RPThai43.dll"], files["RPThai43.dll"]);
                Assert.False(files.ContainsKey("RANPerfHUD.dll"));
                Assert.False(files.ContainsKey(@"data\gui\gameintext.xml"));
            }
        }

        [Fact]
        public void ProtectedReleaseMustBeCompleteAndFreeOfPlaintextDlls()
        {
            using (var feed = new FolderFeed()) using (var client = new TempDir())
            {
                // A protected manifest with only its broker is incomplete and refused. The full
                // signed set is refused again once RANPerfHUD.dll is added, and the full set alone
                // is accepted with each asset's release hash.
                Install(client.Path, feed, Entry(ProtectedPlayerLaunch.ManifestName), Entry(ProtectedPlayerLaunch.BrokerName));
                Assert.Throws<InvalidDataException>(() => LauncherChecks.ReviewedFiles(client.Path, feed.Key.Trust()));
                Install(client.Path, feed, ProtectedPlayerLaunch.SignedAssets.Select(name => Entry(name)).Concat(new[] { Entry("RANPerfHUD.dll") }).ToArray());
                Assert.Throws<InvalidDataException>(() => LauncherChecks.ReviewedFiles(client.Path, feed.Key.Trust()));
                Install(client.Path, feed, ProtectedPlayerLaunch.SignedAssets.Select(name => Entry(name)).ToArray());
                var files = LauncherChecks.ReviewedFiles(client.Path, feed.Key.Trust());
                Assert.All(ProtectedPlayerLaunch.SignedAssets, name => Assert.Equal(new[] { Entry(name).sha256 }, files[name]));
                Assert.False(files.ContainsKey("RANPerfHUD.dll"));
            }
        }

        [Fact]
        public void AlphaViewportTrimsToTheOpaqueBlockWithItsMargin()
        {
            // Pixels are four bytes with alpha last. A fully transparent picture keeps the whole
            // 100 x 20 area, given as x, y, width, height.
            Assert.Equal(new[] { 0, 0, 100, 20 }, LauncherChecks.AlphaViewport(new byte[100 * 20 * 4], 100, 20));
            var pixels = new byte[100 * 20 * 4];
            // One opaque row lies at y = 10 from x = 2 to 50. The expected result fits a 5-pixel
            // margin clamped at the edge: left 2 - 5 becomes 0, top 10 - 5 = 5, right 51 + 5 = 56,
            // bottom 11 + 5 = 16, so the height is 11.
            for (int x = 2; x <= 50; x++) pixels[(10 * 100 + x) * 4 + 3] = 255;
            Assert.Equal(new[] { 0, 5, 56, 11 }, LauncherChecks.AlphaViewport(pixels, 100, 20));
            // A buffer shorter than width * height * 4 bytes is an ArgumentException.
            Assert.Throws<ArgumentException>(() => LauncherChecks.AlphaViewport(new byte[10], 100, 20));
        }

        [Fact]
        public void VulkanModeTurnsOffIsRefusedWithoutALoaderAndSettlesThePreviousRun()
        {
            using (var client = new TempDir())
            {
                // The loader check returns false. Switching off still succeeds and BeforeLaunch
                // then returns false, but switching on is refused with the SupportError text and
                // the mode stays off.
                DxvkMode.SetEnabled(client.Path, false, () => false);
                Assert.Equal("off", DxvkMode.Mode(client.Path));
                Assert.False(DxvkMode.BeforeLaunch(client.Path));
                var refused = Assert.Throws<InvalidOperationException>(() => DxvkMode.SetEnabled(client.Path, true, () => false));
                Assert.Equal(DxvkMode.SupportError(), refused.Message);
                Assert.Equal("off", DxvkMode.Mode(client.Path));

                // The stamp holds the mode and the ticks of a start a minute ago. With a d3d9 log
                // reporting a failed swapchain, AfterPreviousRun returns a result and marks the
                // mode failed. A log reporting the actual swapchain returns null and leaves the
                // mode on.
                string stamp = "on\r\n" + DateTime.UtcNow.AddMinutes(-1).Ticks + "\r\n";
                client.File(".ran-update/dxvk-mode.txt", stamp);
                client.File("GameClient_d3d9.log", "info:  Presenter: Failed to create swapchain\n");
                Assert.NotNull(DxvkMode.AfterPreviousRun(client.Path, false));
                Assert.Equal("failed", DxvkMode.Mode(client.Path));

                client.File(".ran-update/dxvk-mode.txt", stamp);
                client.File("GameClient_d3d9.log", "info:  Presenter: Actual swapchain properties\n");
                Assert.Null(DxvkMode.AfterPreviousRun(client.Path, false));
                Assert.Equal("on", DxvkMode.Mode(client.Path));
                // PictureShown is still false after the successful run is settled.
                Assert.False(DxvkMode.PictureShown(client.Path));
            }
        }

        [Fact]
        public void ProtectedStartNeedsTheWholeSignedBundle()
        {
            using (var client = new TempDir())
            {
                // Writes a file and returns an entry whose hash and size match its text, so the
                // approved inventory agrees with the disk. The HUD and guard cache entries keep
                // the default hash and are not written.
                Func<string, string, UpdateFile> disk = (path, text) => { client.File(path, text); return Entry(path, UpdateEngine.Hash(Encoding.UTF8.GetBytes(text)), Encoding.UTF8.GetByteCount(text)); };
                string release = Guid.NewGuid().ToString("D");
                Func<string, string, UpdateManifest> inventory = (profile, id) => new UpdateManifest { files = new[] {
                    disk(ProtectedPlayerLaunch.ManifestName, "{\"profile\":\"" + profile + "\",\"release_id\":\"" + id + "\"}"),
                    disk(ProtectedPlayerLaunch.BrokerName, "broker"), disk("GameClient.exe", "game"),
                    Entry(ProtectedPlayerLaunch.HudCacheName), Entry(ProtectedPlayerLaunch.GuardCacheName) } };
                // An inventory without the protected manifest gives null. The full bundle with the
                // expected profile and a lower-case release id gives a launch.
                Assert.Null(ProtectedPlayerLaunch.FromApprovedInventory(client.Path, new UpdateManifest { files = new[] { Entry("GameClient.exe") } }));
                Assert.NotNull(ProtectedPlayerLaunch.FromApprovedInventory(client.Path, inventory("solbelor-player-protection", release)));

                Action<Func<UpdateManifest, UpdateManifest>> refused = change =>
                    Assert.Throws<InvalidDataException>(() => ProtectedPlayerLaunch.FromApprovedInventory(client.Path, change(inventory("solbelor-player-protection", release))));
                // Each change to a fresh inventory must be refused: an extra rpguard.DLL in
                // another letter case, a missing HUD cache, a second guard cache, and a broker
                // hash (files[1]) that no longer matches the file on disk.
                refused(m => { m.files = m.files.Concat(new[] { Entry("rpguard.DLL") }).ToArray(); return m; });
                refused(m => { m.files = m.files.Where(f => f.path != ProtectedPlayerLaunch.HudCacheName).ToArray(); return m; });
                refused(m => { m.files = m.files.Concat(new[] { Entry(ProtectedPlayerLaunch.GuardCacheName) }).ToArray(); return m; });
                refused(m => { m.files[1].sha256 = UpdateEngine.Hash(Encoding.UTF8.GetBytes("other broker")); return m; });
                // Another profile, or the same release id in upper case, is refused as well;
                // Guid's D format is lower case.
                Assert.Throws<InvalidDataException>(() => ProtectedPlayerLaunch.FromApprovedInventory(client.Path, inventory("another-profile", release)));
                Assert.Throws<InvalidDataException>(() => ProtectedPlayerLaunch.FromApprovedInventory(client.Path, inventory("solbelor-player-protection", release.ToUpperInvariant())));
            }
        }
    }
}
