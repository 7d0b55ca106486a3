// Stand-in for Nancy's self host, which no registry here serves: listens with HttpListener,
// builds the route table from one instance of each NancyModule and, as Nancy does, answers each
// request from a new instance of the module whose route matches it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Nancy.Hosting.Self
{
    public class UrlReservations
    {
        public bool CreateAutomatically { get; set; }
    }

    public class HostConfiguration
    {
        public UrlReservations UrlReservations { get; set; } = new UrlReservations();
    }

    public class NancyHost : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly List<NancyModule> modules = new List<NancyModule>();
        private readonly string basePath;

        /// <summary>
        /// This stub ignores the configuration, and with it UrlReservations.CreateAutomatically.
        /// Nancy's self host can use that setting to reserve the URL with Windows when it starts.
        /// </summary>
        public NancyHost(HostConfiguration configuration, Uri baseUri)
        {
            basePath = baseUri.AbsolutePath.TrimEnd('/');
            listener.Prefixes.Add(baseUri.GetLeftPart(UriPartial.Authority) + basePath + "/");
        }

        public void Start()
        {
            var moduleTypes = AppDomain.CurrentDomain.GetAssemblies().Where(assembly => !assembly.IsDynamic)
                .SelectMany(LoadableTypes)
                .Where(type => type.IsSubclassOf(typeof(NancyModule)) && !type.IsAbstract);
            foreach (Type type in moduleTypes)
            {
                modules.Add((NancyModule)Activator.CreateInstance(type));
            }
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(type => type != null);
            }
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    continue;
                }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            Response response;
            try
            {
                response = Dispatch(context.Request);
            }
            catch (Exception ex)
            {
                response = new Response { StatusCode = HttpStatusCode.InternalServerError, Contents = ex.ToString() };
            }

            HttpListenerResponse output = context.Response;
            output.StatusCode = (int)response.StatusCode;
            output.ContentType = response.ContentType;
            foreach (var header in response.Headers)
            {
                output.AddHeader(header.Key, header.Value);
            }
            byte[] body = Encoding.UTF8.GetBytes(response.Contents ?? "");
            output.ContentLength64 = body.Length;
            output.OutputStream.Write(body, 0, body.Length);
            output.Close();
        }

        private Response Dispatch(HttpListenerRequest request)
        {
            string[] pathAndQuery = request.RawUrl.Split(new[] { '?' }, 2);
            string path = pathAndQuery[0];
            if (path.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                path = path.Substring(basePath.Length);
            }
            string[] segments = path.Trim('/').Split('/');

            // In this stub, the first route that matches answers the request, taken in module
            // order and then in registration order. Nancy instead scores every matching route and
            // picks the most specific one, so a literal segment wins over a capture.
            foreach (NancyModule routeTable in modules)
            {
                for (int i = 0; i < routeTable.Routes.Count; i++)
                {
                    var parameters = routeTable.Routes[i].Match(request.HttpMethod, segments);
                    if (parameters == null)
                    {
                        continue;
                    }

                    NancyModule.CurrentRequest.Value = new Request(ParseQuery(pathAndQuery.Length > 1 ? pathAndQuery[1] : ""), request.InputStream);
                    var module = (NancyModule)Activator.CreateInstance(routeTable.GetType());
                    object result = module.Routes[i].Action(parameters);
                    Response response = result as Response ?? (Response)(string)result;
                    module.After?.Invoke(new NancyContext { Response = response });
                    return response;
                }
            }
            return new Response { StatusCode = HttpStatusCode.NotFound, Contents = "Not found" };
        }

        private static Dictionary<string, object> ParseQuery(string query)
        {
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] keyAndValue = pair.Split(new[] { '=' }, 2);
                values[Decode(keyAndValue[0])] = keyAndValue.Length > 1 ? Decode(keyAndValue[1]) : "";
            }
            return values;
        }

        private static string Decode(string value) => Uri.UnescapeDataString(value.Replace('+', ' '));
    }
}
