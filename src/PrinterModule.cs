/*
 * Relays printer requests to another host and reads printer settings for a Nancy module. Route
 * calls are rebuilt from their parameter values and sent on as GET requests, and raw commands are
 * posted as JSON. Static fields hold printer and margin values that every module instance shares.
 */
using Nancy;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using Newtonsoft.Json;
using System.Text;
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ZebraHelper
{
    public partial class PrinterModule : NancyModule
    {
        /// <summary>
        /// Static like the margins, so one value serves every module instance in the process.
        /// </summary>
        private static int printerDpi;
        private static float dotsPerMillimeter;
        // Nancy builds a new module for each request, so the margins that setMargins stores
        // are static, and taken from the settings only by the first module.
        private static int marginLeft;
        private static int marginTop;
        private static bool marginsInitialized;

        private Response ForwardRequest(string callPath, dynamic parameters, string forwardToIP) {
            try
            {
                string path = callPath;
                //Replace parameters in the route with their values
                foreach (var param in (IDictionary<string, object>)parameters) {
                    // For example, callPath "/printer/{name}" with name "a b" becomes
                    // "/printer/a%20b".
                    path = path.Replace($"{{{param.Key}}}", Uri.EscapeDataString(param.Value.ToString()));
                }

                string fullUrl = forwardToIP + path;
                using (var client = new HttpClient()) {
                    var response = client.GetAsync(fullUrl).Result;
                    if(response.IsSuccessStatusCode) {
                        // Nancy turns the returned string into a Response implicitly.
                        return response.Content.ReadAsStringAsync().Result;
                    } else {
                        var content = response.Content.ReadAsStringAsync().Result;
                        JsonConvert.DeserializeObject<object>(content);
                        return content;
                    }
                }
            }
            catch (Exception ex) {
                return Response.AsJson(new { success = false, message = $"Error during forwarding: {ex.Message}" });
            }
        }

        /// <summary>
        /// Wraps the command as {"command": ...} and posts it to the target's sendRawCommand route.
        /// An error status gives a reply with a success key, but a thrown exception gives one with
        /// a result key.
        /// </summary>
        private async Task<Response> ForwardRawCommand(string zplCommand, string forwardToIP)
        {
            try 
            {
                using (var client = new HttpClient()) {
                    var json = JsonConvert.SerializeObject(new { command = zplCommand });
                    var content = new StringContent(json, Encoding.UTF8, "application/json");

                    var response = await client.PostAsync(forwardToIP + "/printer/sendRawCommand", content);

                    if(!response.IsSuccessStatusCode) {
                        var responseBody = await response.Content.ReadAsStringAsync();
                        return Response.AsJson(new { success = false, message = $"Error forwarding request: {responseBody}" });
                    }

                    return Response.AsJson(new { result = "success", message = "Command forwarded successfully." });
                }
            }
            catch (Exception ex) {
                return Response.AsJson(new { result = "fail", message = $"Error during forwarding: {ex.Message}" });
            }
        }

        private void LogRawCommandToFile(string command)
        {
            // The path is relative to the working directory, and the file is created on the first
            // append.
            File.AppendAllText("ZPLCommandLog.txt", command + Environment.NewLine);
        }
        /// <summary>
        /// Parses appsettings.json again on every call, with no caching, and throws if the file is
        /// absent.
        /// </summary>
        private int GetPrinterDpi()
        {
            //  Compile the absolute path, starting from wherever this module is run
            var filePath = Path.Combine(Directory.GetCurrentDirectory(), "appsettings.json");

            //  Read the JSON file here as a string
            if (File.Exists(filePath))
            {
                var jsonData = File.ReadAllText(filePath);

                var jsonDeserialized = JObject.Parse(jsonData);
                var printerDpiValue = jsonDeserialized["PrinterDpi"];
                return (int)printerDpiValue;
            }
            else  
                throw new FileNotFoundException($"The appsettings.json file was not found in the directory {Directory.GetCurrentDirectory()}");
        }    
    }
}
