// Stand-in for the HTTP helper of ZalvaTia.Login (HttpItem, HttpResult, HttpRequestHelper), written
// for this project from its caller: it really sends the request.
using System;
using System.IO;
using System.Net;
using System.Text;

namespace ZalvaTia.Login
{
    public class HttpItem
    {
        public string URL { get; set; }
        public string Method { get; set; } = "GET";
        public string Postdata { get; set; }
        public Encoding Encoding { get; set; } = Encoding.UTF8;
        public Encoding PostEncoding { get; set; } = Encoding.UTF8;
    }

    public class HttpResult
    {
        public HttpStatusCode StatusCode { get; set; }
        public string Html { get; set; }
    }

    public static class HttpRequestHelper
    {
        /// <summary>Sends the request; a failure without a response leaves StatusCode 0 and the error in Html.</summary>
        public static HttpResult GetHttpResult(HttpItem item)
        {
            HttpResult result = new HttpResult();
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(item.URL);
                request.Method = item.Method;
                if (!string.IsNullOrEmpty(item.Postdata))
                {
                    byte[] data = item.PostEncoding.GetBytes(item.Postdata);
                    request.ContentType = "application/x-www-form-urlencoded";
                    request.ContentLength = data.Length;
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(data, 0, data.Length);
                    }
                }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    Read(response, item, result);
                }
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse response)
            {
                using (response)
                {
                    Read(response, item, result);
                }
            }
            catch (Exception ex)
            {
                result.Html = ex.Message;
            }
            return result;
        }

        private static void Read(HttpWebResponse response, HttpItem item, HttpResult result)
        {
            result.StatusCode = response.StatusCode;
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), item.Encoding))
            {
                result.Html = reader.ReadToEnd();
            }
        }
    }
}
