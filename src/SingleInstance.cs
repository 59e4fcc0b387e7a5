using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace Peldador.Pdf
{
    /// <summary>
    /// Aynı Windows kullanıcısı ve kanal için tek örnek. Sonraki örnekler açılacak dosyaları adlandırılmış
    /// kanal üzerinden ilk örneğe iletir.
    /// </summary>
    internal sealed class SingleInstance : IDisposable
    {
        private readonly Mutex mutex;
        private readonly string pipeName;
        private Thread serverThread;
        private volatile bool stopping;

        public event Action<List<string>> FilesReceived;

        /// <summary>Bu, o oturumda birinci örnekse doğrudur.</summary>
        public bool IsFirst { get; private set; }

        public SingleInstance(string channel)
        {
            // The names carry 16 hex digits from SHA-256 over the user SID and the channel, so
            // each user and channel gets its own instance. The pipe name also adds the session id.
            string userPart;
            // Mono'da WindowsIdentity.User yok; orada kullanıcı adı kullanılır.
            try { userPart = WindowsIdentity.GetCurrent().User.Value; }
            catch (NotImplementedException) { userPart = Environment.UserName; }
            string instancePart = Hash(userPart + "|" + channel);
            int session = Process.GetCurrentProcess().SessionId;
            pipeName = "PELDADOR-PDF-" + instancePart + "-" + session;
            bool created;
            // Local\ scopes the mutex to the logon session. The first instance owns it until
            // Dispose.
            mutex = new Mutex(true, "Local\\PELDADOR-PDF-" + instancePart, out created);
            // Mono'da adlandırılmış mutex süreçler arasında paylaşılmaz: orada ilk örneğin kanalı
            // yanıt veriyorsa bu açılış ilk değildir.
            if (created && Environment.OSVersion.Platform == PlatformID.Unix)
            {
                try { using (NamedPipeClientStream probe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut)) probe.Connect(300); created = false; }
                catch (Exception) { }
            }
            IsFirst = created;
        }

        private static string Hash(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < 8; i++)
                {
                    builder.Append(digest[i].ToString("x2"));
                }
                return builder.ToString();
            }
        }

        public void StartServer()
        {
            serverThread = new Thread(ServerLoop) { IsBackground = true, Name = "PELDADOR PDF tek örnek" };
            serverThread.Start();
        }

        private NamedPipeServerStream CreateServer()
        {
            PipeSecurity security = new PipeSecurity();
            // Only the current user gets access to the pipe.
            // Mono'da WindowsIdentity.User yok; kanal orada güvenlik tanımı olmadan açılır.
            try
            {
                security.AddAccessRule(new PipeAccessRule(
                    WindowsIdentity.GetCurrent().User,
                    PipeAccessRights.FullControl,
                    AccessControlType.Allow));
            }
            catch (NotImplementedException) { security = null; }
            return new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.None, 4096, 4096, security);
        }

        private void ServerLoop()
        {
            // WaitForConnection blocks, so stopping takes effect only after the next connection.
            // The thread is a background thread and does not keep the process alive.
            while (!stopping)
            {
                try
                {
                    using (NamedPipeServerStream server = CreateServer())
                    {
                        server.WaitForConnection();
                        // The message is a 4-byte length in BitConverter order, then UTF-8 JSON
                        // with a "files" array; the server answers with the byte 1. A length
                        // outside 0 to 1 MiB drops the connection with no answer.
                        int length = BitConverter.ToInt32(ReadExactly(server, 4), 0);
                        if (length < 0 || length > 1048576)
                        {
                            continue;
                        }
                        string json = Encoding.UTF8.GetString(ReadExactly(server, length));
                        server.WriteByte(1);
                        server.Flush();

                        List<string> files = new List<string>();
                        // Paths that no longer exist are dropped, so the list may be empty.
                        // FilesReceived runs on this thread, not on the UI thread.
                        foreach (string path in Json.StrList(Json.ParseObject(json), "files"))
                        {
                            if (File.Exists(path))
                            {
                                files.Add(path);
                            }
                        }
                        Action<List<string>> handler = FilesReceived;
                        if (handler != null)
                        {
                            handler(files);
                        }
                    }
                }
                catch (Exception error)
                {
                    if (!stopping)
                    {
                        Log.Write("Tek örnek kanalı hatası: " + error.Message);
                        // Waiting 200 ms keeps a repeating failure from spinning.
                        Thread.Sleep(200);
                    }
                }
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int read = stream.Read(buffer, offset, count - offset);
                if (read <= 0)
                {
                    throw new EndOfStreamException();
                }
                offset += read;
            }
            return buffer;
        }

        /// <summary>Açık pencere yanıt verene kadar kısa süre dene; en çok 8 saniye.</summary>
        public bool ForwardToFirst(List<string> files)
        {
            byte[] payload = Encoding.UTF8.GetBytes(Json.Serialize(new Dictionary<string, object> { { "files", files } }));
            DateTime deadline = DateTime.UtcNow.AddSeconds(8);
            // Tries every 250 ms, plus up to 500 ms per connect, for 8 seconds, which covers a
            // first instance that has not started its server yet. Returns true only on the byte 1
            // answer.
            while (DateTime.UtcNow < deadline)
            {
                try
                {
                    using (NamedPipeClientStream client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
                    {
                        client.Connect(500);
                        NativeMethods.AllowSetForegroundWindow(NativeMethods.ASFW_ANY);
                        client.Write(BitConverter.GetBytes(payload.Length), 0, 4);
                        client.Write(payload, 0, payload.Length);
                        client.Flush();
                        return client.ReadByte() == 1;
                    }
                }
                catch (Exception)
                {
                    Thread.Sleep(250);
                }
            }
            return false;
        }

        public void Dispose()
        {
            stopping = true;
            try
            {
                if (IsFirst)
                {
                    mutex.ReleaseMutex();
                }
            }
            catch { }
            mutex.Dispose();
        }
    }

    /// <summary>Gelen dosya listelerini kuyrukta tutar ve her gelişte Arrived olayını bildirir.</summary>
    internal static class IncomingFiles
    {
        private static readonly ConcurrentQueue<List<string>> Queue
            = new ConcurrentQueue<List<string>>();

        public static event Action Arrived;

        public static void Enqueue(List<string> files)
        {
            // A null list is stored as empty. Arrived is raised on the caller's thread after the
            // enqueue, and handlers drain the queue with TryDequeue.
            Queue.Enqueue(files ?? new List<string>());
            Action handler = Arrived;
            if (handler != null)
            {
                handler();
            }
        }

        public static bool TryDequeue(out List<string> files)
        {
            return Queue.TryDequeue(out files);
        }
    }
}
