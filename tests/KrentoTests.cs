/*
 * Runs Krento.exe under mono as a separate process, on a free loopback port and with an optional
 * root folder, and checks it from outside. Start blocks until the process prints its banner line,
 * the tests then send HTTP requests, and Stop ends the process by writing Enter to its input. The
 * last test calls EmbeddedHttpServer.GetContentType directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Krento.Tests
{
    public sealed class KrentoTests
    {
        private static readonly string ExeFolder = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Port 0 lets the operating system pick an unused loopback port; the listener is stopped
        /// again so Krento can bind that number itself.
        /// </summary>
        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Starts Krento.exe with the arguments and returns it once it says what it serves.
        /// </summary>
        private static Process Start(string arguments, out string banner)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "Krento.exe " + arguments);
            info.WorkingDirectory = ExeFolder;
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            Process krento = Process.Start(info);
            // ReadLine blocks until Krento writes its first line, so no request is sent before the
            // server has reported its root and port.
            banner = krento.StandardOutput.ReadLine();
            return krento;
        }

        private static void Stop(Process krento)
        {
            // The empty line acts as the Enter key the banner asks for; WaitForExit(10000) fails
            // the test if the process has not exited within ten seconds.
            krento.StandardInput.WriteLine();
            Assert.True(krento.WaitForExit(10000));
        }

        [Fact]
        public async Task ServesTheFilesOfItsRootUntilEnter()
        {
            using (TempFolder temp = new TempFolder())
            using (HttpClient client = new HttpClient())
            {
                // The served root is a subfolder, so secret.txt sits one level above it, outside
                // the files that may be served.
                string root = Directory.CreateDirectory(temp.File("www")).FullName;
                File.WriteAllText(Path.Combine(root, "index.html"), "<p>home</p>");
                // A space in the file name checks that the request path "/site%20style.css" is
                // percent-decoded before the file lookup.
                File.WriteAllText(Path.Combine(root, "site style.css"), "p {}");
                File.WriteAllText(temp.File("secret.txt"), "secret");
                int port = FreePort();
                string banner;
                Process krento = Start(port + " " + root, out banner);
                Assert.Equal("Serving " + root + " on port " + port + ". Press Enter to stop.", banner);
                string site = "http://localhost:" + port;

                // Both the bare root and the explicit file name must return index.html as
                // text/html.
                foreach (string path in new[] { "/", "/index.html" })
                {
                    HttpResponseMessage page = await client.GetAsync(site + path);
                    Assert.Equal("<p>home</p>", await page.Content.ReadAsStringAsync());
                    Assert.Equal("text/html", page.Content.Headers.ContentType.MediaType);
                }
                HttpResponseMessage style = await client.GetAsync(site + "/site%20style.css");
                Assert.Equal("p {}", await style.Content.ReadAsStringAsync());
                Assert.Equal("text/css", style.Content.Headers.ContentType.MediaType);
                Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync(site + "/missing.html")).StatusCode);

                // The request bytes are written directly to the socket so the encoded dot segment
                // reaches the server exactly as written; a path that climbs out of the root must
                // be answered with 404, and only the status line is read.
                using (TcpClient raw = new TcpClient("localhost", port))
                {
                    byte[] request = Encoding.ASCII.GetBytes("GET /%2e%2e/secret.txt HTTP/1.0\r\nHost: localhost\r\n\r\n");
                    raw.GetStream().Write(request, 0, request.Length);
                    Assert.Equal("HTTP/1.1 404 Not Found", new StreamReader(raw.GetStream()).ReadLine());
                }
                Stop(krento);
            }
        }

        [Fact]
        public async Task ServesWebContentBesideTheExeByDefault()
        {
            int port = FreePort();
            string banner;
            Process krento = Start(port.ToString(), out banner);
            // With only a port argument, the root is the WebContent folder beside the test
            // binaries, where Krento.exe is also started.
            Assert.Equal("Serving " + Path.Combine(ExeFolder, "WebContent") + " on port " + port + ". Press Enter to stop.", banner);
            using (HttpClient client = new HttpClient())
            {
                string page = await client.GetStringAsync("http://localhost:" + port + "/");
                Assert.Equal(File.ReadAllText(Path.Combine(ExeFolder, "WebContent", "index.html")), page);
            }
            Stop(krento);
        }

        [Fact]
        public void ContentTypesAreFixedForWebFilesAndEmptyForUnknownOnes()
        {
            // The upper-case "a.HTML" shows that extensions are matched without regard to case; an
            // unknown extension yields an empty string rather than a fallback type.
            Assert.Equal("text/html", EmbeddedHttpServer.GetContentType("a.HTML"));
            Assert.Equal("text/css", EmbeddedHttpServer.GetContentType("a.css"));
            Assert.Equal("image/png", EmbeddedHttpServer.GetContentType("a.png"));
            Assert.Equal("image/jpeg", EmbeddedHttpServer.GetContentType("a.jpg"));
            Assert.Equal("text/javascript", EmbeddedHttpServer.GetContentType("a.js"));
            Assert.Equal("image/x-win-bitmap", EmbeddedHttpServer.GetContentType("a.cur"));
            Assert.Equal(string.Empty, EmbeddedHttpServer.GetContentType("a.unknown"));
        }
    }
}
