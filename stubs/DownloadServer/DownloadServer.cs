// Stands in for the service's downloads.php, which can't be had; written from its only caller,
// DownloadFile.DownloadChunk. It serves chunks of the files in one folder, each named by its Id.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;

namespace Stubs
{
    /// <summary>
    /// Answers POST /downloads.php on 127.0.0.1 with base64 chunks of the files in its folder.
    /// </summary>
    public class DownloadServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string folder;
        private readonly string token;

        public DownloadServer(int port, string folder, string token)
        {
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            this.folder = folder;
            this.token = token;
        }

        public static void Main(string[] args)
        {
            new DownloadServer(int.Parse(args[0]), args[1], args[2]).Start();
            Console.WriteLine($"serving {args[1]} at http://127.0.0.1:{args[0]}/downloads.php");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            Task.Run(Serve);
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void Serve()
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
                    // Stop ends the wait.
                    return;
                }

                using (var response = context.Response)
                {
                    if (context.Request.HttpMethod != "POST" || context.Request.Url.AbsolutePath != "/downloads.php")
                    {
                        response.StatusCode = 404;
                        continue;
                    }
                    byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(Answer(context.Request)));
                    response.ContentType = "application/json";
                    response.OutputStream.Write(body, 0, body.Length);
                }
            }
        }

        private object Answer(HttpListenerRequest request)
        {
            string form;
            using (var reader = new StreamReader(request.InputStream))
                form = reader.ReadToEnd();
            var fields = HttpUtility.ParseQueryString(form);

            if (request.Cookies["Token"]?.Value != token)
                return Error("wrong token");
            if (fields["Mode"] != "DownloadFileChunk")
                return Error("unknown mode");
            if (!int.TryParse(fields["Id"], out int id) || !File.Exists(Path.Combine(folder, id.ToString())))
                return Error("no such file");
            if (!ulong.TryParse(fields["StartPos"], out ulong startPos) || !ulong.TryParse(fields["ChunkSize"], out ulong chunkSize))
                return Error("bad StartPos or ChunkSize");

            using (var file = File.OpenRead(Path.Combine(folder, id.ToString())))
            {
                if (startPos >= (ulong)file.Length)
                    return Error("StartPos past the end of the file");
                file.Position = (long)startPos;
                var chunk = new byte[Math.Min(chunkSize, (ulong)file.Length - startPos)];
                file.ReadExactly(chunk);
                return new { State = "ok", Chunk = Convert.ToBase64String(chunk) };
            }
        }

        private static object Error(string message)
        {
            return new { State = "error", Message = message };
        }
    }
}
