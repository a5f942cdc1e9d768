/*
 * Runs end-to-end HTTP tests against the example site. SiteFixture climbs from the test binary
 * folder to the example directory, picks free loopback ports and passes them to serve.sh in
 * environment variables. It waits for the script to exit, and shares one HttpClient with the
 * tests; Dispose runs stop.sh. SiteTests stores each file under FirstID plus a per-test offset,
 * then checks whole downloads, byte ranges, replacement, deletion and refusal.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace Diamond.Tests
{
    /// <summary>Serves the example site with its serve.sh on free loopback
    /// ports, and stops it with its stop.sh.</summary>
    public sealed class SiteFixture : IDisposable
    {
        private readonly string m_Example;
        public readonly HttpClient Client = new HttpClient();
        public readonly string Url;
        /// <summary>
        /// A random multiple of 4, at least 4. Each fixture therefore stores under its own base ID,
        /// and the tests add offsets 0 to 4 to it.
        /// </summary>
        public readonly long FirstID = new Random().Next(1, int.MaxValue / 4) * 4L;

        public SiteFixture()
        {
            // Climbs parent directories until one contains 001_DiamondFileStorage. If none does,
            // GetDirectoryName eventually returns null and Path.Combine throws.
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "001_DiamondFileStorage"))) dir = Path.GetDirectoryName(dir);
            m_Example = Path.Combine(dir, "001_DiamondFileStorage", "example");
            var port = FreePort();
            Url = "http://127.0.0.1:" + port + "/Files.ashx";
            var serve = Script("serve.sh");
            // The site port and the FastCGI port come from two separate FreePort calls.
            serve.StartInfo.EnvironmentVariables["DIAMOND_PORT"] = port.ToString();
            serve.StartInfo.EnvironmentVariables["DIAMOND_FASTCGI_PORT"] = FreePort().ToString();
            serve.Start();
            // The script must return once the site is up, because the constructor blocks until it
            // exits. A constructor that throws yields no object whose Dispose could be called, so
            // stop.sh and the client cleanup run here first.
            serve.WaitForExit();
            if (serve.ExitCode != 0)
            {
                Dispose();
                throw new InvalidOperationException("serve.sh failed");
            }
        }

        private Process Script(string name)
        {
            var process = new Process();
            // UseShellExecute must be false, or Process.Start rejects the environment variables
            // set on StartInfo.
            process.StartInfo = new ProcessStartInfo("bash", Path.Combine(m_Example, name)) { UseShellExecute = false };
            return process;
        }

        private static int FreePort()
        {
            // Binding to port 0 makes the system pick a free loopback port. The port is read back,
            // then the listener is stopped so the site can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Posts a multipart form with one part named "file" that carries the given file name. The
        /// query, such as "?id=…", is appended to Url.
        /// </summary>
        public async Task<HttpResponseMessage> Upload(string query, string name, byte[] content)
        {
            var form = new MultipartFormDataContent();
            form.Add(new ByteArrayContent(content), "file", name);
            return await Client.PostAsync(Url + query, form);
        }

        public void Dispose()
        {
            Client.Dispose();
            var stop = Script("stop.sh");
            stop.Start();
            stop.WaitForExit();
        }
    }

    public class SiteTests : IClassFixture<SiteFixture>
    {
        private readonly SiteFixture m_Site;
        private static readonly byte[] Text = System.Text.Encoding.ASCII.GetBytes("hello, stored text\n");
        /// <summary>
        /// 3000 bytes of i*7 truncated to a byte. Each slice has a known pattern that ranged reads
        /// can compare against.
        /// </summary>
        private static readonly byte[] Image = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();

        public SiteTests(SiteFixture site)
        {
            m_Site = site;
        }

        /// <summary>
        /// Uploads under FirstID plus offset and expects 200 with the ID echoed back. Each test
        /// uses its own offset, so tests sharing the fixture never touch each other's files.
        /// </summary>
        private async Task<long> Store(long offset, string name, byte[] content)
        {
            var id = m_Site.FirstID + offset;
            var response = await m_Site.Upload("?id=" + id, name, content);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(id.ToString(), await response.Content.ReadAsStringAsync());
            return id;
        }

        [Fact]
        public async Task UploadedFilesComeBackWhole()
        {
            var text = await Store(0, "notes.txt", Text);
            var image = await Store(1, "picture.png", Image);

            // The download name is the ID plus the uploaded extension. For example, notes.txt
            // stored under ID 1000 comes back as "1000.txt".
            foreach (var (id, name, content) in new[] { (text, text + ".txt", Text), (image, image + ".png", Image) })
            {
                var response = await m_Site.Client.GetAsync(m_Site.Url + "?id=" + id);
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal(content.Length, response.Content.Headers.ContentLength);
                Assert.Equal(name, response.Content.Headers.ContentDisposition.FileName);
                Assert.Equal(content, await response.Content.ReadAsByteArrayAsync());
            }
        }

        [Fact]
        public async Task RangeRequestGivesJustThoseBytes()
        {
            var id = await Store(2, "picture.png", Image);
            var request = new HttpRequestMessage(HttpMethod.Get, m_Site.Url + "?id=" + id);
            // The range 100-199 is inclusive, which is 100 bytes, and a 206 reply is expected.
            request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(100, 199);

            var response = await m_Site.Client.SendAsync(request);

            Assert.Equal(HttpStatusCode.PartialContent, response.StatusCode);
            Assert.Equal("bytes 100-199/3000", response.Content.Headers.ContentRange.ToString());
            Assert.Equal(Image.Skip(100).Take(100).ToArray(), await response.Content.ReadAsByteArrayAsync());

            request = new HttpRequestMessage(HttpMethod.Get, m_Site.Url + "?id=" + id);
            // A suffix range of the last 100 bytes: 3000-100 gives 2900, so the reply covers
            // 2900-2999.
            request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(null, 100);
            response = await m_Site.Client.SendAsync(request);

            Assert.Equal("bytes 2900-2999/3000", response.Content.Headers.ContentRange.ToString());
            Assert.Equal(Image.Skip(2900).ToArray(), await response.Content.ReadAsByteArrayAsync());
        }

        [Fact]
        public async Task UploadingAgainWithAnotherExtensionReplacesTheFile()
        {
            // The same ID gets txt, then png, then txt. Each download must return the latest
            // bytes, so an upload under a new extension has to replace the earlier file.
            foreach (var (name, content) in new[] { ("notes.txt", Text), ("picture.png", Image), ("notes.txt", Text) })
            {
                var id = await Store(4, name, content);
                Assert.Equal(content, await m_Site.Client.GetByteArrayAsync(m_Site.Url + "?id=" + id));
            }
        }

        [Fact]
        public async Task DeletedAndUnknownFilesAreNotFound()
        {
            var id = await Store(3, "notes.txt", Text);

            Assert.Equal(HttpStatusCode.OK, (await m_Site.Client.DeleteAsync(m_Site.Url + "?id=" + id)).StatusCode);

            Assert.Equal(HttpStatusCode.NotFound, (await m_Site.Client.GetAsync(m_Site.Url + "?id=" + id)).StatusCode);
            // An ID 100 past the stored one was not uploaded by this fixture and must also be not
            // found.
            Assert.Equal(HttpStatusCode.NotFound, (await m_Site.Client.GetAsync(m_Site.Url + "?id=" + (id + 100))).StatusCode);
        }

        [Fact]
        public async Task UploadWithoutAnIDIsRefused()
        {
            // An upload with no id in the query must be answered with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await m_Site.Upload("", "notes.txt", Text)).StatusCode);
        }
    }
}
