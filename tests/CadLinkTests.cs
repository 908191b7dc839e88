/*
 * Runs Welvivel.Browser.exe as its own process and plays the CAD against it, with a CadWindow
 * socket under a random handle and the program's named pipe under a fresh bridge name. The
 * constructor starts the program and waits for its first window message, the connect, whose
 * param.handle is where every Reply is sent. Tests write requests into the pipe, read what the
 * program sends to the CAD window, answer as WM_COPYDATA, and check the program's printed output,
 * or drive its window through X.
 */
using System;
using System.IO;
using System.IO.Pipes;
using Cad;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Welvivel.Browser.Tests {
    /// <summary>
    /// The test plays the CAD: a window of the user32 stand-in's and the program's pipe.
    /// </summary>
    public sealed class CadLinkTests : IDisposable {
        /// <summary>
        /// A new bridge name for each test, so a pipe left over from an earlier run can't answer
        /// this one.
        /// </summary>
        private readonly string bridgeName = "TestBridge_" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Handles from 1,000,000 up give the socket path /tmp/user32-{handle}.sock; CadWindow
        /// deletes any old file at that path before binding.
        /// </summary>
        private readonly CadWindow cad = new CadWindow(new Random().Next(1000000, int.MaxValue));
        private readonly RunningProgram program;
        private readonly JObject connect;

        public CadLinkTests() {
            // PagePath is set by its initializer before this body runs, and the file must exist
            // before the program loads it from --url.
            File.WriteAllText(PagePath, "first page");
            program = new RunningProgram($"--handle={cad.Handle}", $"--bridgeName={bridgeName}", $"--url=file://{PagePath}");
            // Receive gives null after 10 seconds without a message, and parsing null then throws,
            // so the test fails in construction.
            connect = JObject.Parse(cad.Receive(10000));
        }

        private string PagePath { get; } = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");

        /// <summary>
        /// Each call opens a new client connection; AutoFlush sends each WriteLine at once, one
        /// request per line.
        /// </summary>
        private StreamWriter ConnectPipe() {
            var pipe = new NamedPipeClientStream(".", bridgeName, PipeDirection.Out);
            pipe.Connect(10000);
            return new StreamWriter(pipe) { AutoFlush = true };
        }

        /// <summary>
        /// Formatting.None keeps each request on one line, so one WriteLine carries exactly one
        /// request.
        /// </summary>
        private static string Request(string target, string type, string requestString) =>
            new JObject { ["Id"] = Guid.NewGuid(), ["Target"] = target, ["Type"] = type, ["RequestString"] = requestString }.ToString(Newtonsoft.Json.Formatting.None);

        /// <summary>
        /// Traced from the tests: status 0 reaches onSuccess(response), 1 reaches
        /// onFailure(errorCode, errorMessage) and 2 reaches onProgress(progress); dwData is the id
        /// registered for the bridge name.
        /// </summary>
        private void Reply(Guid id, int status, string response = null, int progress = 0, int errorCode = 0, string errorMessage = null) {
            var reply = new JObject { ["Id"] = id, ["Status"] = status, ["Progress"] = progress, ["Response"] = response, ["ErrorCode"] = errorCode, ["ErrorMessage"] = errorMessage };
            cad.Send((long)connect["param"]["handle"], CadWindow.RegisterWindowMessage(bridgeName), reply.ToString());
        }

        [Fact]
        public void JavaScript_requests_run_their_page_function_with_the_data_as_a_literal() {
            using (var pipe = ConnectPipe()) {
                pipe.WriteLine(Request("JavaScript", "SetUnits", "{bad"));
                pipe.WriteLine(Request("JavaScript", "SelectionChanged", " [ 1, \"two\" ] "));
                Assert.True(program.WaitFor("globalThis.selectionChanged([1,\"two\"])"));
                Assert.Contains("Invalid request data for message type SetUnits", program.Output);
                Assert.DoesNotContain("setUnitFunction", program.Output);
            }
        }

        [Fact]
        public void Browser_requests_load_a_url_and_reload() {
            var second = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            File.WriteAllText(second, "second page");
            using (var pipe = ConnectPipe()) {
                pipe.WriteLine(Request("Browser", "LoadUrl", new JObject { ["Url"] = "file://" + second }.ToString()));
                Assert.True(program.WaitFor("BrowserAddressChanged: file://" + second));
                pipe.WriteLine(Request("Browser", "Reload", null));
                // WaitFor counts occurrences, so times: 2 means the reload changed the address a
                // second time.
                Assert.True(program.WaitFor("BrowserAddressChanged: file://" + second, times: 2));
            }
        }

        [Fact]
        public void A_page_request_reaches_the_cad_and_its_replies_reach_the_page_callbacks() {
            // Typed through X into the console line, this calls the bound applicationBridge object
            // with the text.
            program.Type("applicationBridge.request(\"select wall\")");
            var command = JObject.Parse(cad.Receive(10000));
            Assert.Equal("command", (string)command["request"]);
            Assert.Equal("select wall", (string)command["command"]);
            var id = (Guid)command["id"];

            // The reply with an unknown id must be dropped; progress and failure are sent before
            // success, so once success is printed they should already be in the output.
            Reply(Guid.NewGuid(), 0, response: "not for this page");
            Reply(id, 2, progress: 40);
            Reply(id, 1, errorCode: 7, errorMessage: "no wall");
            Reply(id, 0, response: "wall 12");
            Assert.True(program.WaitFor("onSuccess(wall 12)"));
            Assert.Contains("onProgress(40)", program.Output);
            Assert.Contains("onFailure(7, no wall)", program.Output);
            Assert.DoesNotContain("not for this page", program.Output);
        }

        [Fact]
        public void Connect_comes_when_shown_and_a_user_close_asks_the_cad_and_keeps_the_pipe() {
            Assert.Equal("connect", (string)connect["request"]);
            Assert.NotEqual(0, long.Parse((string)connect["param"]["handle"]));
            using (var pipe = ConnectPipe()) {
                // WM_DELETE_WINDOW must send close with the same handle as connect, leave the
                // process running and keep the pipe serving.
                program.UserClose();
                var close = JObject.Parse(cad.Receive(10000));
                Assert.Equal("close", (string)close["request"]);
                Assert.Equal(connect["param"]["handle"], close["param"]["handle"]);
                pipe.WriteLine(Request("JavaScript", "SetUnits", "1"));
                pipe.WriteLine(Request("JavaScript", "ElementChanged", "2"));
                Assert.True(program.WaitFor("globalThis.elementChanged(2)"));
                Assert.False(program.HasExited);
            }
        }

        [Fact]
        public void After_the_cad_closes_its_end_or_sends_a_bad_line_a_new_client_connects() {
            // Three clients in turn: one that closes after a line, one that sends a line that
            // isn't JSON, and a third that must still be served.
            using (var pipe = ConnectPipe()) {
                pipe.WriteLine(Request("JavaScript", "SetUnits", "1"));
            }
            using (var pipe = ConnectPipe()) {
                pipe.WriteLine("not a request");
                Assert.True(program.WaitFor("Exception ERROR"));
            }
            using (var pipe = ConnectPipe()) {
                pipe.WriteLine(Request("JavaScript", "ElementChanged", "2"));
                Assert.True(program.WaitFor("globalThis.elementChanged(2)"));
            }
        }

        [Fact]
        public void The_window_closes_when_the_parent_ends() {
            // Killing the sleep parent should end the program within 10 seconds with exit code 0.
            Assert.True(program.EndParent());
            Assert.Equal(0, program.ExitCode);
        }

        public void Dispose() {
            // The program ends first, then the CAD socket and its file go.
            program.Dispose();
            cad.Dispose();
        }
    }
}
