/*
 * Handles the route that adds a barcode to a label being composed. When forwarding is set, the
 * whole request goes to another instance. Otherwise each route value is checked in turn, and the
 * first bad one is answered with a fail JSON. A valid request appends one ZPL barcode field to the
 * label's content and moves the label's cursor below the code. The method reads and changes shared
 * module state: the labels dictionary keyed by GUID, plus the left margin, the gap after a barcode
 * and the switch that allows human-readable text.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Text;
using Nancy;
using Nancy.Hosting.Self;
using Newtonsoft.Json;
using Zebra.Sdk.Comm;
using Zebra.Sdk.Printer.Discovery;
using Microsoft.CSharp.RuntimeBinder;

namespace ZebraHelper
{
    public partial class PrinterModule : NancyModule
    {
        /// <summary>
        /// Failures come back as a JSON status of fail rather than as an HTTP error code, so
        /// callers must read the status field.
        /// </summary>
        private object PrintBarcode(dynamic parameters)
        {
            // Check if request forwarding is enabled
            if (!string.IsNullOrEmpty(forwardToIP))
            {
                // Forward the request to the specified IP
                return ForwardRequest("/label/{guid}/printBarcode/{barcodeType}/{width}/{height}/{orientation}/{printText}/{barcode}", parameters, forwardToIP);
            }

            Guid guid;

            // Validate GUID
            if (!Guid.TryParse(parameters.guid, out guid))
            {
                return Response.AsJson(new { status = "fail", message = "Invalid GUID." });
            }

            if (!labels.ContainsKey(guid))
            {
                return Response.AsJson(new { status = "fail", message = $"Label with GUID {guid} not found." });
            }

            string barcodeType = parameters.barcodeType;
            // Holds the command letters that follow the caret. The type must match one entry whole
            // and with the same case, so 'B' and 'bc' are both refused.
            string validBarcodeTypes = "B1,B2,B3,B4,B5,B7,B8,B9,BC,BE,BI,BJ,BK,BL,BM,BX,BQ,BA,BZ,BT,BR";

            if (string.IsNullOrEmpty(barcodeType) || !validBarcodeTypes.Split(',').Contains(barcodeType))
            {
                return Response.AsJson(new { status = "fail", message = "Barcode type must be provided, chose from:\r\n Code 11: ^B1\r\nInterleaved 2 of 5: ^B2\r\nCode 39: ^B3\r\nCode 49: ^B4\r\nPlanet Code: ^B5\r\nPDF417: ^B7\r\nEAN-8: ^B8\r\nUPC-E: ^B9\r\nCode 128 with UCC/EAN: ^BC\r\nEAN-13: ^BE\r\nIndustrial 2 of 5: ^BI\r\nStandard 2 of 5: ^BJ\r\nANSI Codabar: ^BK\r\nLOGMARS: ^BL\r\nMSI: ^BM\r\nData Matrix: ^BX\r\nQR Code: ^BQ\r\nAztec Code: ^BA\r\nMicroPDF417: ^BZ\r\nTLC 39: ^BT\r\nGS1 DataBar: ^BR" });
            }

            // Validate width and height
            int width, height;
            // The parameters are dynamic, so TryParse binds at run time. The width becomes the ^BY
            // module width in dots.
            if (!int.TryParse(parameters.width, out width) || width <= 0)
            {
                return Response.AsJson(new { status = "fail", message = "Invalid width. Please provide a numeric value greater than zero." });
            }

            if (!int.TryParse(parameters.height, out height) || height <= 0)
            {
                return Response.AsJson(new { status = "fail", message = "Invalid height. Please provide a numeric value greater than zero." });
            }

            // Validate orientation parameter
            string orientation = parameters.orientation;
            // These are the ZPL field orientations: normal, rotated 90 degrees, inverted 180
            // degrees and read bottom-up at 270 degrees.
            if (string.IsNullOrEmpty(orientation) || (orientation != "N" && orientation != "R" && orientation != "I" && orientation != "B"))
            {
                return Response.AsJson(new { status = "fail", message = "Invalid orientation. Must be one of 'N', 'R', 'I', or 'B'." });
            }

            // Validate barcode data
            string barcodeData = parameters.barcode;
            if (string.IsNullOrEmpty(barcodeData))
            {
                return Response.AsJson(new { status = "fail", message = "Barcode data must be provided." });
            }

            // Validate printText
            string printText = parameters.printText;
            // The comparison is exact, so 'True' or '1' is refused.
            if (string.IsNullOrEmpty(printText) || (printText != "true" && printText != "false"))
            {
                return Response.AsJson(new { status = "fail", message = "PrintText parameter must be 'true' or 'false'." });
            }

            Label label = labels[guid];
            // The flag fills the text slot of the barcode command built below, as in ^BCN,50,Y.
            // That command's ^FH marks the field data as hex-escaped, so the _5F that
            // EncodeFieldData makes of an underscore prints as the underscore.
            string printTextCommand = printText == "true" ? ",Y" : ",N";

            // The route's choice counts only when the setting allows human-readable text; when it
            // does not, the text line is suppressed.
            if (!humanReadableEnabled)
            {
                printTextCommand = ",N";
            }

            // Use the label's X and Y to position the barcode
            string barcodeCommand = $"^FO{label.X},{label.Y}^BY{width}^{barcodeType}{orientation},{height}{printTextCommand}^FH^FD{EncodeFieldData(barcodeData)}^FS";

            // Append the barcode command to the label content
            label.Content += barcodeCommand;

            // Adjust the Y position based on barcode height and gap
            label.Y += height + spaceAfterBarcode;

            // Space for the text line is added only when the line is printed. With a 23-dot font
            // and a 10-dot gap, a 50-dot code with text moves Y from 7 to 7 + 50 + 10 + 23 = 90.
            if (printText == "true" && humanReadableEnabled)
            {
                label.Y += label.FontHeight;
            }

            // A barcode always ends the line, so whatever comes next starts at the left margin
            // under the code.
            label.X = marginLeft;

            // Here "printed" means added to the label content; this method sends nothing to a
            // printer.
            return Response.AsJson(new { status = "success", message = $"Barcode printed: {barcodeData} on label {guid}" });
        }
    }
}
