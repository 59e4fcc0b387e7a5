/*
 * Lists signing certificates from three sources (a PKCS#11 card module, a local listener
 * application and the current user's Windows certificate store) and signs a 32-byte SHA-256 digest
 * into a detached CMS blob. A certificate id carries its source as the text before its first
 * colon, and signer lookup and signing both route on that prefix. Card and listener calls go
 * through CardLock.RunAsync, store enumeration through CardLock.RunOnStaAsync, and only one
 * signing call may run at a time. Every produced CMS is re-checked by CmsInspector before it is
 * returned, and all results are plain dictionaries and lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Peldador.Pdf.Signing;

/// <summary>
/// Sertifika listeleme ve SHA-256 ozeti imzalama. Uc kaynak vardir: pkcs11 (kart modulu),
/// dinleyici (Adalet E-imza uygulamasi) ve windows (Windows sertifika deposu).
/// PIN yalniz imza adiminda istenir.
/// </summary>
sealed class SigningService
{
    /// <summary>
    /// Form used as the parent of PIN dialogs; its Handle also becomes the parent window of Windows
    /// key prompts.
    /// </summary>
    readonly Form owner;
    /// <summary>
    /// Initial and maximum count of one. SignDigestAsync takes it with Wait(0), so a second
    /// concurrent signing attempt fails at once instead of queueing.
    /// </summary>
    readonly SemaphoreSlim signGate = new SemaphoreSlim(1, 1);

    public SigningService(Form owner)
    {
        this.owner = owner;
    }

    /// <summary>
    /// Maps aliases to the three canonical source names; for example " Kart " becomes "pkcs11".
    /// Null or whitespace returns null, which callers treat as "no filter". Any other text throws.
    /// </summary>
    static string NormalizeMethod(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        switch (value.Trim().ToLowerInvariant())
        {
            case "pkcs11": case "kart": return "pkcs11";
            case "dinleyici": case "adalet": return "dinleyici";
            case "windows": return "windows";
            default: throw new BridgeException("Geçersiz imza yöntemi: " + value, false);
        }
    }

    /// <summary>
    /// The prefix must be non-empty (sep &gt; 0), so ids like ":x", ids without a colon, and null
    /// ids all throw. For example, "windows:AB12" gives "windows".
    /// </summary>
    static string SourceOf(string certId)
    {
        var sep = (certId ?? "").IndexOf(':');
        var source = sep > 0 ? certId.Substring(0, sep) : "";
        if (source == "pkcs11" || source == "dinleyici" || source == "windows") return source;
        throw new BridgeException("Geçersiz sertifika kimliği.", false);
    }

    /// <summary>
    /// A null method turns all three source flags on. Each source reports ok/error under
    /// "kaynaklar", so one failing source does not hide certificates found by the others.
    /// </summary>
    public async Task<object> ListAsync(Dictionary<string, object> args)
    {
        var method = NormalizeMethod(Json.Str(args, "yontem"));
        bool p11 = method == null || method == "pkcs11";
        bool listener = method == null || method == "dinleyici";
        bool windows = method == null || method == "windows";
        var certs = new List<CardCertificate>();
        var sources = new Dictionary<string, object>();

        // PKCS#11 and listener work share one locked call. The lambda fills certs and sources
        // directly and returns 0 only to satisfy the generic RunAsync.
        if (p11 || listener)
        {
            await CardLock.RunAsync<int>(() =>
            {
                if (p11)
                {
                    var modules = Pkcs11Card.InstalledModules();
                    // Missing card software is reported as a status, not thrown.
                    if (modules.Count == 0)
                    {
                        sources["pkcs11"] = Status(false, "Kart yazılımı (PKCS#11 modülü) bu bilgisayarda bulunamadı.");
                    }
                    else
                    {
                        var scan = Pkcs11Card.Scan(modules);
                        certs.AddRange(scan.Certificates);
                        var status = Status(true, null);
                        status["moduller"] = scan.Modules;
                        sources["pkcs11"] = status;
                    }
                }
                if (listener)
                {
                    // Listener failures become a status; BridgeException text is kept as is, and
                    // other errors get a prefix.
                    try
                    {
                        if (!AdaletListener.IsInstalled && AdaletListener.OwnerProblem() != null)
                        {
                            sources["dinleyici"] = Status(false, "Adalet E-imza uygulaması kurulu değil.");
                        }
                        else
                        {
                            // The listener is started if needed before certificates are requested
                            // from it.
                            AdaletListener.EnsureRunning();
                            certs.AddRange(AdaletListener.ListCertificates());
                            sources["dinleyici"] = Status(true, null);
                        }
                    }
                    catch (Exception e)
                    {
                        sources["dinleyici"] = Status(false, e is BridgeException ? e.Message : "Adalet E-imza okunamadı: " + e.Message);
                    }
                }
                return 0;
            });
        }

        if (windows)
        {
            // Store listing runs on an STA thread; any failure is recorded as the Windows status.
            try
            {
                certs.AddRange(await CardLock.RunOnStaAsync<List<CardCertificate>>(WindowsStoreCard.ListCertificates));
                sources["windows"] = Status(true, null);
            }
            catch (Exception e)
            {
                sources["windows"] = Status(false, e.Message);
            }
        }

        // Card certificates come first, then listener ones, then store ones. Within each source,
        // valid and then non-repudiation certificates sort first, because descending order puts
        // true before false.
        var list = certs
            .OrderBy(c => c.Source == "pkcs11" ? 0 : c.Source == "dinleyici" ? 1 : 2)
            .ThenByDescending(c => c.Valid)
            .ThenByDescending(c => c.NonRepudiation)
            .Select(c => (object)c.ToJson())
            .ToList();
        return new Dictionary<string, object> { { "certs", list }, { "kaynaklar", sources } };
    }

    /// <summary>
    /// The "error" key is added only when a message is given.
    /// </summary>
    static Dictionary<string, object> Status(bool ok, string error)
    {
        var status = new Dictionary<string, object> { { "ok", ok } };
        if (error != null) status["error"] = error;
        return status;
    }

    /// <summary>
    /// Returns the certificate JSON plus base64 certificate, chain, subFilter and a size estimate.
    /// The chain depends on the source: card chains are merged with the Windows-built chain,
    /// listener certificates get none, and store certificates use the store chain.
    /// </summary>
    public async Task<object> SignerInfoAsync(Dictionary<string, object> args)
    {
        var certId = Json.Str(args, "certId");
        var source = SourceOf(certId);
        CardCertificate cert;
        List<byte[]> chain;
        if (source == "pkcs11")
        {
            cert = (await CardLock.RunAsync<Pkcs11Card.SignTarget>(() => Pkcs11Card.Locate(certId))).Certificate;
            chain = MergeChain(cert);
        }
        else if (source == "dinleyici")
        {
            // Strips "dinleyici:" for the listener call, then sets Id back to the full prefixed id
            // so it matches listing results.
            var id = certId.Substring(source.Length + 1);
            cert = CardCertificate.FromDer(await CardLock.RunAsync<byte[]>(() => AdaletListener.GetCertificateDer(id)), "dinleyici");
            cert.Id = certId;
            chain = new List<byte[]>();
        }
        else
        {
            cert = await CardLock.RunOnStaAsync<CardCertificate>(() => WindowsStoreCard.Describe(WindowsStoreCard.Find(certId), certId));
            chain = cert.ChainDer;
        }

        // The estimate is the DER sizes plus 2048 bytes of headroom. Example: a 1500-byte
        // certificate and two 1200-byte chain certificates give 3900 + 2048 = 5948.
        int size = cert.CertificateDer.Length + chain.Sum(c => c.Length);
        var json = cert.ToJson();
        json["certB64"] = Convert.ToBase64String(cert.CertificateDer);
        json["chainB64"] = chain.Select(c => (object)Convert.ToBase64String(c)).ToList();
        json["subFilter"] = cert.SubFilter;
        json["estimatedCmsBytes"] = size + 2048;
        return json;
    }

    /// <summary>Kartin verdigi zincire Windows'un kurdugu zincirden eksik olanlari ekler.</summary>
    static List<byte[]> MergeChain(CardCertificate cert)
    {
        // A new list is built, so adding Windows chain entries does not change cert.ChainDer.
        var chain = new List<byte[]>(cert.ChainDer ?? new List<byte[]>());
        // Windows-built chain certificates that are not byte-equal to an existing entry are
        // appended after the card's own entries. Any failure is swallowed and leaves the
        // card-supplied chain.
        try
        {
            using (var x509 = new X509Certificate2(cert.CertificateDer))
            {
                foreach (var der in WindowsStoreCard.ChainOf(x509))
                    if (!chain.Any(c => c.SequenceEqual(der)))
                        chain.Add(der);
            }
        }
        catch { }
        return chain;
    }

    /// <summary>
    /// Checks run in this order: id prefix, optional method against source, digest algorithm, then
    /// base64 decoding and a 32-byte length. Only then is the signing gate taken.
    /// </summary>
    public async Task<object> SignDigestAsync(Dictionary<string, object> args)
    {
        var certId = Json.Str(args, "certId");
        var source = SourceOf(certId);
        var method = NormalizeMethod(Json.Str(args, "yontem"));
        if (method != null && method != source)
            throw new BridgeException("Seçilen sertifika bu imza yöntemine ait değil.", false);
        // A missing value defaults to SHA-256. "sha-256" and "SHA256" pass; "SHA-384" becomes
        // "SHA384" and is rejected.
        if ((Json.Str(args, "digestAlg") ?? "SHA-256").Replace("-", "").ToUpperInvariant() != "SHA256")
            throw new BridgeException("Yalnız SHA-256 özeti imzalanabilir.", false);

        byte[] digest;
        try
        {
            // A missing digestB64 decodes to an empty array, which then fails the length check.
            digest = Convert.FromBase64String(Json.Str(args, "digestB64") ?? "");
        }
        catch (FormatException)
        {
            throw new BridgeException("Özet (digestB64) geçersiz.", false);
        }
        if (digest.Length != 32)
            throw new BridgeException("SHA-256 özeti 32 bayt olmalı.", false);

        // Acquired before the try, so Release in finally runs only when the gate was actually
        // taken.
        if (!signGate.Wait(0))
            throw new BridgeException("Başka bir imza işlemi sürüyor.", false);
        try
        {
            byte[] cms;
            string subFilter;
            // Listener signatures are reported as adbe.pkcs7.detached; card and store signatures
            // as ETSI.CAdES.detached.
            if (source == "pkcs11")
            {
                cms = await SignWithPkcs11Async(certId, digest);
                subFilter = "ETSI.CAdES.detached";
            }
            else if (source == "dinleyici")
            {
                cms = await SignWithListenerAsync(certId, digest);
                subFilter = "adbe.pkcs7.detached";
            }
            else
            {
                cms = await SignWithWindowsAsync(certId, digest);
                subFilter = "ETSI.CAdES.detached";
            }

            // The CMS is returned only if it is detached, matches the digest and has a valid
            // signature. Otherwise the message names the inspector's problem, a digest/signature
            // mismatch, or a non-detached CMS.
            var report = CmsInspector.Inspect(cms, digest);
            if (report.Problem != null || !report.Detached || !report.DigestMatches || !report.SignatureValid)
                throw new BridgeException("Üretilen imza doğrulanamadı: " + (report.Problem ?? (report.Detached ? "özet/imza tutmuyor" : "CMS ayrık değil")), false);

            // Lists which of the three required signed attributes are absent; signingTime is
            // reported only as present or not.
            Log.Write("İmza üretildi (" + source + ", " + cms.Length + " bayt).");
            return new Dictionary<string, object>
            {
                { "cmsB64", Convert.ToBase64String(cms) },
                { "subFilter", subFilter },
                { "source", source },
                { "signerCommonName", report.SignerCommonName },
                { "signedAttributes", report.SignedAttributes },
                { "missing", report.MissingOf(new[] { "contentType", "messageDigest", "signingCertificateV2" }) },
                { "signingTime", report.SignedAttributes.Contains("signingTime") },
                { "certificateCount", report.CertificateCount },
                { "verified", true },
            };
        }
        finally
        {
            signGate.Release();
        }
    }

    /// <summary>
    /// Locates the key under the card lock, refuses a blocked PIN, and builds the chain before any
    /// prompt. A PIN is asked for only when the token has no protected authentication path;
    /// otherwise pinBytes stays null.
    /// </summary>
    async Task<byte[]> SignWithPkcs11Async(string certId, byte[] digest)
    {
        var target = await CardLock.RunAsync<Pkcs11Card.SignTarget>(() => Pkcs11Card.Locate(certId));
        if (target.PinLocked)
            throw new BridgeException("Kartın PIN'i bloke olmuş. Sertifika sağlayıcınızın PIN çözme aracını kullanın.", false);

        var chain = MergeChain(target.Certificate);
        byte[] pinBytes = null;
        if (!target.ProtectedAuthenticationPath)
        {
            // The final-try warning takes precedence over the low-count warning.
            var warning = target.PinFinalTry ? "Dikkat: SON deneme hakkınız. Yanlış PIN kartı kilitler."
                : target.PinCountLow ? "Dikkat: daha önce yanlış PIN girilmiş; kalan deneme hakkınız azaldı."
                : null;
            var pin = PinDialog.Ask(owner, target.Certificate.CommonName, target.TokenLabel, "PIN yalnız karta iletilir; DALRAREN PDF onu saklamaz.", warning);
            // Every cancellation path in this file passes true as the second BridgeException
            // argument; other errors pass false.
            if (pin == null) throw new BridgeException("İmza iptal edildi.", true);
            pinBytes = Encoding.UTF8.GetBytes(pin);
        }

        try
        {
            // BridgeException passes through unchanged; other errors are logged and wrapped with
            // Pkcs11Card.Describe text, and the cancel flag comes from Pkcs11Card.IsCancel.
            return await CardLock.RunAsync<byte[]>(() => Pkcs11Card.SignDetachedCms(target, pinBytes, digest, chain));
        }
        catch (BridgeException)
        {
            throw;
        }
        catch (Exception e)
        {
            Log.Write("PKCS#11 imza hatası: " + Pkcs11Card.Describe(e));
            throw new BridgeException(Pkcs11Card.Describe(e), Pkcs11Card.IsCancel(e));
        }
        finally
        {
            // The PIN bytes are zeroed on every exit, including failures.
            if (pinBytes != null) Array.Clear(pinBytes, 0, pinBytes.Length);
        }
    }

    /// <summary>
    /// The listener is listed again to confirm the certificate is still present and valid before
    /// the PIN prompt.
    /// </summary>
    async Task<byte[]> SignWithListenerAsync(string certId, byte[] digest)
    {
        var id = certId.Substring("dinleyici".Length + 1);
        var certs = await CardLock.RunAsync<List<CardCertificate>>(AdaletListener.ListCertificates);
        var cert = certs.FirstOrDefault(c => c.Id == certId);
        if (cert == null)
            throw new BridgeException("Sertifika Adalet E-imza listesinde bulunamadı; kart takılı mı?", false);
        if (!cert.Valid)
            throw new BridgeException("Adalet E-imza bu sertifikayı geçersiz gösteriyor.", false);

        var pin = PinDialog.Ask(owner, cert.CommonName, cert.Device, "PIN yalnız bu bilgisayardaki Adalet E-imza uygulamasına iletilir; DALRAREN PDF onu saklamaz.", null);
        if (pin == null) throw new BridgeException("İmza iptal edildi.", true);
        try
        {
            return await CardLock.RunAsync<byte[]>(() => AdaletListener.SignDigest(id, pin, digest));
        }
        finally
        {
            pin = null;
        }
    }

    async Task<byte[]> SignWithWindowsAsync(string certId, byte[] digest)
    {
        // The handle is read here, so the locked lambda uses only the plain IntPtr and does not
        // touch the form.
        IntPtr parent = owner.Handle;
        return await CardLock.RunAsync<byte[]>(() =>
        {
            // The found certificate is disposed after signing.
            using (var cert = WindowsStoreCard.Find(certId))
            {
                try
                {
                    return WindowsStoreCard.SignDetachedCms(cert, digest, WindowsStoreCard.ChainOf(cert), parent);
                }
                catch (CryptographicException e)
                {
                    // These two HResult values are treated as user cancellation and get the fixed
                    // cancel message and flag.
                    bool cancelled = e.HResult == unchecked((int)0x800704C7) || e.HResult == unchecked((int)0x8010006E);
                    throw new BridgeException(cancelled ? "İmza iptal edildi." : "Windows imza hatası: " + e.Message, cancelled);
                }
            }
        });
    }
}

/// <summary>
/// Helpers over the current user's personal (My) certificate store.
/// </summary>
static class WindowsStoreCard
{
    public static List<CardCertificate> ListCertificates()
    {
        var result = new List<CardCertificate>();
        using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            // OpenExistingOnly opens the store without creating it.
            store.Open(OpenFlags.OpenExistingOnly);
            foreach (var cert in store.Certificates)
            {
                try
                {
                    // Only certificates with a private key that IsSigningCertificate accepts are
                    // listed.
                    if (!cert.HasPrivateKey || !CardCertificate.IsSigningCertificate(cert.RawData)) continue;
                    var card = CardCertificate.FromDer(cert.RawData, "windows");
                    // Ids take the form "windows:" plus the upper-case thumbprint, which is what
                    // ThumbprintOf strips and Find searches for.
                    card.Id = "windows:" + cert.Thumbprint.ToUpperInvariant();
                    string provider = null;
                    // If the key provider name cannot be read, the device label simply omits it.
                    try { provider = NativeMethods.KeyProviderName(cert.Handle); } catch { }
                    card.Device = "Windows sertifika deposu" + (string.IsNullOrEmpty(provider) ? "" : " (" + provider + ")");
                    result.Add(card);
                }
                catch (Exception e)
                {
                    // A certificate that throws is logged and skipped, so it does not abort the
                    // whole listing.
                    Log.Write("Sertifika atlandı: " + e.Message);
                }
                finally
                {
                    // Reset runs for every enumerated certificate, including skipped ones.
                    cert.Reset();
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Drops the eight-character "windows:" prefix and upper-cases the remaining thumbprint.
    /// </summary>
    static string ThumbprintOf(string certId) => (certId ?? "").Substring("windows:".Length).ToUpperInvariant();

    public static X509Certificate2 Find(string certId)
    {
        var thumbprint = ThumbprintOf(certId);
        using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.OpenExistingOnly);
            // validOnly is false, so expired or untrusted certificates are still found; the first
            // match is returned, and the caller disposes it.
            var found = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
            if (found.Count == 0) throw new BridgeException("Sertifika Windows deposunda bulunamadı.", false);
            if (!found[0].HasPrivateKey) throw new BridgeException("Sertifikanın özel anahtarı yok.", false);
            return found[0];
        }
    }

    /// <summary>Windows deposundaki bir sertifikanin tam gorunumu: zincir dahil. Pencere acmaz.</summary>
    public static CardCertificate Describe(X509Certificate2 cert, string certId)
    {
        var card = CardCertificate.FromDer(cert.RawData, "windows");
        card.Id = certId;
        card.ChainDer = ChainOf(cert);
        return card;
    }

    /// <summary>Windows'un kurdugu zinciri (uc sertifika haric) doner.
    /// Bulunamazsa bos doner.</summary>
    public static List<byte[]> ChainOf(X509Certificate2 cert)
    {
        var chain = new List<byte[]>();
        try
        {
            using (var x509chain = new X509Chain())
            {
                // Revocation is not checked and AllFlags ignores verification errors, so the built
                // elements are collected even for an untrusted or expired chain. Build's return
                // value is ignored, URL retrieval is limited to five seconds, and the leaf is
                // excluded by byte comparison. On an exception the list is returned as it stands.
                x509chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                x509chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllFlags;
                x509chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(5);
                x509chain.Build(cert);
                foreach (var element in x509chain.ChainElements)
                    if (!element.Certificate.RawData.SequenceEqual(cert.RawData))
                        chain.Add(element.Certificate.RawData);
            }
        }
        catch (Exception e) { Log.Write("Sertifika zinciri kurulamadı: " + e.Message); }
        return chain;
    }

    /// <summary>Windows'a hangi pencerenin soracagini soyler: imza PIN/onay penceresi bu pencereye bagli acilir.</summary>
    const string NcryptWindowHandleProperty = "HWND Handle";

    /// <param name="parentWindow">PIN/onay penceresinin bagli acilacagi pencere.</param>
    public static byte[] SignDetachedCms(X509Certificate2 cert, byte[] digest, List<byte[]> chain, IntPtr parentWindow)
    {
        // CmsBuilder calls this callback with the bytes to sign. RSA is tried first with PKCS#1
        // v1.5 padding, then ECDSA; a key that is neither throws.
        return CmsBuilder.BuildDetached(cert.RawData, chain, digest, toBeSigned =>
        {
            using (RSA rsa = cert.GetRSAPrivateKey())
            {
                if (rsa != null)
                {
                    // The parent window is set before SignData so the key's PIN or consent prompt
                    // opens attached to the form.
                    SetParentWindow(rsa, parentWindow);
                    var sig = rsa.SignData(toBeSigned, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    return new RawSignature { Value = sig, Algorithm = CmsBuilder.RsaAlgorithm };
                }
            }
            using (var ecdsa = cert.GetECDsaPrivateKey())
            {
                if (ecdsa != null)
                {
                    SetParentWindow(ecdsa, parentWindow);
                    // ECDSA returns r||s in IEEE P1363 form, and EcdsaRawToDer converts it to the
                    // DER form the CMS signature uses.
                    var sig = ecdsa.SignData(toBeSigned, HashAlgorithmName.SHA256); // P1363 r||s
                    return new RawSignature { Value = CmsBuilder.EcdsaRawToDer(sig), Algorithm = CmsBuilder.EcdsaSha256Algorithm };
                }
            }
            throw new BridgeException("Sertifikanın anahtar türü desteklenmiyor.", false);
        });
    }

    /// <summary>
    /// Does nothing for a zero handle or a non-CNG key. The handle is written as 8 bytes in a
    /// 64-bit process and 4 bytes in a 32-bit one, and any failure to set the property is ignored.
    /// </summary>
    static void SetParentWindow(AsymmetricAlgorithm key, IntPtr parentWindow)
    {
        if (parentWindow == IntPtr.Zero) return;
        try
        {
            CngKey cng = (key as RSACng)?.Key ?? (key as ECDsaCng)?.Key;
            if (cng == null) return;
            byte[] raw = IntPtr.Size == 8 ? BitConverter.GetBytes(parentWindow.ToInt64()) : BitConverter.GetBytes(parentWindow.ToInt32());
            cng.SetProperty(new CngProperty(NcryptWindowHandleProperty, raw, CngPropertyOptions.None));
        }
        catch { /* kart deposu bunu desteklemiyorsa eski davranis devam eder */ }
    }
}
