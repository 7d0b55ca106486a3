/*
 * Reaches printers through the Windows print spooler by calling winspool.drv. ListAllPrinters
 * writes the names of local and connected printers to the console. RawDataToPrinter hands a byte
 * array to one named printer as a single RAW document, which the spooler passes to the device
 * without rendering it through the driver. The native calls are bound to their ANSI entry points,
 * so names and strings are marshalled as single-byte text. Each method frees the unmanaged memory
 * it allocates in a finally block, and no state is kept between calls.
 */
using System;
using System.Runtime.InteropServices;

namespace ZebraHelper
{
    /// <summary>
    /// Printers that are not Zebra USB printers, reached through the Windows print spooler.
    /// </summary>
    public static class OtherPrinterUtility
    {
        /// <summary>
        /// ORed together, these two enumeration flags ask for the printers installed on this
        /// machine and the printers connected from other servers.
        /// </summary>
        private const int PRINTER_ENUM_LOCAL = 2;
        private const int PRINTER_ENUM_CONNECTIONS = 4;

        /// <summary>
        /// Passed to StartDocPrinter at level 1, so its fields must keep the DOC_INFO_1 order. It
        /// is a class so that the marshaller passes it as the pointer the native call expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class DOCINFOA
        {
            [MarshalAs(UnmanagedType.LPStr)] public string pDocName;
            [MarshalAs(UnmanagedType.LPStr)] public string pOutputFile;
            [MarshalAs(UnmanagedType.LPStr)] public string pDataType;
        }

        /// <summary>
        /// Mirrors the level 4 record that EnumPrinters fills in. Its marshalled size is the stride
        /// between records in ListAllPrinters, so the field order and types must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct PRINTER_INFO_4
        {
            [MarshalAs(UnmanagedType.LPStr)] public string pPrinterName;
            [MarshalAs(UnmanagedType.LPStr)] public string pServerName;
            public uint Attributes;
        }

        [DllImport("winspool.drv", EntryPoint = "EnumPrintersA", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern bool EnumPrinters(int flags, string name, int level, IntPtr pPrinterEnum, int cbBuf, out int pcbNeeded, out int pcReturned);

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern bool OpenPrinter(string szPrinter, out IntPtr hPrinter, IntPtr pd);

        [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern bool StartDocPrinter(IntPtr hPrinter, int level, [In] DOCINFOA di);

        [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, int dwCount, out int dwWritten);

        /// <summary>Writes the name of each installed printer to the console, one a line.</summary>
        public static void ListAllPrinters()
        {
            int flags = PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS;
            // This first call has no buffer and only asks for a size. It fails, but sets needed to
            // the bytes that the records and their strings take.
            EnumPrinters(flags, null, 4, IntPtr.Zero, 0, out int needed, out int returned);
            // Zero means there is nothing to list, or the size query failed outright, so nothing
            // is allocated or printed.
            if (needed == 0)
            {
                return;
            }

            // The spooler puts the records at the front of this buffer and the strings they point
            // to after them, so the buffer must outlive every read below.
            IntPtr buffer = Marshal.AllocHGlobal(needed);
            try
            {
                if (!EnumPrinters(flags, null, 4, buffer, needed, out needed, out returned))
                {
                    Console.WriteLine("Could not list the printers: error " + Marshal.GetLastWin32Error());
                    return;
                }

                int size = Marshal.SizeOf(typeof(PRINTER_INFO_4));
                for (int i = 0; i < returned; i++)
                {
                    // Records lie back to back. In a 64-bit process each takes 24 bytes (two
                    // 8-byte pointers and a 4-byte uint, padded), so record 2 starts at offset 48.
                    // Its name is copied into a managed string here, before the buffer is freed.
                    var info = (PRINTER_INFO_4)Marshal.PtrToStructure(buffer + i * size, typeof(PRINTER_INFO_4));
                    Console.WriteLine(info.pPrinterName);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Sends the bytes to the printer as one RAW document. True only when every byte was
        /// written; false when the printer can't be opened or a step fails.
        /// </summary>
        public static bool RawDataToPrinter(string printerName, byte[] data)
        {
            // When the open fails, nothing has been allocated yet, so the method returns before
            // the finally block, which would otherwise close a handle that was never opened.
            if (!OpenPrinter(printerName, out IntPtr printer, IntPtr.Zero))
            {
                return false;
            }

            bool success = false;
            // WritePrinter takes a pointer to unmanaged memory, so the bytes are copied here. The
            // finally block frees the copy even if a later step throws.
            IntPtr bytes = Marshal.AllocCoTaskMem(data.Length);
            try
            {
                Marshal.Copy(data, 0, bytes, data.Length);
                // With the RAW data type, the spooler sends the bytes to the printer untouched.
                // Because pOutputFile is left null, they go to the printer port rather than to a
                // file.
                var doc = new DOCINFOA { pDocName = "ZebraHelper RAW document", pDataType = "RAW" };
                // The nesting keeps the order the spooler requires: document, then page, then
                // write. Each End call is made only after its matching Start succeeded.
                if (StartDocPrinter(printer, 1, doc))
                {
                    if (StartPagePrinter(printer))
                    {
                        // A short write, where written is less than the length, counts as a
                        // failure even when WritePrinter returns true.
                        success = WritePrinter(printer, bytes, data.Length, out int written) && written == data.Length;
                        EndPagePrinter(printer);
                    }
                    EndDocPrinter(printer);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(bytes);
                // Runs on every path once the printer has been opened, including when a step fails
                // or throws.
                ClosePrinter(printer);
            }
            return success;
        }
    }
}
