/*
 * Handles three HTTP routes: setting a stored label's copy count, turning a stored label into a
 * ZPL job and printing it, and sending a raw command taken from a JSON body. When forwardToIP is
 * set, each handler passes the request to another host instead of printing locally. Labels live in
 * the shared labels dictionary keyed by GUID. setCopies must run before end for its count to
 * apply, and end removes the label once it has printed. Printer addresses are cached in
 * printerAddress, which is filled by USB discovery only for Zebra printers, and in
 * braceLetPrinterAddress, which is filled by discovery whenever it is empty; later requests reuse
 * both.
 */
using Nancy;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Zebra.Sdk.Comm;
using Zebra.Sdk.Printer.Discovery;
using System.Drawing.Printing;
using Newtonsoft.Json.Linq;
using System.Net.Http;

namespace ZebraHelper
{
    public partial class PrinterModule : NancyModule
    {
        /// <summary>
        /// Stores a copy count on a pending label. PrintLabel reads the value later and turns any
        /// count above 1 into a ^PQ command.
        /// </summary>
        private object SetLabelCopies(dynamic parameters)
        {
            // Forwarding happens before any validation, so the remote host parses the GUID and the
            // count.
            if (!string.IsNullOrEmpty(forwardToIP))
            {
                return ForwardRequest("/label/{guid}/setCopies/{copies}", parameters, forwardToIP);
            }
            Guid guid;
            if (!Guid.TryParse(parameters.guid, out guid))
            {
                return Response.AsJson(new { status = "fail", message = "Invalid GUID." });
            }

            int copies;
            // Rejects non-numeric text and anything below 1. For example, "3" is accepted, while
            // "0", "-2" and "abc" all fail here.
            if (!int.TryParse(parameters.copies, out copies) || copies < 1)
            {
                return Response.AsJson(new { status = "fail", message = "Invalid number of copies. Please provide a numeric value greater than zero." });
            }

            Label label;
            if (labels.TryGetValue(guid, out label))
            {
                // The label object is changed in place in the dictionary, so the new count holds
                // until the label is printed and removed.
                label.Copies = copies;
                return Response.AsJson(new { status = "success", message = $"Number of copies set to {copies} for label {guid}" });
            }
            else
            {
                return Response.AsJson(new { status = "fail", message = $"Label with GUID {guid} not found." });
            }
        }


        /// <summary>
        /// Builds the ZPL job from the stored label and sends it. A Zebra printer gets it over a
        /// USB connection, and any other printer gets it as raw bytes through OtherPrinterUtility.
        /// </summary>
        private object PrintLabel(dynamic parameters)
        {
            if (!string.IsNullOrEmpty(forwardToIP))
            {
                return ForwardRequest("/label/{guid}/end", parameters, forwardToIP);
            }

            Guid guid;
            if (!Guid.TryParse(parameters.guid, out guid))
            {
                return Response.AsJson(new { status = "fail", message = "Invalid GUID." });
            }

            Label label;
            if (!labels.TryGetValue(guid, out label))
            {
                return Response.AsJson(new { status = "fail", message = $"Label with GUID {guid} not found." });
            }

            // Build the base ZPL command
            string zplCommand = $"^XA^LL{label.Height}^PW{label.Width}~SD{label.Darkness}{label.Content}";

            // Add the PQ command for copies if more than 1
            if (label.Copies > 1)
            {
                // For example, Height 400, Width 800, Darkness 15, Content ^FO50,50^FDHi^FS and
                // Copies 3 give ^XA^LL400^PW800~SD15^FO50,50^FDHi^FS^PQ3^XZ. With Copies 1, the
                // ^PQ part is left out.
                zplCommand += $"^PQ{label.Copies}";
            }

            // Add the end command
            zplCommand += "^XZ";

