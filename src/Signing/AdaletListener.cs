/*
 * Talks to a local desktop signing application through a hand-written HTTP/1.1 client on loopback
 * port 5975, but only after checking the Windows TCP table. That check requires exactly one
 * process to be listening on the port, running the expected executable under the per-user local
 * application data folder. ListCertificates, GetCertificateDer and SignDigest each call
 * AssertOfficial before any request, then go through Call. Call sends with Send, decodes the raw
 * reply with ParseResponse, and turns a non-2xx status, unparsable JSON or a non-SUCCESS metadata
 * status into a BridgeException. EnsureRunning can launch the application and polls until the
 * ownership check passes. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace Peldador.Pdf.Signing
{
    // Adalet E-imza masaüstü uygulamasının yerel HTTP dinleyicisiyle konuşur (127.0.0.1:5975).
    internal static class AdaletListener
    {
        public const int Port = 5975;
        public static string ExecutablePath
        {
            // The path is per user, built from LocalApplicationData, and it is the only executable
            // OwnerProblem accepts as the port owner.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Adalet E-imza", "Adalet E-imza.exe"); }
        }
        public static bool IsInstalled { get { return File.Exists(ExecutablePath); } }

        // Dinleyicinin sahibi doğrulanır: portu yalnızca resmî Adalet E-imza uygulaması dinliyorsa kullanılır.
        public static string OwnerProblem()
        {
            List<int> owners;
            // ListenerOwners throws when the native table cannot be read; here that becomes a
            // message, so OwnerProblem reports every outcome as a string rather than an exception.
            try { owners = ListenerOwners(); }
            catch (Exception ex) { return "Windows bağlantı tablosu okunamadı: " + ex.Message; }
            if (owners.Count == 0) return "Adalet E-imza uygulaması çalışmıyor.";
            // Two or more listening processes are refused outright, even if one of them is the
            // expected executable.
            if (owners.Count > 1) return "Adalet E-imza portunu birden fazla uygulama kullanıyor; güvenlik nedeniyle kullanılmadı.";
            string path;
            try
            {
                // Any failure opening the process or reading its main module is reported as an
                // unverified owner instead of propagating.
                using (Process p = Process.GetProcessById(owners[0])) path = p.MainModule == null ? "" : p.MainModule.FileName;
            }
            catch (Exception)
            {
                return "Adalet E-imza dinleyicisinin sahibi doğrulanamadı.";
            }
            // Both paths go through GetFullPath and are compared ignoring case, so differences in
            // letter case or relative segments still match the same file.
            if (!string.Equals(Path.GetFullPath(path), Path.GetFullPath(ExecutablePath), StringComparison.OrdinalIgnoreCase))
                return "5975 portu resmî Adalet E-imza uygulamasına ait değil; güvenlik nedeniyle kullanılmadı.";
            // null means the listener is verified; every other return value is a user-facing
            // message.
            return null;
        }

        /// <summary>
        /// Converts any ownership problem into a BridgeException, so a request is never sent to an
        /// unverified listener.
        /// </summary>
        static void AssertOfficial()
        {
            string problem = OwnerProblem();
            if (problem != null) throw new BridgeException(problem, false);
        }

        /// <summary>
        /// Returns true at once if the verified application is already listening. It launches the
        /// executable only when it is installed and no process at all holds the port, so it never
        /// starts beside a foreign listener. After launching it rechecks every 300 ms for up to 25
        /// s, about 83 polls, and returns false if ownership never verifies.
        /// </summary>
        public static bool EnsureRunning()
        {
            if (OwnerProblem() == null) return true;
            if (!IsInstalled) return false;
            if (ListenerOwners().Count > 0) return false;
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(ExecutablePath);
                psi.UseShellExecute = true;
                psi.WorkingDirectory = Path.GetDirectoryName(ExecutablePath);
                // The Process handle is disposed immediately; only the port check below decides
                // whether the launch succeeded.
                using (Process.Start(psi)) { }
            }
            catch (Exception ex)
            {
                Log.Write("Adalet E-imza başlatılamadı: " + ex.Message);
                return false;
            }
            DateTime until = DateTime.UtcNow.AddSeconds(25);
            while (DateTime.UtcNow < until)
            {
                System.Threading.Thread.Sleep(300);
                if (OwnerProblem() == null) return true;
            }
            return false;
        }

        // getCertificates data listesi okuyucu gruplarından oluşuyor; her grup kendi sertifikalarını taşıyor.
        public static List<CardCertificate> ListCertificates()
        {
            AssertOfficial();
            // Certificate listing uses a 20 s receive timeout.
            Dictionary<string, object> response = Call("GET", "/api/v1/signature/getCertificates", null, 20000);
            List<CardCertificate> result = new List<CardCertificate>();
            foreach (object terminal in Json.Items(Json.Get(response, "data")))
            {
                Dictionary<string, object> group = terminal as Dictionary<string, object>;
                if (group == null) continue;
                foreach (object item in Json.Items(Json.Get(group, "certificates")))
                {
                    Dictionary<string, object> record = item as Dictionary<string, object>;
                    string id = Json.Str(record, "certificateId");
                    // Non-object groups and records without a certificateId are skipped, so one
                    // malformed entry drops out instead of failing the whole list.
                    if (record == null || string.IsNullOrWhiteSpace(id)) continue;
                    string subject = Json.Str(record, "subject");
                    // The id gets the same prefix text as SourceListener. NonRepudiation is set
                    // true for every listener record instead of being read from key usage.
                    // SerialNumber falls back to certSerial when subjectSerial is absent, and
                    // Device prefers the record's reader name over the group's terminal.
                    result.Add(new CardCertificate
                    {
                        Id = "dinleyici:" + id,
                        Source = CardCertificate.SourceListener,
                        Subject = subject,
                        CommonName = CardCertificate.CommonNameOf(subject),
                        SerialNumber = Json.Str(record, "subjectSerial") ?? Json.Str(record, "certSerial"),
                        CertSerial = CardCertificate.NormalizeSerial(Json.Str(record, "certSerial")),
                        Issuer = CardCertificate.CommonNameOf(Json.Str(record, "issuer")),
                        NotBefore = Iso(Json.Get(record, "notBefore")),
                        NotAfter = Iso(Json.Get(record, "notAfter")),
                        Valid = Json.Bool(record, "valid", false),
                        NonRepudiation = true,
                        Device = Json.Str(record, "cardReaderName") ?? Json.Str(group, "terminal")
                    });
                }
            }
            return result;
        }

        public static byte[] GetCertificateDer(string certificateId)
        {
            AssertOfficial();
            // The certificateId travels as a JSON body even though the method is GET; Send adds
            // Content-Length whenever a body exists.
            string body = Json.Serialize(new Dictionary<string, object> { { "certificateId", certificateId } });
            object data = Json.Get(Call("GET", "/api/v1/signature/getCertificate", body, 20000), "data");
            string base64 = data as string;
            // data may be the base64 text itself or an object carrying it under one of three keys,
            // tried in order until one is non-null.
            if (base64 == null && data is Dictionary<string, object>)
            {
                Dictionary<string, object> record = (Dictionary<string, object>)data;
                base64 = Json.Str(record, "certificate") ?? Json.Str(record, "encoded") ?? Json.Str(record, "base64");
            }
            if (string.IsNullOrWhiteSpace(base64)) throw new BridgeException("Adalet E-imza sertifikayı vermedi.", false);
            // PEM armour and line breaks are stripped, so both PEM text and bare base64 decode;
            // for example, a BEGIN line, base64 lines and an END line reduce to the joined base64.
            base64 = base64.Replace("-----BEGIN CERTIFICATE-----", "").Replace("-----END CERTIFICATE-----", "")
                .Replace("\r", "").Replace("\n", "").Trim();
            // A malformed value becomes a BridgeException rather than a FormatException.
            try { return Convert.FromBase64String(base64); }
            catch (FormatException) { throw new BridgeException("Adalet E-imza sertifikası çözümlenemedi.", false); }
        }

        // İçerik olarak belgenin özeti gönderilir; imza 125 sn'ye kadar beklenir.
        public static byte[] SignDigest(string certificateId, string pin, byte[] digest)
        {
            AssertOfficial();
            // The digest, not the document, is sent base64-encoded as content, together with the
            // PIN; eypContentList is always sent as an explicit null.
            string body = Json.Serialize(new Dictionary<string, object>
            {
                { "certificateId", certificateId },
                { "pin", pin },
                { "content", Convert.ToBase64String(digest) },
                { "eypContentList", null }
            });
            Dictionary<string, object> response;
            // Signing gets the longest receive timeout here, 125 s, against 20 s for the other
            // calls.
            try { response = Call("POST", "/api/v1/docsignature/signdigest", body, 125000); }
            finally { body = null; }
            // İmza alanı ya gövdede ya data'nın içindedir; ikisini de dene.
            Dictionary<string, object> record = Json.Obj(response, "data") ?? response;
            // signedData is preferred over signature when both are present.
            string signature = Json.Str(record, "signedData") ?? Json.Str(record, "signature");
            if (string.IsNullOrWhiteSpace(signature))
                throw new BridgeException("Adalet E-imza imza üretmedi: " + MessageOf(response), false);
            return Convert.FromBase64String(signature.Trim());
        }

        // ---- HTTP istemcisi ----
        // Bağlantı her çağrı için kapanır.
        static Dictionary<string, object> Call(string method, string path, string jsonBody, int timeoutMs)
        {
            int status;
            // Send fills status; the text is the already de-chunked, UTF-8 decoded body.
            string text = Send(method, path, jsonBody, timeoutMs, out status);
            Dictionary<string, object> body;
            // A body that is not a JSON object becomes null and is reported through Short(text)
            // instead of MessageOf.
            try { body = Json.ParseObject(text); } catch { body = null; }
            if (status < 200 || status >= 300 || body == null)
                throw new BridgeException("Adalet E-imza hata verdi (" + status + "): " + (body != null ? MessageOf(body) : Short(text)), false);
            // metadata.STATUS is optional: if it is absent the reply counts as success, and any
            // value other than SUCCESS (ignoring case) throws.
            string outcome = Json.Str(Json.Obj(body, "metadata"), "STATUS");
            if (outcome != null && !string.Equals(outcome, "SUCCESS", StringComparison.OrdinalIgnoreCase))
                throw new BridgeException("Adalet E-imza: " + MessageOf(body), false);
            return body;
        }

        /// <summary>
        /// Looks first for metadata.MESSAGE, then a top-level message, then error, and finally uses
        /// a fixed unknown-reply text, so it never returns null.
        /// </summary>
        static string MessageOf(Dictionary<string, object> body)
        {
            return Json.Str(Json.Obj(body, "metadata"), "MESSAGE") ?? Json.Str(body, "message") ?? Json.Str(body, "error") ?? "bilinmeyen yanıt";
        }

        /// <summary>
        /// Caps raw reply text at 200 characters for error messages; null becomes empty.
        /// </summary>
        static string Short(string text)
        {
            if (text == null) return "";
            return text.Length <= 200 ? text : text.Substring(0, 200);
        }

        /// <summary>
        /// Writes one request by hand and reads until the server closes the connection. The
        /// Connection: close header is what lets the read loop stop at end of stream without
        /// interpreting Content-Length.
        /// </summary>
        static string Send(string method, string path, string jsonBody, int timeoutMs, out int status)
        {
            // An empty array when there is no body keeps the later Write and Array.Clear uniform.
            byte[] body = jsonBody == null ? new byte[0] : Encoding.UTF8.GetBytes(jsonBody);
            StringBuilder head = new StringBuilder();
            head.Append(method).Append(' ').Append(path).Append(" HTTP/1.1\r\n");
            head.Append("Host: 127.0.0.1:").Append(Port).Append("\r\n");
            head.Append("Accept: application/json\r\n");
            head.Append("Connection: close\r\n");
            // Content-Type and Content-Length are added only when a body exists, whatever the
            // method.
            if (jsonBody != null)
            {
                head.Append("Content-Type: application/json; charset=UTF-8\r\n");
                head.Append("Content-Length: ").Append(body.Length).Append("\r\n");
            }
            head.Append("\r\n");
            byte[] headBytes = Encoding.ASCII.GetBytes(head.ToString());
            using (TcpClient client = new TcpClient())
            {
                // The receive timeout varies per call, while the send timeout is fixed at 20 s.
                client.ReceiveTimeout = timeoutMs;
                client.SendTimeout = 20000;
                // BeginConnect with a 5 s wait bounds the connect attempt separately from the
                // receive timeout.
                IAsyncResult connecting = client.BeginConnect("127.0.0.1", Port, null, null);
                if (!connecting.AsyncWaitHandle.WaitOne(5000))
                    throw new BridgeException("Adalet E-imza uygulamasına bağlanılamadı.", false);
                client.EndConnect(connecting);
                using (NetworkStream stream = client.GetStream())
                {
                    stream.Write(headBytes, 0, headBytes.Length);
                    if (body.Length > 0) stream.Write(body, 0, body.Length);
                    stream.Flush();
                    // Zeroes the encoded request bytes once they are written; for SignDigest these
                    // include the PIN.
                    Array.Clear(body, 0, body.Length);
                    MemoryStream received = new MemoryStream();
                    byte[] buffer = new byte[16384];
                    // An IOException after some bytes have arrived keeps the partial reply; with
                    // nothing received it becomes a timeout error.
                    try
                    {
                        int read;
                        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) received.Write(buffer, 0, read);
                    }
                    catch (IOException) when (received.Length > 0) { /* uygulama yanıttan sonra bağlantıyı kesebiliyor */ }
                    catch (IOException) { throw new BridgeException("Adalet E-imza zamanında yanıt vermedi.", false); }
                    return ParseResponse(received.ToArray(), out status);
                }
            }
        }

        static string ParseResponse(byte[] raw, out int status)
        {
            int split = IndexOf(raw, new byte[] { 13, 10, 13, 10 }, 0);
            if (split < 0) throw new BridgeException("Adalet E-imza yanıtı okunamadı.", false);
            string head = Encoding.ASCII.GetString(raw, 0, split);
            string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] statusLine = lines[0].Split(' ');
            // The status is the second space-separated token, so "HTTP/1.1 200 OK" gives 200; a
            // line with no space gives 0, which Call rejects as non-2xx.
            status = statusLine.Length > 1 ? int.Parse(statusLine[1], CultureInfo.InvariantCulture) : 0;
            bool chunked = false;
            foreach (string line in lines)
                if (line.StartsWith("Transfer-Encoding:", StringComparison.OrdinalIgnoreCase) &&
                    line.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) > 0) chunked = true;
            int start = split + 4;
            byte[] payload;
            // Without chunking, the body is everything after the header terminator up to the end
            // of the stream.
            if (!chunked)
            {
                payload = new byte[raw.Length - start];
                Buffer.BlockCopy(raw, start, payload, 0, payload.Length);
            }
            else
            {
                MemoryStream assembled = new MemoryStream();
                int position = start;
                // Example: "1a" followed by CRLF and 26 bytes, then CRLF, then "0" gives one
                // 26-byte chunk and stops at the zero size; chunk extensions after ';' are
                // ignored.
                while (position < raw.Length)
                {
                    int lineEnd = IndexOf(raw, new byte[] { 13, 10 }, position);
                    if (lineEnd < 0) break;
                    string size = Encoding.ASCII.GetString(raw, position, lineEnd - position).Split(';')[0].Trim();
                    int chunk = int.Parse(size, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    if (chunk == 0) break;
                    // Math.Min clips a chunk cut short by the end of the received data.
                    assembled.Write(raw, lineEnd + 2, Math.Min(chunk, raw.Length - lineEnd - 2));
                    // Skips the chunk data plus its trailing CRLF to reach the next size line.
                    position = lineEnd + 2 + chunk + 2;
                }
                payload = assembled.ToArray();
            }
            return Encoding.UTF8.GetString(payload);
        }

        /// <summary>
        /// A plain forward scan; it returns -1 when there is no match or when the pattern is longer
        /// than what remains after from.
        /// </summary>
        static int IndexOf(byte[] data, byte[] pattern, int from = 0)
        {
            for (int i = from; i <= data.Length - pattern.Length; i++)
            {
                bool match = true;
                for (int k = 0; k < pattern.Length && match; k++) match = data[i + k] == pattern[k];
                if (match) return i;
            }
            return -1;
        }

        /// <summary>
        /// Strings are parsed with unzoned values assumed UTC, and unparsable strings are returned
        /// unchanged. Numbers are taken as milliseconds since the Unix epoch, so 86400000 gives one
        /// day past it. Anything else is stringified.
        /// </summary>
        static string Iso(object value)
        {
            if (value == null) return null;
            if (value is string)
            {
                DateTimeOffset parsed;
                if (DateTimeOffset.TryParse((string)value, CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal, out parsed)) return Json.IsoUtc(parsed.UtcDateTime);
                return (string)value;
            }
            try
            {
                double ms = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                return Json.IsoUtc(epoch.AddMilliseconds(ms));
            }
            catch { return Convert.ToString(value, CultureInfo.InvariantCulture); }
        }

        // Portu dinleyen süreçler GetExtendedTcpTable ile bulunur.
        static List<int> ListenerOwners()
        {
            int size = 0;
            // The first call passes no buffer only to learn the required size; rc matters here
            // only if size comes back too small.
            uint rc = NativeMethods.GetExtendedTcpTable(IntPtr.Zero, ref size, true, NativeMethods.AF_INET, NativeMethods.TCP_TABLE_OWNER_PID_LISTENER, 0);
            // A valid table holds at least its 4-byte row count.
            if (size <= 4) throw new InvalidOperationException("TCP tablosu boş (" + rc + ").");
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                rc = NativeMethods.GetExtendedTcpTable(buffer, ref size, true, NativeMethods.AF_INET, NativeMethods.TCP_TABLE_OWNER_PID_LISTENER, 0);
                if (rc != 0) throw new InvalidOperationException("TCP tablosu okunamadı (" + rc + ").");
                // The buffer starts with a 32-bit row count, and the rows follow at a fixed stride
                // from offset 4.
                int count = Marshal.ReadInt32(buffer);
                int rowSize = Marshal.SizeOf(typeof(NativeMethods.MIB_TCPROW_OWNER_PID));
                IntPtr cursor = IntPtr.Add(buffer, 4);
                List<int> owners = new List<int>();
                for (int i = 0; i < count; i++)
                {
                    NativeMethods.MIB_TCPROW_OWNER_PID row = (NativeMethods.MIB_TCPROW_OWNER_PID)Marshal.PtrToStructure(cursor, typeof(NativeMethods.MIB_TCPROW_OWNER_PID));
                    byte[] p = BitConverter.GetBytes(row.LocalPort);
                    // LocalPort is in network byte order, so the bytes are read high byte first.
                    // For 5975 (0x1757) they are 0x17 and 0x57, giving 0x17 << 8 + 0x57 = 5975.
                    // Repeated PIDs are collapsed, so a process with several listening rows counts
                    // once.
                    if ((p[0] << 8) + p[1] == Port && !owners.Contains((int)row.OwningPid)) owners.Add((int)row.OwningPid);
                    cursor = IntPtr.Add(cursor, rowSize);
                }
                return owners;
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
    }
}
