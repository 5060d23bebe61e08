// Stand-in for the video sites' web servers, which can't be reached from here. It is reached as an
// HTTP proxy on 127.0.0.1 and answers every site's url from files that its caller puts in a folder;
// it holds no site data of its own.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    /// <summary>
    /// Answers proxy-style requests (absolute url in the request line), GET and POST alike. The
    /// file for a url is folder/host/path?query when that exists, else folder/host/path; none gives
    /// 404. A file whose text starts with "HTTP/1." is sent as it stands, any other is the body of
    /// a 200.
    /// </summary>
    public class SiteStandIn
    {
        private readonly TcpListener listener;
        private readonly string folder;

        /// <summary>
        /// Port 0 takes a free port; Port tells which once started.
        /// </summary>
        public SiteStandIn(int port, string folder)
        {
            this.listener = new TcpListener(IPAddress.Loopback, port);
            this.folder = folder;
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public void Start()
        {
            listener.Start();
            Thread thread = new Thread(Listen);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void Listen()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(delegate { Answer(client); });
                }
            }
            catch (SocketException)
            {
                // Stop closes the listener.
            }
        }

        private void Answer(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                string[] requestLine = reader.ReadLine().Split(' ');
                int contentLength = 0;
                for (string header = reader.ReadLine(); !string.IsNullOrEmpty(header); header = reader.ReadLine())
                {
                    if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    {
                        contentLength = int.Parse(header.Substring("Content-Length:".Length).Trim());
                    }
                }
                // A POST body is read and not used, so that the client's request completes.
                reader.ReadBlock(new char[contentLength], 0, contentLength);

                Uri uri = new Uri(requestLine[1]);
                string file = folder + "/" + uri.Host + uri.PathAndQuery;
                if (!File.Exists(file))
                {
                    file = folder + "/" + uri.Host + uri.AbsolutePath;
                }

                // A client that asked through a proxy reads Proxy-Connection: without it, Mono sends
                // a later request on this connection, which is closed after one answer.
                byte[] response;
                if (!File.Exists(file))
                {
                    response = Encoding.ASCII.GetBytes("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\nProxy-Connection: close\r\n\r\n");
                }
                else
                {
                    byte[] body = File.ReadAllBytes(file);
                    if (Encoding.ASCII.GetString(body, 0, Math.Min(body.Length, 7)) == "HTTP/1.")
                    {
                        response = body;
                    }
                    else
                    {
                        byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\nProxy-Connection: close\r\n\r\n");
                        response = new byte[head.Length + body.Length];
                        head.CopyTo(response, 0);
                        body.CopyTo(response, head.Length);
                    }
                }
                try
                {
                    stream.Write(response, 0, response.Length);
                }
                catch (IOException)
                {
                    // The client closed the connection early, as a cancelled download does; an
                    // exception left on this pool thread would end the whole stand-in.
                }
            }
        }

        /// <summary>
        /// Usage: SiteStandIn.exe port folder. Runs until it is stopped.
        /// </summary>
        public static void Main(string[] args)
        {
            SiteStandIn standIn = new SiteStandIn(int.Parse(args[0]), args[1]);
            standIn.Start();
            Console.WriteLine("Answering on 127.0.0.1:" + standIn.Port + " from " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
