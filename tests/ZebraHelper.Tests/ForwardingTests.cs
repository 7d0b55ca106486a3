/*
 * Checks request forwarding and the CORS answers. One test starts a second instance of the
 * program, whose printers are files in its own folder, and points the module's static forwardToIP
 * at it. It then shows that label calls and raw commands land in that instance's files, while the
 * first instance's Zebra printer file stays empty. Another test forwards to a free port where
 * nothing listens and expects the forwarding error message. The last checks the OPTIONS preflight
 * headers and the allow-origin header on an ordinary GET. All three tests belong to the "service"
 * collection, so xUnit runs them one at a time.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ZebraHelper.Tests
{
    [Collection("service")]
    public class ForwardingTests
    {
        private readonly ServiceFixture service;

        public ForwardingTests(ServiceFixture service)
        {
            this.service = service;
            service.Reset();
        }

        [Fact]
        public void EveryCallIsHandedToTheOtherInstance()
        {
            string uri = "http://localhost:" + ServiceFixture.FreePort();
            using (var target = new ProgramProcess(new JObject
            {
                ["Uri"] = uri,
                ["PrinterDpi"] = 203,
                ["PrinterAddress"] = "label.prn",
                ["BraceLetPrinterAddress"] = "bracelet.prn",
                ["LogDiscoveredPrinterAddress"] = false
            }))
            {
                // The printer files are created empty so that the later reads hold only what the
                // second instance wrote.
                File.WriteAllText(Path.Combine(target.Folder, "label.prn"), "");
                File.WriteAllText(Path.Combine(target.Folder, "bracelet.prn"), "");
                // Waiting for the startup line keeps the forwarded calls from reaching a port that
                // is not listening yet.
                target.WaitForOutput("Listening on");
                // The field is static, so from here on every route of the first instance forwards
                // its request.
                PrinterModule.forwardToIP = uri;

                string guid = service.CreateLabel();
                Assert.Equal("success", (string)service.GetJson($"/label/{guid}/printTextLn?text=a%20b%5Ec")["status"]);
                Assert.Equal($"Label {guid} printed successfully.", (string)service.GetJson($"/label/{guid}/end")["message"]);
                Assert.Equal("success", (string)service.PostRaw("{\"command\": \"^XA^FDband^FS^XZ\"}")["result"]);

                // A 50 x 30 mm label at 203 dpi gives ^LL239 and ^PW399. The text 'a b^c' arrives
                // with its caret escaped to _5E.
                Assert.Equal("^XA^LL239^PW399~SD10^FO0,0^A,0,0^FH^FDa b_5Ec^FS^XZ", File.ReadAllText(Path.Combine(target.Folder, "label.prn")));
                Assert.Equal("^XA^FDband^FS^XZ", File.ReadAllText(Path.Combine(target.Folder, "bracelet.prn")));
                // An empty file shows that the first instance printed nothing itself.
                Assert.Equal("", File.ReadAllText(service.ZebraPrinter));
            }
        }

        [Fact]
        public void ForwardingToAnInstanceThatIsNotRunningFails()
        {
            // Nothing listens on a freshly freed port, so the forwarding call fails and the
            // service reports the error instead of the route's own answer.
            PrinterModule.forwardToIP = "http://localhost:" + ServiceFixture.FreePort();

            Assert.StartsWith("Error during forwarding: ", (string)service.GetJson("/label/create/50/30")["message"]);
            Assert.StartsWith("Error during forwarding: ", (string)service.PostRaw("{\"command\": \"^XA^XZ\"}")["message"]);
        }

        [Fact]
        public void CorsAnswers()
        {
            var options = service.Client.SendAsync(new HttpRequestMessage(HttpMethod.Options, service.BaseUri + "/printer/sendRawCommand")).Result;
            Assert.Equal(System.Net.HttpStatusCode.NoContent, options.StatusCode);
            Assert.Equal("GET, POST, OPTIONS", options.Headers.GetValues("Access-Control-Allow-Methods").Single());
            Assert.Equal("Accept, Content-Type, Origin", options.Headers.GetValues("Access-Control-Allow-Headers").Single());
            Assert.Equal("86400", options.Headers.GetValues("Access-Control-Max-Age").Single());

            var created = service.Client.GetAsync(service.BaseUri + "/label/create/50/30").Result;
            Assert.Equal("*", created.Headers.GetValues("Access-Control-Allow-Origin").Single());
        }
    }
}
