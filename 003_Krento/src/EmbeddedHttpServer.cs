/*
 * Hosts an HTTP server on a configurable port and offers helpers for serving files: finding the
 * content root folder and mapping a file extension to a MIME type. Set Port before StartServer. A
 * failed start leaves the server field null, so later StopServer and Dispose calls do nothing.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Reflection;
using HybridDSP.Net.HTTP;

namespace Krento {
	internal sealed class EmbeddedHttpServer : IDisposable {

    HTTPServer server;

	private static string serverRoot;

	private int port;

	public int Port {
		get { return port; }
		set { port = value; }
	}

	public EmbeddedHttpServer() {
		
	}

    public void StartServer() {
      HTTPServerParams opt = new HTTPServerParams();
      opt.Timeout = 10000000;
      opt.KeepAliveTimeout = 10000000;
      opt.KeepAlive = true;
      RequestHandlerFactory handlerFactory = new RequestHandlerFactory();
      try {
        server = new HTTPServer(handlerFactory, port, opt);
        server.Start();
        }
      catch {
        server = null;
        };
      }
    
    public void StopServer() {
      if (server != null) {
        try {
          server.Stop();
          }
        catch {
          server = null;
          };
        }
      }

	public static string ServerRoot {
		get {
			string path = "";
			// Computed once and cached, so later changes to GlobalSettings.ServerRoot are ignored;
			// e.g. an exe folder C:\App with no setting gives C:\App\WebContent.
			if ( string.IsNullOrEmpty(serverRoot) )
			{
				if ( string.IsNullOrEmpty( GlobalSettings.ServerRoot ) )
				{
					path = "WebContent";
				}
				else
				{
					path = GlobalSettings.ServerRoot;
				}
				string exePath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
				serverRoot = Path.Combine(exePath, path);
			}
			return serverRoot;
		}
	}

	private static object ReadRegistry(string path, string valueName)
	{
		// Walks HKEY_CLASSES_ROOT one backslash-separated segment at a time, closing each parent
		// after opening its child; a missing segment yields null.
		string[] paths = path.Split(new char[] { '\\' });
		if (paths == null || paths.Length == 0)
		{
			return null;
		}
		RegistryKey key = Registry.ClassesRoot;
		for (int i = 0; i < paths.Length; i++)
		{
			RegistryKey parent = key;
			key = key.OpenSubKey(paths[i], false);
			parent.Close();
			if (key == null)
			{
				return null;
			}
			if (i == paths.Length - 1)
			{
				// Only the last key is read, and environment variable references in the value are
				// left unexpanded.
				object result = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
				key.Close();
				return result;
			}
		}
		return null;
	}

	internal static bool SameText(string s1, string s2)
	{
		return string.Equals(s1, s2, StringComparison.OrdinalIgnoreCase);
	}

	internal static string GetContentType(string file)
	{
		object o;
		// Matching ignores case, so .PNG gives image/png; any other extension uses the Content
		// Type value under its registry key, or an empty string if there is none.
		string extension = Path.GetExtension(file);
		if (SameText(extension, ".html"))
		{
			return "text/html";
		}
		else if (SameText(extension, ".css"))
		{
			return "text/css";
		}
		else if (SameText(extension, ".png"))
		{
			return "image/png";
		}
		else if (SameText(extension, ".jpg"))
		{
			return "image/jpeg";
		}
		else if (SameText(extension, ".js"))
		{
			return "text/javascript";
		}
		else if (SameText(extension, ".cur"))
		{
			return "image/x-win-bitmap";
		}
		else
		{
			o = EmbeddedHttpServer.ReadRegistry(extension, "Content Type");
			if (o == null)
			{
				return string.Empty;
			}
			return o.ToString();
		}
	}
	#region IDisposable Members

	internal void Dispose(bool disposing)
	{
        // Only the explicit Dispose path releases the server.
        if (disposing) {
	        if (server != null) {
	          server.Dispose();
	          server = null;
	          }
	        }
	}
	
	public void Dispose()
	{
		this.Dispose(true);
		GC.SuppressFinalize(this);
	}
	#endregion
	}
}
