// Stand-in for the USB discovery part of Zebra's printer SDK, which no registry here serves: it
// lists Linux's USB printer device files (/dev/usb/lp*) as the discovered printers.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Zebra.Sdk.Printer.Discovery
{
    public interface DiscoveredPrinterFilter
    {
    }

    public class ZebraPrinterFilter : DiscoveredPrinterFilter
    {
    }

    public class DiscoveredUsbPrinter
    {
        public DiscoveredUsbPrinter(string address)
        {
            Address = address;
        }

        public string Address { get; }
    }

    public static class UsbDiscoverer
    {
        private const string UsbDeviceFolder = "/dev/usb";

        public static List<DiscoveredUsbPrinter> GetZebraUsbPrinters(DiscoveredPrinterFilter filter)
        {
            if (!Directory.Exists(UsbDeviceFolder))
            {
                return new List<DiscoveredUsbPrinter>();
            }
            return Directory.GetFiles(UsbDeviceFolder, "lp*").OrderBy(path => path)
                .Select(path => new DiscoveredUsbPrinter(path)).ToList();
        }
    }
}
