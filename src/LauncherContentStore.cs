/*
 * Downloads the signed launcher news envelope for the trusted channel, checks it and its slides,
 * and fetches each listed image not already stored with a matching hash, keeping the envelope and
 * images in one folder. Cached rebuilds the slides from that folder without the network and
 * returns null unless every listed image is present with its hash. Both paths pass the bytes
 * through Verified, so a cached envelope gets the same signature and field checks as a fresh one.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace FenroRio
{
    public sealed class LauncherContent
    {
        public int schema_version { get; set; }
        public string channel { get; set; }
        public string profile_id { get; set; }
        public LauncherSlide[] slides { get; set; }
        public UpdateFile[] images { get; set; }
    }

    /// <summary>
    /// The news slides from the signed content feed, with their images, kept in
    /// .ran-update/launcher-content. Refresh and Cached return null on any failure.
    /// </summary>
    public sealed class LauncherContentStore
    {
        /// <summary>
        /// 4 MiB (4,194,304 bytes). This limit bounds both a fetched envelope and the read of the
        /// cached one.
        /// </summary>
        const int MaxContentBytes = 4 * 1024 * 1024;
        readonly string root;
        readonly UpdateTrust trust;

        public LauncherContentStore(string clientRoot, UpdateTrust identity)
        {
            root = clientRoot;
            trust = identity;
            ImageDirectory = Path.Combine(clientRoot, ".ran-update", "launcher-content");
        }

        public string ImageDirectory { get; private set; }
        string Envelope { get { return Path.Combine(ImageDirectory, "content.json"); } }

        public LauncherSlide[] Refresh(CancellationToken token)
        {
            try
            {
                byte[] raw = Fetch(new Uri(trust.base_url.TrimEnd('/') + "/" + trust.channel + "/content.json"), token);
                LauncherContent content = Verified(raw);
                UpdateEngine.NoReparse(ImageDirectory);
                Directory.CreateDirectory(ImageDirectory);
                var transport = new HttpUpdateTransport(trust) { LogRoot = root };
                foreach (UpdateFile image in content.images.Where(image => !Present(image)))
                {
                    string part = Path.Combine(ImageDirectory, image.sha256 + ".part");
                    UpdateEngine.NoReparse(part);
                    transport.Download(image, part, delegate { }, token);
                    // A download whose bytes differ is removed and aborts the whole refresh. The
                    // envelope below is then not rewritten, so the previously cached one stays.
                    if (!UpdateEngine.Matches(part, image.sha256)) { File.Delete(part); throw new InvalidDataException("Content image hash differs: " + image.path); }
                    string target = Path.Combine(ImageDirectory, image.path);
                    UpdateEngine.NoReparse(target);
                    // File.Move will not replace an existing file, so a stale copy under the same
                    // name is deleted first.
                    if (File.Exists(target)) File.Delete(target);
                    File.Move(part, target);
                }
                // Saved only after every listed image is in place, so a refresh that fails partway
                // never leaves its new envelope behind.
                UpdateEngine.AtomicWrite(Envelope, raw);
                LauncherLog.Event(root, "launcher-content refreshed slides=" + content.slides.Length);
                return content.slides;
            }
            catch (Exception error) { LauncherLog.Error(root, "launcher-content-refresh", error); return null; }
        }

        public LauncherSlide[] Cached()
        {
            try
            {
                if (!File.Exists(Envelope)) return null;
                LauncherContent content = Verified(UpdateEngine.ReadBoundedBytes(Envelope, MaxContentBytes));
                // One missing or changed image makes the whole cache unusable, rather than
                // returning slides whose pictures are gone.
                return content.images.All(Present) ? content.slides : null;
            }
            catch (Exception error) { LauncherLog.Error(root, "launcher-content-cache", error); return null; }
        }

        bool Present(UpdateFile image) { return UpdateEngine.Matches(Path.Combine(ImageDirectory, image.path), image.sha256); }

        /// <summary>
        /// Checks the signature and that every image is a plain file name stored under its hash,
        /// and every slide names one of the images.
        /// </summary>
        LauncherContent Verified(byte[] raw)
        {
            var content = UpdateEngine.VerifyEnvelope<LauncherContent>(raw, trust);
            // Rejects an image named content.json, which would overwrite the envelope in the same
            // folder. Each object_path must be objects/ followed by that image's own sha256.
            if (content == null || content.schema_version != 1 || content.channel != trust.channel || content.profile_id != trust.profile_id || content.images == null ||
                content.images.Any(image => image == null || !CarouselContent.PlainFileName(image.path) || image.path == "content.json" || image.object_path != "objects/" + image.sha256 || image.bytes < 0))
                throw new InvalidDataException("Invalid launcher content");
            CarouselContent.Validate(content.slides);
            // Matching is exact and case-sensitive, so a slide naming Banner.png fails against an
            // image listed as banner.png.
            if (content.slides.Any(slide => !content.images.Any(image => image.path == slide.Image))) throw new InvalidDataException("Launcher slide image is not in the content");
            return content;
        }

        static byte[] Fetch(Uri address, CancellationToken token)
        {
            if (address.Scheme != "https") throw new InvalidDataException("ที่อยู่ข่าวสารต้องเป็น HTTPS");
            var request = (HttpWebRequest)WebRequest.Create(address);
            request.AllowAutoRedirect = false; request.Timeout = 20000; request.ReadWriteTimeout = 30000;
            request.UserAgent = "FenroRio/" + UpdateEngine.LauncherVersion;
            // Registering Abort lets cancelling the token stop a request that is blocked waiting
            // for a reply or reading it.
            using (token.Register(request.Abort))
            using (var response = (HttpWebResponse)request.GetResponse())
            using (Stream input = response.GetResponseStream())
            using (var output = new MemoryStream())
            {
                // ContentLength is -1 when the server sends none, which passes this test. The
                // running total in the loop still bounds the body: for example, a read that would
                // bring it to 4,194,305 bytes throws.
                if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > MaxContentBytes) throw new InvalidDataException("Invalid launcher content response");
                var buffer = new byte[16384]; int count;
                while ((count = input.Read(buffer, 0, buffer.Length)) != 0)
                {
                    if (output.Length + count > MaxContentBytes) throw new InvalidDataException("Launcher content too large");
                    output.Write(buffer, 0, count);
                }
                return output.ToArray();
            }
        }
    }
}
