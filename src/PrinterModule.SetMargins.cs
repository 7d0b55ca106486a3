using Nancy;
using System;
using System.Runtime.CompilerServices;
using System.Dynamic;
using System.Net.Http;

namespace ZebraHelper
{
    public partial class PrinterModule : NancyModule
    {
        /// <summary>
        /// Route handler for setting label margins. Either forwards the whole request, or validates
        /// both margins, adds the local offsets and stores the results in the shared marginLeft
        /// and marginTop fields.
        /// </summary>
        private dynamic SetMargins(dynamic parameters)
        {
            int marginLeft, marginTop;
            if (!String.IsNullOrEmpty(forwardToIP))
            {
                // When a forward target is set, nothing is validated or stored on this machine, so
                // the local offsets are applied only by the receiving host.
                return ForwardRequest("/label/setMargins/{marginLeft}/{marginTop}", parameters, forwardToIP);
            }
            if (!Int32.TryParse(parameters.marginLeft, out marginLeft) || marginLeft < 0)
            {
                // Failures still return HTTP 200 and report the error through the status field
                // instead.
                return Response.AsJson(new { status = "fail", message = "Invalid left margin. Please provide a numeric value greater than or equal to zero." }, HttpStatusCode.OK);
            }

            if (!Int32.TryParse(parameters.marginTop, out marginTop) || marginTop < 0)
            {
                return Response.AsJson(new { status = "fail", message = "Invalid top margin. Please provide a numeric value greater than or equal to zero." }, HttpStatusCode.OK);
            }
            // Fields are assigned only after both margins pass, so a rejected top margin leaves
            // the previous left margin unchanged.
            PrinterModule.marginLeft = marginLeft+localMarginLeft;
            PrinterModule.marginTop = marginTop+localMarginTop;

            return Response.AsJson(new { status = "success", message = "Margins set successfully." }, HttpStatusCode.OK);
        }
    }
}
