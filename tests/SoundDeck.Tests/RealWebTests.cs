/*
 * Tests for RealWeb, the updater's network source, against an HttpListener on 127.0.0.1 made
 * here: /notice answers a short body, /big a long one, /missing 404 and /broken 500.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace SoundDeck.Tests
{
    /// <summary>
    /// Starts an HttpListener on a free loopback port for each test instance and runs a background
    /// loop that answers each request by its path. The tests then call RealWeb.Get and Download
    /// against it and check four things: the bodies, null for a 404, UpdateRefused when a size
    /// limit is passed, and a different exception for a 500. Dispose closes the listener, which
    /// ends the serving loop, and deletes the instance's own temp download file.
    /// </summary>
    public sealed class RealWebTests : IDisposable
    {
        /// <summary>
        /// Holds 300000 bytes with values cycling from 0 to 250, so any dropped, repeated or
        /// shifted chunk makes the byte-for-byte compare in the Download test fail.
        /// </summary>
        static readonly byte[] Big = Enumerable.Range(0, 300000).Select(i => (byte)(i % 251)).ToArray();

        readonly HttpListener listener = new HttpListener();
        readonly string url;
        readonly string file = Path.Combine(Path.GetTempPath(), "SoundDeckDownload-" + Guid.NewGuid().ToString("N") + ".tmp");

        public RealWebTests()
        {
            // Binding to port 0 makes the system pick a free port. The probe is stopped before the
            // HttpListener takes that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(url);
            listener.Start();
            // Fire-and-forget: the constructor returns once the listener is started, and requests
            // wait in its queue until the loop accepts them.
            Task.Run(Serve);
        }

        public void Dispose()
        {
            // Closing makes the pending GetContextAsync throw, and the catch in Serve then
            // returns, ending the loop.
            listener.Close();
            File.Delete(file);
        }

        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext c;
                try { c = await listener.GetContextAsync(); }
                catch { return; }
                // Each request runs on its own task, so accepting the next one never waits on a
                // client still reading /big.
                _ = Task.Run(() =>
                {
                    string path = c.Request.Url.AbsolutePath;
                    c.Response.StatusCode = path == "/missing" ? 404 : path == "/broken" ? 500 : 200;
                    // The 404 and 500 answers also carry the short body, so the asserts below show
                    // that RealWeb goes by the status code and not by the body.
                    byte[] body = path == "/big" ? Big : Encoding.UTF8.GetBytes("notice");
                    // The client may hang up once it has read enough.
                    try { c.Response.OutputStream.Write(body, 0, body.Length); c.Response.Close(); }
                    catch { }
                });
            }
        }

        [Fact]
        public void GetReturnsTheBodyNullFor404AndRefusesAnOversizeBody()
        {
            var web = new RealWeb();

            // A max of 6 equals the body's length, which shows a body exactly at the limit is
            // accepted.
            Assert.Equal("notice", Encoding.UTF8.GetString(web.Get(url + "notice", 6)));
            Assert.Null(web.Get(url + "missing", 100));
            Assert.Throws<UpdateRefused>(() => web.Get(url + "big", 1000));
            // A 500 must fail, but not as UpdateRefused, so a server error stays distinct from a
            // refused size.
            Exception other = Record.Exception(() => web.Get(url + "broken", 100));
            Assert.NotNull(other);
            Assert.IsNotType<UpdateRefused>(other);
        }

        [Fact]
        public void DownloadWritesTheBodyToItsFileAndRefusesMoreThanMax()
        {
            var web = new RealWeb();

            web.Download(url + "big", file, Big.Length);
            Assert.Equal(Big, File.ReadAllBytes(file));
            // Writes to the same file again with max one byte short of the body; the exact length
            // was accepted just above.
            Assert.Throws<UpdateRefused>(() => web.Download(url + "big", file, Big.Length - 1));
        }
    }
}
