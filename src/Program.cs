/*
 * Reads appsettings.json from the working directory, copies its printer and label settings into
 * static fields on PrinterModule, then runs a self-hosted Nancy HTTP listener at the configured
 * Uri. All settings are assigned before the host starts. Depending on two flags, it then logs
 * either the first Zebra USB printer found or every printer, and serves until Enter is pressed.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Nancy.Hosting.Self;
using Zebra.Sdk.Printer.Discovery;
using System.Net.Http;

namespace ZebraHelper
{
    class Program
    {
        static void Main(string[] args)
        {
            // Read the JSON file.
            var settings = JObject.Parse(File.ReadAllText("appsettings.json"));

            // Get the Uri value.
            var uriValue = settings["Uri"]?.ToString();

            // Check if the Uri value is null or empty.
            if (string.IsNullOrEmpty(uriValue))
            {
                Console.WriteLine("Uri value is missing from appsettings.json. Exiting...");
                // Without a Uri nothing is hosted, so the program stops before any other setting
                // is read.
                return;
            }

            // A malformed value makes the Uri constructor throw, and nothing here catches it.
            var uri = new Uri(uriValue);

            // Get static variables.
            PrinterModule.printerAddress = settings["PrinterAddress"]?.ToString();
            PrinterModule.braceLetPrinterAddress = settings["BraceLetPrinterAddress"]?.ToString();
            // A missing or null key leaves the flag true, so discovery logging is on by default.
            PrinterModule.logDiscoveredPrinterAddress = settings["LogDiscoveredPrinterAddress"]?.ToObject<bool>() ?? true;
            PrinterModule.isZebraPrinter = settings["IsZebraPrinter"]?.ToObject<bool>() ?? true;

            var darknessFromSettings = settings["Darkness"]?.ToObject<int>() ?? 10;
            // Clamps darkness to 0..30, for example 45 becomes 30 and -5 becomes 0; a missing key
            // gives 10.
            PrinterModule.localDarkness = darknessFromSettings < 0 ? 0 : (darknessFromSettings > 30 ? 30 : darknessFromSettings);

            // Get Margin values
            PrinterModule.localMarginLeft = settings["MarginLeft"]?.ToObject<int>() ?? 0;
            PrinterModule.localMarginTop = settings["MarginTop"]?.ToObject<int>() ?? 0;

            // Get Forward Printers Target URI
            PrinterModule.forwardToIP = settings["ForwardToIP"]?.ToString() ?? "";

            // Get final label setup
            PrinterModule.spaceAfterBarcode = settings["SpaceAfterBarcode"]?.ToObject<int>() ?? 0;


            var humanReadableToken = settings["HumanReadableEnabled"];
            // Only a real JSON boolean is used here, so a string such as "false" falls back to
            // true instead of being converted.
            if (humanReadableToken != null && humanReadableToken.Type == JTokenType.Boolean)
            {
                PrinterModule.humanReadableEnabled = (bool)humanReadableToken;
            }
            else
            {
                PrinterModule.humanReadableEnabled = true; // Default value.
            }

            var hostConfigs = new HostConfiguration();
            // Nancy will not create URL reservations itself, so the address must already be
            // allowed for listening.
            hostConfigs.UrlReservations = new UrlReservations()
            {
                CreateAutomatically = false
            };

            // Leaving this block disposes the host, which stops it.
            using (var host = new NancyHost(hostConfigs, uri))
            {
                host.Start();
                Console.WriteLine($"Listening on {uri}. Press Enter to stop.");
                if (PrinterModule.logDiscoveredPrinterAddress)
                {
                    if (PrinterModule.isZebraPrinter)
                    {
                        Console.WriteLine("Listing zebra printers...");
                        try
                        {
                            foreach (DiscoveredUsbPrinter printer in Zebra.Sdk.Printer.Discovery.UsbDiscoverer.GetZebraUsbPrinters(new ZebraPrinterFilter()))
                            {
                                Console.WriteLine("PrinterUID: " + printer.Address);
                                // Only the first USB printer found is logged.
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("An error occurred while discovering printers: " + ex.Message);
                        }
                    }
                    else
                    {
                        Console.WriteLine("Listing all printers...");
                        OtherPrinterUtility.ListAllPrinters();
                    }
                }
                // Blocks the main thread while the host keeps serving requests.
                Console.ReadLine();
            }
        }
    }

}
