/*
 * Runs a local HttpListener on a free loopback port that serves one path with 200 and answers
 * everything else with 404. It checks that NetDownload saves the body under the name
 * GetSafeSavePath builds and answers null for a missing file.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Syvatia.Plugin.Tests
{
    public class NetDownloadTests
    {
        [Fact]
        public async Task AServedFileIsSavedUnderTheSafeNameAndAFailedDownloadAnswersNull()
        {
            // Port 0 makes the OS pick a free port. The probe is stopped at once so HttpListener
            // can bind that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string prefix = "http://127.0.0.1:" + port + "/";
            byte[] content = Encoding.ASCII.GetBytes("dashboard");
            // The slash in the wanted name becomes an underscore, as the file-name check below
            // confirms.
            string savePath = NetDownload.GetSafeSavePath("GT v1.2 (test)/1.simhubdash");

            using (HttpListener server = new HttpListener())
            {
                server.Prefixes.Add(prefix);
                server.Start();
                Task serving = Task.Run(async () =>
                {
                    // The server answers exactly two requests, one for each download below.
                    for (int i = 0; i < 2; i++)
                    {
                        HttpListenerContext context = await server.GetContextAsync();
                        // The download must percent-encode the space in the URL, or the request
                        // would get 404.
                        context.Response.StatusCode = context.Request.Url.AbsolutePath == "/file/SYVATIA%20GT%20v1.2.simhubdash" ? 200 : 404;
                        if (context.Response.StatusCode == 200)
                        {
                            context.Response.OutputStream.Write(content, 0, content.Length);
                        }
                        context.Response.Close();
                    }
                });

                string saved = await NetDownload.DownloadFileAsync(prefix + "file/SYVATIA GT v1.2.simhubdash", savePath);
                string missing = await NetDownload.DownloadFileAsync(prefix + "file/missing.simhubdash", NetDownload.GetSafeSavePath("missing.simhubdash"));
                // Awaiting the server after both downloads makes sure it answered both before the
                // asserts run.
                await serving;

                Assert.Equal(savePath, saved);
                Assert.Equal("GT v1.2 (test)_1.simhubdash", Path.GetFileName(savePath));
                Assert.Equal(content, File.ReadAllBytes(savePath));
                // A 404 response makes the download answer null and not a path.
                Assert.Null(missing);
            }
            File.Delete(savePath);
        }
    }
}
