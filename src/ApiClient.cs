/*
 * Sends JSON requests to the local service and returns the parsed body. Get, Post, Put and Delete
 * all go through Send, and RawGet returns the body text unparsed. Every request carries the same
 * cookie container, so a session cookie set by a login response is sent on all later calls. A
 * response with a non-2xx status becomes an ApiException holding the status, the body's "error"
 * field, and its "message" field, or "HTTP <status>" when the message is empty.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace PriteTor
{
    // 本机 JSON API 客户端：一个 CookieContainer 保持登录会话，非 2xx 应答抛出 ApiException
    public class ApiClient
    {
        public string BaseUrl;
        readonly CookieContainer cookies = new CookieContainer();

        public object Get(string path) { return Json.Parse(Send("GET", path, null)); }
        public object Post(string path, object body) { return Json.Parse(Send("POST", path, body)); }
        public object Put(string path, object body) { return Json.Parse(Send("PUT", path, body)); }
        public object Delete(string path) { return Json.Parse(Send("DELETE", path, null)); }
        public string RawGet(string path) { return Send("GET", path, null); }

        string Send(string method, string path, object body)
        {
            var req = (HttpWebRequest)WebRequest.Create(BaseUrl + path);
            req.Method = method;
            req.CookieContainer = cookies;
            req.Proxy = null;
            req.KeepAlive = false;
            req.Timeout = 30000;
            req.Accept = "application/json";
            // Only Post and Put pass a body, and it is written before GetResponse. ContentLength
            // is the UTF-8 byte count, not the string length, because each Chinese character takes
            // three bytes.
            if (body != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(Json.Write(body));
                req.ContentType = "application/json; charset=utf-8";
                req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            }
            try
            {
                using (var resp = (HttpWebResponse)req.GetResponse()) return ReadText(resp);
            }
            catch (WebException ex)
            {
                // A WebException with no response, such as a timeout or a refused connection, is
                // rethrown unchanged.
                var resp = ex.Response as HttpWebResponse;
                if (resp == null) throw;
                using (resp)
                {
                    int status = (int)resp.StatusCode;
                    // An error body that is not JSON parses to null, and S then yields empty
                    // strings. For example, a 500 with an HTML body becomes ApiException(500, "",
                    // "HTTP 500").
                    var err = Json.D(ParseOrNull(ReadText(resp)));
                    string message = Json.S(err, "message");
                    throw new ApiException(status, Json.S(err, "error"), message.Length > 0 ? message : "HTTP " + status);
                }
            }
        }

        static string ReadText(HttpWebResponse resp)
        {
            using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return r.ReadToEnd();
        }

        static object ParseOrNull(string text)
        {
            try { return Json.Parse(text); } catch { return null; }
        }
    }
}
