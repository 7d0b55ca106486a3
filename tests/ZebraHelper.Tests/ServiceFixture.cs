/*
 * Starts the program inside the test process by invoking its entry point on a background thread.
 * Before that, it writes the settings and empty printer files into a fresh temporary folder, makes
 * that folder the current directory and replaces console input. The constructor then polls the
 * HTTP endpoint until it answers. Tests reach the program over HTTP through the helpers, and
 * through PrinterModule's static fields, which Reset puts back.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;
using ZebraHelper;

namespace ZebraHelper.Tests
{
    /// <summary>
    /// The program as Main starts it, in a folder of its own with the appsettings.json written
    /// here: the settings are static fields, so one instance serves every test.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "zebrahelper-" + Guid.NewGuid().ToString("N"));
        public readonly string BaseUri = "http://localhost:" + FreePort();
        public readonly HttpClient Client = new HttpClient();

        public ServiceFixture()
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(ZebraPrinter, "");
            File.WriteAllText(BraceletPrinter, "");
            File.WriteAllText(Path.Combine(Folder, "appsettings.json"), new JObject
            {
                ["Uri"] = BaseUri,
                ["PrinterDpi"] = 203,
                ["PrinterAddress"] = ZebraPrinter,
                ["BraceLetPrinterAddress"] = BraceletPrinter,
                ["LogDiscoveredPrinterAddress"] = false,
                ["MarginLeft"] = 5,
                ["MarginTop"] = 7,
                ["SpaceAfterBarcode"] = 10
            }.ToString());
            // Relative paths resolve here, which is where the tests look for the appsettings.json
            // written above and for ZPLCommandLog.txt.
            Environment.CurrentDirectory = Folder;
            // Console.ReadLine then blocks forever instead of returning at end of input.
            Console.SetIn(new BlockingReader());
            // A background thread does not keep the test process alive once the tests finish.
            new Thread(() => typeof(PrinterModule).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] })) { IsBackground = true }.Start();
            // Up to 100 tries 100 ms apart, about ten seconds; if the service never answers, the
            // constructor returns anyway.
            for (int i = 0; i < 100 && !Answers(); i++)
            {
                Thread.Sleep(100);
            }
        }

        public string ZebraPrinter => Path.Combine(Folder, "zebra.prn");
        public string BraceletPrinter => Path.Combine(Folder, "bracelet.prn");

        /// <summary>Puts back the settings and margins that a test may have changed.</summary>
        public void Reset()
        {
            // The program runs in this process, so these assignments take effect on its next
            // request.
            PrinterModule.printerAddress = ZebraPrinter;
            PrinterModule.braceLetPrinterAddress = BraceletPrinter;
            PrinterModule.isZebraPrinter = true;
            PrinterModule.forwardToIP = "";
            Get("/label/setMargins/0/0");
        }

        /// <summary>Reads what a printer's file holds and empties it.</summary>
        public static string Take(string printerFile)
        {
            string printed = File.ReadAllText(printerFile);
            File.WriteAllText(printerFile, "");
            return printed;
        }

        /// <summary>Ends the label and answers the ZPL that the Zebra printer received.</summary>
        public string Print(string guid)
        {
            // Emptying first leaves only this end call's output in the file.
            Take(ZebraPrinter);
            Assert.Equal("success", (string)GetJson($"/label/{guid}/end")["status"]);
            return Take(ZebraPrinter);
        }

        public JObject PostRaw(string body) =>
            JObject.Parse(Client.PostAsync(BaseUri + "/printer/sendRawCommand", new StringContent(body)).Result.Content.ReadAsStringAsync().Result);

        public static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port, read back before the listener
            // stops.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public string Get(string path) => Client.GetStringAsync(BaseUri + path).Result;

        public JObject GetJson(string path) => JObject.Parse(Get(path));

        public string CreateLabel() => (string)GetJson("/label/create/50/30")["guid"];

        /// <summary>
        /// True once a request completes with a success status; a refused connection or an error
        /// status surfaces through .Result as an AggregateException.
        /// </summary>
        private bool Answers()
        {
            try
            {
                Get("/label/create/x/1");
                return true;
            }
            catch (AggregateException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            Client.Dispose();
        }

        private class BlockingReader : TextReader
        {
            public override string ReadLine()
            {
                Thread.Sleep(Timeout.Infinite);
                return null;
            }
        }
    }

    /// <summary>
    /// Binds the "service" name to ServiceFixture, so xUnit creates one instance for every class in
    /// the collection.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
