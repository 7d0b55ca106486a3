// Stand-in for the Nancy web framework, which no registry here serves: a module registers its
// routes, and NancyHost (Hosting.cs) sends each request to the route that matches it.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Nancy
{
    /// <summary>
    /// This stub defines only four status codes, while Nancy's enum lists the full set of HTTP
    /// codes.
    /// </summary>
    public enum HttpStatusCode
    {
        OK = 200,
        NoContent = 204,
        NotFound = 404,
        InternalServerError = 500
    }

    public abstract class NancyModule
    {
        internal static readonly AsyncLocal<Request> CurrentRequest = new AsyncLocal<Request>();
        internal readonly List<Route> Routes = new List<Route>();

        /// <summary>Runs on the response of each of this module's routes.</summary>
        public Action<NancyContext> After { get; set; }

        /// <summary>The request being handled on this call.</summary>
        public Request Request => CurrentRequest.Value;

        public ResponseFormatter Response { get; } = new ResponseFormatter();

        public void Get(string path, Func<dynamic, object> action) => Routes.Add(new Route("GET", path, action));

        public void Options(string path, Func<dynamic, object> action) => Routes.Add(new Route("OPTIONS", path, action));

        /// <summary>
        /// This stub blocks the handling thread until the async action finishes, whereas Nancy
        /// awaits the action's task.
        /// </summary>
        public void Post(string path, Func<dynamic, Task<object>> action) =>
            Routes.Add(new Route("POST", path, (object parameters) => action(parameters).GetAwaiter().GetResult()));
    }

    internal class Route
    {
        public Route(string method, string path, Func<dynamic, object> action)
        {
            Method = method;
            Segments = path.Trim('/').Split('/');
            Action = action;
        }

        public string Method { get; }
        public string[] Segments { get; }
        public Func<dynamic, object> Action { get; }

        /// <summary>
        /// The captured {name} values, as members of a dynamic that casts to a dictionary, when
        /// the method and every segment match; else null.
        /// </summary>
        public IDictionary<string, object> Match(string method, string[] segments)
        {
            if (method != Method || segments.Length != Segments.Length)
            {
                return null;
            }
            IDictionary<string, object> captured = new ExpandoObject();
            for (int i = 0; i < segments.Length; i++)
            {
                string template = Segments[i];
                if (template.StartsWith("{") && template.EndsWith("}") && segments[i].Length > 0)
                {
                    captured[template.Substring(1, template.Length - 2)] = Uri.UnescapeDataString(segments[i]);
                }
                else if (!string.Equals(template, segments[i], StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
            }
            return captured;
        }
    }

    /// <summary>Named values read by index; absent ones are null.</summary>
    internal class DynamicDictionary : DynamicObject
    {
        private readonly Dictionary<string, object> values;

        public DynamicDictionary(Dictionary<string, object> values)
        {
            this.values = values;
        }

        /// <summary>
        /// In this stub, a name that is absent gives null. Nancy's DynamicDictionary gives an empty
        /// DynamicDictionaryValue instead, whose HasValue is false.
        /// </summary>
        public override bool TryGetIndex(GetIndexBinder binder, object[] indexes, out object result)
        {
            values.TryGetValue(indexes[0].ToString(), out result);
            return true;
        }
    }

    public class Request
    {
        internal Request(Dictionary<string, object> query, Stream body)
        {
            Query = new DynamicDictionary(query);
            Body = body;
        }

        public dynamic Query { get; }
        public Stream Body { get; }
    }

    public class Response
    {
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;
        public string ContentType { get; set; } = "text/html; charset=utf-8";
        public string Contents { get; set; } = "";
        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>();

        public Response WithHeader(string name, string value)
        {
            Headers[name] = value;
            return this;
        }

        public Response WithStatusCode(HttpStatusCode statusCode)
        {
            StatusCode = statusCode;
            return this;
        }

        public static implicit operator Response(string contents) => new Response { Contents = contents };
    }

    public class ResponseFormatter
    {
        public Response AsJson<TModel>(TModel model, HttpStatusCode statusCode = HttpStatusCode.OK) => new Response
        {
            StatusCode = statusCode,
            ContentType = "application/json; charset=utf-8",
            Contents = JsonConvert.SerializeObject(model)
        };
    }

    public class NancyContext
    {
        public Response Response { get; set; }
    }
}
