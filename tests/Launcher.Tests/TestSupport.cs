/*
 * Helpers shared by the tests. TestKey signs values into an envelope and gives a trust that
 * accepts them, and TempDir owns a throwaway folder. StandIn starts a Python stub from stubs/ and
 * waits until its port accepts connections.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace FenroRio.Tests
{
    /// <summary>
    /// A signing key made in the test run, with the trust that accepts it.
    /// </summary>
    sealed class TestKey
    {
        /// <summary>
        /// A fresh 2048-bit key per instance, so a trust from one TestKey does not accept another's
        /// signatures.
        /// </summary>
        readonly RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048);

        public UpdateTrust Trust()
        {
            // Only the public part is exported; the trust carries it as base64 modulus and
            // exponent, together with the test channel and profile.
            RSAParameters key = rsa.ExportParameters(false);
            return new UpdateTrust { enabled = true, base_url = "https://localhost:8443/", channel = "player", profile_id = "ep9-vm-test-v1",
                modulus = Convert.ToBase64String(key.Modulus), exponent = Convert.ToBase64String(key.Exponent) };
        }

        public byte[] Sign(object value)
        {
            // The value is serialised to JSON, and the UTF-8 bytes of that text are signed with
            // SHA-256 under RSA PKCS#1 v1.5. The envelope carries those exact bytes in base64, so
            // the signature covers the payload as written rather than a re-serialisation.
            byte[] payload = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value));
            return Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { algorithm = "RSA-SHA256",
                payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(rsa.SignData(payload, CryptoConfig.MapNameToOID("SHA256"))) }));
        }
    }

    sealed class TempDir : IDisposable
    {
        /// <summary>
        /// A GUID in the name keeps separate test folders apart.
        /// </summary>
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"));
        public TempDir() { Directory.CreateDirectory(Path); }
        public string File(string relative, string text)
        {
            string full = System.IO.Path.Combine(Path, relative);
            // Parent folders are made first, so a relative path such as data/gui/news.xml can be
            // written in one call; the full path is returned.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full));
            System.IO.File.WriteAllText(full, text);
            return full;
        }
        public string Read(string relative) { return System.IO.File.ReadAllText(System.IO.Path.Combine(Path, relative)); }
        /// <summary>
        /// Deletion errors are swallowed so a cleanup failure never fails the test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Path, true); } catch { } }
    }

    /// <summary>
    /// Runs one of the stand-ins in stubs/ for the life of a test.
    /// </summary>
    sealed class StandIn : IDisposable
    {
        public static readonly string Repository = FindRepository();
        readonly Process process;

        public StandIn(string script, int port, params string[] arguments)
        {
            process = Process.Start(Python(script, arguments));
            // Both pipes are redirected, so they are drained asynchronously to keep the stub from
            // blocking on a full pipe.
            process.OutputDataReceived += delegate { }; process.ErrorDataReceived += delegate { };
            process.BeginOutputReadLine(); process.BeginErrorReadLine();
            // Tries to connect up to 100 times, sleeping 100 ms after each failure, about 10
            // seconds in all. The first connection ends the constructor; otherwise the process is
            // killed and the start fails.
            for (int i = 0; i < 100; i++, Thread.Sleep(100))
                try { using (var client = new TcpClient()) { client.Connect("127.0.0.1", port); return; } } catch (SocketException) { }
            Dispose();
            throw new InvalidOperationException("Stand-in did not start: " + script);
        }

        public static string Feed(params string[] arguments)
        {
            using (Process run = Process.Start(Python("stubs/feed/feed.py", arguments)))
            {
                // Runs feed.py to completion and returns its combined output; a non-zero exit
                // raises that output as InvalidOperationException.
                string output = run.StandardOutput.ReadToEnd() + run.StandardError.ReadToEnd();
                run.WaitForExit();
                if (run.ExitCode != 0) throw new InvalidOperationException(output);
                return output;
            }
        }

        static ProcessStartInfo Python(string script, string[] arguments)
        {
            // The script path and each argument are wrapped in double quotes, so paths with spaces
            // stay one argument.
            return new ProcessStartInfo("python3", "\"" + System.IO.Path.Combine(Repository, script) + "\" " + string.Join(" ", arguments.Select(a => "\"" + a + "\"")))
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        }

        static string FindRepository()
        {
            // Walks up from the test binaries' folder to the first one holding stubs/feed/feed.py;
            // the result is computed once for Repository.
            for (var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); folder != null; folder = folder.Parent)
                if (System.IO.File.Exists(System.IO.Path.Combine(folder.FullName, "stubs", "feed", "feed.py"))) return folder.FullName;
            throw new DirectoryNotFoundException("stubs/feed/feed.py");
        }

        /// <summary>
        /// Kill throws when the process has already exited; that is ignored, and the handle is
        /// still disposed.
        /// </summary>
        public void Dispose() { try { process.Kill(); process.WaitForExit(5000); } catch { } process.Dispose(); }
    }
}
