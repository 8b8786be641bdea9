/*
 * Tests the updater against a local HTTP server that serves byte arrays from a dictionary and
 * records every requested path. Each test publishes files with `Publish`, which also builds a
 * binary manifest of SHA-512 hashes. It then calls `Program.UpdateFiles` through `Update` inside a
 * temporary app directory and checks the files written, the paths requested and the message boxes
 * shown. `Program.BASE_URL` is pointed at the server by reflection, so every download goes to this
 * fixture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Updater.Tests
{
    public class ProgramTests : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, byte[]> served = new Dictionary<string, byte[]>();
        private readonly List<string> requested = new List<string>();
        private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ProgramTests()
        {
            // Binding port 0 makes the OS pick a free port, and stopping the probe releases it so
            // the HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            typeof(Program).GetField("BASE_URL", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, url);
            // Relative paths in the tests and in the updater resolve here, and `root` is its
            // parent, so `../outside.txt` would land directly in `root`.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(root, "app")).FullName;
        }

        public void Dispose()
        {
            listener.Close();
            // The current directory is moved out of `root` first so that the recursive delete is
            // not blocked by a directory still in use.
            Environment.CurrentDirectory = Path.GetTempPath();
            Directory.Delete(root, true);
        }

        private void Serve()
        {
            try {
                while (true) {
                    var context = listener.GetContext();
                    // Dropping the leading slash makes request paths match the keys used in
                    // `served` and in the manifest.
                    string path = context.Request.Url.AbsolutePath.Substring(1);
                    requested.Add(path);
                    byte[] body;
                    if (served.TryGetValue(path, out body)) context.Response.OutputStream.Write(body, 0, body.Length);
                    else context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            } catch (Exception) { } // the listener was closed
        }

        private static byte[] Manifest(params (string path, byte[] hash)[] entries)
        {
            var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream)) {
                writer.Write((byte)entries.Length); // a count under 128 is one 7-bit-encoded byte
                // The string is length-prefixed but the hash bytes are not, so the reader must
                // already know the hash length, which is 64 bytes for SHA-512.
                foreach (var entry in entries) { writer.Write(entry.path); writer.Write(entry.hash); }
            }
            return stream.ToArray();
        }

        private void Publish(params string[] paths)
        {
            foreach (string path in paths) served[path] = Encoding.UTF8.GetBytes("release " + path);
            // Each manifest entry hashes exactly the bytes the server will return for that path.
            served["updater_manifest.bin"] = Manifest(paths.Select(p => (p, SHA512.Create().ComputeHash(served[p]))).ToArray());
        }

        // Runs the update, closing each message box it shows, and counts them.
        private static string Update(int expectedBoxes)
        {
            int boxes = 0;
            // A Windows Forms timer ticks only while this thread pumps messages, for example
            // inside a modal box shown by `UpdateFiles`.
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 }) {
                timer.Tick += (sender, e) => { foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) { form.Close(); boxes++; } };
                timer.Start();
                string executable = Program.UpdateFiles();
                Assert.Equal(expectedBoxes, boxes);
                return executable;
            }
        }

        /// <summary>
        /// A dummy 64-byte hash, the size of a SHA-512 digest.
        /// </summary>
        private static byte[] Hash(byte value) => Enumerable.Repeat(value, 64).ToArray();

        [Fact]
        public void DeserializeManifestReadsEntriesAndKeepsTheLastDuplicate()
        {
            // `a.txt` appears twice, so the map keeps its first key position but takes the later
            // hash, `Hash(3)`.
            var manifest = Program.DeserializeManifest(Manifest(("a.txt", Hash(1)), ("sub/b.exe", Hash(2)), ("a.txt", Hash(3))));
            Assert.Equal(new[] { "a.txt", "sub/b.exe" }, manifest.Keys);
            Assert.Equal(Hash(3), manifest["a.txt"]);
            Assert.Equal(Hash(2), manifest["sub/b.exe"]);
        }

        [Fact]
        public void UpdateDownloadsMissingAndChangedFilesOnly()
        {
            Publish("sub/missing.txt", "changed.txt", "same.txt");
            File.WriteAllText("changed.txt", "old");
            File.WriteAllBytes("same.txt", served["same.txt"]);
            Update(0);
            Assert.Equal(served["sub/missing.txt"], File.ReadAllBytes("sub/missing.txt"));
            Assert.Equal(served["changed.txt"], File.ReadAllBytes("changed.txt"));
            Assert.DoesNotContain("same.txt", requested);
        }

        [Fact]
        public void UpdateReturnsTheLastExecutableToStart()
        {
            Publish("Other.exe", "Main.exe", "data.txt");
            // Both `Other.exe` and `Main.exe` are executables, and the later one in the manifest
            // is expected.
            Assert.Equal("Main.exe", Update(0));
        }

        [Fact]
        public void UpdateRefusesAndReportsWithoutStartingAnything()
        {
            Publish("../outside.txt", "Main.exe");
            // Dot segments in the URL are collapsed before the request reaches the server, so the
            // traversal entry arrives as `outside.txt` and is also served there.
            served["outside.txt"] = served["../outside.txt"];
            Assert.Null(Update(1));
            Assert.False(File.Exists(Path.Combine(root, "outside.txt")));

            Publish("Main.exe");
            // The content is replaced after the manifest was built, so its hash no longer matches.
            served["Main.exe"] = Encoding.UTF8.GetBytes("tampered");
            Assert.Null(Update(1));

            // With the server closed, every download fails, and `Serve` leaves its loop through
            // the catch.
            listener.Close();
            Assert.Null(Update(1));
        }
    }
}
