using Nancy;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using ZebraHelper;
using System.Runtime.Remoting.Contexts;
using System.Runtime.CompilerServices;
namespace ZebraHelper
{
    public partial class PrinterModule : NancyModule
    {
        /// <summary>
        /// Moves the current drawing position of a label.
        /// Route: /label/{guid}/moveTo/{x}/{y}
        /// - The guid identifies the label
        /// - X and Y values represent the desired position of the label graphics on the x- and y-axis
        /// </summary>
        private object MoveLabel(dynamic parameters)
        {
            // In forwarding mode the request goes to the other instance before any local parsing,
            // so that instance does all validation.
            if (!string.IsNullOrEmpty(forwardToIP))
            {
                // forward the request if currently running in the forwarding mode.
                return ForwardRequest("/label/{guid}/moveTo/{x}/{y}", parameters, forwardToIP);
            }
            Guid guid = Guid.Empty;
            int x = 0, y = 0;
            if (!Guid.TryParse(parameters.guid, out guid)) return Response.AsJson(new { status = "fail", message = "Invalid GUID." });

            // Zero is accepted and negative values are rejected here, so the range checks below
            // only have an upper bound left to enforce.
            if (!int.TryParse(parameters.x, out x) || x < 0) return Response.AsJson(new { status = "fail", message = "Invalid x-coordinate. Please provide a numeric value greater or equal to zero." });
            if (!int.TryParse(parameters.y, out y) || y < 0) return Response.AsJson(new { status = "fail", message = "Invalid y-coordinate. Please provide a numeric value greater or equal to zero." });

            // A label that is not found gets status "error", while malformed input above gets
            // status "fail".
            if (!labels.TryGetValue(guid, out var label)) return JsonConvert.SerializeObject(new { status = "error", message = $"Label with GUID {guid} not found." });

            // Both bounds are inclusive. For a label with Height 100, y = 100 is accepted and y =
            // 101 is rejected.
            if (y < 0 || y > label.Height) return JsonConvert.SerializeObject(new { status = "error", message = $"Invalid Y value. Please provide a value between 0 and {label.Height}." });
            if (x < 0 || x > label.Width) return JsonConvert.SerializeObject(new { status = "error", message = $"Invalid X value. Please provide a value between 0 and {label.Width}." });

            label.Y = y;
            label.X = x;

            return Response.AsJson(new { status = "success", message = $"Moved to position: {x}, {y} on label {guid}" });

        }
    }
}
