/*
 * The updater's source of downloads over the network. Get returns a body, or null for a 404, and
 * never reads more than max + 1 bytes of it; Download streams a body into a file. Both throw
 * UpdateRefused as soon as more than max bytes arrive, and any other failure (no connection,
 * another error status, a timeout) throws, which SafeCheck turns into a failed check.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;

namespace SoundDeck
{
    public sealed class RealWeb : IUpdateWeb
    {
        static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        // The client's timeout ends once the headers are in; a body still coming after this long
        // is cut off by disposing its response.
        static readonly TimeSpan BodyTimeout = TimeSpan.FromMinutes(10);

        public byte[] Get(string url, int max)
        {
            using (var response = Send(url))
            using (Deadline(response))
            {
                if (response.StatusCode == HttpStatusCode.NotFound) return null;
                response.EnsureSuccessStatusCode();
                using (var body = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                using (var ms = new MemoryStream())
                {
                    if (Copy(body, ms, max)) throw new UpdateRefused("파일이 너무 커요");
                    return ms.ToArray();
                }
            }
        }

        public void Download(string url, string file, long max)
        {
            using (var response = Send(url))
            using (Deadline(response))
            {
                response.EnsureSuccessStatusCode();
                using (var body = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                using (var fs = new FileStream(file, FileMode.Create, FileAccess.Write))
                {
                    if (Copy(body, fs, max)) throw new UpdateRefused("묶음이 알림보다 커요");
                }
            }
        }

        // Only the headers are waited for here, so the body can be read with a cap.
        static HttpResponseMessage Send(string url)
        {
            return client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
        }

        static IDisposable Deadline(HttpResponseMessage response)
        {
            var cts = new CancellationTokenSource(BodyTimeout);
            cts.Token.Register(response.Dispose);
            return cts;
        }

        // Copies until the end or until more than max bytes have come; returns true in that case.
        static bool Copy(Stream src, Stream dst, long max)
        {
            var buf = new byte[81920];
            long total = 0;
            while (true)
            {
                int want = (int)Math.Min(buf.Length, max + 1 - total);
                int n = src.Read(buf, 0, want);
                if (n <= 0) return false;
                total += n;
                if (total > max) return true;
                dst.Write(buf, 0, n);
            }
        }
    }
}
