using System;
using System.IO;
using HybridDSP.Net.HTTP;

namespace Krento
{
    /// <summary>
    /// Creates the handler that answers a request with a file under EmbeddedHttpServer.ServerRoot.
    /// </summary>
    internal sealed class RequestHandlerFactory : IHTTPRequestHandlerFactory
    {
        public IHTTPRequestHandler CreateRequestHandler(HTTPServerRequest request)
        {
            return new FileRequestHandler();
        }
    }

    internal sealed class FileRequestHandler : IHTTPRequestHandler
    {
        public void HandleRequest(HTTPServerRequest request, HTTPServerResponse response)
        {
            string fileName = MapPath(request.URI);
            if (fileName == null || !File.Exists(fileName))
            {
                response.StatusCode = 404;
                return;
            }
            byte[] content = File.ReadAllBytes(fileName);
            string contentType = EmbeddedHttpServer.GetContentType(fileName);
            if (contentType.Length > 0)
            {
                response.ContentType = contentType;
            }
            response.ContentLength = content.Length;
            response.Send().Write(content, 0, content.Length);
        }

        /// <summary>
        /// Returns the file that the URL-decoded path names under the server root, where "/" means
        /// index.html, or null for a path that leads outside the root.
        /// </summary>
        internal static string MapPath(string uri)
        {
            string path = Uri.UnescapeDataString(uri.Split('?')[0]).TrimStart('/');
            if (path.Length == 0)
            {
                path = "index.html";
            }
            string root = Path.GetFullPath(EmbeddedHttpServer.ServerRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fileName = Path.GetFullPath(Path.Combine(root, path));
            if (!fileName.StartsWith(root, StringComparison.Ordinal))
            {
                return null;
            }
            return fileName;
        }
    }
}
