using Lorvatra;
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace ZalvaTia.MapSky.Services
{
    /// <summary>
    /// 数据下载服务：serves the files of the work folder over HTTP, so a phone that scans the QR
    /// code of UriPrefix can download them. The prefix comes from the appSettings key
    /// "HttpServerPrefix", e.g. "http://192.168.1.10:8089/".
    /// </summary>
    public class HttpServer
    {
        private readonly string _workPath;
        private HttpListener _listener;

        public HttpServer(string workPath)
        {
            _workPath = workPath;
        }

        public string UriPrefix { get; } = ConfigurationManager.AppSettings["HttpServerPrefix"];

        /// <summary>Called with the requested file name before the file is sent; gives the handler its progress goes to.</summary>
        public Func<string, ReportProgressHandler> BeforeDownloadData { get; set; }

        /// <summary>Called with the handler from BeforeDownloadData once the file is sent (or the sending failed).</summary>
        public Action<ReportProgressHandler> AfterDownloadData { get; set; }

        public void Start()
        {
            if (string.IsNullOrEmpty(UriPrefix))
            {
                throw new InvalidOperationException("未设置下载服务地址（appSettings HttpServerPrefix）");
            }
            _listener = new HttpListener();
            _listener.Prefixes.Add(UriPrefix);
            _listener.Start();
            Task.Run(() => Listen(_listener));
        }

        public void Stop()
        {
            _listener?.Close();
            _listener = null;
        }

        private async Task Listen(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                _ = Task.Run(() => Serve(context));
            }
        }

        /// <summary>Sends the work folder's file named by the request path, or 404.</summary>
        private void Serve(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            string name = Path.GetFileName(Uri.UnescapeDataString(context.Request.Url.AbsolutePath));
            string path = Path.Combine(_workPath, name);
            if (name.Length == 0 || !File.Exists(path))
            {
                response.StatusCode = (int)HttpStatusCode.NotFound;
                response.Close();
                return;
            }
            ReportProgressHandler handler = null;
            try
            {
                handler = BeforeDownloadData?.Invoke(name);
                using (FileStream file = File.OpenRead(path))
                {
                    response.ContentType = "application/octet-stream";
                    response.ContentLength64 = file.Length;
                    byte[] buffer = new byte[81920];
                    long sent = 0;
                    int read;
                    while ((read = file.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        response.OutputStream.Write(buffer, 0, read);
                        sent += read;
                        handler?.Invoke(name, (int)(sent * 100 / file.Length), 100);
                    }
                }
                response.Close();
            }
            catch (Exception)
            {
                response.Abort(); // the phone went away
            }
            finally
            {
                AfterDownloadData?.Invoke(handler);
            }
        }
    }
}
