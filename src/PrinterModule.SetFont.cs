/*
 * Sets the font of a stored label. If forwardToIP is set, the request is passed on to that host;
 * otherwise the GUID, font name, orientation, height and width are checked in turn against the
 * shared labels dictionary. The first bad value returns a JSON object with type "fail" and a
 * message. Only when every check passes are the label's font fields written and a "success" object
 * returned.
 */
using System;
using Nancy;
using System.Net.Http;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using Nancy.Hosting.Self;
using Zebra.Sdk.Comm;
using Zebra.Sdk.Printer.Discovery;
using System.Drawing;

namespace ZebraHelper {
    public partial class PrinterModule : NancyModule {
        /// <summary>
        ///     Set font
        /// </summary>
        private dynamic SetFont(dynamic parameters) {
            // Forwarded requests skip all local validation and leave the local labels unchanged.
            if (!string.IsNullOrEmpty(forwardToIP))
                return ForwardRequest("/label/{guid}/setFont/{fontName}/{orientation}/{fontHeight}/{fontWidth}", parameters, forwardToIP);

            Guid guid;
            // The GUID must parse and also already exist in labels; an unknown but well-formed
            // GUID gets its own message.
            if (!Guid.TryParse(parameters.guid, out guid)) {
                return Response.AsJson(new {
                    type = "fail",
                    message = "Invalid GUID."
                });
            } else if (!labels.ContainsKey(guid)) {
                return Response.AsJson(new {
                    type = "fail",
                    message = $"Label with GUID {guid} not found."
                });
            }

            string fontName = parameters.fontName;

            if (string.IsNullOrEmpty(fontName)) {
                return Response.AsJson(new {
                    type = "fail",
                    message = "Font name must be provided."
                });
            }

            // The name is written unescaped into the ^A command, so only letters and digits pass.
            if (!IsAlphanumeric(fontName)) {
                return Response.AsJson(new {
                    type = "fail",
                    message = "Invalid font name."
                });
            }

            string orientation = parameters.orientation;
            // The match is exact and case-sensitive, so a lowercase "n" is rejected.
            if (string.IsNullOrEmpty(orientation) || (orientation != "N" && orientation != "R" && orientation != "I" && orientation != "B")) {
                return Response.AsJson(new {
                    type = "fail",
                    message = "Invalid orientation. Must be one of 'N', 'R', 'I', or 'B'."
                });
            }

            double fontHeight;
            // Zero and negative heights are refused, as are non-numeric values; parsing follows
            // the current culture's number format.
            if (!Double.TryParse(parameters.fontHeight, out fontHeight) || fontHeight <= 0) {
                return Response.AsJson(new {
                    type = "fail",
                    message = "Invalid font height. Please provide a numeric value greater than zero."
                });
            }

            double fontWidth;
            if (!Double.TryParse(parameters.fontWidth, out fontWidth) || fontWidth <= 0) {
                return Response.AsJson(new {
                    type = "fail",
                    message = "Invalid font width. Please provide a numeric value greater than zero."
                });
            }

            // Nothing is written until every check has passed, so a failed request leaves the
            // label as it was.
            labels[guid].FontName = fontName;
            labels[guid].Orientation = orientation;
            // Millimetres become dots and the cast truncates; if dotsPerMillimeter were 8, 2.5 mm
            // gives 20 but 0.1 mm gives 0.
            labels[guid].FontHeight = (int)(fontHeight * dotsPerMillimeter);
            labels[guid].FontWidth = (int)(fontWidth * dotsPerMillimeter);
            return Response.AsJson(new {
                type = "success",
                message = $"Font set for label {guid}"
            });
        }
    }
}
