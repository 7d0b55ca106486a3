/*
 * Drives the label service over HTTP and checks the JSON answers and what lands in the files that
 * stand for printers. PrintingTests shares one in-process ServiceFixture and sets PrinterModule's
 * static fields directly, relying on Reset before each test to undo them. StartupTests instead
 * launches the built program through ProgramProcess, so its settings come only from the
 * appsettings.json it writes.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ZebraHelper.Tests
{
    /// <summary>
    /// Joining the "service" collection hands this class the single ServiceFixture and keeps these
    /// tests from running in parallel, which matters because they all change the same static
    /// printer settings.
    /// </summary>
    [Collection("service")]
    public class PrintingTests
    {
        private readonly ServiceFixture service;

        public PrintingTests(ServiceFixture service)
        {
            this.service = service;
            // xUnit creates a new instance for each test, so every test starts with the fixture's
            // printer addresses, Zebra mode and margins.
            service.Reset();
        }

        /// <summary>
        /// Creates an empty file named after the printer under the fixture's printers folder and
        /// returns its path, so a test can read what a print sent to that printer.
        /// </summary>
        private string Spooler(string printer)
        {
            string folder = Path.Combine(service.Folder, "printers");
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, printer);
            File.WriteAllText(file, "");
            return file;
        }

        [Fact]
        public void EndPrintsTheFramedLabelOnTheZebraPrinterAndLogsIt()
        {
            string guid = service.CreateLabel();
            service.Get($"/label/{guid}/setCopies/2");
            service.Get($"/label/{guid}/printText?text=Hi");

            string printed = service.Print(guid);

            // setCopies/2 is expected as ^PQ2, and the text as an ^FD field.
            string zpl = "^XA^LL239^PW399~SD10^FO5,7^A,0,0^FH^FDHi^FS^PQ2^XZ";
            Assert.Equal(zpl, printed);
            Assert.EndsWith(zpl + System.Environment.NewLine, File.ReadAllText(Path.Combine(service.Folder, "ZPLCommandLog.txt")));
            // A second end on the same label reports it as not found, so a successful print
            // removes the label.
            Assert.EndsWith("not found.", (string)service.GetJson($"/label/{guid}/end")["message"]);
        }

        [Fact]
        public void EndOnAMissingZebraPrinterFailsAndKeepsTheLabel()
        {
            string guid = service.CreateLabel();
            // Points the Zebra printer at a file that was never created, so the print fails.
            PrinterModule.printerAddress = Path.Combine(service.Folder, "unplugged.prn");

            var failed = service.GetJson($"/label/{guid}/end");

            Assert.Equal("fail", (string)failed["status"]);
            Assert.StartsWith("An error occurred while printing the label", (string)failed["message"]);
            // The failure clears the address; once it is restored, the label that failed can still
            // be printed.
            Assert.Null(PrinterModule.printerAddress);
            PrinterModule.printerAddress = service.ZebraPrinter;
            Assert.StartsWith("^XA^LL239^PW399", service.Print(guid));
        }

        [Fact]
        public void OtherPrintersGetLabelsAndRawCommandsThroughTheSpoolerAndAFailedPrintKeepsThePrinter()
        {
            // In non-Zebra mode the addresses are printer names, each backed here by a Spooler
            // file.
            PrinterModule.isZebraPrinter = false;
            PrinterModule.printerAddress = "Office";
            PrinterModule.braceLetPrinterAddress = "Bracelet";
            string office = Spooler("Office"), bracelet = Spooler("Bracelet");

            Assert.Equal("success", (string)service.GetJson($"/label/{service.CreateLabel()}/end")["status"]);
            Assert.Equal("success", (string)service.PostRaw("{\"command\": \"^XA^FDraw^FS^XZ\"}")["status"]);
            Assert.Equal("^XA^LL239^PW399~SD10^XZ", File.ReadAllText(office));
            Assert.Equal("^XA^FDraw^FS^XZ", File.ReadAllText(bracelet));

            // With Office's file gone and a bracelet printer that has no file, both the label
            // print and the raw command are expected to fail.
            File.Delete(office);
            PrinterModule.braceLetPrinterAddress = "Nowhere";
            string guid = service.CreateLabel();
            Assert.StartsWith("An error occurred while printing the label", (string)service.GetJson($"/label/{guid}/end")["message"]);
            Assert.Equal("Failed to send command to non-Zebra printer.", (string)service.PostRaw("{\"command\": \"^XA^XZ\"}")["message"]);
            // Recreating only the file, without setting printerAddress again, lets the kept label
            // print, which shows the failed print left the address in place.
            Spooler("Office");
            Assert.Equal("success", (string)service.GetJson($"/label/{guid}/end")["status"]);
        }

        [Fact]
        public void SendRawCommandWritesTheCommandToTheBraceletPrinter()
        {
            ServiceFixture.Take(service.BraceletPrinter);

            var sent = service.PostRaw("{\"command\": \"^XA^FDband^FS^XZ\"}");

            Assert.Equal("success", (string)sent["status"]);
            Assert.Equal("^XA^FDband^FS^XZ", ServiceFixture.Take(service.BraceletPrinter));
        }

        [Fact]
        public void SendRawCommandRefusesAnEmptyCommandAndABodyThatIsNotJson()
        {
            Assert.Equal("No command provided.", (string)service.PostRaw("{\"command\": \"\"}")["message"]);
            Assert.Equal("No command provided.", (string)service.PostRaw("{}")["message"]);
            Assert.StartsWith("Error processing request: ", (string)service.PostRaw("not json")["message"]);
            // None of the three refused requests may write anything to the bracelet printer.
            Assert.Equal("", File.ReadAllText(service.BraceletPrinter));
        }
    }

    /// <summary>
    /// Not in the service collection; each test runs the program as a separate process, leaving
    /// PrinterModule's static fields untouched.
    /// </summary>
    public class StartupTests
    {
        [Fact]
        public void StartListsEveryPrinterAndClampsTheDarkness()
        {
            // A unique folder holding two empty printer files, handed to the process as
            // WINSPOOL_DIR.
            string printers = Path.Combine(Path.GetTempPath(), "zebrahelper-printers-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(printers);
            File.WriteAllText(Path.Combine(printers, "Front desk"), "");
            File.WriteAllText(Path.Combine(printers, "Warehouse"), "");
            string uri = "http://localhost:" + ServiceFixture.FreePort();
            var settings = new JObject { ["Uri"] = uri, ["PrinterDpi"] = 203, ["IsZebraPrinter"] = false, ["Darkness"] = 45, ["PrinterAddress"] = "Warehouse" };

            using (var program = new ProgramProcess(settings, printers))
            using (var client = new System.Net.Http.HttpClient())
            {
                string output = program.WaitForOutput("Front desk", "Warehouse");
                Assert.Contains("Listening on " + uri, output);
                Assert.Contains("Front desk" + System.Environment.NewLine, output);
                Assert.Contains("Warehouse" + System.Environment.NewLine, output);

                string guid = (string)JObject.Parse(client.GetStringAsync(uri + "/label/create/50/30").Result)["guid"];
                client.GetStringAsync(uri + $"/label/{guid}/end").Wait();
                // Darkness 45 must come out as ~SD30, and with IsZebraPrinter false the label goes
                // to the Warehouse file.
                Assert.Equal("^XA^LL239^PW399~SD30^XZ", File.ReadAllText(Path.Combine(printers, "Warehouse")));
            }
        }

        [Fact]
        public void StartWithoutUriExits()
        {
            using (var program = new ProgramProcess(new JObject { ["PrinterDpi"] = 203 }))
            {
                Assert.Contains("Uri value is missing from appsettings.json. Exiting...", program.WaitForOutput("Uri value is missing"));
                Assert.True(program.Exited);
            }
        }
    }
}
