// Stand-in for the support server that receives the System Analyzer's log upload: takes the
// multipart POST that WebClient.UploadFile sends, stores the file and answers with the JSON fields
// the analyzer reads (status, status_desc, follow_up_url) from what it received: status 0 for a zip
// archive, with no follow-up page, status 2 for anything else. GET serves the files of the folder, e.g. a new analyzer
// for the /sa= switch. Usage: UploadServer <prefix, e.g. http://127.0.0.1:8765/> <folder>
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace UploadServer
{
    public static class Program
    {
        static void Main(string[] args)
        {
            var listener = Start(args[0], args[1]);
            Console.WriteLine("listening on " + args[0]);
            Console.ReadLine();
            listener.Stop();
        }

        public static HttpListener Start(string prefix, string folder)
        {
            Directory.CreateDirectory(folder);
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            listener.BeginGetContext(OnRequest, Tuple.Create(listener, folder));
            return listener;
        }

        private static void OnRequest(IAsyncResult result)
        {
            var state = (Tuple<HttpListener, string>)result.AsyncState;
            HttpListenerContext context;
            try
            {
                context = state.Item1.EndGetContext(result);
                state.Item1.BeginGetContext(OnRequest, state);
            }
            catch (Exception)
            {
                return;
            }
            string folder = state.Item2;
            byte[] answer;
            if (context.Request.HttpMethod == "POST")
            {
                answer = Encoding.ASCII.GetBytes(Receive(context.Request, folder).ToString());
                context.Response.ContentType = "application/json";
            }
            else
            {
                string path = Path.Combine(folder, Path.GetFileName(context.Request.Url.AbsolutePath));
                if (!File.Exists(path))
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    return;
                }
                answer = File.ReadAllBytes(path);
            }
            context.Response.OutputStream.Write(answer, 0, answer.Length);
            context.Response.Close();
        }

        /// <summary>
        /// Stores the first file part of a multipart/form-data body and checks that it is a zip.
        /// </summary>
        private static JObject Receive(HttpListenerRequest request, string folder)
        {
            var body = new MemoryStream();
            request.InputStream.CopyTo(body);
            byte[] data = body.ToArray();
            string text = Encoding.GetEncoding("ISO-8859-1").GetString(data);
            string boundary = "--" + request.ContentType.Substring(request.ContentType.IndexOf("boundary=") + 9);
            int head = text.IndexOf(boundary);
            int nameStart = text.IndexOf("filename=\"", head) + 10;
            string fileName = Path.GetFileName(text.Substring(nameStart, text.IndexOf('"', nameStart) - nameStart));
            int start = text.IndexOf("\r\n\r\n", head) + 4;
            int end = text.IndexOf("\r\n" + boundary, start);
            File.WriteAllBytes(Path.Combine(folder, fileName), new MemoryStream(data, start, end - start).ToArray());

            var reply = new JObject();
            try
            {
                using (var zip = new ZipArchive(new MemoryStream(data, start, end - start)))
                {
                    reply["status"] = 0;
                    reply["status_desc"] = string.Format("{0} received, {1} files", fileName, zip.Entries.Count);
                    reply["follow_up_url"] = "";
                }
            }
            catch (InvalidDataException)
            {
                reply["status"] = 2;
                reply["status_desc"] = fileName + " is not a zip archive";
                reply["follow_up_url"] = "";
            }
            return reply;
        }
    }
}
