/*
 * Every view receives this one object to reach the window, the service, and the logged-in user's
 * data. SaveState is the single path that writes the user's State dictionary back to the service.
 */
using System.Collections.Generic;

namespace PriteTor
{
    // 视图共享的会话上下文：主窗口、API 客户端、元数据、学习内容、当前用户与其个人状态
    public class Host
    {
        public MainWin Win;
        public ApiClient Api;
        public IDictionary<string, object> Meta;
        public IDictionary<string, object> Content;
        public IDictionary<string, object> Me;
        public string UserName = "";
        public string Role = "";
        public IDictionary<string, object> State = new Dictionary<string, object>();
        /// <summary>导航参数（如要打开的核查清单 id），由目标页面读取后清空。</summary>
        public string Arg = "";

        public void Nav(string key) { Win.Navigate(key); }

        readonly object saving = new object();
        volatile int saves;

        // 整份个人状态写回服务端，在后台线程执行，不阻塞界面。
        // 状态在界面线程上复制；保存依次发送，已有更新的保存时旧副本不再发送，旧状态不会覆盖新状态。
        public void SaveState()
        {
            // Round-tripping through JSON builds a deep copy, so later edits the views make to
            // State cannot change what the background save sends.
            var state = Json.Parse(Json.Write(State));
            // Example: three quick saves take numbers 1, 2 and 3. If save 2 gets the lock after
            // the third increment, it sees saves == 3 and skips, so only the newest copy is sent.
            int n = ++saves;
            Safe.Run(delegate { lock (saving) { if (n == saves) Api.Put("/api/state", state); } }, null);
        }

        public void Status(string text) { Win.SetStatus(text); }
    }
}
