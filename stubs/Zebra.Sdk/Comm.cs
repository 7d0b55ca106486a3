// Stand-in for the connection part of Zebra's printer SDK, which no registry here serves: a USB
// printer is a device, so its connection writes to the printer's device file (or any file that
// stands at the address) instead.
using System.IO;

namespace Zebra.Sdk.Comm
{
    public interface Connection
    {
        void Open();
        void Write(byte[] data);
        void Close();
    }

    /// <summary>A USB printer reached through the file at its address, such as /dev/usb/lp0.</summary>
    public class UsbConnection : Connection
    {
        private readonly string address;
        private FileStream stream;

        public UsbConnection(string address)
        {
            this.address = address;
        }

        /// <summary>Opens the file at the address for writing; fails when nothing is there.</summary>
        public void Open()
        {
            stream = new FileStream(address, FileMode.Open, FileAccess.Write);
            if (stream.CanSeek)
            {
                stream.Seek(0, SeekOrigin.End);
            }
        }

        public void Write(byte[] data)
        {
            if (stream == null)
            {
                throw new IOException("The connection to " + address + " is not open.");
            }
            stream.Write(data, 0, data.Length);
            stream.Flush();
        }

        public void Close()
        {
            stream?.Dispose();
            stream = null;
        }
    }
}
