// Stand-in for the marketplace catalog server (catalog.zune.net, image.catalog.zune.net), which is
// gone. Run as `mono ZuneCatalog.exe PORT FOLDER`, it listens on 127.0.0.1:PORT and is reached as an
// HTTP proxy (http_proxy=http://127.0.0.1:PORT), so the library's URLs stay as they are. It answers
// app details (.../apps/{id}?...) with FOLDER/{id}.xml, images (.../image/{id}?...) with
// FOLDER/{id}.png, and anything it has no file for with 404.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ZuneCatalog
{
    public class CatalogServer
    {
        private readonly TcpListener listener;
        private readonly string folder;

        /// <summary>
        /// Port 0 takes a free port, which Port then gives.
        /// </summary>
        public CatalogServer(int port, string folder)
        {
            this.folder = folder;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port { get; private set; }

        static void Main(string[] args)
        {
            CatalogServer server = new CatalogServer(int.Parse(args[0]), args[1]);
            Console.WriteLine("Catalog stand-in on 127.0.0.1:{0}, serving {1}", server.Port, args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        private void Serve()
        {
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    try
                    {
                        Answer(client.GetStream());
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        private void Answer(NetworkStream stream)
        {
            StreamReader reader = new StreamReader(stream, Encoding.ASCII);
            // A proxy gets the whole URL in the request line: GET http://host/path?query HTTP/1.1
            string target = reader.ReadLine().Split(' ')[1].Split('?')[0];
            string line;
            while (!string.IsNullOrEmpty(line = reader.ReadLine()))
            {
            }

            string kind = Path.GetFileName(Path.GetDirectoryName(target));
            string file = Path.Combine(folder, Path.GetFileName(target) + (kind == "apps" ? ".xml" : ".png"));
            byte[] body = (kind == "apps" || kind == "image") && File.Exists(file) ? File.ReadAllBytes(file) : new byte[0];
            string status = body.Length > 0 ? "200 OK" : "404 Not Found";
            Console.WriteLine("{0} {1}", target, status);

            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: " + (kind == "apps" ? "application/atom+xml" : "image/png")
                + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
        }
    }
}
