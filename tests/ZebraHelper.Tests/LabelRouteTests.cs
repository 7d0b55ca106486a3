/*
 * Drives each label route over HTTP and checks both its refusals and the exact ZPL it leads to.
 * The constructor resets the service and creates the label that the helpers address by GUID.
 * Compose requires every step to succeed and then prints the label. Refused calls are made before
 * Compose, so the printed ZPL also shows that a refusal leaves the cursor and content untouched.
 */
using System;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ZebraHelper.Tests
{
    /// <summary>
    /// Each route read through the ZPL that /end sends to the Zebra printer. The settings give
    /// 203 dpi, MarginLeft 5, MarginTop 7 and SpaceAfterBarcode 10; a 50 x 30 mm label is 399 x 239
    /// dots, and a 3 x 2 mm font 23 x 15 dots.
    /// </summary>
    [Collection("service")]
    public class LabelRouteTests
    {
        private readonly ServiceFixture service;
        /// <summary>
        /// This field is not readonly because the margins test creates a fresh label after setting
        /// new margins.
        /// </summary>
        private string guid;

        public LabelRouteTests(ServiceFixture service)
        {
            this.service = service;
            service.Reset();
            guid = service.CreateLabel();
        }

        private JObject Call(string step) => service.GetJson($"/label/{guid}/{step}");

        /// <summary>Runs each step on the label, each expected to succeed, and prints it.</summary>
        private string Compose(params string[] steps)
        {
            foreach (string step in steps)
            {
                Assert.Equal("success", (string)Call(step)["status"]);
            }
            return service.Print(guid);
        }

        private static void Refused(JObject answer, string message)
        {
            Assert.NotEqual("success", (string)answer["status"]);
            Assert.StartsWith(message, (string)answer["message"]);
        }

        [Fact]
        public void SetMarginsAddsTheSettingsMarginsAndRefusesANegativeOne()
        {
            Assert.Equal("success", (string)service.GetJson("/label/setMargins/10/20")["status"]);
            Refused(service.GetJson("/label/setMargins/-1/5"), "Invalid left margin.");
            guid = service.CreateLabel();

            // The new margins add to the settings' margins: 10 + 5 = 15 across and 20 + 7 = 27
            // down.
            Assert.Contains("^FO15,27^", Compose("printText?text=A"));
        }

        [Fact]
        public void SetFontTurnsMillimetresIntoDotsAndRefusesAnUnknownOrientationOrFontName()
        {
            Refused(Call("setFont/0/X/3/2"), "Invalid orientation.");
            Refused(Call("setFont/0%5EXZ/N/3/2"), "Invalid font name.");

            // The dot sizes are truncated rather than rounded: 3 mm at 203 dpi is 23.98 dots,
            // which appears as 23.
            Assert.Contains("^FO5,7^A0N,23,15^FH^FDA^FS", Compose("setFont/0/N/3/2", "printText?text=A"));
        }

        [Fact]
        public void PrintTextEscapesTheFieldDataAndNeedsText()
        {
            Refused(Call("printText"), "Text must be provided.");

            // In the URL, %25 and %5E encode '%' and '^'. In the field data, ^, _ and ~ become
            // _5E, _5F and _7E, while % passes unchanged.
            Assert.Contains("^FH^FD50%_5Eoff_5Fnow_7E^FS", Compose("printText?text=50%25%5Eoff_now~"));
        }

        [Fact]
        public void PrintTextLnWritesTheFontWidthAndStartsANewLine()
        {
            string printed = Compose("setFont/0/N/3/2", "incrementX/10", "printTextLn?text=A", "printText?text=B");

            // incrementX moves X from 5 to 15 for the first line. After printTextLn, X is back at
            // the left margin 5 and Y has gone from 7 to 31.
            Assert.Contains("^FO15,7^A0N,23,15^FH^FDA^FS^FO5,31^A0N,23,15^FH^FDB^FS", printed);
        }

        [Fact]
        public void PrintBarcodeMovesBelowTheCodeAndItsTextLine()
        {
            Refused(Call("printBarcode/B/2/50/N/true/12345"), "Barcode type must be provided");
            Refused(Call("printBarcode/BC/2/50/N/True/12345"), "PrintText parameter must be 'true' or 'false'.");

            string printed = Compose("setFont/0/N/3/2", "printBarcode/BC/2/50/N/true/12345", "printBarcode/B3/3/40/R/false/A_1", "printText?text=B");

            // From Y 7, the code with text moves the cursor to 90 (50 bars, 10 gap, 23 font). The
            // plain code then moves it to 90 + 40 + 10 = 140. The underscore in A_1 arrives
            // escaped as _5F.
            Assert.Contains("^FO5,7^BY2^BCN,50,Y^FH^FD12345^FS^FO5,90^BY3^B3R,40,N^FH^FDA_5F1^FS^FO5,140^", printed);
        }

        [Fact]
        public void PrintQrCodePutsTheErrorCorrectionInItsSlotAndMovesBelowTheWholeCode()
        {
            Refused(Call("printQRCode/Q%5E/3/0/2?data=hi"), "Invalid error correction.");
            Refused(Call("printQRCode/Q/3/0/3?data=hi"), "Invalid model.");

            string printed = Compose("printQRCode/Q/3/0/2?data=h%5Ei", "printText?text=B");

            // The error correction Q goes in the fourth slot of ^BQ and leads the data as QA. Y
            // then drops 315 dots, from 7 to 322, to clear the whole code.
            Assert.Contains("^FO5,7^BQ,2,3,Q,0^FH^FDQA,h_5Ei^FS^FO5,322^", printed);
        }

        [Fact]
        public void MovesPutTheCursorWhereAskedAndRefusedOnesLeaveIt()
        {
            Assert.Equal("success", (string)Call("moveTo/20/40")["status"]);
            // Moves are bounded by the 399 x 239-dot label. X 400 is past the edge, a negative
            // step is refused, and Y 40 + 240 overshoots the height.
            Refused(Call("moveTo/400/10"), "Invalid X value.");
            Refused(Call("incrementX/-1"), "Invalid X value.");
            Refused(Call("incrementY/240"), "Invalid Y value.");

            string printed = Compose("printText?text=A", "incrementX/10", "printText?text=B", "incrementY/5", "printText?text=C");

            // moveTo sets an absolute position, and the increments are relative to the cursor.
            // incrementY also returns X to the left margin 5, which is why C sits at ^FO5,45.
            Assert.Contains("^FO20,40^A,0,0^FH^FDA^FS^FO30,40^A,0,0^FH^FDB^FS^FO5,45^A,0,0^FH^FDC^FS", printed);
        }

        [Fact]
        public void SetCopiesAddsPqAndRefusesZero()
        {
            Assert.Equal("success", (string)Call("setCopies/3")["status"]);
            Refused(Call("setCopies/0"), "Invalid number of copies.");

            // The copy count is written as ^PQ just before the closing ^XZ, and the refused zero
            // leaves the earlier 3 in place.
            Assert.EndsWith("^PQ3^XZ", service.Print(guid));
        }

        [Fact]
        public void AMalformedOrUnknownGuidIsRefused()
        {
            // A GUID that does not parse and a well-formed but unknown GUID give different
            // messages.
            Refused(service.GetJson("/label/not-a-guid/setFont/0/N/3/2"), "Invalid GUID.");
            Refused(service.GetJson($"/label/{Guid.NewGuid()}/printText?text=A"), "Label with GUID");
            Refused(service.GetJson($"/label/{Guid.NewGuid()}/moveTo/1/1"), "Label with GUID");
        }
    }
}
