// Stand-in for the HybridDSP.Net HTTP server library, which no package registry serves. It holds
// only what Krento's EmbeddedHttpServer and RequestHandlerFactory use: a server on a port that
// hands each request to a handler from the factory, built on System.Net.HttpListener. Mono's
// HttpListener has no timeout settings, so Timeout and KeepAliveTimeout are kept but not applied.
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace HybridDSP.Net.HTTP
{
    /// <summary>
    /// Creates the handler for each request.
    /// </summary>
    public interface IHTTPRequestHandlerFactory
    {
        IHTTPRequestHandler CreateRequestHandler(HTTPServerRequest request);
    }

    /// <summary>
    /// Answers one request.
    /// </summary>
    public interface IHTTPRequestHandler
    {
        void HandleRequest(HTTPServerRequest request, HTTPServerResponse response);
    }

    public class HTTPServerParams
    {
        public int Timeout { get; set; }
        public int KeepAliveTimeout { get; set; }
        public bool KeepAlive { get; set; }
    }

    public class HTTPServerRequest
    {
        private readonly HttpListenerRequest request;

        internal HTTPServerRequest(HttpListenerRequest request)
        {
            this.request = request;
        }

        /// <summary>
        /// The path and query of the request as it was sent, such as "/index.html".
        /// </summary>
        public string URI
        {
            get { return request.RawUrl; }
        }
    }

    public class HTTPServerResponse
    {
        private readonly HttpListenerResponse response;

        internal HTTPServerResponse(HttpListenerResponse response)
        {
            this.response = response;
        }

        public int StatusCode
        {
            get { return response.StatusCode; }
            set { response.StatusCode = value; }
        }

        public string ContentType
        {
            get { return response.ContentType; }
            set { response.ContentType = value; }
        }

        public long ContentLength
        {
            get { return response.ContentLength64; }
            set { response.ContentLength64 = value; }
        }

        /// <summary>
        /// Sends the status and headers, and returns the stream for the body.
        /// </summary>
        public Stream Send()
        {
            return response.OutputStream;
        }
    }

    public class HTTPServer : IDisposable
    {
        private readonly IHTTPRequestHandlerFactory factory;
        private readonly HTTPServerParams parameters;
        private readonly HttpListener listener = new HttpListener();
        private Thread acceptThread;

        public HTTPServer(IHTTPRequestHandlerFactory factory, int port, HTTPServerParams parameters)
        {
            this.factory = factory;
            this.parameters = parameters;
            listener.Prefixes.Add("http://+:" + port + "/");
        }

        public void Start()
        {
            listener.Start();
            acceptThread = new Thread(Accept);
            acceptThread.IsBackground = true;
            acceptThread.Start();
        }

        public void Stop()
        {
            if (listener.IsListening)
                listener.Stop();
        }

        private void Accept()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (HttpListenerException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (InvalidOperationException)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(Handle, context);
            }
        }

        private void Handle(object state)
        {
            HttpListenerContext context = (HttpListenerContext)state;
            try
            {
                context.Response.KeepAlive = parameters.KeepAlive;
                HTTPServerRequest request = new HTTPServerRequest(context.Request);
                factory.CreateRequestHandler(request).HandleRequest(request, new HTTPServerResponse(context.Response));
                context.Response.Close();
            }
            catch (Exception)
            {
                // The handler failed or the client went away: the connection is dropped.
                context.Response.Abort();
            }
        }

        public void Dispose()
        {
            Stop();
            listener.Close();
        }
    }
}
