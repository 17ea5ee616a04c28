// Stand-in for the game's content and upload server. GET serves files from a folder: by the URL's
// whole path (UNITY/CSViewer/data/csN.cscu) or by its last segment (<id>.cscu, <id>.ogg). A POST
// to …main.php?Command=UPLOAD_* stores each file part of its multipart/form-data in the folder
// under the part's filename and logs the form fields. Requests come either directly or through
// http_proxy (then the request line carries the absolute URL). One request per connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Server
{
    public class ContentServer
    {
        public const int DefaultPort = 8642;

        public string Folder { get; private set; }
        /// The port listened on; Start with port 0 picks a free one.
        public int Port { get; private set; }
        /// Where each request and each upload is logged.
        public TextWriter Log = Console.Out;

        TcpListener listener;
        Thread acceptThread;

        public void Start(string folder, int port)
        {
            Folder = Path.GetFullPath(folder);
            Directory.CreateDirectory(Folder);
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "ContentServer" };
            acceptThread.Start();
        }

        public void Stop()
        {
            if (listener == null)
            {
                return;
            }
            listener.Stop();
            listener = null;
            acceptThread.Join(1000);
        }

        void AcceptLoop()
        {
            TcpListener l = listener;
            while (true)
            {
                TcpClient client;
                try
                {
                    client = l.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Serve(client));
            }
        }

        void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    Handle(stream);
                    stream.Flush();
                }
                catch (Exception e)
                {
                    WriteLog("error: " + e.Message);
                }
            }
        }

        void Handle(NetworkStream stream)
        {
            string[] requestLine = ReadLine(stream).Split(' ');
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (string line = ReadLine(stream); line.Length > 0; line = ReadLine(stream))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
            }
            string method = requestLine[0];
            string target = requestLine.Length > 1 ? requestLine[1] : "/";
            Uri url = new Uri(target.StartsWith("/") ? "http://127.0.0.1" + target : target);
            string path = Uri.UnescapeDataString(url.AbsolutePath).TrimStart('/');

            byte[] body = new byte[0];
            string length;
            if (headers.TryGetValue("Content-Length", out length))
            {
                string expect;
                if (headers.TryGetValue("Expect", out expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                {
                    Write(stream, Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
                }
                body = ReadExactly(stream, int.Parse(length));
            }

            if (method == "GET")
            {
                string file = FindFile(path);
                WriteLog("GET " + url + (file != null ? " -> " + file : " -> 404"));
                if (file == null)
                {
                    Respond(stream, "404 Not Found", "text/plain", Encoding.UTF8.GetBytes("Not Found: " + path));
                }
                else
                {
                    Respond(stream, "200 OK", "application/octet-stream", File.ReadAllBytes(file));
                }
            }
            else if (method == "POST" && path.EndsWith("main.php"))
            {
                string command = QueryValue(url.Query, "Command");
                string contentType;
                headers.TryGetValue("Content-Type", out contentType);
                List<string> names = StoreUpload(command, contentType, body);
                Respond(stream, "200 OK", "text/plain", Encoding.UTF8.GetBytes("OK " + command + " " + string.Join(" ", names.ToArray())));
            }
            else
            {
                WriteLog(method + " " + url + " -> 404");
                Respond(stream, "404 Not Found", "text/plain", Encoding.UTF8.GetBytes("Not Found"));
            }
        }

        string FindFile(string path)
        {
            if (path.Length == 0)
            {
                return null;
            }
            string whole = Path.Combine(Folder, path.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(whole))
            {
                return whole;
            }
            string last = Path.Combine(Folder, path.Substring(path.LastIndexOf('/') + 1));
            return File.Exists(last) ? last : null;
        }

        /// Stores the file parts, logs the fields, and returns the names of all parts in order.
        List<string> StoreUpload(string command, string contentType, byte[] body)
        {
            List<string> names = new List<string>();
            string boundary = null;
            foreach (string p in (contentType ?? "").Split(';'))
            {
                string s = p.Trim();
                if (s.StartsWith("boundary=", StringComparison.OrdinalIgnoreCase))
                {
                    boundary = s.Substring(9).Trim('"');
                }
            }
            if (boundary == null)
            {
                WriteLog("POST " + command + ": not multipart/form-data (" + contentType + "), " + body.Length + " bytes");
                return names;
            }
            byte[] delimiter = Encoding.ASCII.GetBytes("\r\n--" + boundary);
            // The first delimiter has no CRLF before it: start the search two bytes early.
            byte[] data = new byte[body.Length + 2];
            data[0] = (byte)'\r';
            data[1] = (byte)'\n';
            Buffer.BlockCopy(body, 0, data, 2, body.Length);

            int pos = IndexOf(data, delimiter, 0);
            while (pos >= 0)
            {
                int partStart = pos + delimiter.Length;
                if (partStart + 2 > data.Length || (data[partStart] == '-' && data[partStart + 1] == '-'))
                {
                    break;
                }
                partStart += 2;
                int next = IndexOf(data, delimiter, partStart);
                if (next < 0)
                {
                    break;
                }
                int headerEnd = IndexOf(data, Encoding.ASCII.GetBytes("\r\n\r\n"), partStart);
                string partHeaders = Encoding.UTF8.GetString(data, partStart, headerEnd - partStart);
                int contentStart = headerEnd + 4;
                byte[] content = new byte[next - contentStart];
                Buffer.BlockCopy(data, contentStart, content, 0, content.Length);

                string name = HeaderParameter(partHeaders, "name");
                string fileName = HeaderParameter(partHeaders, "filename");
                names.Add(name);
                if (fileName != null)
                {
                    string file = Path.Combine(Folder, Path.GetFileName(fileName));
                    File.WriteAllBytes(file, content);
                    WriteLog("POST " + command + ": " + name + " = " + content.Length + " bytes -> " + file);
                }
                else
                {
                    WriteLog("POST " + command + ": " + name + " = " + Encoding.UTF8.GetString(content));
                }
                pos = next;
            }
            return names;
        }

        static string HeaderParameter(string headers, string key)
        {
            foreach (string line in headers.Split(new string[] { "\r\n" }, StringSplitOptions.None))
            {
                if (!line.StartsWith("Content-Disposition:", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                foreach (string p in line.Split(';'))
                {
                    string s = p.Trim();
                    if (s.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                    {
                        return s.Substring(key.Length + 1).Trim('"');
                    }
                }
            }
            return null;
        }

        static string QueryValue(string query, string key)
        {
            foreach (string pair in query.TrimStart('?').Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0 && pair.Substring(0, eq) == key)
                {
                    return Uri.UnescapeDataString(pair.Substring(eq + 1));
                }
            }
            return "";
        }

        static int IndexOf(byte[] data, byte[] pattern, int start)
        {
            for (int i = start; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                {
                    j++;
                }
                if (j == pattern.Length)
                {
                    return i;
                }
            }
            return -1;
        }

        static string ReadLine(Stream stream)
        {
            StringBuilder sb = new StringBuilder();
            for (int b = stream.ReadByte(); b >= 0 && b != '\n'; b = stream.ReadByte())
            {
                if (b != '\r')
                {
                    sb.Append((char)b);
                }
            }
            return sb.ToString();
        }

        static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                {
                    throw new EndOfStreamException("body cut short");
                }
                read += n;
            }
            return buffer;
        }

        static void Respond(Stream stream, string status, string contentType, byte[] body)
        {
            Write(stream, Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: " + contentType +
                "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n"));
            Write(stream, body);
        }

        static void Write(Stream stream, byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
        }

        void WriteLog(string line)
        {
            lock (this)
            {
                Log.WriteLine(line);
                Log.Flush();
            }
        }
    }
}
