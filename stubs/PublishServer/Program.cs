// Stand-in for the publish server: on loopback, POST /update/visual?get_file_url=1 stores the multipart parts
// ("data", the JPEG, and an optional "obj") and answers the path at which GET then serves the stored image.
// It also stands in for the event server: GET or HEAD /push_static/<product>/<event>?... appends a line to events.log.
using System;
using System.IO;
using System.Net;
using System.Text;

namespace PublishServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 4567;
            var folder = Path.Combine(Environment.CurrentDirectory, "published");
            Directory.CreateDirectory(folder);
            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://localhost:{0}/", port));
            listener.Start();
            Console.WriteLine("Publish server on http://localhost:{0}/, storing in {1}", port, folder);
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Answer(context, folder);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private static void Answer(HttpListenerContext context, string folder)
        {
            var request = context.Request;
            var response = context.Response;
            if (request.HttpMethod == "POST" && request.Url.AbsolutePath == "/update/visual")
            {
                var body = new MemoryStream();
                request.InputStream.CopyTo(body);
                var boundary = request.ContentType.Substring(request.ContentType.IndexOf("boundary=") + 9);
                var id = DateTime.Now.Ticks.ToString("x");
                string imagePath = null;
                foreach (var part in MultipartParts(body.ToArray(), boundary))
                {
                    var file = string.Format("{0}-{1}.{2}", id, part.Item1, part.Item1 == "data" ? "jpg" : part.Item1);
                    File.WriteAllBytes(Path.Combine(folder, file), part.Item2);
                    Console.WriteLine("Stored {0} ({1} bytes)", file, part.Item2.Length);
                    if (part.Item1 == "data") imagePath = "/published/" + file;
                }
                var answer = Encoding.UTF8.GetBytes(request.QueryString["get_file_url"] == "1" ? imagePath ?? "" : "OK");
                response.OutputStream.Write(answer, 0, answer.Length);
            }
            else if (request.HttpMethod == "GET" && request.Url.AbsolutePath.StartsWith("/published/"))
            {
                var file = Path.Combine(folder, Path.GetFileName(request.Url.AbsolutePath));
                if (!File.Exists(file))
                {
                    response.StatusCode = 404;
                    return;
                }
                response.ContentType = file.EndsWith(".jpg") ? "image/jpeg" : "application/octet-stream";
                var bytes = File.ReadAllBytes(file);
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            else if ((request.HttpMethod == "GET" || request.HttpMethod == "HEAD") && request.Url.AbsolutePath.StartsWith("/push_static/"))
            {
                var line = string.Format("{0:s} {1} {2}", DateTime.Now, Path.GetFileName(request.Url.AbsolutePath), request.Url.Query);
                File.AppendAllText(Path.Combine(Path.GetDirectoryName(folder), "events.log"), line + Environment.NewLine);
                Console.WriteLine("Event {0}", line);
            }
            else
            {
                response.StatusCode = 404;
            }
        }

        /// <summary>The (name, content) of each part of a multipart/form-data body.</summary>
        private static System.Collections.Generic.IEnumerable<Tuple<string, byte[]>> MultipartParts(byte[] body, string boundary)
        {
            var delimiter = Encoding.ASCII.GetBytes("--" + boundary);
            var start = IndexOf(body, delimiter, 0);
            while (start >= 0)
            {
                var headersStart = start + delimiter.Length + 2;
                var next = IndexOf(body, delimiter, headersStart);
                var headersEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), headersStart);
                if (next < 0 || headersEnd < 0 || headersEnd > next) yield break;
                var headers = Encoding.UTF8.GetString(body, headersStart, headersEnd - headersStart);
                var nameAt = headers.IndexOf("name=\"") + 6;
                var name = headers.Substring(nameAt, headers.IndexOf('"', nameAt) - nameAt);
                var contentStart = headersEnd + 4;
                // The part's content ends with the CRLF that comes before the next delimiter.
                var content = new byte[Math.Max(0, next - 2 - contentStart)];
                Array.Copy(body, contentStart, content, 0, content.Length);
                yield return Tuple.Create(name, content);
                start = next;
            }
        }

        private static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (int i = from; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return i;
            }
            return -1;
        }
    }
}
