/*
 * Scans pages from a WIA scanner on a dedicated STA thread and returns the saved files with their
 * pixel sizes. ScanAsync starts the thread and passes Scan's outcome to a Task. Scan finds the
 * scanner devices, connects to one (asking through a dialog when there are several), sets the
 * paper source, intent, resolution and extents, then transfers pages in a loop. Each image goes
 * through SavePage, which keeps or re-encodes it as PNG for "bw" or as JPEG otherwise. COM errors
 * become BridgeException messages in Translate, and property writes go through TrySet and
 * TrySetMaximum, which log or swallow failures.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Peldador.Pdf
{
    // WIA ile tarayıcıdan doğrudan yazılım içinde tarama. WIA COM nesnelerine
    // dynamic ile erişilir; tarama ayrı bir STA iş parçacığında yürür.
    internal static class WiaScanner
    {
        // ---- WIA yardımcıları ----

        private const int ScannerDeviceType = 1;

        /// <summary>
        /// WIA image format identifiers passed to Transfer; Scan asks for PNG only when color is
        /// "bw" and for JPEG otherwise.
        /// </summary>
        private const string FormatJpeg = "{B96B3CAE-0728-11D3-9D7B-0000F81EF32E}";
        private const string FormatPng = "{B96B3CAF-0728-11D3-9D7B-0000F81EF32E}";
        private const string FormatBmp = "{B96B3CAB-0728-11D3-9D7B-0000F81EF32E}";

        /// <summary>
        /// WIA property IDs, matched against each property's PropertyID by TrySet, TrySetMaximum
        /// and FeederReady.
        /// </summary>
        private const int DocumentHandlingStatus = 0x0C0F;
        private const int DocumentHandlingSelect = 0x0C10;
        private const int Pages = 0x0C18;
        private const int CurrentIntent = 0x1802;
        private const int HorizontalResolution = 0x1803;
        private const int VerticalResolution = 0x1804;
        private const int HorizontalExtent = 0x1807;
        private const int VerticalExtent = 0x1808;

        /// <summary>
        /// Feeder and Flatbed are the values written to DocumentHandlingSelect; FeedReady is a bit
        /// tested in the DocumentHandlingStatus value.
        /// </summary>
        private const int Feeder = 0x01;
        private const int Flatbed = 0x02;
        private const int FeedReady = 0x01;

        /// <summary>
        /// Compared against (uint)COMException.ErrorCode; PaperEmpty is handled inside Scan's page
        /// loop, and Translate maps the others.
        /// </summary>
        private const uint PaperJam = 0x80210002;
        private const uint PaperEmpty = 0x80210003;
        private const uint Offline = 0x80210005;
        private const uint Busy = 0x80210006;
        private const uint WarmingUp = 0x80210007;
        private const uint UserIntervention = 0x80210008;
        private const uint Communication = 0x8021000A;
        private const uint NoDevice = 0x80210015;
        private const uint CoverOpen = 0x80210016;
        private const uint LampOff = 0x80210017;
        private const uint Cancelled = 0x80210064;

        // Bu bilgisayarda WIA var mı?
        public static bool IsAvailable
        {
            // Only checks that the DeviceManager ProgID resolves; no scanner has to be attached,
            // and Scan reports a zero device count separately.
            get { return ManagerType() != null; }
        }

        // Mono'da Type.GetTypeFromProgID yok: orada WIA da yoktur.
        private static Type ManagerType()
        {
            // GetTypeFromProgID returns null for an unregistered ProgID, so both a missing WIA and
            // NotImplementedException end up as null.
            try { return Type.GetTypeFromProgID("WIA.DeviceManager"); }
            catch (NotImplementedException) { return null; }
        }

        /// <summary>
        /// One saved page; Width and Height come from the WIA image on a direct save or from the
        /// decoded bitmap after re-encoding.
        /// </summary>
        public sealed class Page
        {
            public string Path;
            public int Width;
            public int Height;
        }

        /// <summary>
        /// DeviceCount is filled before the probeOnly return, so a probe yields a count with empty
        /// Pages; CancelledByUser is set only when the device selection dialog returns null.
        /// </summary>
        public sealed class Result
        {
            public readonly List<Page> Pages = new List<Page>();
            public bool CancelledByUser;
            public int DeviceCount;
        }

        public static Task<Result> ScanAsync(
            int dpi, string color, bool feeder, bool probeOnly,
            Action<int> pageScanned)
        {
            // RunContinuationsAsynchronously keeps awaiting code from running on the scanner
            // thread when SetResult or SetException is called there.
            var completion = new TaskCompletionSource<Result>(TaskCreationOptions.RunContinuationsAsynchronously);
            var thread = new Thread(delegate()
            {
                // Every exception, BridgeException included, goes into the task instead of ending
                // the thread unhandled.
                try { completion.SetResult(Scan(dpi, color, feeder, probeOnly, pageScanned)); }
                catch (Exception ex) { completion.SetException(ex); }
            });
            // A background thread does not keep the process alive; the apartment state must be set
            // before Start, because it cannot be changed once the thread runs.
            thread.IsBackground = true;
            thread.Name = "PELDADOR PDF tarayıcı";
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return completion.Task;
        }

        private static Result Scan(int dpi, string color, bool feeder, bool probeOnly,
                                   Action<int> pageScanned)
        {
            var result = new Result();
            Type managerType = ManagerType();
            if (managerType == null)
            {
                throw new BridgeException(
                    "Bu bilgisayarda Windows tarama hizmeti (WIA) bulunamadı.", false);
            }

            dynamic manager = Activator.CreateInstance(managerType);

            var devices = new List<dynamic>();
            // Only entries whose Type equals ScannerDeviceType are kept; other device kinds are
            // ignored.
            foreach (dynamic info in manager.DeviceInfos)
            {
                if ((int)info.Type == ScannerDeviceType) devices.Add(info);
            }
            result.DeviceCount = devices.Count;
            if (devices.Count == 0)
            {
                throw new BridgeException("Tarayıcı bulunamadı.", false);
            }
            // A probe returns after counting without connecting, but still throws when the count
            // is zero.
            if (probeOnly) return result;

            // Cihaz seçimi: tek tarayıcı varsa sormadan al; birden çoksa kullanıcı seçer.
            dynamic device;
            try
            {
                if (devices.Count == 1)
                {
                    device = devices[0].Connect();
                }
                else
                {
                    dynamic dlg = Activator.CreateInstance(Type.GetTypeFromProgID("WIA.CommonDialog"));
                    // With the third argument false, cancelling returns null instead of raising an
                    // error, which the next line records as CancelledByUser.
                    device = dlg.ShowSelectDevice(ScannerDeviceType, true, false);
                    if (device == null) { result.CancelledByUser = true; return result; }
                }
            }
            catch (COMException ex) { throw Translate(ex); }

            // Besleyici mi düz tarayıcı mı?
            if (feeder)
            {
                // Feeder mode fails outright if the source cannot be selected, whereas a failed
                // flatbed selection is only logged by TrySet.
                if (!TrySet(device.Properties, DocumentHandlingSelect, Feeder))
                {
                    throw new BridgeException(
                        "Bu tarayıcıda belge besleyici (ADF) yok veya seçilemedi.", false);
                }
                // The loop below still issues one Transfer per page and checks FeederReady between
                // pages.
                TrySet(device.Properties, Pages, 1);
            }
            else
            {
                TrySet(device.Properties, DocumentHandlingSelect, Flatbed);
            }

            // WIA niyet değerleri: 1 renkli, 2 gri, 4 siyah-beyaz.
            dynamic item = device.Items[1];
            // For example "gray" gives 2, "bw" gives 4, and any other string, including null,
            // gives 1.
            int intent = (color == "gray") ? 2
                        : (color == "bw") ? 4
                        : 1;
            TrySet(item.Properties, CurrentIntent, intent);
            TrySet(item.Properties, HorizontalResolution, dpi);
            TrySet(item.Properties, VerticalResolution, dpi);
            // Extents are set to each property's SubTypeMax, so the scan covers the largest area
            // the item reports.
            TrySetMaximum(item.Properties, HorizontalExtent);
            TrySetMaximum(item.Properties, VerticalExtent);

            // A millisecond timestamp gives each scan its own folder, so sayfa-001 names from
            // separate scans do not collide.
            string folder = Path.Combine(AppPaths.ScanDir,
                                         DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
            AppPaths.Ensure(folder);
            // The scanner may not honour this format; SavePage checks the extension it actually
            // returns.
            string wiaFormat = (color == "bw") ? FormatPng : FormatJpeg;

            // Capped at 500 pages; in flatbed mode the loop ends after the first page.
            for (int pageNo = 1; pageNo <= 500; pageNo++)
            {
                // The first page is always attempted, so an empty feeder surfaces as PaperEmpty
                // from Transfer rather than as a silent empty result.
                if (feeder && pageNo > 1)
                {
                    if (!FeederReady(device)) break;
                }

                dynamic image;
                try { image = item.Transfer(wiaFormat); }
                catch (COMException ex)
                {
                    // The checks run in order: PaperEmpty after at least one page ends the
                    // document, PaperEmpty with no pages is an error, any other error after some
                    // pages keeps the partial result, and otherwise Translate maps the code.
                    uint code = (uint)ex.ErrorCode;
                    // Sayfa alındıktan sonra kâğıdın bitmesi belgenin sonudur, hata değildir.
                    if (code == PaperEmpty && result.Pages.Count > 0) break;
                    if (code == PaperEmpty)
                    {
                        throw new BridgeException(
                            feeder ? "Besleyicide kâğıt yok." : "Tarayıcıda belge yok.", false);
                    }
                    // Yarıda koparsa elde kalan sayfaları kullan.
                    if (result.Pages.Count > 0)
                    {
                        Log.Write("Tarama yarıda kaldı: " + ex.Message);
                        break;
                    }
                    throw Translate(ex);
                }
                result.Pages.Add(SavePage(image, folder, pageNo, color));

                // Receives the running page count and is invoked on the scanner thread, not on the
                // caller's context.
                if (pageScanned != null) pageScanned.Invoke(result.Pages.Count);
                if (!feeder) break;
            }

            return result;
        }

        // Sayfalar sayfa numarasıyla adlandırılır: sayfa-001.jpg ...
        private static Page SavePage(dynamic image, string folder, int pageNo, string color)
        {
            // A null FileExtension falls back to "bmp"; dots are trimmed and the text lowercased,
            // so ".JPG" becomes "jpg".
            string extension = ((string)image.FileExtension ?? "bmp").Trim('.').ToLowerInvariant();
            // The ham- prefix keeps the raw name distinct from the sayfa- target even when the
            // extensions match.
            string raw = Path.Combine(folder, "ham-" + pageNo.ToString("000") + "." + extension);
            image.SaveFile(raw);

            // Direct when the returned format already matches the target: "bw" with png, or any
            // other color with jpg or jpeg; for example "gray" with a bmp is re-encoded into
            // sayfa-001.jpg.
            bool direct = (color == "bw" && extension == "png")
                       || (color != "bw" && (extension == "jpg" || extension == "jpeg"));
            string target = Path.Combine(folder, "sayfa-" + pageNo.ToString("000")
                          + (color == "bw" ? ".png" : ".jpg"));

            int width, height;
            if (direct)
            {
                File.Move(raw, target);
                width = (int)image.Width;
                height = (int)image.Height;
            }
            else
            {
                // Tarayıcı istenen biçimi vermediyse System.Drawing ile yeniden yazarız.
                using (var bitmap = new Bitmap(raw))
                {
                    // Size comes from the decoded bitmap, since the WIA image dimensions are only
                    // read on the direct path.
                    width = bitmap.Width;
                    height = bitmap.Height;
                    if (color == "bw")
                        bitmap.Save(target, ImageFormat.Png);
                    else
                        SaveJpeg(bitmap, target, 88L);
                }
                // Runs after the using block because a Bitmap opened from a path keeps the file
                // locked until it is disposed; a failed delete is ignored and leaves the raw file
                // behind.
                try { File.Delete(raw); } catch { }
            }

            return new Page { Path = target, Width = width, Height = height };
        }

        private static void SaveJpeg(Bitmap bitmap, string path, long quality)
        {
            // First throws if no installed encoder has the JPEG format ID.
            ImageCodecInfo encoder = System.Linq.Enumerable.First(ImageCodecInfo.GetImageEncoders(),
                                                                   delegate(ImageCodecInfo c) { return c.FormatID == ImageFormat.Jpeg.Guid; });
            using (var parameters = new EncoderParameters(1))
            {
                // The quality is a long value, here 88 as passed by SavePage.
                parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
                bitmap.Save(path, encoder, parameters);
            }
        }

        // Besleyicide kâğıt var mı? Özellik okunamazsa taramayı sürdür.
        private static bool FeederReady(object device)
        {
            try
            {
                foreach (dynamic prop in ((dynamic)device).Properties)
                {
                    if ((int)prop.PropertyID == DocumentHandlingStatus)
                    {
                        // The status is treated as a bit field, for example a value of 3 gives 3 &
                        // 1 = 1 and counts as ready.
                        return ((int)prop.Value & FeedReady) != 0;
                    }
                }
            }
            catch { }
            // Also reached when the property is missing or reading it throws, so scanning
            // continues and PaperEmpty from Transfer ends the loop.
            return true;
        }

        /// <summary>
        /// Returns false both when the ID is absent and when the write throws; only the thrown case
        /// is logged.
        /// </summary>
        private static bool TrySet(object properties, int id, int value)
        {
            try
            {
                foreach (dynamic prop in (dynamic)properties)
                {
                    if ((int)prop.PropertyID == id)
                    {
                        prop.Value = value;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("WIA özelliği " + id + " ayarlanamadı: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// A missing ID and every error are ignored silently, leaving the scanner's current value
        /// in place.
        /// </summary>
        private static void TrySetMaximum(object properties, int id)
        {
            try
            {
                foreach (dynamic prop in (dynamic)properties)
                {
                    if ((int)prop.PropertyID == id)
                    {
                        // SubTypeMax is the top of the property's allowed range; a property
                        // without a range throws here, and the exception is swallowed.
                        prop.Value = (int)prop.SubTypeMax;
                        return;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Known codes get a fixed message and unknown ones keep the COM message; the second
        /// argument is true only for Cancelled.
        /// </summary>
        private static BridgeException Translate(COMException error)
        {
            uint code = (uint)error.ErrorCode;
            if (code == PaperJam)
                return new BridgeException("Tarayıcıda kâğıt sıkıştı.", false);
            if (code == Offline)
                return new BridgeException("Tarayıcı kapalı veya bağlı değil.", false);
            if (code == Busy)
                return new BridgeException("Tarayıcı meşgul; biraz sonra tekrar deneyin.", false);
            if (code == WarmingUp)
                return new BridgeException("Tarayıcı ısınıyor; birkaç saniye sonra tekrar deneyin.", false);
            if (code == UserIntervention)
                return new BridgeException("Tarayıcı sizden bir işlem bekliyor (kapak, kâğıt vb.).", false);
            if (code == Communication)
                return new BridgeException("Tarayıcıyla iletişim kurulamadı.", false);
            if (code == NoDevice)
                return new BridgeException("Tarayıcı bulunamadı.", false);
            if (code == CoverOpen)
                return new BridgeException("Tarayıcının kapağı açık.", false);
            if (code == LampOff)
                return new BridgeException("Tarayıcının lambası kapalı.", false);
            if (code == Cancelled)
                return new BridgeException("Tarama iptal edildi.", true);
            return new BridgeException("Tarama hatası: " + error.Message, false);
        }
    }
}
