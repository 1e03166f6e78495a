/*
 * Downloads update metadata and file objects over HTTPS from a root built from the trust's base
 * URL and channel, moving through four routes in turn: a direct web request, the system proxy,
 * hand-written HTTP over TLS to IPv4 addresses found by DNS-over-HTTPS, and the same to addresses
 * found by system DNS. Transfer runs each operation on the current shared route and moves to the
 * next route when a network failure is of a recoverable kind. The route, the cached address lists
 * and the preferred address are shared across calls under routeSync, and a request for "latest"
 * resets them. Open picks the connection path and returns a Reply, whose reads stop at the
 * declared length; gzip-encoded release manifests pass through GzipInput, which counts compressed
 * bytes and checks framing. Metadata buffers a size-capped body in memory, while Download resumes
 * into a file with Range requests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace FenroRio
{
    public sealed class HttpUpdateTransport : IUpdateTransport
    {
        /// <summary>
        /// Guards route, dohAddresses, ipv4Addresses and preferredAddress, which Transfer and Open
        /// read and write across calls.
        /// </summary>
        private readonly object routeSync = new object();
        private readonly Uri root;
        /// <summary>
        /// Index of the route, as named by RouteName: 0 direct, 1 proxy, 2 raw TLS to DoH
        /// addresses, 3 raw TLS to system-DNS addresses. Transfer only moves it forward, except
        /// that a "latest" request sets it back to 0.
        /// </summary>
        private int route;
        /// <summary>
        /// Address lists for routes 2 and 3, each filled on first use. Null means not yet resolved.
        /// </summary>
        private IPAddress[] dohAddresses, ipv4Addresses;
        /// <summary>
        /// Address of the last successful raw connection. Open tries it first on later calls.
        /// </summary>
        private IPAddress preferredAddress;
        /// <summary>
        /// These three delegates are set in the constructor to the instance methods OpenWeb,
        /// Authenticate and ResolveDoh. Calls go through the delegates rather than straight to the
        /// methods.
        /// </summary>
        private readonly Func<Uri, bool, long, CancellationToken, Reply> webOpen;
        private Func<TcpClient, string, Stream> authenticate;
        private readonly Func<string, CancellationToken, IPAddress[]> dohResolve;
        /// <summary>
        /// Both values are in milliseconds. headerTimeout bounds the wait for response headers and
        /// for DNS. idleTimeout bounds each read or write once data is flowing.
        /// </summary>
        private readonly int headerTimeout = 20000;
        private readonly int idleTimeout = 30000;

        public string LogRoot { get; set; }
        public DownloadControl Control { get; set; }

        public HttpUpdateTransport(UpdateTrust trust)
        {
            var value = new Uri(trust.base_url.TrimEnd('/') + "/" + trust.channel + "/");
            // Adds TLS 1.2 to the process-wide protocol set and keeps the protocols already
            // enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            if (value.Scheme != "https") throw new InvalidDataException("ที่อยู่ดาวน์โหลดต้องเป็น HTTPS");
            if (!string.IsNullOrEmpty(value.UserInfo) || !string.IsNullOrEmpty(value.Query) || !string.IsNullOrEmpty(value.Fragment))
                throw new InvalidDataException("ที่อยู่ดาวน์โหลดไม่ถูกต้อง");
            root = value;
            webOpen = OpenWeb;
            authenticate = Authenticate;
            dohResolve = ResolveDoh;
        }

        /// <summary>
        /// Accepts exactly three path shapes: "latest", "releases/" plus 36 lowercase hex-or-hyphen
        /// characters plus ".json", and "objects/" plus 64 lowercase hex characters. The \A and \z
        /// anchors reject anything before or after, so the resolved URI always stays directly under
        /// root.
        /// </summary>
        private Uri Address(string path)
        {
            if (!Regex.IsMatch(path, "\\A(?:latest|releases/[a-f0-9-]{36}\\.json|objects/[a-f0-9]{64})\\z"))
                throw new InvalidDataException("ตำแหน่งดาวน์โหลดไม่ถูกต้อง");
            return new Uri(root, path);
        }

        /// <summary>
        /// Lists the statuses that mean a route or connection failed. Any other status, such as a
        /// protocol error or the TrustFailure that OpenRaw raises for certificate errors, stops the
        /// fallback and reaches the caller.
        /// </summary>
        private static bool CanFallback(WebException error)
        {
            var status = error.Status;
            return status == WebExceptionStatus.NameResolutionFailure
                || status == WebExceptionStatus.ConnectFailure
                || status == WebExceptionStatus.Timeout
                || status == WebExceptionStatus.SecureChannelFailure
                || status == WebExceptionStatus.ReceiveFailure
                || status == WebExceptionStatus.ConnectionClosed;
        }
        /// <summary>
        /// Values outside 0 to 3 throw IndexOutOfRangeException. Transfer never goes past 3.
        /// </summary>
        private static string RouteName(int value) { return new[] { "direct", "proxy", "doh", "ipv4" }[value]; }
        private void Log(string name, string stage, WebExceptionStatus status, int value)
        {
            if (LogRoot != null) LauncherLog.Network(LogRoot, name, stage, status, RouteName(value));
        }
        /// <summary>
        /// Address runs first so that a malformed path throws before any network work. The stage
        /// label is used only for logging.
        /// </summary>
        private T Transfer<T>(string path, CancellationToken token, Func<int, T> action)
        {
            Address(path);
            var stage = path == "latest" ? "latest" : path.StartsWith("releases/", StringComparison.Ordinal) ? "manifest" : "object";
            int value;
            // A "latest" request puts the route back to direct and clears the cached addresses and
            // the preferred address. Other paths keep whatever route an earlier call reached.
            if (path == "latest") lock (routeSync) { route = 0; dohAddresses = ipv4Addresses = null; preferredAddress = null; }
            while (true)
            {
                token.ThrowIfCancellationRequested();
                // Reads the route under the lock, then runs the attempt outside it so that slow
                // network work does not block other callers.
                lock (routeSync) value = route;
                try { return action(value); }
                catch (WebException error)
                {
                    // When the token has aborted the request, this turns the resulting
                    // WebException into a cancellation instead of logging it and falling back.
                    token.ThrowIfCancellationRequested();
                    Log("net-error", stage, error.Status, value);
                    // Errors that cannot fall back, and any failure on the last route (3), rethrow
                    // the original exception unchanged.
                    if (!CanFallback(error) || value == 3) throw;
                    // Advances the route only if no other caller has done so already; otherwise it
                    // adopts the newer route. For example, two calls both fail on route 0: the
                    // first moves route to 1, and the second sees 1, not 0, so it uses 1 instead
                    // of skipping to 2.
                    lock (routeSync) { if (route == value) route++; value = route; }
                    Log("net-fallback", stage, error.Status, value);
                }
            }
        }

        /// <summary>
        /// Only manifests under root's "releases/" may come gzip-encoded; "latest" and objects
        /// always ask for identity encoding.
        /// </summary>
        private Reply OpenWeb(Uri uri, bool proxy, long offset, CancellationToken token)
        {
            var acceptGzip = uri.AbsolutePath.StartsWith(root.AbsolutePath + "releases/", StringComparison.Ordinal);
            return OpenWebRequest(uri, proxy, offset, token, acceptGzip);
        }

        private Reply OpenWebRequest(Uri uri, bool proxy, long offset, CancellationToken token, bool acceptGzip)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            // Redirects are not followed. A redirect status is handed to the caller, which accepts
            // only 200, or 206 in Download.
            request.AllowAutoRedirect = false;
            // The overall timeout is turned off. The wait for headers is bounded below by WaitAny
            // with headerTimeout, and body stalls by ReadWriteTimeout.
            request.Timeout = -1;
            request.ReadWriteTimeout = idleTimeout;
            // A null proxy connects directly and bypasses any system proxy. Route 1 uses the
            // system proxy.
            request.Proxy = proxy ? WebRequest.GetSystemWebProxy() : null;
            request.UserAgent = "FenroRio/" + UpdateEngine.LauncherVersion;
            // Automatic decompression is off so that GzipInput can see, and account for, the
            // compressed bytes before GZipStream decodes them.
            request.AutomaticDecompression = DecompressionMethods.None;
            request.Headers[HttpRequestHeader.AcceptEncoding] = acceptGzip ? "gzip" : "identity";
            request.ServicePoint.ConnectionLimit = Math.Max(6, request.ServicePoint.ConnectionLimit);
            // Range is never sent with gzip, because a byte offset into decoded data does not map
            // onto a compressed body.
            if (offset > 0 && !acceptGzip) request.AddRange(offset);
            // Cancelling the token aborts the request, which wakes any pending wait or read. The
            // registration is disposed either by the Reply's Close or in the catch blocks.
            var cancellation = token.Register(request.Abort);
            HttpWebResponse response = null;
            IAsyncResult wait; WaitHandle waitHandle; int position;
            try
            {
                wait = request.BeginGetResponse(null, null); waitHandle = wait.AsyncWaitHandle;
                try
                {
                    // WaitAny returns 0 when headers arrive, 1 on cancellation, or WaitTimeout
                    // after headerTimeout. A timeout becomes a Timeout WebException, which
                    // Transfer may fall back from.
                    position = WaitHandle.WaitAny(new[] { waitHandle, token.WaitHandle }, headerTimeout);
                    token.ThrowIfCancellationRequested();
                    if (position == WaitHandle.WaitTimeout) { request.Abort(); throw new WebException("Response headers timed out", WebExceptionStatus.Timeout); }
                    response = (HttpWebResponse)request.EndGetResponse(wait);
                }
                finally { if (waitHandle != null) waitHandle.Dispose(); }
                // The server may ignore the gzip request. Any encoding other than gzip (when asked
                // for) or identity throws InvalidDataException, which does not trigger a fallback.
                var gzip = acceptGzip && string.Equals(response.ContentEncoding, "gzip", StringComparison.OrdinalIgnoreCase);
                if (!gzip && !string.IsNullOrEmpty(response.ContentEncoding) && response.ContentEncoding != "identity")
                    throw new InvalidDataException("Unsupported content encoding");
                var networkStream = response.GetResponseStream(); if (networkStream.CanTimeout) networkStream.ReadTimeout = idleTimeout;
                // The gzip length is reported as -1 because ContentLength counts compressed bytes;
                // Reply then reads until the decompressed stream ends. GzipInput gets
                // ContentLength so that Complete can check it.
                var gzipInput = gzip ? new GzipInput(networkStream, response.ContentLength, Control, token) : null;
                Stream stream = networkStream;
                if (gzip) stream = new GZipStream(gzipInput, CompressionMode.Decompress);
                var owned = response;
                // Close disposes the GZipStream only in the gzip case, then always releases the
                // cancellation registration and the response, even if the first step throws.
                return new Reply { Stream = stream, Gzip = gzipInput, Status = (int)response.StatusCode,
                    Length = gzip ? -1 : response.ContentLength, Range = response.Headers["Content-Range"],
                    Close = () => { try { if (gzip) stream.Dispose(); } finally { cancellation.Dispose(); owned.Dispose(); } } };
            }
            catch (WebException error) { if (response != null) response.Dispose(); if (error.Response != null) error.Response.Dispose(); cancellation.Dispose(); request.Abort(); token.ThrowIfCancellationRequested(); throw; }
            catch { if (response != null) response.Dispose(); cancellation.Dispose(); request.Abort(); throw; }
        }

        /// <summary>
        /// Allows TLS 1.2 only and closes the TCP stream together with the SslStream. The
        /// certificate is checked against the hostname passed in, so a connection made to a bare IP
        /// address is still verified for the real host name.
        /// </summary>
        private static Stream Authenticate(TcpClient client, string hostname)
        {
            var ssl = new SslStream(client.GetStream(), false);
            try { ssl.AuthenticateAsClient(hostname, null, System.Security.Authentication.SslProtocols.Tls12, false); return ssl; }
            catch { ssl.Dispose(); throw; }
        }
        /// <summary>
        /// Sends a single GET by hand over TLS to one IPv4 address and parses the response headers
        /// itself. The body is then read from the same stream.
        /// </summary>
        private Reply OpenRaw(Uri uri, IPAddress address, long offset, CancellationToken token)
        {
            if (uri.Scheme != "https" || address.AddressFamily != AddressFamily.InterNetwork) throw new InvalidDataException("Fallback requires HTTPS and IPv4");
            var client = new TcpClient(AddressFamily.InterNetwork);
            var cancellation = token.Register(client.Close);
            // The timer closes the socket after headerTimeout, which covers connect, TLS and
            // header reading together. The expired flag lets the catch block report that close as
            // a timeout rather than as the error it causes.
            int expired = 0; var timer = new Timer(_ => { Interlocked.Exchange(ref expired, 1); client.Close(); }, null, headerTimeout, Timeout.Infinite);
            Stream stream = null;
            try
            {
                client.ReceiveTimeout = client.SendTimeout = idleTimeout;
                client.Connect(address, uri.Port); stream = authenticate(client, uri.DnsSafeHost);
                stream.ReadTimeout = stream.WriteTimeout = idleTimeout;
                // "Connection: close" and identity encoding keep the body plain, so it ends
                // exactly at Content-Length.
                var request = "GET " + uri.PathAndQuery + " HTTP/1.1\r\nHost: " + uri.Authority +
                    "\r\nUser-Agent: FenroRio/" + UpdateEngine.LauncherVersion + "\r\nAccept-Encoding: identity\r\nConnection: close\r\n" +
                    (offset > 0 ? "Range: bytes=" + offset.ToString(CultureInfo.InvariantCulture) + "-\r\n" : "") + "\r\n";
                var bytes = Encoding.ASCII.GetBytes(request); stream.Write(bytes, 0, bytes.Length);
                var headers = new StringBuilder();
                // Reads one byte at a time until a blank line, so no body bytes are consumed. The
                // buffer is capped at 32768 characters. If the stream ends first, the result is
                // ConnectionClosed, which can fall back.
                while (headers.Length < 32768) { int value = stream.ReadByte(); if (value < 0) throw new WebException("Missing response headers", WebExceptionStatus.ConnectionClosed); headers.Append((char)value); int size = headers.Length; if (size >= 4 && headers[size - 4] == '\r' && headers[size - 3] == '\n' && headers[size - 2] == '\r' && headers[size - 1] == '\n') break; }
                timer.Dispose(); timer = null;
                token.ThrowIfCancellationRequested();
                // Covers the case where the timer fired after the last header byte arrived but
                // before it was disposed, which has already closed the socket.
                if (Interlocked.CompareExchange(ref expired, 0, 0) != 0) throw new WebException("Response headers timed out", WebExceptionStatus.Timeout);
                var lines = headers.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None);
                var status = Regex.Match(lines[0], "\\AHTTP/1\\.[01] ([0-9]{3})(?: .*)?\\z");
                // When the loop stopped at the 32768 cap, the text does not end in a blank line
                // and is rejected here.
                if (!headers.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal) || !status.Success) throw new InvalidDataException("Invalid HTTP response");
                var parsed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var line in lines.Skip(1).Where(l => l.Length > 0))
                {
                    var index = line.IndexOf(':');
                    // Header names must be letters, digits or hyphens. The dictionary ignores
                    // case, so "content-length" and "Content-Length" count as duplicates and are
                    // rejected.
                    if (index <= 0 || !Regex.IsMatch(line.Substring(0, index), "\\A[a-zA-Z0-9-]+\\z") || parsed.ContainsKey(line.Substring(0, index)))
                        throw new InvalidDataException("Invalid HTTP headers");
                    parsed.Add(line.Substring(0, index), line.Substring(index + 1).Trim());
                }
                long length;
                string text, encoding;
                // Only Content-Length framing is supported: any Transfer-Encoding, a missing or
                // signed or padded length (NumberStyles.None allows digits only), or a
                // non-identity Content-Encoding is rejected.
                if (parsed.ContainsKey("Transfer-Encoding") || !parsed.TryGetValue("Content-Length", out text) || !long.TryParse(text, NumberStyles.None,
                    CultureInfo.InvariantCulture, out length) || length < 0 || (parsed.TryGetValue("Content-Encoding", out encoding) && encoding != "identity"))
                    throw new InvalidDataException("Unsupported HTTP framing");
                int code = int.Parse(status.Groups[1].Value, CultureInfo.InvariantCulture);
                // A 5xx status becomes ReceiveFailure so that Open tries the next address. Every
                // other status goes back to the caller to judge.
                if (code >= 500 && code <= 599) throw new WebException("Server unavailable", WebExceptionStatus.ReceiveFailure);
                string contentRange; parsed.TryGetValue("Content-Range", out contentRange);
                var owned = stream;
                return new Reply { Stream = stream, Status = code, Length = length, Range = contentRange, Close = () => { cancellation.Dispose(); owned.Dispose(); client.Close(); } };
            }
            catch (Exception error)
            {
                // Cleanup runs first, then the error is classified in order of priority:
                // cancellation, then timer expiry, then TLS failures. AuthenticationException
                // becomes TrustFailure, which cannot fall back; other Win32 errors become
                // SecureChannelFailure; socket and I/O errors become fallbackable statuses.
                // Anything else is rethrown unchanged.
                if (timer != null) timer.Dispose(); cancellation.Dispose(); if (stream != null) stream.Dispose(); client.Close();
                token.ThrowIfCancellationRequested(); if (Interlocked.CompareExchange(ref expired, 0, 0) != 0) throw new WebException("Response headers timed out", error, WebExceptionStatus.Timeout, null);
                if (error is System.Security.Authentication.AuthenticationException) throw new WebException("TLS authentication failed", error, WebExceptionStatus.TrustFailure, null);
                if (error is System.ComponentModel.Win32Exception && !(error is SocketException)) throw new WebException("TLS channel unavailable", error, WebExceptionStatus.SecureChannelFailure, null);
                if (error is SocketException) throw new WebException("IPv4 connection failed", error, WebExceptionStatus.ConnectFailure, null);
                if (error is IOException) throw new WebException("Network receive failed", error, WebExceptionStatus.ReceiveFailure, null);
                throw;
            }
        }
        /// <summary>
        /// Expects the JSON DNS format: Status 0 is a successful DNS reply, and an answer of type 1
        /// is an A record. Duplicates and non-IPv4 data are dropped, and the result must hold
        /// between 1 and 16 addresses.
        /// </summary>
        private static IPAddress[] ParseDoh(byte[] bytes)
        {
            var serializer = new JavaScriptSerializer { MaxJsonLength = 65536 };
            var response = serializer.Deserialize<DnsReply>(Encoding.UTF8.GetString(bytes));
            if (response == null || response.Status != 0 || response.Answer == null) throw new InvalidDataException("No DNS answers");
            var addresses = new List<IPAddress>(); IPAddress address;
            foreach (var answer in response.Answer)
                if (answer != null && answer.type == 1 && IPAddress.TryParse(answer.data, out address) && address.AddressFamily == AddressFamily.InterNetwork && !addresses.Contains(address))
                    addresses.Add(address);
            if (addresses.Count == 0 || addresses.Count > 16) throw new InvalidDataException("No IPv4 DNS answers");
            return addresses.ToArray();
        }
        private IPAddress[] ResolveDoh(string hostname, CancellationToken token)
        {
            // The appSettings key DohSources in the launcher's .config replaces the public
            // resolvers with its space-separated URLs.
            var sources = (System.Configuration.ConfigurationManager.AppSettings["DohSources"] ?? "https://1.1.1.1/dns-query https://8.8.8.8/resolve").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Tries each source in order and returns the first that parses. A failure in one
            // source moves on to the next.
            foreach (var source in sources)
            {
                try
                {
                    // The query string is appended directly, so each source URL must not already
                    // carry a query.
                    var request = (HttpWebRequest)WebRequest.Create(source + "?name=" + Uri.EscapeDataString(hostname) + "&type=A");
                    request.Proxy = null; request.AllowAutoRedirect = false; request.Accept = "application/dns-json";
                    request.Timeout = headerTimeout; request.ReadWriteTimeout = idleTimeout;
                    using (token.Register(request.Abort))
                    using (var response = (HttpWebResponse)request.GetResponse())
                    using (var input = response.GetResponseStream())
                    using (var output = new MemoryStream())
                    {
                        // An unknown length (-1) passes this check; the 65536-byte cap is enforced
                        // while reading instead.
                        if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > 65536) throw new InvalidDataException("Invalid DNS response");
                        var buffer = new byte[4096]; int count;
                        while ((count = input.Read(buffer, 0, buffer.Length)) != 0)
                        {
                            if (output.Length + count > 65536) throw new InvalidDataException("Oversized DNS response");
                            output.Write(buffer, 0, count);
                        }
                        return ParseDoh(output.ToArray());
                    }
                }
                catch (Exception error)
                {
                    // Cancellation wins over everything. The listed exception types move on to the
                    // next source; any other type propagates at once.
                    token.ThrowIfCancellationRequested(); var web = error as WebException;
                    if (web != null && web.Response != null) web.Response.Dispose();
                    if (!(error is WebException || error is IOException || error is InvalidDataException || error is ArgumentException || error is InvalidOperationException)) throw;
                }
            }
            // Reported as NameResolutionFailure so that Transfer can move on to route 3.
            throw new WebException("DNS-over-HTTPS unavailable", WebExceptionStatus.NameResolutionFailure);
        }
        /// <summary>
        /// Runs a system DNS lookup with the same headerTimeout and cancellation as the header
        /// wait, and keeps IPv4 results only. An empty result makes Open throw "No IPv4 addresses".
        /// </summary>
        private IPAddress[] ResolveIPv4(CancellationToken token)
        {
            var wait = Dns.BeginGetHostAddresses(root.DnsSafeHost, null, null);
            using (var handle = wait.AsyncWaitHandle)
            {
                var position = WaitHandle.WaitAny(new[] { handle, token.WaitHandle }, headerTimeout);
                token.ThrowIfCancellationRequested();
                if (position == WaitHandle.WaitTimeout) throw new WebException("DNS timed out", WebExceptionStatus.Timeout);
                try { return Dns.EndGetHostAddresses(wait).Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToArray(); }
                catch (SocketException error) { throw new WebException("DNS failed", error, WebExceptionStatus.NameResolutionFailure, null); }
            }
        }
        /// <summary>
        /// Routes 0 and 1 use the web request, with the proxy used only for route 1. Resolving
        /// inside the lock means concurrent callers wait for one lookup and then share its result.
        /// The preferred address moves to the front and the rest keep their order: [A,B,C] with B
        /// preferred gives [B,A,C].
        /// </summary>
        private Reply Open(string path, int current, long offset, CancellationToken token)
        {
            var uri = Address(path);
            if (current < 2) return webOpen(uri, current == 1, offset, token);
            IPAddress[] addresses;
            lock (routeSync) { if (current == 2) { if (dohAddresses == null) dohAddresses = dohResolve(root.DnsSafeHost, token); addresses = dohAddresses; } else { if (ipv4Addresses == null) ipv4Addresses = ResolveIPv4(token); addresses = ipv4Addresses; }
                if (preferredAddress != null) addresses = addresses.OrderByDescending(a => a.Equals(preferredAddress)).ToArray(); }
            // This is the error thrown when the address list is empty.
            var last = new WebException("No IPv4 addresses", WebExceptionStatus.NameResolutionFailure);
            foreach (var address in addresses)
            {
                token.ThrowIfCancellationRequested();
                try { var result = OpenRaw(uri, address, offset, token); lock (routeSync) preferredAddress = address; return result; }
                catch (WebException error) { if (!CanFallback(error)) throw; last = error; }
            }
            throw last;
        }

        /// <summary>
        /// Each attempt uses a new MemoryStream, so partial data from a failed route is thrown
        /// away.
        /// </summary>
        public byte[] Metadata(string path, CancellationToken token)
        {
            return Transfer(path, token, current => { using (var response = Open(path, current, 0, token)) using (var data = new MemoryStream()) { ReadMetadata(response, data, token); return data.ToArray(); } });
        }
        private void ReadMetadata(Reply response, Stream data, CancellationToken token)
        {
            // A length of -1 (gzip or unknown) passes here, and the cap is then applied to the
            // bytes actually read.
            if (response.Status != 200 || response.Length > UpdateEngine.MaxEnvelopeBytes)
                throw new InvalidDataException("ข้อมูลเวอร์ชันไม่ถูกต้องหรือใหญ่เกินกำหนด");
            var buffer = new byte[16384]; long written = 0;
            while (true)
            {
                if (Control != null) Control.Checkpoint(token);
                var count = response.Read(buffer, token);
                if (count == 0) return;
                // For gzip, GzipInput has already accounted the compressed bytes, so decoded bytes
                // are not counted a second time.
                if (Control != null && response.Gzip == null) Control.Account(count, token);
                token.ThrowIfCancellationRequested(); written += count;
                if (written > UpdateEngine.MaxEnvelopeBytes) throw new InvalidDataException("ข้อมูลเวอร์ชันใหญ่เกินกำหนด");
                data.Write(buffer, 0, count);
            }
        }
        public void Download(UpdateFile file, string destination, Action<long> received, CancellationToken token)
        {
            // The resume offset is worked out anew on each attempt, because a failed attempt may
            // have appended to the file.
            Transfer(file.object_path, token, current =>
            {
                var offset = File.Exists(destination) ? new FileInfo(destination).Length : 0L;
                // A file longer than expected is deleted and downloaded from zero. A file of
                // exactly the expected size is reported as complete without any network request.
                if (offset > file.bytes) { File.Delete(destination); offset = 0; }
                if (offset == file.bytes && File.Exists(destination)) { received(offset); return true; }
                using (var response = Open(file.object_path, current, offset, token))
                {
                    // A 200 means the server sent the whole body and ignored Range. Setting offset
                    // to 0 makes the writer use FileMode.Create, which truncates the file.
                    if (response.Status == 200) offset = 0;
                    else if (response.Status == 206)
                    {
                        // A 206 must cover exactly from the offset to the end. For example, with
                        // 1000 bytes and offset 400, only "bytes 400-999/1000" is accepted.
                        var match = Regex.Match(response.Range ?? "", "\\Abytes (\\d+)-(\\d+)/(\\d+)\\z");
                        if (!match.Success || long.Parse(match.Groups[1].Value) != offset || long.Parse(match.Groups[2].Value) != file.bytes - 1 || long.Parse(match.Groups[3].Value) != file.bytes)
                            throw new InvalidDataException("ช่วงข้อมูลดาวน์โหลดไม่ถูกต้อง");
                    }
                    else throw new InvalidDataException("เซิร์ฟเวอร์ดาวน์โหลดตอบกลับไม่ถูกต้อง");
                    // An unknown length (-1) skips this check; the written-bytes limit below still
                    // applies.
                    if (response.Length >= 0 && response.Length != file.bytes - offset)
                        throw new InvalidDataException("ขนาดดาวน์โหลดไม่ตรงกับรายการไฟล์");
                    using (var writer = new FileStream(destination, offset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        var buffer = new byte[262144]; int count; var written = offset;
                        // Reports the resume point before any new data arrives.
                        received(written);
                        while (true)
                        {
                            if (Control != null) Control.Checkpoint(token);
                            token.ThrowIfCancellationRequested(); count = response.Read(buffer, token); if (count == 0) break;
                            if (Control != null) Control.Account(count, token);
                            token.ThrowIfCancellationRequested(); written += count; if (written > file.bytes) throw new InvalidDataException("ไฟล์ดาวน์โหลดใหญ่เกินกำหนด");
                            writer.Write(buffer, 0, count); received(written);
                        }
                        // Flushes to disk before the size check. A short body throws
                        // ConnectionClosed, so Transfer may retry and resume from the bytes
                        // already written.
                        writer.Flush(true);
                        if (written != file.bytes) throw new WebException("Incomplete download", WebExceptionStatus.ConnectionClosed);
                    }
                }
                return true;
            });
        }
        /// <summary>
        /// Holds one open response: its stream, status, declared length, Content-Range, and a Close
        /// action that releases the connection. Dispose runs Close.
        /// </summary>
        private sealed class Reply : IDisposable
        {
            public Stream Stream; public GzipInput Gzip; public int Status; public long Length;
            /// <summary>
            /// read counts the bytes handed out, so reads can stop at Length.
            /// </summary>
            public string Range; public Action Close; private long read;
            public int Read(byte[] buffer, CancellationToken token)
            {
                // Never asks for more than the bytes left before Length. For example, with Length
                // 1000, 990 already read and a 16384-byte buffer, it reads at most 10.
                token.ThrowIfCancellationRequested(); if (Length >= 0 && read == Length) return 0;
                int count;
                // When the decompressed stream ends, Complete checks that the compressed framing
                // also ended correctly.
                try { count = Stream.Read(buffer, 0, Length < 0 ? buffer.Length : (int)Math.Min(buffer.Length, Length - read)); if (count == 0 && Gzip != null) Gzip.Complete(); }
                catch (InvalidDataException error) { if (Gzip == null) throw; token.ThrowIfCancellationRequested(); throw new WebException("Invalid gzip response", error, WebExceptionStatus.ReceiveFailure, null); }
                catch (IOException error) { token.ThrowIfCancellationRequested(); throw new WebException("Network read failed", error, WebExceptionStatus.ReceiveFailure, null); }
                catch (ObjectDisposedException error) { token.ThrowIfCancellationRequested(); throw new WebException("Connection closed", error, WebExceptionStatus.ConnectionClosed, null); }
                // Cancellation is checked again because a read that ended normally could still
                // follow a cancellation.
                token.ThrowIfCancellationRequested();
                // The stream ending before the declared length reports ConnectionClosed, which can
                // fall back.
                if (count == 0 && Length >= 0 && read != Length) throw new WebException("Truncated response", WebExceptionStatus.ConnectionClosed);
                read += count; return count;
            }
            public void Dispose() { if (Close != null) Close(); }
        }
        /// <summary>
        /// Sits between the network stream and GZipStream and counts compressed bytes, applying
        /// Control's checkpoint and accounting to them.
        /// </summary>
        private sealed class GzipInput : Stream
        {
            private readonly Stream input;
            private readonly long length;
            private readonly DownloadControl control;
            private readonly CancellationToken token;
            public long BytesRead { get; private set; }
            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public GzipInput(Stream input, long length, DownloadControl control, CancellationToken token) { this.input = input; this.length = length; this.control = control; this.token = token; }
            public override int Read(byte[] buffer, int offset, int count)
            {
                if (count == 0) return 0;
                if (control != null) control.Checkpoint(token);
                token.ThrowIfCancellationRequested();
                var value = input.Read(buffer, offset, count);
                // The network running out while GZipStream still wants input throws
                // EndOfStreamException, an IOException, which Reply turns into ReceiveFailure.
                if (value == 0) throw new EndOfStreamException("Truncated gzip response");
                BytesRead += value;
                if (control != null) control.Account(value, token);
                return value;
            }
            /// <summary>
            /// With a known Content-Length, the compressed bytes consumed must equal it. Without
            /// one, the network stream must be at its end, so trailing bytes after the gzip data
            /// are rejected.
            /// </summary>
            public void Complete() { if (length >= 0 ? BytesRead != length : input.ReadByte() != -1) throw new WebException("Incomplete gzip response framing", WebExceptionStatus.ReceiveFailure); }
            public override void Flush() { throw new NotSupportedException(); }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        }
        /// <summary>
        /// Carries only the fields ParseDoh reads from the JSON DNS reply.
        /// </summary>
        private sealed class DnsAnswer { public int type { get; set; } public string data { get; set; } }
        private sealed class DnsReply { public int Status { get; set; } public DnsAnswer[] Answer { get; set; } }
    }
}
