/*
 * Keeps printer settings as public static fields on the partial Nancy module, so every instance of
 * the module reads and writes one shared set of values.
 */
using System.Drawing.Imaging;
using System.Timers;
using Nancy;
using Zebra.Sdk.Comm;

namespace ZebraHelper
{
    public partial class PrinterModule : NancyModule
    {
        /// <summary>
        /// Being static, a value assigned during one request stays in place for later requests
        /// until it is assigned again or the process restarts.
        /// </summary>
        public static string printerAddress = null;
        public static string braceLetPrinterAddress = null;
        public static int localDarkness = 10;
        public static bool logDiscoveredPrinterAddress = true;
        public static bool humanReadableEnabled = true;
        public static bool isZebraPrinter = true;
        public static int localMarginLeft = 0;
        public static int localMarginTop = 0;
        public static int spaceAfterBarcode = 0;
        public static string base64String = "";
        public static string forwardToIP = "";
    }
}
