/*
 * Exposes an HTTP API, built on Nancy, that assembles ZPL labels in memory one element at a time
 * and then sends each finished label to a printer. A caller first creates a label, which returns a
 * GUID key into the shared labels dictionary. It may then set margins, font, position and copies,
 * and add text, barcodes or QR codes in any order. Each of these calls appends ZPL to the label's
 * Content and moves its X/Y cursor. Calling end wraps the content in a full ZPL job, sends it over
 * a Zebra USB connection or through OtherPrinterUtility, and drops the label. Whenever forwardToIP
 * is set, every GET route hands the request to ForwardRequest instead of touching local state.
 */
using Nancy;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using Zebra.Sdk.Comm;
using Zebra.Sdk.Printer.Discovery;
using Newtonsoft.Json.Linq;
using System.Net.Http;

namespace ZebraHelper
{
    public partial class PrinterModule : NancyModule
    {
        /// <summary>
        /// DPI and dots-per-millimetre are recomputed each time the module is constructed. Margins
        /// are copied from the local defaults only while marginsInitialized is false. After that,
        /// values stored by setMargins are left in place.
        /// </summary>
        public PrinterModule()
        {
            printerDpi = GetPrinterDpi();
            // Converts dots per inch to dots per millimetre for the font sizes. For example, 203
            // dpi gives 203 / 25.4 ≈ 7.99 dots/mm, and 300 dpi gives about 11.81.
            dotsPerMillimeter = (float)(printerDpi / 25.4);
            if (!marginsInitialized)
            {
                marginLeft = localMarginLeft;
                marginTop = localMarginTop;
                marginsInitialized = true;
            }

            // Width and height are given in millimetres and stored in printer dots. Dividing by 10
            // gives centimetres, dividing by 2.54 gives inches, and multiplying by DPI gives dots.
            // For example, 100 mm at 203 dpi is 10 cm, about 3.937 in, and 799.2 dots, truncated
            // to 799.
            Get("/label/create/{width}/{height}", parameters =>
            {
                string width = parameters.width, height = parameters.height;

                // While forwarding is configured, the request is relayed with its route template
                // and parameters, and the relayed result is returned as-is. No local label is
                // created.
                if (!string.IsNullOrEmpty(forwardToIP))
                {
                    return ForwardRequest("/label/create/{width}/{height}", parameters, forwardToIP);
                }

                if (!int.TryParse(width, out int labelWidth) || labelWidth <= 0)
                    return Response.AsJson(new { status = "fail", message = "Invalid width. Please provide a numeric value greater than zero." });

                if (!int.TryParse(height, out int labelHeight) || labelHeight <= 0)
                    return Response.AsJson(new { status = "fail", message = "Invalid height. Please provide a numeric value greater than zero." });

                // A fresh GUID is the label's only handle. Every later route needs it to find the
                // label in labels.
                Guid guid = Guid.NewGuid();
                
                Label label = new Label
                {
                    Width = (int)(labelWidth / 10.0 / 2.54 * printerDpi),
                    Height = (int)(labelHeight / 10.0 / 2.54 * printerDpi),
                    X = marginLeft,
                    Y = marginTop,
                    Copies = 1,
                    Darkness = localDarkness
                };
                labels.Add(guid, label);
                return Response.AsJson(new { status = "success", guid = guid.ToString() });
            });

            // Margins are stored as the requested offset plus the local base margin. For example,
            // if localMarginLeft were 5, a request of 20 stores 25. The new values apply to labels
            // created later, and to the X reset performed by printTextLn, printBarcode,
            // printQRCode and incrementY on existing labels.
            Get("/label/setMargins/{marginLeft}/{marginTop}", parameters =>
            {
                string marginLeftStr = parameters.marginLeft, marginTopStr = parameters.marginTop;

                if (!string.IsNullOrEmpty(forwardToIP))
                {
                    return ForwardRequest("/label/setMargins/{marginLeft}/{marginTop}", parameters, forwardToIP);
                }

                if (!int.TryParse(marginLeftStr, out int marginL) || marginL < 0)
                    return Response.AsJson(new { status = "fail", message = "Invalid left margin. Please provide a numeric value greater than or equal to zero." });

                if (!int.TryParse(marginTopStr, out int marginT) || marginT < 0)
                    return Response.AsJson(new { status = "fail", message = "Invalid top margin. Please provide a numeric value greater than or equal to zero." });

                // Both margins are overwritten together, and only after both values have passed
                // validation. A bad top margin therefore leaves the left margin unchanged as well.
                marginLeft = marginL + localMarginLeft;
                marginTop = marginT + localMarginTop;

                return Response.AsJson(new { status = "success", message = "Margins set successfully." });
            });

            // Stores the font used by later printText and printTextLn calls on this label. Text
            // already added keeps the font it was written with, because the font command is baked
            // into each field.
            Get("/label/{guid}/setFont/{fontName}/{orientation}/{fontHeight}/{fontWidth}", parameters =>
            {
                if (!string.IsNullOrEmpty(forwardToIP))
                {
                    return ForwardRequest("/label/{guid}/setFont/{fontName}/{orientation}/{fontHeight}/{fontWidth}", parameters, forwardToIP);
                }

                Guid guid;
                if (!Guid.TryParse(parameters.guid, out guid))
                    return Response.AsJson(new { status = "fail", message = "Invalid GUID." });

                if (!labels.ContainsKey(guid))
                    return Response.AsJson(new { status = "fail", message = $"Label with GUID {guid} not found." });

                string fontName = parameters.fontName;

                if (string.IsNullOrEmpty(fontName))
                    return Response.AsJson(new { status = "fail", message = "Font name must be provided." });

                // The font name is placed straight into the ^A command, so it is limited to what
                // IsAlphanumeric accepts.
                if (!IsAlphanumeric(fontName))
                    return Response.AsJson(new { status = "fail", message = "Invalid font name." });

                string orientation = parameters.orientation;

                // These are the four ZPL orientation letters: normal, rotated, inverted and
                // bottom-up.
                if (string.IsNullOrEmpty(orientation) || (orientation != "N" && orientation != "R" && orientation != "I" && orientation != "B"))
                    return Response.AsJson(new { status = "fail", message = "Invalid orientation. Must be one of 'N', 'R', 'I', or 'B'." });

                if (!double.TryParse((string)parameters.fontHeight, out double fontHeight) || fontHeight <= 0)
                    return Response.AsJson(new { status = "fail", message = "Invalid font height. Please provide a numeric value greater than zero." });

                if (!double.TryParse((string)parameters.fontWidth, out double fontWidth) || fontWidth <= 0)
                    return Response.AsJson(new { status = "fail", message = "Invalid font width. Please provide a numeric value greater than zero." });

                labels[guid].FontName = fontName;
                labels[guid].Orientation = orientation;
                // Height and width arrive in millimetres and are stored in dots, truncated. For
                // example, 3 mm at 203 dpi is 3 × 7.99 = 23.97, stored as 23.
                labels[guid].FontHeight = (int)(fontHeight * dotsPerMillimeter);
                labels[guid].FontWidth = (int)(fontWidth * dotsPerMillimeter);

                return Response.AsJson(new { status = "success", message = $"Font set for label {guid}" });
            });

            // Adds one text field at the cursor without moving it. A following element lands on
            // the same spot unless the cursor is moved first.
            Get("/label/{guid}/printText", parameters =>
            {
                // The text comes from the query string, not the route. It is therefore read before
                // the forwarding check and appended, escaped, to the forwarded path. A missing
                // value is sent as an empty string.
                string text = Request.Query["text"];
                if (!string.IsNullOrEmpty(forwardToIP))
                {
                    // The doubled braces in the interpolated string produce a literal {guid}
                    // placeholder in the forwarded template.
                    return ForwardRequest($"/label/{{guid}}/printText?text={Uri.EscapeDataString(text ?? string.Empty)}", parameters, forwardToIP);
                }

                Guid guid;
                if (!Guid.TryParse(parameters.guid, out guid))
                    return Response.AsJson(new { status = "fail", message = "Invalid GUID." });

                if (!labels.ContainsKey(guid))
                    return Response.AsJson(new { status = "fail", message = $"Label with GUID {guid} not found." });

                if (string.IsNullOrEmpty(text))
                    return Response.AsJson(new { status = "fail", message = "Text must be provided." });

                Label currentLabel = labels[guid];
                // Builds the ZPL font command from the stored font settings. For example, font 0,
                // orientation N and size 23×23 gives ^A0N,23,23.
                string fontSettings = $"^A{currentLabel.FontName}{currentLabel.Orientation},{currentLabel.FontHeight},{currentLabel.FontWidth}";

                // ^FO places the field at the cursor. ^FH makes the printer decode hex escapes in
                // the data that follows, which EncodeFieldData produces. ^FD…^FS delimits the
                // field data.
                currentLabel.Content += $"^FO{currentLabel.X},{currentLabel.Y}{fontSettings}^FH^FD{EncodeFieldData(text)}^FS";

                return Response.AsJson(new { status = "success", message = $"Text printed: {text} on label {guid}" });
            });

            // Works like printText but then starts a new line. Unlike printText, it does not
            // reject an empty text value.
            Get("/label/{guid}/printTextLn", parameters =>
            {
                string text = Request.Query["text"];
                if (!string.IsNullOrEmpty(forwardToIP))
                {
                    return ForwardRequest($"/label/{{guid}}/printTextLn?text={Uri.EscapeDataString(text ?? string.Empty)}", parameters, forwardToIP);
                }

                Guid guid;
                if (!Guid.TryParse(parameters.guid, out guid))
                    return Response.AsJson(new { status = "fail", message = "Invalid GUID." });

                if (!labels.ContainsKey(guid))
                    return Response.AsJson(new { status = "fail", message = $"Label with GUID {guid} not found." });

                Label currentLabel = labels[guid];
                string fontSettings = $"^A{currentLabel.FontName}{currentLabel.Orientation},{currentLabel.FontHeight},{currentLabel.FontWidth}";

                currentLabel.Content += $"^FO{currentLabel.X},{currentLabel.Y}{fontSettings}^FH^FD{EncodeFieldData(text)}^FS";
                // Moves down one line of the current font height plus one dot, and returns X to
                // the left margin. For example, Y 30 with FontHeight 23 becomes 54.
                currentLabel.Y += currentLabel.FontHeight + 1;
                currentLabel.X = marginLeft;

                return Response.AsJson(new { status = "success", message = $"Line printed: {text} on label {guid}" });
            });

            // Adds a one-dimensional or two-dimensional barcode at the cursor, then moves the
            // cursor below it. The type must be one of the listed ZPL barcode command suffixes.
            Get("/label/{guid}/printBarcode/{barcodeType}/{width}/{height}/{orientation}/{printText}/{barcode}", parameters =>
            {
                if (!string.IsNullOrEmpty(forwardToIP))
                {
                    return ForwardRequest("/label/{guid}/printBarcode/{barcodeType}/{width}/{height}/{orientation}/{printText}/{barcode}", parameters, forwardToIP);
                }

                Guid guid;
                if (!Guid.TryParse(parameters.guid, out guid))
                    return Response.AsJson(new { status = "fail", message = "Invalid GUID." });

                if (!labels.ContainsKey(guid))
                    return Response.AsJson(new { status = "fail", message = $"Label with GUID {guid} not found." });

                string barcodeType = parameters.barcodeType;
                string validBarcodeTypes = "B1,B2,B3,B4,B5,B7,B8,B9,BC,BE,BI,BJ,BK,BL,BM,BX,BQ,BA,BZ,BT,BR";
                // Splitting on commas gives exact token matching. "B" or "B1," is rejected, and
                // only whole codes such as "BC" pass.
                if (string.IsNullOrEmpty(barcodeType) || !validBarcodeTypes.Split(',').Contains(barcodeType))
                    return Response.AsJson(new { status = "fail", message = "Barcode type must be provided, chose from:\r\n Code 11: ^B1\r\nInterleaved 2 of 5: ^B2\r\nCode 39: ^B3\r\nCode 49: ^B4\r\nPlanet Code: ^B5\r\nPDF417: ^B7\r\nEAN-8: ^B8\r\nUPC-E: ^B9\r\nCode 128 with UCC/EAN: ^BC\r\nEAN-13: ^BE\r\nIndustrial 2 of 5: ^BI\r\nStandard 2 of 5: ^BJ\r\nANSI Codabar: ^BK\r\nLOGMARS: ^BL\r\nMSI: ^BM\r\nData Matrix: ^BX\r\nQR Code: ^BQ\r\nAztec Code: ^BA\r\nMicroPDF417: ^BZ\r\nTLC 39: ^BT\r\nGS1 DataBar: ^BR" });

                int width;
                if (!int.TryParse((string)parameters.width, out width) || width <= 0)
                    return Response.AsJson(new { status = "fail", message = "Invalid width. Please provide a numeric value greater than zero." });

                int height;
                if (!int.TryParse((string)parameters.height, out height) || height <= 0)
                    return Response.AsJson(new { status = "fail", message = "Invalid height. Please provide a numeric value greater than zero." });

                string orientation = parameters.orientation;
                if (string.IsNullOrEmpty(orientation) || (orientation != "N" && orientation != "R" && orientation != "I" && orientation != "B"))
                    return Response.AsJson(new { status = "fail", message = "Invalid orientation. Must be one of 'N', 'R', 'I', or 'B'." });

                string printText = parameters.printText;
                if (string.IsNullOrEmpty(printText) || (printText != "true" && printText != "false"))
                    return Response.AsJson(new { status = "fail", message = "PrintText parameter must be 'true' or 'false'." });

                string barcode = parameters.barcode;
                if (string.IsNullOrEmpty(barcode))
                    return Response.AsJson(new { status = "fail", message = "Barcode data must be provided." });

                Label currentLabel = labels[guid];

                // This flag becomes the interpretation-line argument of the barcode command. The
                // global humanReadableEnabled setting can force it off regardless of the request.
                string humanReadable = printText == "true" ? ",Y" : ",N";

                if (!humanReadableEnabled)
                {
                    humanReadable = ",N";
                }

                // ^BY sets the module width from the width parameter. The barcode command then
                // takes the orientation, the height in dots and the Y/N flag. For example, type
                // BC, width 2, height 50, N and human-readable on gives ^BY2^BCN,50,Y.
                string barcodeCommand = $"^FO{currentLabel.X},{currentLabel.Y}^BY{width}^{barcodeType}{orientation},{height}{humanReadable}^FH^FD{EncodeFieldData(barcode)}^FS";

                currentLabel.Content += barcodeCommand;
                // The cursor drops by the barcode height plus spaceAfterBarcode. When the
                // human-readable line is actually printed, one font height is added as well. For
                // example, height 50 with spaceAfterBarcode 10 and FontHeight 23 moves Y down by
                // 83.
                currentLabel.Y += height + spaceAfterBarcode;
                if (printText == "true" && humanReadableEnabled) {
                   currentLabel.Y += currentLabel.FontHeight; 
                }
                currentLabel.X = marginLeft;

                return Response.AsJson(new { status = "success", message = $"Barcode printed: {barcode} on label {guid}" });
            });

            // Adds a QR code at the cursor. The content comes from the data query value, while the
            // symbol settings come from the route.
            Get("/label/{guid}/printQRCode/{errorCorrection}/{magnification}/{qualityLevel}/{model}", parameters =>
            {
                if (!string.IsNullOrEmpty(forwardToIP))
                {
                    return ForwardRequest("/label/{guid}/printQRCode/{errorCorrection}/{magnification}/{qualityLevel}/{model}", parameters, forwardToIP);
                }

                Guid guid;
                if (!Guid.TryParse(parameters.guid, out guid))
                    return Response.AsJson(new { status = "fail", message = "Invalid GUID." });

                if (!labels.ContainsKey(guid))
                    return Response.AsJson(new { status = "fail", message = $"Label with GUID {guid} not found." });

                string data = Request.Query["data"];
                if (string.IsNullOrEmpty(data))
                    return Response.AsJson(new { status = "fail", message = "QR code data must be provided." });

                string errorCorrection = parameters.errorCorrection;
                if (!IsAlphanumeric(errorCorrection))
                    return Response.AsJson(new { status = "fail", message = "Invalid error correction." });

                if (!int.TryParse((string)parameters.magnification, out int magnification) || magnification < 1)
                    return Response.AsJson(new { status = "fail", message = "Invalid magnification. Please provide a numeric value greater than zero." });

                // The quality level must fall between 0 and 200 inclusive. The model must be
                // exactly 1 or 2, because it also picks the cursor advance below.
                if (!int.TryParse((string)parameters.qualityLevel, out int qualityLevel) || qualityLevel < 0 || qualityLevel > 200)
                    return Response.AsJson(new { status = "fail", message = "Invalid quality level. Please provide a numeric value between 0 and 200." });

                if (!int.TryParse((string)parameters.model, out int model) || !(model == 1 || model == 2))
                    return Response.AsJson(new { status = "fail", message = "Invalid model. Must be 1 or 2." });

                Label currentLabel = labels[guid];

                // The orientation slot after ^BQ is left empty. The field data is prefixed with
                // QA, before the encoded content.
                string qrCommand = $"^FO{currentLabel.X},{currentLabel.Y}^BQ,{model},{magnification},{errorCorrection},{qualityLevel}^FH^FDQA,{EncodeFieldData(data)}^FS";

                currentLabel.Content += qrCommand;
                // The vertical advance is a fixed per-model size multiplied by the magnification.
                // For example, model 2 at magnification 4 moves Y down by 105 × 4 = 420 dots, and
                // model 1 at magnification 2 moves it by 354.
                var minimumQRSize = model == 1 ? 177 : 105;
                currentLabel.Y += minimumQRSize * magnification;
                currentLabel.X = marginLeft;

                return Response.AsJson(new { status = "success", message = $"QR code printed: {data} on label {guid}" });
            });

            // Sets the cursor to an absolute position in dots. Coordinates from 0 up to and
            // including the label's Width and Height are accepted.
            Get("/label/{guid}/moveTo/{x}/{y}", parameters =>
            {
                if (!string.IsNullOrEmpty(forwardToIP))
                {
                    return ForwardRequest("/label/{guid}/moveTo/{x}/{y}", parameters, forwardToIP);
                }

                Guid guid;
                if (!Guid.TryParse(parameters.guid, out guid))
                    return Response.AsJson(new { status = "fail", message = "Invalid GUID." });

                // Validate that 'x' is a numeric value greater or equal to zero
                if (!int.TryParse((string)parameters.x, out int xCoord) || xCoord < 0)
                    return Response.AsJson(new { status = "fail", message = "Invalid x-coordinate. Please provide a numeric value greater or equal to zero." });

                // Validate that 'y' is a numeric value greater or equal to zero
                if (!int.TryParse((string)parameters.y, out int yCoord) || yCoord < 0)
                    return Response.AsJson(new { status = "fail", message = "Invalid y-coordinate. Please provide a numeric value greater or equal to zero." });

                // From here, failures are returned as a JSON string serialized directly, with
                // status "error", rather than through Response.AsJson with "fail".
                if (!labels.TryGetValue(guid, out Label currentLabel))
                    return JsonConvert.SerializeObject(new { status = "error", message = $"Label with GUID {guid} not found." });

                // The x and y values have already been checked against zero above. These checks
                // add the upper bound taken from the label's size in dots.
                if (yCoord < 0 || yCoord > currentLabel.Height)
                    return JsonConvert.SerializeObject(new { status = "error", message = $"Invalid Y value. Please provide a value between 0 and {currentLabel.Height}." });

                if (xCoord < 0 || xCoord > currentLabel.Width)
                    return JsonConvert.SerializeObject(new { status = "error", message = $"Invalid X value. Please provide a value between 0 and {currentLabel.Width}." });

                currentLabel.Y = yCoord;
                currentLabel.X = xCoord;

                return Response.AsJson(new { status = "success", message = $"Moved to position: {xCoord}, {yCoord} on label {guid}" });
            });

            // Moves the cursor down by a relative amount and returns X to the left margin. This is
            // the same carriage return that printTextLn does.
            Get("/label/{guid}/incrementY/{y}", parameters =>
            {
                if (!string.IsNullOrEmpty(forwardToIP))
                {
                    return ForwardRequest("/label/{guid}/incrementY/{y}", parameters, forwardToIP);
                }

                // Validate 'guid'
                if (!Guid.TryParse(parameters.guid.ToString(), out Guid guid))
                    return JsonConvert.SerializeObject(new { status = "error", message = "Invalid GUID." });

                // Validate 'y'
                if (!int.TryParse(parameters.y, out int yInt))
                    return JsonConvert.SerializeObject(new { status = "error", message = "Invalid Y value. Please provide a numeric value." });

                // Fetch label by GUID
                if (!labels.TryGetValue(guid, out Label currentLabel))
                    return JsonConvert.SerializeObject(new { status = "error", message = $"Label with GUID {guid} not found." });

                // Only the step is bounded, to 0 through the label height. The sum is not checked.
                // For example, Y 700 plus a step of 200 gives 900 on a 799-dot label.
                if (yInt < 0 || yInt > currentLabel.Height)
                    return JsonConvert.SerializeObject(new { status = "error", message = $"Invalid Y value. Please provide a value between 0 and {currentLabel.Height}." });

                // The increment is added to the current Y. Repeated calls accumulate, so two calls
                // of 20 from Y 30 give 70.
                currentLabel.Y += yInt;
                currentLabel.X = marginLeft;
                return JsonConvert.SerializeObject(new { status = "success", message = $"Moved to Y position: {currentLabel.Y} on label {guid}" });
            });

            // Moves the cursor right by a relative amount. Y is left unchanged, so elements can be
            // laid side by side on one line.
            Get("/label/{guid}/incrementX/{x}", parameters =>
            {
                if (!string.IsNullOrEmpty(forwardToIP))
                {
                    return ForwardRequest("/label/{guid}/incrementX/{x}", parameters, forwardToIP);
                }

                // Validate 'guid'
                if (!Guid.TryParse(parameters.guid.ToString(), out Guid guid))
                    return JsonConvert.SerializeObject(new { status = "error", message = "Invalid GUID." });

                // Validate 'x'
                if (!int.TryParse(parameters.x, out int xInt))
                    return JsonConvert.SerializeObject(new { status = "error", message = "Invalid X value. Please provide a numeric value." });

                // Fetch label by GUID
                if (!labels.TryGetValue(guid, out Label currentLabel))
                    return JsonConvert.SerializeObject(new { status = "error", message = $"Label with GUID {guid} not found." });

                if (xInt < 0 || xInt > currentLabel.Width)
                    return JsonConvert.SerializeObject(new { status = "error", message = $"Invalid X value. Please provide a value between 0 and {currentLabel.Width}." });

                // X accumulates across calls. Like incrementY, only the step is checked against
                // the label width.
                currentLabel.X += xInt;
                return JsonConvert.SerializeObject(new { status = "success", message = $"Moved to X position: {currentLabel.X} on label {guid}" });
            });

            // Route to specify the number of copies for a specific label
            Get("/label/{guid}/setCopies/{copies}", parameters =>
            {
                if (!string.IsNullOrEmpty(forwardToIP))
                {
                    return ForwardRequest("/label/{guid}/setCopies/{copies}", parameters, forwardToIP);
                }

                Guid guid;
                if (!Guid.TryParse(parameters.guid, out guid))
                    return Response.AsJson(new { status = "fail", message = "Invalid GUID." });

                int copies;
                // At least one copy is required. A value of 1 adds no quantity command when the
                // label is printed.
                if (!int.TryParse((string)parameters.copies, out copies) || copies < 1)
                    return Response.AsJson(new { status = "fail", message = "Invalid number of copies. Please provide a numeric value greater than zero." });

                if (!labels.TryGetValue(guid, out Label currentLabel))
                    return Response.AsJson(new { status = "fail", message = $"Label with GUID {guid} not found." });

                // Set the number of copies for the specified label
                currentLabel.Copies = copies;

                return Response.AsJson(new { status = "success", message = $"Number of copies set to {copies} for label {guid}" });
            });

            // Finishes the label, sends it to a printer, and removes it on success. A failed send
            // keeps the label, so the same GUID can be ended again.
            Get("/label/{guid}/end", parameters =>
            {
                if (!string.IsNullOrEmpty(forwardToIP))
                {
                    return ForwardRequest("/label/{guid}/end", parameters, forwardToIP);
                }

                Guid guid;
                if (!Guid.TryParse(parameters.guid, out guid))
                    return Response.AsJson(new { status = "fail", message = "Invalid GUID." });

                if (!labels.TryGetValue(guid, out Label currentLabel))
                    return Response.AsJson(new { status = "fail", message = $"Label with GUID {guid} not found." });

                // ^XA opens the format, ^LL sets the label length and ^PW the print width, both in
                // dots. ~SD sets darkness, and the accumulated fields follow. For example, a
                // 799×400 label at darkness 15 starts ^XA^LL400^PW799~SD15.
                string zplString = $"^XA^LL{currentLabel.Height}^PW{currentLabel.Width}~SD{currentLabel.Darkness}{currentLabel.Content}";
                
                // ^PQ sets the print quantity. It is added only above one copy, just before ^XZ
                // closes the format.
                if (currentLabel.Copies > 1)
                {
                    zplString += $"^PQ{currentLabel.Copies}";
                }

                zplString += "^XZ";

                // For Zebra printers without a known address, USB discovery runs and the first
                // printer found is kept in printerAddress. Later labels reuse it without
                // discovering again.
                if (isZebraPrinter && string.IsNullOrEmpty(printerAddress))
                {
                    try
                    {
                        var printers = UsbDiscoverer.GetZebraUsbPrinters(new ZebraPrinterFilter());

                        foreach (DiscoveredUsbPrinter usbPrinter in printers)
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

                // The job is logged before sending, so it is recorded even when printing then
                // fails.
                LogRawCommandToFile(zplString);

                // With no address found or configured, this reports "Zebra printer not found" for
                // either printer kind.
                if (printerAddress != null)
                {
                    try
                    {
                        if (isZebraPrinter)
                        {
                            // The USB connection is opened for this single write and always closed
                            // in the finally block, even if the write throws.
                            UsbConnection usbConnection = new UsbConnection(printerAddress);
                            usbConnection.Open();
                            try
                            {
                                usbConnection.Write(System.Text.Encoding.UTF8.GetBytes(zplString));
                            }
                            finally
                            {
                                usbConnection.Close();
                            }
                        }
                        else if (!OtherPrinterUtility.RawDataToPrinter(printerAddress, System.Text.Encoding.UTF8.GetBytes(zplString)))
                        {
                            throw new IOException($"the label could not be sent to printer {printerAddress}.");
                        }
                        
                        // Removal happens only after a successful send. After that, the GUID is
                        // unknown to every route.
                        labels.Remove(guid);
                        return Response.AsJson(new { status = "success", message = $"Label {guid} printed successfully." });
                    }
                    catch (Exception ex)
                    {
                        // Clearing the cached Zebra address forces USB discovery to run again on
                        // the next end call. This allows recovery if the printer was unplugged or
                        // re-enumerated.
                        if (isZebraPrinter)
                            printerAddress = null;
                        return Response.AsJson(new { status = "fail", message = "An error occurred while printing the label: " + ex.Message });
                    }
                }
                else
                {
                    return Response.AsJson(new { status = "fail", message = "Zebra printer not found." });
                }
            });

            // Answers the CORS preflight for the raw-command endpoint with 204 and no body.
            // Browsers may cache this answer for 86400 seconds, which is one day.
            Options("/printer/sendRawCommand", (parameters) =>
            {
                var response = new Response()
                .WithHeader("Access-Control-Allow-Origin", "*")
                .WithHeader("Access-Control-Allow-Methods", "GET, POST, OPTIONS")
                .WithHeader("Access-Control-Allow-Headers", "Accept, Content-Type, Origin")
                .WithHeader("Access-Control-Max-Age", "86400")
                .WithStatusCode(HttpStatusCode.NoContent);
                
                return response;
            });

            // Accepts a JSON body of the form {"command": "..."} and sends that text unchanged to
            // a printer. No label state is used. The body is read before the forwarding check
            // because the command itself is what gets forwarded.
            Post("/printer/sendRawCommand", async (parameters) =>
            {
                try
                {
                    var requestBody = Request.Body;
                    using (var reader = new StreamReader(requestBody))
                    {
                        var body = await reader.ReadToEndAsync();
                        // Malformed JSON throws here and is reported by the outer catch as "Error
                        // processing request".
                        var jsonObj = JObject.Parse(body);
                        
                        string zplString = jsonObj["command"]?.ToString();

                        if (string.IsNullOrEmpty(zplString))
                        {
                            return Response.AsJson(new { status = "fail", message = "No command provided." });
                        }

                        if (!string.IsNullOrEmpty(forwardToIP))
                        {
                            return await ForwardRawCommand(zplString, forwardToIP);
                        }

                        // This endpoint keeps its own cached address in braceLetPrinterAddress,
                        // separate from printerAddress. It is filled by Zebra USB discovery, and
                        // that discovery also runs when the non-Zebra path will be used.
                        if (string.IsNullOrEmpty(braceLetPrinterAddress))
                        {
                            try
                            {
                                DiscoveredPrinterFilter filter = new ZebraPrinterFilter();
                                
                                var printers = UsbDiscoverer.GetZebraUsbPrinters(filter);

                                // Only the first discovered printer is used. The loop breaks after
                                // one assignment.
                                foreach (DiscoveredUsbPrinter usbPrinter in printers)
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

                        // Checked again because discovery can succeed yet find no printers, which
                        // leaves the address empty.
                        if (string.IsNullOrEmpty(braceLetPrinterAddress))
                        {
                            return Response.AsJson(new { status = "fail", message = "No compatible printer found." });
                        }
                        
                        if (!isZebraPrinter)
                        {
                            try
                            {
                                // For non-Zebra printers, use RawDataToPrinter
                                bool success = OtherPrinterUtility.RawDataToPrinter(braceLetPrinterAddress, System.Text.Encoding.UTF8.GetBytes(zplString));
                                // The non-Zebra path returns here, so the logging call further
                                // down is reached only by the Zebra path.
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
                            // The connection is declared outside the try block so the finally
                            // block can close it even when Open or Write fails.
                            UsbConnection connection = null;
                            try
                            {
                                connection = new UsbConnection(braceLetPrinterAddress);
                                connection.Open();
                                // For Zebra printers, send the raw bytes
                                connection.Write(System.Text.Encoding.UTF8.GetBytes(zplString));
                            }
                            catch (Exception ex)
                            {
                                // A failed send does not clear braceLetPrinterAddress. The next
                                // request reuses the same address.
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
                                    catch (Exception ex)
                                    {
                                        // A failure to close only writes a warning. The send
                                        // itself is still treated as successful.
                                        Console.WriteLine("Warning: Failed to close connection: " + ex.Message);
                                    }
                                }
                            }

                            // Log the raw command to a file for debugging
                            LogRawCommandToFile(zplString);

                            // Success is reported once the write returned without error. The
                            // printer's own reply is not read.
                            return Response.AsJson(new { status = "success", message = "ZPL command sent successfully to Zebra printer." });
                        }
                    }
                }
                catch (Exception ex)
                {
                    return Response.AsJson(new { status = "fail", message = "Error processing request: " + ex.Message });
                }
            });

            // Adds the CORS headers after every route in this module runs. This covers JSON
            // responses and the plain JSON strings returned by some routes, so browser pages on
            // other origins can read them.
            After += (ctx) =>
            {
                ctx.Response
                    .WithHeader("Access-Control-Allow-Origin", "*")
                    .WithHeader("Access-Control-Allow-Methods", "GET, POST, OPTIONS")
                    .WithHeader("Access-Control-Allow-Headers", "Accept, Content-Type, Origin");
            };
        }
    }
}
