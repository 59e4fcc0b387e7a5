// Stand-in for the WebView2 runtime: one DevTools protocol connection to Chromium over a web socket.
// Commands are sent in order by one thread; replies complete their tasks and events go to EventReceived.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Microsoft.Web.WebView2.Core
{
    internal sealed class DevToolsConnection : IDisposable
    {
        private readonly ClientWebSocket socket = new ClientWebSocket();
        private readonly BlockingCollection<string> outbox = new BlockingCollection<string>();
        private readonly ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>> waiting
            = new ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        private int lastId;

        /// <summary>Method, session id (null for the browser) and parameters of each event, on the reading thread.</summary>
        public event Action<string, string, Dictionary<string, object>> EventReceived;

        internal static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 1000 };

        public DevToolsConnection(string url)
        {
            socket.ConnectAsync(new Uri(url), CancellationToken.None).GetAwaiter().GetResult();
            new Thread(SendLoop) { IsBackground = true, Name = "DevTools yazma" }.Start();
            new Thread(ReceiveLoop) { IsBackground = true, Name = "DevTools okuma" }.Start();
        }

        public Task<Dictionary<string, object>> Call(string method, object parameters = null, string sessionId = null)
        {
            int id = Interlocked.Increment(ref lastId);
            var reply = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            waiting[id] = reply;
            var message = new Dictionary<string, object> { { "id", id }, { "method", method }, { "params", parameters ?? new Dictionary<string, object>() } };
            if (sessionId != null) message["sessionId"] = sessionId;
            try { outbox.Add(Serializer.Serialize(message)); }
            catch (InvalidOperationException) { Fail(id, "DevTools bağlantısı kapalı."); }
            return reply.Task;
        }

        private void Fail(int id, string error)
        {
            TaskCompletionSource<Dictionary<string, object>> reply;
            if (waiting.TryRemove(id, out reply)) reply.TrySetException(new InvalidOperationException(error));
        }

        private void SendLoop()
        {
            try
            {
                foreach (var text in outbox.GetConsumingEnumerable())
                {
                    var bytes = Encoding.UTF8.GetBytes(text);
                    socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
                }
            }
            catch (Exception) { }
        }

        private void ReceiveLoop()
        {
            var buffer = new byte[1 << 16];
            try
            {
                while (true)
                {
                    var message = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).GetAwaiter().GetResult();
                        if (result.MessageType == WebSocketMessageType.Close) return;
                        message.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);
                    Dispatch(Serializer.DeserializeObject(Encoding.UTF8.GetString(message.ToArray())) as Dictionary<string, object>);
                }
            }
            catch (Exception) { }
            finally
            {
                outbox.CompleteAdding();
                foreach (var id in waiting.Keys) Fail(id, "DevTools bağlantısı kapandı.");
            }
        }

        private void Dispatch(Dictionary<string, object> message)
        {
            if (message == null) return;
            object value;
            if (message.TryGetValue("id", out value))
            {
                TaskCompletionSource<Dictionary<string, object>> reply;
                if (!waiting.TryRemove(Convert.ToInt32(value), out reply)) return;
                object error;
                if (message.TryGetValue("error", out error))
                    reply.TrySetException(new InvalidOperationException(Serializer.Serialize(error)));
                else
                    reply.TrySetResult(Get<Dictionary<string, object>>(message, "result") ?? new Dictionary<string, object>());
                return;
            }
            var handler = EventReceived;
            if (handler != null)
                handler(Get<string>(message, "method"), Get<string>(message, "sessionId"),
                    Get<Dictionary<string, object>>(message, "params") ?? new Dictionary<string, object>());
        }

        internal static T Get<T>(Dictionary<string, object> obj, string key) where T : class
        {
            object value;
            return obj != null && obj.TryGetValue(key, out value) ? value as T : null;
        }

        public void Dispose()
        {
            outbox.CompleteAdding();
            try { socket.Abort(); } catch { }
            socket.Dispose();
        }
    }
}
