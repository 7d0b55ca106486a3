/*
 * Appends a QR-code command to a stored label and moves that label's cursor down past the printed
 * code. If forwarding is configured, the request goes to another host instead. Otherwise the route
 * GUID, the "data" query value and each barcode setting are checked in turn, and the first bad one
 * ends the request with a JSON fail message. Valid input is built into a ^FO/^BQ/^FD command at
 * the label's current X and Y. After that, the label's Content grows, Y moves down and X returns
 * to marginLeft.
 */
using Nancy;
using System;
using System.Runtime.InteropServices;
using System.Net.Http;
using Newtonsoft.Json;

namespace ZebraHelper
{
    public partial class PrinterModule : Nancy.NancyModule
    {
        private object PrintQrCode(dynamic parameters)
        {
            // 檢查是否有轉發 IP
            if (!string.IsNullOrEmpty(forwardToIP))
            {
                // With forwarding set, nothing is checked or changed here; the whole request goes
                // to forwardToIP.
                return this.ForwardRequest("/label/{guid}/printQRCode/{errorCorrection}/{magnification}/{qualityLevel}/{model}", parameters, forwardToIP);
            }

            Guid guid;
            if (!Guid.TryParse(parameters.guid, out guid))
            {
                return Response.AsJson(new { status = "fail", message = "Invalid GUID." });
            }

            if (!labels.ContainsKey(guid))
            {
                return Response.AsJson(new { status = "fail", message = $"Label with GUID {guid} not found." });
            }

            string qrCodeData = Request.Query["data"];
            if (string.IsNullOrEmpty(qrCodeData))
            {
                return Response.AsJson(new { status = "fail", message = "QR code data must be provided." });
            }

            string errorCorrection = parameters.errorCorrection;
            if (!IsAlphanumeric(errorCorrection))
            {
                return Response.AsJson(new { status = "fail", message = "Invalid error correction." });
            }
            int magnification;
            // Zero or negative magnification fails, since it also multiplies the height advance
            // below.
            if (!int.TryParse(parameters.magnification, out magnification) || magnification < 1)
            {
                return Response.AsJson(new { status = "fail", message = "Invalid magnification. Please provide a numeric value greater than zero." });
            }

            int qualityLevel;
            // Both ends are accepted, so 0 and 200 are valid.
            if (!int.TryParse(parameters.qualityLevel, out qualityLevel) || qualityLevel < 0 || qualityLevel > 200)
            {
                return Response.AsJson(new { status = "fail", message = "Invalid quality level. Please provide a numeric value between 0 and 200." });
            }

            int model;
            if (!int.TryParse(parameters.model, out model) || (model != 1 && model != 2))
            {
                return Response.AsJson(new { status = "fail", message = "Invalid model. Must be 1 or 2." });
            }

            Label label = labels[guid];
            // Example: label at (50, 100), model 2, magnification 3, error correction "Q", quality
            // 7 and data "a_b" give "^FO50,100^BQ,2,3,Q,7^FH^FDQA,a_5Fb^FS".
            string printCommand = string.Format(
                "^FO{0},{1}^BQ,{2},{3},{4},{5}^FH^FDQA,{6}^FS",
                label.X,
                label.Y,
                model,
                magnification,
                errorCorrection,
                qualityLevel,
                EscapeFieldData(qrCodeData)
            );

            label.Content += printCommand;

            // 更新每張標籤的偏移位置
            int minimumQrSize = model == 1 ? 177 : 105;
            int qrCodeHeight = minimumQrSize * magnification;
            // The next element starts below the whole code: 105 * 3 = 315 dots for model 2 at
            // magnification 3.
            label.Y += qrCodeHeight;

            // 重置下一張標籤開始位置為 marginLeft
            label.X = marginLeft;

            // The reply echoes the raw data, not the escaped form.
            return Response.AsJson(new { status = "success", message = $"QR code printed: {qrCodeData} on label {guid}" });
        }

        private static bool IsAlphanumeric(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            foreach (char c in value)
            {
                // The c > 127 test rejects non-ASCII letters and digits that char.IsLetterOrDigit
                // would accept.
                if (!char.IsLetterOrDigit(c) || c > 127)
                {
                    return false;
                }
            }
            return true;
        }

        private static string EscapeFieldData(string value)
        {
            // Underscore is replaced first; otherwise the "_" inside "_5E" and "_7E" would be
            // escaped again.
            return value.Replace("_", "_5F").Replace("^", "_5E").Replace("~", "_7E");
        }
    }
}