            // Discovery runs only for a Zebra printer with no cached address, so a non-Zebra
            // printer must already have printerAddress set.
            if (isZebraPrinter && string.IsNullOrEmpty(printerAddress))
            {
                try
                {
                    var usbPrinters = UsbDiscoverer.GetZebraUsbPrinters(new ZebraPrinterFilter());
                    // Only the first printer found is taken. If none is found, the address is left
                    // unchanged.
                    foreach (DiscoveredUsbPrinter usbPrinter in usbPrinters)
                    {
                        printerAddress = usbPrinter.Address;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    return Response.AsJson(new { status = "fail", message = "An error occurred while discovering printers: " + ex.Message });
                }
            }
            // The job is logged before it is sent, so it is recorded even when the print then
            // fails.
            LogRawCommandToFile(zplCommand);
            if (printerAddress != null)
            {
                try
                {
                    if (isZebraPrinter)
                    {
                        Zebra.Sdk.Comm.UsbConnection connection = new Zebra.Sdk.Comm.UsbConnection(printerAddress);
                        connection.Open();
                        // The inner finally closes the USB connection even when Write throws, and
                        // the exception still reaches the outer catch.
                        try
                        {
                            connection.Write(Encoding.UTF8.GetBytes(zplCommand));
                        }
                        finally
                        {
                            connection.Close();
                        }
                    }
                    else if (!OtherPrinterUtility.RawDataToPrinter(printerAddress, Encoding.UTF8.GetBytes(zplCommand)))
                    {
                        // A false result is turned into an exception so that both printer kinds
                        // share the same failure reply in the catch below.
                        throw new IOException($"the label could not be sent to printer {printerAddress}.");
                    }

                    // The label is removed only after a successful send. A failed print leaves it
                    // stored, so the same GUID can be printed again.
                    labels.Remove(guid);
                    return Response.AsJson(new { status = "success", message = $"Label {guid} printed successfully." });
                }
                catch (Exception ex)
                {
                    // Clearing the cached Zebra address makes the next print rediscover the
                    // printer, so a printer that was unplugged or re-enumerated is picked up again.
                    // Other printers are never rediscovered, so their configured name is kept.
                    if (isZebraPrinter)
                        printerAddress = null;
                    return Response.AsJson(new { status = "fail", message = "An error occurred while printing the label: " + ex.Message });
                }
            }
            else
            {
                return Response.AsJson(new { status = "fail", message = "Zebra printer not found." });
            }
        }
        /// <summary>
        /// Reads a JSON body whose command property holds raw printer data, and sends that data
        /// unchanged, with no label wrapping, to the printer at braceLetPrinterAddress.
        /// </summary>
        private async Task<Response> SendRawCommand(dynamic parameters)
        {
            try
            {
                using (var reader = new StreamReader(Request.Body))
                {
                    string requestBody = await reader.ReadToEndAsync();
                    // Invalid JSON throws here, and the outermost catch answers it with an "Error
                    // processing request" message.
                    var json = JObject.Parse(requestBody);

                    // Extract the correct parameters
                    string rawZplCommand = json["command"]?.ToString();

                    // A missing command key gives null through the ?. operator, so both a missing
                    // command and an empty command end here.
                    if (string.IsNullOrEmpty(rawZplCommand))
                    {
                        return Response.AsJson(new { status = "fail", message = "No command provided." });
                    }

                    // Unlike the label routes, forwarding happens only after the body is parsed
                    // and the command is checked, and only the command text is sent on.
                    if (!string.IsNullOrEmpty(forwardToIP))
                    {
                        return await ForwardRawCommand(rawZplCommand, forwardToIP);
                    }

                    // Declared outside the try so that the finally can see it. It stays null when
                    // the constructor throws, and the null check then skips Close.
                    Connection connection = null;
                    // Discovery fills this address the first time it is empty, whatever
                    // isZebraPrinter says, and later requests reuse the cached value.
                    if (string.IsNullOrEmpty(braceLetPrinterAddress))
                    {
                        try
                        {
                            var usbPrinters = UsbDiscoverer.GetZebraUsbPrinters(new ZebraPrinterFilter());
                            foreach (DiscoveredUsbPrinter usbPrinter in usbPrinters)
                            {
                                braceLetPrinterAddress = usbPrinter.Address;
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            return Response.AsJson(new { status = "fail", message = "Error discovering printers: " + ex.Message });
                        }
                    }

                    // Still empty here means discovery found no USB printer.
                    if (string.IsNullOrEmpty(braceLetPrinterAddress))
                    {
                        return Response.AsJson(new { status = "fail", message = "No compatible printer found."});
                    }

                    if (!isZebraPrinter)
                    { 
                        try
                        {
                            byte[] byteArrayToSend = Encoding.UTF8.GetBytes(rawZplCommand);
                            bool success = OtherPrinterUtility.RawDataToPrinter(braceLetPrinterAddress, byteArrayToSend);
                            if (!success)
                            {
                                return Response.AsJson(new { status = "fail", message = "Failed to send command to non-Zebra printer." });
                            }
                            return Response.AsJson(new { status = "success", message = "Command sent to non-Zebra printer successfully." });
                        }
                        catch (Exception ex)
                        {
                            return Response.AsJson(new { status = "fail", message = "Error sending command to non-Zebra printer: " + ex.Message });
                        }
                    }
                    else
                    {
                        try
                        {
                            connection = new Zebra.Sdk.Comm.UsbConnection(braceLetPrinterAddress);
                            connection.Open();
                            connection.Write(Encoding.UTF8.GetBytes(rawZplCommand));
                        }
                        catch (Exception ex)
                        {
                            return Response.AsJson(new { status = "fail", message = "Error sending command: " + ex.Message });
                        }
                        finally
                        {
                            if (connection != null)
                            {
                                try
                                {
                                    connection.Close();
                                }
                                catch (Exception closeEx)
                                {
                                    // A failed Close is only written to the console, so a command
                                    // that was already written still gets a success reply.
                                    Console.WriteLine("Warning: Failed to close connection: " + closeEx.Message);
                                }
                            }
                        }
                        // Reached only when the write succeeded, because the catch returns early.
                        // Unlike PrintLabel, this method logs after the send.
                        LogRawCommandToFile(rawZplCommand);
                        return Response.AsJson(new { status = "success", message = "ZPL command sent successfully to Zebra printer." });
                    }
                }
            }
            catch (Exception ex)
            {
                return Response.AsJson(new { status = "fail", message = "Error processing request: " + ex.Message });
            }
        }
    }
}
