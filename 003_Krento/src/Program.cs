/*
 * Starts the embedded file server on a port and folder taken from the command line, waits for
 * Enter, then stops it. The using block disposes the server even when starting or waiting throws.
 */
using System;
using System.Globalization;

namespace Krento
{
    internal static class Program
    {
        /// <summary>
        /// Usage: Krento.exe [port] [serverRoot]. Serves the folder until Enter is pressed.
        /// </summary>
        private static void Main(string[] args)
        {
            int port = 8080;
            if (args.Length > 0)
            {
                // A non-numeric first argument throws FormatException here, before any server is
                // made.
                port = int.Parse(args[0], CultureInfo.InvariantCulture);
            }
            if (args.Length > 1)
            {
                GlobalSettings.ServerRoot = args[1];
            }
            using (EmbeddedHttpServer server = new EmbeddedHttpServer())
            {
                server.Port = port;
                server.StartServer();
                Console.WriteLine("Serving {0} on port {1}. Press Enter to stop.", EmbeddedHttpServer.ServerRoot, port);
                Console.ReadLine();
                server.StopServer();
            }
        }
    }
}
