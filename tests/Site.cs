/*
 * Starts the site through bash and start.sh, writes a small PDF under App_Data for the download
 * tests, and then polls Downloader.aspx once a second until it answers "No File Specified", which
 * means the site is up. Tests use the shared Http client, and Dispose stops the processes and
 * removes the file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;

namespace LorvoFen.Tests
{
    /// <summary>
    /// Starts the site with start.sh, as the README does, and stops all that it started afterwards.
    /// </summary>
    public class Site : IDisposable
    {
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        public static readonly string TestFile = Path.Combine(Root, "src/Brother/App_Data/test.pdf");
        /// <summary>
        /// Requests go to port 8085, keep no cookies, and may take up to two minutes.
        /// </summary>
        public readonly HttpClient Http = new HttpClient(new HttpClientHandler { UseCookies = false }) { BaseAddress = new Uri("http://127.0.0.1:8085/"), Timeout = TimeSpan.FromMinutes(2) };
        private readonly Process start = Process.Start("bash", Path.Combine(Root, "start.sh"));

        public Site()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(TestFile));
            File.WriteAllText(TestFile, "%PDF-1.4 test file");
            // The loop gives up after 300 tries, or as soon as start.sh exits.
            for (int i = 0; i < 300 && !start.HasExited; i++)
            {
                try
                {
                    // Result wraps failures such as a refused connection in an AggregateException,
                    // so the catch below just retries.
                    if (Http.GetStringAsync("Downloader.aspx").Result == "No File Specified")
                    {
                        return;
                    }
                }
                catch (AggregateException)
                {
                }
                Thread.Sleep(1000);
            }
            // A constructor that throws leaves no instance for anyone to dispose, so it cleans up
            // here itself.
            Dispose();
            throw new TimeoutException("The site did not start.");
        }

        public void Dispose()
        {
            // Killing the whole tree also stops the processes that start.sh launched, not just
            // bash.
            start.Kill(true);
            File.Delete(TestFile);
        }
    }
}
