/*
 * Handles a create-label request: when forwardToIP is set, the request goes to ForwardRequest;
 * otherwise width and height are checked, converted to printer dots and stored as a new label
 * under a fresh id in a shared static dictionary. The id is returned as JSON, and invalid input
 * gets a "fail" status with HTTP 200.
 */
using System;
using System.Net.Sockets;
using System.Net.Http;
using Nancy;
using Newtonsoft.Json;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace ZebraHelper
{
    public partial class PrinterModule : NancyModule
    {
        /// <summary>
        /// Static, so labels outlive each request and module instance; the concurrent dictionary
        /// lets parallel requests add entries.
        /// </summary>
        private static IDictionary<Guid, Label> labels = new ConcurrentDictionary<Guid, Label>();

        private object CreateLabel(dynamic parameters)
        {
            int width, height;

            if (!string.IsNullOrEmpty(forwardToIP))
            {
                return ForwardRequest("/label/create/{width}/{height}", parameters, forwardToIP);
            }

            // Rejects input that is not numeric, and rejects zero or negative values.
            if (!int.TryParse(parameters.width, out width) || width <= 0)
            {
                return Response.AsJson(new {
                    status = "fail",
                    message = "Invalid width. Please provide a numeric value greater than zero."
                }, HttpStatusCode.OK);
            }

            if (!int.TryParse(parameters.height, out height) || height <= 0)
            {
                return Response.AsJson(new
                {
                    status = "fail",
                    message = "Invalid height. Please provide a numeric value greater than zero."
                }, HttpStatusCode.OK);
            }

            Guid labelId = Guid.NewGuid();

            // Sizes are in millimetres, and the cast truncates: 100 mm at 203 dpi gives 100 / 10 /
            // 2.54 * 203 ≈ 799.2, so 799 dots.
            Label label = new Label
            {
                // mm to inches, then inches to dots
                Width = (int)(width / 10.0 / 2.54 * printerDpi),
                Height = (int)(height / 10.0 / 2.54 * printerDpi),
                X = marginLeft,
                Y = marginTop,
                Copies = 1,
                Darkness = localDarkness
            };

            labels.Add(labelId, label);

            return Response.AsJson(new
            {
                status = "success",
                label_id = labelId.ToString()
            }, HttpStatusCode.OK);
        }

    }
}
