/*
 * Tests the update engine against a feed held in a temporary folder. FolderFeed writes objects
 * named by their hash, builds manifests with rising sequence numbers, and signs each release and a
 * "latest" pointer with its own test key. Each test fills a client folder, publishes a release,
 * and runs the engine through Run, which hands the same feed in as both transport and trust
 * source. Calls must go Object, then Manifest, then Release, because Release hashes the exact
 * signed manifest bytes into the pointer. Assertions read the client files, the feed's download
 * count and the progress reports afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace FenroRio.Tests
{
    /// <summary>
    /// A release feed in a folder, signed with a test key, handed to the engine as its transport.
    /// </summary>
    sealed class FolderFeed : IUpdateTransport, IDisposable
    {
        public readonly TempDir Folder = new TempDir();
        public readonly TestKey Key = new TestKey();
        /// <summary>
        /// Counts Download calls, so a test can prove nothing was fetched or only one pack was;
        /// Interlocked keeps the count exact if Download is called from several threads.
        /// </summary>
        public int Downloaded;
        /// <summary>
        /// Shared by every Manifest call and pre-incremented there, so the first manifest gets
        /// sequence 1 and game_version "1.0.1", the next 2 and "1.0.2".
        /// </summary>
        long sequence;

        /// <summary>
        /// Resolves the engine's relative path, such as "latest" or "releases/&lt;id&gt;.json",
        /// inside the feed folder; a missing file throws from File.ReadAllBytes.
        /// </summary>
        public byte[] Metadata(string path, CancellationToken token) { return File.ReadAllBytes(Path.Combine(Folder.Path, path)); }

        public void Download(UpdateFile file, string destination, Action<long> received, CancellationToken token)
        {
            Interlocked.Increment(ref Downloaded);
            // Overwrites the destination if it exists, then reports the whole length in one
            // callback, so progress jumps straight from zero to the full size.
            File.Copy(Path.Combine(Folder.Path, file.object_path), destination, true);
            received(new FileInfo(destination).Length);
        }

        public UpdateFile Object(string path, string text)
        {
            // The returned byte count is the UTF-8 length, so "new" gives 3 bytes and 4096 ASCII
            // letters give 4096.
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            string hash = UpdateEngine.Hash(bytes);
            // Objects are stored under their hash, so two files with the same text share one
            // object file.
            Directory.CreateDirectory(Path.Combine(Folder.Path, "objects"));
            File.WriteAllBytes(Path.Combine(Folder.Path, "objects", hash), bytes);
            return new UpdateFile { path = path, bytes = bytes.Length, sha256 = hash, object_path = "objects/" + hash };
        }

        public UpdateManifest Manifest(params UpdateFile[] files)
        {
            // Each call bumps the shared sequence; removals are empty and the path policy lists
            // exactly the manifest's own paths with no allow patterns.
            return new UpdateManifest { schema_version = 1, channel = "player", profile_id = "ep9-vm-test-v1", release_id = Guid.NewGuid().ToString("D"),
                sequence = ++sequence, game_version = "1.0." + sequence, min_launcher_version = "0.5.0", files = files, removals = new string[0],
                path_policy = new UpdatePathPolicy { schema_version = 1, allow = new string[0], exact = files.Select(f => f.path).ToArray() } };
        }

        /// <summary>
        /// Signs the manifest and points latest at it.
        /// </summary>
        public void Release(UpdateManifest manifest)
        {
            // The same signed bytes are written to the release file and hashed into the pointer,
            // so rewriting the release file later breaks the match with manifest_sha256.
            byte[] signed = Key.Sign(manifest);
            Directory.CreateDirectory(Path.Combine(Folder.Path, "releases"));
            File.WriteAllBytes(Path.Combine(Folder.Path, "releases", manifest.release_id + ".json"), signed);
            File.WriteAllBytes(Path.Combine(Folder.Path, "latest"), Key.Sign(new UpdatePointer { schema_version = 1, channel = "player", profile_id = "ep9-vm-test-v1",
                sequence = manifest.sequence, release_id = manifest.release_id, manifest_sha256 = UpdateEngine.Hash(signed),
                expires_at = DateTimeOffset.UtcNow.AddDays(30).ToString("o") }));
        }

        public void Dispose() { Folder.Dispose(); }
    }

    public class UpdateEngineRuleTests
    {
        static Task<UpdateResult> Run(string root, FolderFeed feed, Func<bool> running = null, Action<int> replaced = null, Action<UpdateProgress> progress = null)
        {
            // Unless told otherwise the game is never reported running and progress goes to a
            // no-op delegate; the engine trusts only this feed's key.
            return new UpdateEngine(root, feed.Key.Trust(), running ?? (() => false), feed, replaced)
                .RunAsync(progress ?? delegate { }, CancellationToken.None, null, null, false, false, false, false);
        }

        [Fact]
        public async Task SignatureOrPointerTamperingIsRefused()
        {
            using (var feed = new FolderFeed()) using (var client = new TempDir())
            {
                UpdateManifest manifest = feed.Manifest(feed.Object("data/a.txt", "new"));
                feed.Release(manifest);
                string latest = Path.Combine(feed.Folder.Path, "latest");
                byte[] pointer = File.ReadAllBytes(latest);
                // The pointer is replaced by a document signed with a fresh key, which the engine
                // must reject as untrusted.
                File.WriteAllBytes(latest, new TestKey().Sign(feed.Key.Trust()));
                await Assert.ThrowsAsync<InvalidDataException>(() => Run(client.Path, feed));

                // With the original pointer restored, the manifest is re-signed with the right key
                // after a change, so its signature is valid but its hash no longer equals the
                // pointer's manifest_sha256.
                File.WriteAllBytes(latest, pointer);
                manifest.game_version = "9.9.9";
                File.WriteAllBytes(Path.Combine(feed.Folder.Path, "releases", manifest.release_id + ".json"), feed.Key.Sign(manifest));
                await Assert.ThrowsAsync<InvalidDataException>(() => Run(client.Path, feed));
                // Neither refused run may write the release's file into the client folder.
                Assert.False(File.Exists(Path.Combine(client.Path, "data", "a.txt")));
            }
        }

        [Fact]
        public async Task UnknownLocalEditStopsTheRunBeforeDownloadAndKeepsTheFile()
        {
            using (var feed = new FolderFeed()) using (var client = new TempDir())
            {
                client.File("data/a.txt", "mine");
                // The local "mine" matches neither the new content nor any previous_sha256, since
                // none are set, so the engine treats it as an unknown edit.
                feed.Release(feed.Manifest(feed.Object("data/a.txt", "new"), feed.Object("data/b.txt", "b")));
                var error = await Assert.ThrowsAsync<UnknownGameFileException>(() => Run(client.Path, feed));
                Assert.Equal("data/a.txt", error.RelativePath);
                Assert.Equal("mine", client.Read("data/a.txt"));
                // b.txt is not fetched either, which shows the local check finishes before any
                // download starts.
                Assert.Equal(0, feed.Downloaded);
            }
        }

        [Fact]
        public async Task FileOfAnEarlierReleaseIsReplacedWithDownloadProgress()
        {
            using (var feed = new FolderFeed()) using (var client = new TempDir())
            {
                client.File("data/a.txt", "old");
                UpdateFile file = feed.Object("data/a.txt", "new");
                // Listing the hash of "old" marks the local file as content of an earlier release,
                // which lets the engine replace it instead of refusing it.
                file.previous_sha256 = new[] { UpdateEngine.Hash(Encoding.UTF8.GetBytes("old")) };
                feed.Release(feed.Manifest(file));
                // A concurrent queue is used in case progress is reported from other threads.
                var reports = new ConcurrentQueue<UpdateProgress>();
                UpdateResult result = await Run(client.Path, feed, null, null, reports.Enqueue);
                Assert.True(result.Ready, result.Error);
                Assert.Equal("new", client.Read("data/a.txt"));
                // The last download-phase report must show one file done, 3 bytes (the length of
                // "new"), 100 percent and the run's release id.
                UpdateProgress done = reports.Last(r => r.Phase == "download");
                Assert.True(done.Downloading);
                Assert.Equal("data/a.txt", done.FileName);
                Assert.Equal(1, done.Done);
                Assert.Equal(3, done.DownloadedBytes);
                Assert.Equal(100, done.Percent);
                Assert.Equal(result.ReleaseId, done.ReleaseId);
            }
        }

        [Fact]
        public async Task InterruptedInstallIsRecoveredFromItsJournal()
        {
            using (var feed = new FolderFeed()) using (var client = new TempDir())
            {
                client.File("data/a.txt", "old a");
                client.File("data/b.txt", "old b");
                UpdateFile a = feed.Object("data/a.txt", "new a"), b = feed.Object("data/b.txt", "new b");
                a.previous_sha256 = new[] { UpdateEngine.Hash(Encoding.UTF8.GetBytes("old a")) };
                b.previous_sha256 = new[] { UpdateEngine.Hash(Encoding.UTF8.GetBytes("old b")) };
                feed.Release(feed.Manifest(a, b));
                bool running = false;
                // The game starts after the first file is replaced, so the install stops half way
                // and its journal is left for the next run.
                await Assert.ThrowsAsync<IOException>(() => Run(client.Path, feed, () => running, count => running = true));
                Assert.True(File.Exists(Path.Combine(client.Path, ".ran-update", "journal.json")));
                Assert.Equal("new a", client.Read("data/a.txt"));
                Assert.Equal("old b", client.Read("data/b.txt"));

                running = false;
                // Run again on the same folder without the replaced callback, so nothing sets
                // running and the engine can resume from the journal.
                UpdateResult result = await Run(client.Path, feed, () => running);
                Assert.True(result.Ready, result.Error);
                // Both files are counted as updated, including the one already replaced before the
                // interruption.
                Assert.Equal(2, result.UpdatedFiles);
                Assert.Equal("new a", client.Read("data/a.txt"));
                Assert.Equal("new b", client.Read("data/b.txt"));
                Assert.False(File.Exists(Path.Combine(client.Path, ".ran-update", "journal.json")));
            }
        }

        [Fact]
        public async Task PackSuppliesTheMissingObjects()
        {
            using (var feed = new FolderFeed()) using (var client = new TempDir())
            {
                UpdateFile a = feed.Object("data/a.txt", new string('a', 4096)), b = feed.Object("data/b.txt", new string('b', 4096));
                string pack = Path.Combine(feed.Folder.Path, "pack.zip");
                // The loose objects are moved into a zip, each entry named by its hash, and then
                // deleted, so the pack is the only place they exist.
                using (ZipArchive zip = ZipFile.Open(pack, ZipArchiveMode.Create))
                    foreach (UpdateFile file in new[] { a, b })
                    {
                        zip.CreateEntryFromFile(Path.Combine(feed.Folder.Path, file.object_path), file.sha256);
                        File.Delete(Path.Combine(feed.Folder.Path, file.object_path));
                    }
                string packHash = UpdateEngine.HashFile(pack);
                // The pack is itself stored as an object under its own hash, which the manifest's
                // pack entry names.
                File.Move(pack, Path.Combine(feed.Folder.Path, "objects", packHash));
                UpdateManifest manifest = feed.Manifest(a, b);
                manifest.packs = new[] { new UpdatePack { release_id = manifest.release_id, format = "zip", sha256 = packHash, bytes = new FileInfo(Path.Combine(feed.Folder.Path, "objects", packHash)).Length,
                    objects = new[] { a, b }.Select(f => new UpdatePackObject { sha256 = f.sha256, bytes = f.bytes, compression = "deflate" }).ToArray() } };
                feed.Release(manifest);
                UpdateResult result = await Run(client.Path, feed);
                Assert.True(result.Ready, result.Error);
                // One download, of the pack, must be enough to supply both files.
                Assert.Equal(1, feed.Downloaded);
                Assert.Equal(new string('b', 4096), client.Read("data/b.txt"));
            }
        }
    }
}
