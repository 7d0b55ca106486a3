/*
 * Adds text fields to labels kept in memory as ZPL command strings, or relays the request to
 * another host when forwardToIP is set. Both handlers read the text from the query string, check
 * the route GUID and the label, then append a positioned field that uses the label's current font.
 * The line variant also moves the cursor down. Field data goes through EncodeFieldData so that
 * reserved characters are written as hex escapes after ^FH.
 */
using Nancy;
using System;
using System.Net.Http;
using System.Text;

namespace ZebraHelper
{
    public partial class PrinterModule : NancyModule
    {
        private object PrintText(dynamic parameters)
        {
            string text = Request.Query["text"];
            if (!String.IsNullOrEmpty(forwardToIP))
            {
                // The text is escaped so spaces, ampersands and similar characters survive in the
                // query string; a missing text is sent as an empty value.
                return ForwardRequest("/label/{guid}/printText?text=" + Uri.EscapeDataString(text ?? string.Empty), parameters, forwardToIP);
            }
            else
            {
                #region

                Guid guid;

                if (!Guid.TryParse(parameters.guid, out guid))
                {
                    return Response.AsJson(new { status = "fail", message = "Invalid GUID." });
                }

                if (!labels.ContainsKey(guid))
                {
                    return Response.AsJson(new { status = "fail", message = $"Label with GUID {guid} not found." });
                }

                // Only PrintText rejects empty text; PrintLine accepts it, so an empty line still
                // advances the cursor.
                if (String.IsNullOrEmpty(text))
                {
                    return Response.AsJson(new { status = "fail", message = "Text must be provided." });
                }

                Label label = labels[guid];
                string fontSettings = $"^A{label.FontName}{label.Orientation},{label.FontHeight},{label.FontWidth}";
                // With font 0, orientation N, height 30, width 20, X 50, Y 100 and text "A^B",
                // this appends "^FO50,100^A0N,30,20^FH^FDA_5EB^FS". X and Y stay unchanged, so the
                // next text lands on the same spot unless the cursor is moved.
                label.Content += $"^FO{label.X},{label.Y}{fontSettings}^FH^FD{EncodeFieldData(text)}^FS";

                return Response.AsJson(new { status = "success", message = $"Text printed: {text} on label {guid}" });

                #endregion
            }
        }

        private object PrintLine(dynamic parameters)
        {
            string text = Request.Query["text"];
            if (!String.IsNullOrEmpty(forwardToIP))
            {
                return ForwardRequest("/label/{guid}/printTextLn?text=" + Uri.EscapeDataString(text ?? string.Empty), parameters, forwardToIP);
            }
            else
            {
                #region

                Guid guid;

                if (!Guid.TryParse(parameters.guid, out guid))
                {
                    return Response.AsJson(new { status = "fail", message = "Invalid GUID." });
                }

                if (!labels.ContainsKey(guid))
                {
                    return Response.AsJson(new { status = "fail", message = $"Label with GUID {guid} not found." });
                }

                Label label = labels[guid];
                string fontSettings = $"^A{label.FontName}{label.Orientation},{label.FontHeight},{label.FontWidth}";
                label.Content += $"^FO{label.X},{label.Y}{fontSettings}^FH^FD{EncodeFieldData(text)}^FS";
                // The cursor moves down by the font height plus one dot, for example from 100 to
                // 131 at height 30, and then returns to the left margin.
                label.Y += label.FontHeight + 1;
                label.X = marginLeft;

                return Response.AsJson(new { status = "success", message = $"Line printed: {text} on label {guid}" });

                #endregion
            }
        }

        // Encodes field data for use after ^FH: the prefix and control characters
        // and the hex indicator itself are written as _XX hex sequences.
        private static string EncodeFieldData(string text)
        {
            if (String.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            var sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                // The underscore is escaped because ^FH makes it the hex indicator; characters
                // below 0x20 are control characters.
                if (c == '^' || c == '~' || c == '_' || c < 0x20)
                {
                    // For example, '~' becomes "_7E" and a tab becomes "_09".
                    sb.Append('_').Append(((int)c).ToString("X2"));
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }
}
