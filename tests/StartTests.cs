/*
 * Tests start the browser program through RunningProgram with command-line options and check its
 * text output, exit code and files for each option's effect. Each test wraps the program in a
 * using block so it is disposed before the test ends. The download test also runs a local
 * HttpListener that answers one request.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace Welvivel.Browser.Tests {
    public class StartTests {
        [Theory]
        [InlineData("German", "locale de,")]
        [InlineData("NoSuchLanguage", "locale en-US,")]
        public void Language_option_sets_the_browser_locale(string language, string expected) {
            using (var program = new RunningProgram("--url=file:///dev/null", $"--language={language}")) {
                Assert.Contains(expected, program.Output);
            }
        }

        [Fact]
        public void Debug_and_disableCache_reach_the_browser_and_the_cache_folder_goes_at_exit() {
            // A fresh Guid names a folder that does not exist yet, so the check below shows the
            // program created it.
            var cache = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            using (var program = new RunningProgram("--url=file:///dev/null", "--debug=1", "--disableCache=1", $"--cacheFolder={cache}")) {
                Assert.True(Directory.Exists(cache));
                Assert.True(program.WaitFor("ClearBrowserCacheAsync"));
                Assert.True(program.WaitFor("ShowDevTools"));
                Assert.Contains("remote debugging port 33333", program.Output);
                Assert.Contains("--disable-application-cache=1", program.Output);
                Assert.True(program.EndParent());
                Assert.Equal(0, program.ExitCode);
            }
            // This runs after the using block has disposed the program, so it checks that the
            // cache folder was removed at exit.
            Assert.False(Directory.Exists(cache));
        }

        [Fact]
        public void A_url_that_fails_to_load_shows_the_error_page() {
            using (var program = new RunningProgram("--url=file:///no/such/page.html")) {
                Assert.True(program.WaitFor("<html><body><h2>Failed to load URL file:///no/such/page.html with error"));
                Assert.Contains("(FileNotFound).</h2>", program.Output);
            }
        }

        [Fact]
        public void A_download_continues_under_its_suggested_name_with_a_dialog() {
            var listener = new HttpListener();
            // The port must match the URL passed to the program below.
            listener.Prefixes.Add("http://127.0.0.1:18391/");
            listener.Start();
            try {
                // The handler serves exactly one request and then ends; the attachment header with
                // a filename makes the response a download.
                Task.Run(() => {
                    var context = listener.GetContext();
                    context.Response.AddHeader("Content-Disposition", "attachment; filename=\"report.txt\"");
                    var body = System.Text.Encoding.UTF8.GetBytes("report body");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                });
                using (var program = new RunningProgram("--url=http://127.0.0.1:18391/report")) {
                    Assert.True(program.WaitFor("showDialog: True"));
                    // The file is expected in the program's folder under the name given in the
                    // header.
                    Assert.Equal("report body", File.ReadAllText(Path.Combine(program.Folder, "report.txt")));
                }
            }
            finally {
                // Stopping in finally frees the port even when an assertion fails.
                listener.Stop();
            }
        }

        [Fact]
        public void A_mailto_navigation_is_cancelled() {
            using (var program = new RunningProgram("--url=mailto:someone@example.com")) {
                Assert.True(program.WaitFor("Navigation cancelled: mailto:someone@example.com"));
                // Both checks show the navigation was stopped before any page load or error page.
                Assert.DoesNotContain("BrowserAddressChanged", program.Output);
                Assert.DoesNotContain("Failed to load", program.Output);
            }
        }
    }
}
