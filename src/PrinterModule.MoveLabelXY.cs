/*
 * Handles HTTP requests that move a stored label's drawing position by a relative step, either
 * relaying them to another host or updating the label in the shared labels dictionary. Each
 * handler checks the GUID, the numeric step, that the label exists and the step's range, in that
 * order. It returns the first failure as a JSON object with an error field, and success as JSON
 * under a success field.
 */
using Nancy;
using System;
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.Net.Http;
using Zebra.Sdk.Printer.Discovery;
using Newtonsoft.Json;
using System.Drawing.Printing;
using Zebra.Sdk.Comm;

namespace ZebraHelper
{
    public partial class PrinterModule : NancyModule
    {
        /// <summary>
        /// Shifts the label down by y and returns X to marginLeft, much like starting a new line.
        /// </summary>
        private object MoveLabelY(dynamic parameters) // Move to Y
        {
            // When a forward address is configured, the request is relayed unchanged and no local
            // label is touched.
            if (!string.IsNullOrEmpty(forwardToIP))
            {
                return this.ForwardRequest("/label/{guid}/incrementY/{y}", parameters, forwardToIP);
            }
            Guid labelGuid;
            if (!Guid.TryParse(parameters.guid, out labelGuid))
            {
                return JsonConvert.SerializeObject(new { error = "Invalid GUID." });
            }
            int moveY;
            if (!int.TryParse(parameters.y, out moveY))
            {
                return JsonConvert.SerializeObject(new { error = "Invalid Y value. Please provide a numeric value." });
            }
            if (!labels.TryGetValue(labelGuid, out var label))
            {
                return JsonConvert.SerializeObject(new { error = $"Label with GUID {labelGuid} not found." });
            }
            // Only the step is bounded, not the resulting position: with Height 100 and Y at 80, a
            // step of 100 passes and leaves Y at 180.
            if (moveY < 0 || moveY > label.Height)
            {
                return JsonConvert.SerializeObject(new { error = $"Invalid Y value. Please provide a value between 0 and {label.Height}." });
            }
            label.Y += moveY;
            label.X = marginLeft;
            return JsonConvert.SerializeObject(new { success = $"Moved to Y position: {label.Y} on label {labelGuid}" });
        }
        /// <summary>
        /// Shifts the label right by x without changing Y.
        /// </summary>
        private object MoveLabelX(dynamic parameters) // Move to X
        {
            if (!string.IsNullOrEmpty(forwardToIP))
            {
                return this.ForwardRequest("/label/{guid}/incrementX/{x}", parameters, forwardToIP);
            }
            Guid labelGuid;
            if (!Guid.TryParse(parameters.guid, out labelGuid))
            {
                return JsonConvert.SerializeObject(new { error = "Invalid GUID." });
            }
            int moveX;
            if (!int.TryParse(parameters.x, out moveX))
            {
                return JsonConvert.SerializeObject(new { error = "Invalid X value. Please provide a numeric value." });
            }
            if (!labels.TryGetValue(labelGuid, out var label))
            {
                return JsonConvert.SerializeObject(new { error = $"Label with GUID {labelGuid} not found." });
            }
            // Zero is accepted and leaves X as it was.
            if (moveX < 0 || moveX > label.Width)
            {
                return JsonConvert.SerializeObject(new { error = $"Invalid X value. Please provide a value between 0 and {label.Width}." });
            }
            label.X += moveX;
            return JsonConvert.SerializeObject(new { success = $"Moved to X position: {label.X} on label {labelGuid}" });
        }
    }
}
