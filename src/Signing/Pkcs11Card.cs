/*
 * Finds PKCS#11 modules, lists the signing certificates on the tokens they expose, and signs with
 * the matching private key. Scan loads each module and reads X.509 certificates from every
 * initialized token without a PIN. It gives each signing certificate an id built from the module
 * file name, the token serial and the thumbprint. Locate later parses that id, reloads the module
 * and re-reads the token to build a SignTarget. SignDetachedCms reloads the module again, logs in
 * with the PIN and hands CmsBuilder a callback into SignRaw. Each method disposes its library
 * handle before returning, so every step finds the token again by its serial.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace Peldador.Pdf.Signing
{
    /// <summary>
    /// Smart card access through PKCS#11 modules with Pkcs11Interop: signing certificates are listed and detached CMS signatures
    /// are produced with the card's private key.
    /// </summary>
    internal static class Pkcs11Card
    {
        /// <summary>
        /// One factory set shared by every call; it supplies the library loader and the attribute
        /// and mechanism objects used below.
        /// </summary>
        private static readonly Pkcs11InteropFactories Factories = new Pkcs11InteropFactories();

        /// <summary>
        /// These file names are looked up only in the Windows system directory; modules elsewhere
        /// must come from the environment variable or ayarlar.json.
        /// </summary>
        private static readonly string[] KnownModules =
        {
            "akisp11.dll", "aetpkss1.dll", "eTPKCS11.dll", "IDPrimePKCS11.dll", "gclib.dll",
            "dkck201.dll", "siecap11.dll", "eps2003csp11.dll", "opensc-pkcs11.dll"
        };

        /// <summary>Known modules in the system directory, PELDADOR_PDF_PKCS11 (';') and ayarlar.json "pkcs11Moduller" together.</summary>
        public static List<string> InstalledModules()
        {
            // Known system-directory modules come first in the result, then extra paths in the
            // order ExtraModules returns them.
            var found = new List<string>();
            foreach (string name in KnownModules)
            {
                string path = Path.Combine(Environment.SystemDirectory, name);
                // Only existing files are kept, so a known name that is not installed is simply
                // absent.
                if (File.Exists(path)) found.Add(path);
            }
            foreach (string path in ExtraModules())
            {
                // Duplicates are compared case-insensitively against everything already added, so
                // an extra path equal to a known module's path, even in different case, is not
                // added twice.
                if (File.Exists(path) && !found.Contains(path, StringComparer.OrdinalIgnoreCase)) found.Add(path);
            }
            return found;
        }

        private static IEnumerable<string> ExtraModules()
        {
            // Environment entries come before settings-file entries.
            var paths = new List<string>();
            string env = Environment.GetEnvironmentVariable("PELDADOR_PDF_PKCS11");
            // Splitting and trimming turn " a.dll ; ;b.dll" into a.dll and b.dll; empty pieces are
            // dropped.
            if (!string.IsNullOrWhiteSpace(env)) paths.AddRange(env.Split(';').Select(s => s.Trim()).Where(s => s.Length > 0));
            // Any failure reading or parsing the settings file is ignored, and the environment
            // entries gathered so far are still returned.
            try
            {
                if (File.Exists(AppPaths.SettingsFile))
                {
                    paths.AddRange(Json.StrList(Json.ParseObject(File.ReadAllText(AppPaths.SettingsFile)), "pkcs11Moduller"));
                }
            }
            catch { }
            return paths;
        }

        /// <summary>
        /// PKCS#11 token label and serial fields are fixed-length and space-padded, so padding and
        /// NUL characters are trimmed before values are compared or shown; null becomes an empty
        /// string.
        /// </summary>
        private static string Clean(string value) => (value ?? "").Trim('\0', ' ');

        /// <summary>Identifier of a card certificate: module, token serial number and certificate hash.</summary>
        public static string MakeId(string modulePath, string tokenSerial, string thumbprint)
            => "pkcs11:" + Uri.EscapeDataString(Path.GetFileName(modulePath)) + ":" + Uri.EscapeDataString(tokenSerial ?? "") + ":" + thumbprint;

        /// <summary>List the signing certificates on the cards in every card reader. If one load fails, the others are still read and the error is reported per module.</summary>
        public static ScanResult Scan(IEnumerable<string> modules = null)
        {
            // Certificates from all modules go into one list, and each module gets its own status
            // dictionary.
            var result = new ScanResult();
            foreach (string modulePath in modules ?? InstalledModules())
            {
                // The status entry is added before loading, so a module that fails to load still
                // appears, with ok=false and its error.
                var status = new Dictionary<string, object> { { "module", Path.GetFileName(modulePath) } };
                result.Modules.Add(status);
                try
                {
                    int tokenCount = 0;
                    // The library stays loaded only for this using block, which covers reading all
                    // of its slots.
                    using (var library = Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, modulePath, AppType.MultiThreaded))
                    {
                        foreach (ISlot slot in library.GetSlotList(SlotsType.WithTokenPresent))
                        {
                            ITokenInfo info;
                            // A slot whose token info cannot be read is skipped instead of failing
                            // the whole module.
                            try { info = slot.GetTokenInfo(); }
                            catch { continue; }
                            // Kurulmamış bir belirteçte oturum açılamaz ve sertifika da yoktur.
                            if (!info.TokenFlags.TokenInitialized) continue;
                            // The tokens count includes every initialized token, even one with no
                            // signing certificate.
                            tokenCount++;

                            List<TokenCertificate> certificates = ReadCertificates(slot, modulePath, info);
                            // CA certificates on the same token form the chain attached to every
                            // signing certificate found there.
                            List<byte[]> chain = certificates.Where(c => CardCertificate.IsCaCertificate(c.Der)).Select(c => c.Der).ToList();
                            foreach (var holder in certificates)
                            {
                                // Only certificates accepted by
                                // CardCertificate.IsSigningCertificate are listed; the others
                                // serve only as chain.
                                if (!CardCertificate.IsSigningCertificate(holder.Der)) continue;
                                var card = CardCertificate.FromDer(holder.Der, "pkcs11");
                                // Example: a module path ending in akisp11.dll and serial "AB 12"
                                // give "pkcs11:akisp11.dll:AB%2012:" followed by the thumbprint.
                                // Escaping keeps a ':' inside a name or serial from adding parts,
                                // which Locate's four-part split relies on.
                                card.Id = MakeId(modulePath, holder.TokenSerial, card.Thumbprint);
                                card.Device = Clean(holder.TokenLabel) + " (" + Path.GetFileName(modulePath) + ")";
                                card.ChainDer = chain;
                                result.Certificates.Add(card);
                            }
                        }
                    }
                    // ok and tokens are set only after the library has been disposed without
                    // error.
                    status["ok"] = true;
                    status["tokens"] = tokenCount;
                }
                catch (Exception ex)
                {
                    status["ok"] = false;
                    // Describe turns PKCS#11 return codes into user messages; any other exception
                    // gives its Message.
                    status["error"] = Describe(ex);
                }
            }
            return result;
        }

        /// <summary>
        /// A certificate as read from a token, with the token identity and the CKA_ID later used to
        /// find its private key.
        /// </summary>
        internal sealed class TokenCertificate
        {
            public string ModulePath;
            public string TokenSerial;
            public string TokenLabel;
            public byte[] CkaId;
            public byte[] Der;
        }

        /// <summary>
        /// Scan output: certificates from all modules, plus one status dictionary per module in
        /// scan order.
        /// </summary>
        internal sealed class ScanResult
        {
            public readonly List<CardCertificate> Certificates = new List<CardCertificate>();
            public readonly List<Dictionary<string, object>> Modules = new List<Dictionary<string, object>>();
        }

        /// <summary>Certificates in the card do not require a PIN; CKA_ID is obtained from the same search so that the matching private key can be found.</summary>
        private static List<TokenCertificate> ReadCertificates(ISlot slot, string module, ITokenInfo token)
        {
            var result = new List<TokenCertificate>();
            // A read-only session with no login only finds objects readable without a PIN, which
            // is enough for certificates.
            using (ISession session = slot.OpenSession(SessionType.ReadOnly))
            {
                // Template that matches X.509 certificate objects.
                var matches = new List<IObjectAttribute>
                {
                    Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                    Factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509)
                };
                foreach (IObjectHandle handle in session.FindAllObjects(matches))
                {
                    // Attributes come back in request order: [0] is CKA_VALUE (the DER), [1] is
                    // CKA_ID.
                    List<IObjectAttribute> values = session.GetAttributeValue(handle, new List<CKA> { CKA.CKA_VALUE, CKA.CKA_ID });
                    byte[] der = values[0].CannotBeRead ? null : values[0].GetValueAsByteArray();
                    // Unreadable values and values under 100 bytes are dropped, so they never
                    // reach CardCertificate parsing.
                    if (der == null || der.Length < 100) continue;
                    result.Add(new TokenCertificate
                    {
                        ModulePath = module,
                        TokenSerial = Clean(token.SerialNumber),
                        TokenLabel = Clean(token.Label),
                        CkaId = values[1].CannotBeRead ? null : values[1].GetValueAsByteArray(),
                        Der = der
                    });
                }
            }
            return result;
        }

        // ---------------------------------------------------------------- imza

        internal sealed class SignTarget
        {
            /// <summary>
            /// The module path and token serial let SignDetachedCms find the same token again;
            /// CkaId selects the private key.
            /// </summary>
            public string ModulePath;
            public string TokenSerial;
            public string TokenLabel;
            public byte[] CkaId;
            public CardCertificate Certificate;
            /// <summary>
            /// Copied from the token flags; PKCS#11 sets this flag when the PIN is entered on the
            /// reader itself instead of being passed by the host.
            /// </summary>
            public bool ProtectedAuthenticationPath;
            /// <summary>
            /// User PIN retry state as read at Locate time; these values are not refreshed before
            /// signing.
            /// </summary>
            public bool PinCountLow, PinFinalTry, PinLocked;
        }

        /// <summary>The card with the given certificate is opened and the certificate and its key are verified.</summary>
        public static SignTarget Locate(string certId)
        {
            // The id must have exactly four ':'-separated parts beginning with "pkcs11", as MakeId
            // builds it; a null id becomes empty and is rejected.
            string[] parts = (certId ?? "").Split(':');
            if (parts.Length != 4 || parts[0] != "pkcs11") throw new BridgeException("Geçersiz sertifika kimliği.", false);
            string moduleName = Uri.UnescapeDataString(parts[1]);
            string serial = Uri.UnescapeDataString(parts[2]);
            string thumbprint = parts[3];

            // The module is found again by file name only, case-insensitively, among
            // InstalledModules. A module passed to Scan explicitly but not found there cannot be
            // located.
            string module = InstalledModules().FirstOrDefault(m => string.Equals(Path.GetFileName(m), moduleName, StringComparison.OrdinalIgnoreCase));
            if (module == null) throw new BridgeException("Kart yazılımı (" + moduleName + ") bu bilgisayarda bulunamadı.", false);

            using (var library = Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, module, AppType.MultiThreaded))
            {
                // Tokens are matched by trimmed serial with an ordinal comparison; the
                // TokenInitialized flag is not checked here.
                foreach (ISlot slot in library.GetSlotList(SlotsType.WithTokenPresent))
                {
                    ITokenInfo info;
                    try { info = slot.GetTokenInfo(); }
                    catch { continue; }
                    if (!string.Equals(Clean(info.SerialNumber), serial, StringComparison.Ordinal)) continue;

                    List<TokenCertificate> certificates = ReadCertificates(slot, module, info);
                    // The id's thumbprint part is compared with CardCertificate.Sha1Hex of each
                    // DER. A token with the right serial but without the certificate is passed
                    // over, and the search continues.
                    TokenCertificate match = certificates.FirstOrDefault(c => CardCertificate.Sha1Hex(c.Der) == thumbprint);
                    if (match == null) continue;
                    var card = CardCertificate.FromDer(match.Der, "pkcs11");
                    // The caller's id is kept as given instead of being rebuilt.
                    card.Id = certId;
                    card.Device = Clean(info.Label) + " (" + moduleName + ")";
                    // The chain is built the same way as in Scan.
                    card.ChainDer = certificates.Where(c => CardCertificate.IsCaCertificate(c.Der)).Select(c => c.Der).ToList();

                    ITokenFlags flags = info.TokenFlags;
                    return new SignTarget
                    {
                        ModulePath = module,
                        TokenSerial = serial,
                        TokenLabel = Clean(info.Label),
                        CkaId = match.CkaId,
                        Certificate = card,
                        ProtectedAuthenticationPath = flags.ProtectedAuthenticationPath,
                        PinCountLow = flags.UserPinCountLow,
                        PinFinalTry = flags.UserPinFinalTry,
                        PinLocked = flags.UserPinLocked
                    };
                }
            }
            // Reached when no present token has both the serial and the certificate.
            throw new BridgeException("Kart takılı değil ya da sertifika kartta bulunamadı.", false);
        }

        /// <summary>The CMS is produced within a <b>single</b> login on the card holding the target certificate.</summary>
        public static byte[] SignDetachedCms(SignTarget target, byte[] pin, byte[] digest, List<byte[]> chain)
        {
            // The library is loaded again for this one signing operation.
            using (var library = Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, target.ModulePath, AppType.MultiThreaded))
            {
                // The token is found again by serial; a slot whose info cannot be read counts as
                // non-matching.
                ISlot slot = library.GetSlotList(SlotsType.WithTokenPresent).FirstOrDefault(s =>
                {
                    try { return string.Equals(Clean(s.GetTokenInfo().SerialNumber), target.TokenSerial, StringComparison.Ordinal); }
                    catch { return false; }
                });
                if (slot == null) throw new BridgeException("Kart çıkarılmış; kartı takıp yeniden deneyin.", false);

                // Mechanisms are read once from the slot, before login, and SignRaw uses them to
                // choose how to sign.
                List<CKM> mechanisms = slot.GetMechanismList();
                using (ISession session = slot.OpenSession(SessionType.ReadOnly))
                {
                    // One login covers the whole CMS; if the token reports the user is already
                    // logged in, the existing login is used.
                    try { session.Login(CKU.CKU_USER, pin); }
                    catch (Pkcs11Exception ex) when (ex.RV == CKR.CKR_USER_ALREADY_LOGGED_IN) { }

                    try
                    {
                        // If FindPrivateKey throws, the finally block still logs out.
                        IObjectHandle key = FindPrivateKey(session, target.CkaId);
                        // The key type decides between the RSA and ECDSA paths in SignRaw.
                        var keyType = (CKK)session.GetAttributeValue(key, new List<CKA> { CKA.CKA_KEY_TYPE })[0].GetValueAsUlong();
                        bool alwaysAuthenticate = false;
                        // If CKA_ALWAYS_AUTHENTICATE cannot be read, or reading it fails, the key
                        // is treated as not needing a second PIN.
                        try
                        {
                            IObjectAttribute attribute = session.GetAttributeValue(key, new List<CKA> { CKA.CKA_ALWAYS_AUTHENTICATE })[0];
                            alwaysAuthenticate = !attribute.CannotBeRead && attribute.GetValueAsBool();
                        }
                        catch { }
                        // A key with CKA_ALWAYS_AUTHENTICATE needs the PIN again for each signing operation.
                        byte[] perOperationPin = alwaysAuthenticate ? pin : null;

                        // The callback captures the open session, so it only works while
                        // BuildDetached runs inside this using block. It passes the bytes
                        // CmsBuilder gives it to SignRaw.
                        return CmsBuilder.BuildDetached(target.Certificate.CertificateDer, chain, digest,
                            toBeSigned => SignRaw(session, key, keyType, mechanisms, perOperationPin, toBeSigned));
                    }
                    finally
                    {
                        // Logout errors are ignored, so they cannot replace the signing result or
                        // an earlier exception.
                        try { session.Logout(); } catch { }
                    }
                }
            }
        }

        /// <summary>Among the card private keys, the one with the certificate CKA_ID is chosen; if none carries that CKA_ID, a single private key on the card is used.</summary>
        private static IObjectHandle FindPrivateKey(ISession session, byte[] ckaId)
        {
            // When a non-empty CKA_ID is known, the search is narrowed to private keys carrying
            // it.
            var attributes = new List<IObjectAttribute> { Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY) };
            if (ckaId != null && ckaId.Length > 0) attributes.Add(Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, ckaId));
            List<IObjectHandle> keys = session.FindAllObjects(attributes);
            // Fallback when the CKA_ID search finds nothing: all private keys are listed, and a
            // key is used only if it is the only one. With two or more keys, the lookup fails.
            if (keys.Count == 0 && ckaId != null)
            {
                keys = session.FindAllObjects(new List<IObjectAttribute> { Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY) });
                if (keys.Count != 1) keys = new List<IObjectHandle>();
            }
            if (keys.Count == 0) throw new BridgeException("Sertifikanın imza anahtarı kartta bulunamadı.", false);
            return keys[0];
        }

        /// <summary>The card is asked for the signature; CKM_RSA_PKCS does not hash the data itself, so the digest is wrapped in a DigestInfo first.</summary>
        private static RawSignature SignRaw(ISession session, IObjectHandle key, CKK keyType, List<CKM> mechanisms, byte[] contextPin, byte[] toBeSigned)
        {
            // SHA-256 of the to-be-signed bytes, for the mechanisms that do not hash on the card.
            byte[] digest = CmsBuilder.Sha256(toBeSigned);

            if (keyType == CKK.CKK_RSA)
            {
                // CKM_RSA_PKCS is preferred; it signs exactly the DigestInfo it is given, so the
                // hash is computed here.
                if (mechanisms.Contains(CKM.CKM_RSA_PKCS))
                {
                    byte[] signature = Sign(session, CKM.CKM_RSA_PKCS, key, contextPin, CmsBuilder.RsaPkcs1DigestInfo(digest));
                    return new RawSignature { Value = signature, Algorithm = CmsBuilder.RsaAlgorithm };
                }
                // CKM_SHA256_RSA_PKCS hashes on the card, so it gets the raw to-be-signed bytes.
                // Both paths produce a PKCS#1 v1.5 signature with the same algorithm identifier.
                if (mechanisms.Contains(CKM.CKM_SHA256_RSA_PKCS))
                {
                    byte[] signature = Sign(session, CKM.CKM_SHA256_RSA_PKCS, key, contextPin, toBeSigned);
                    return new RawSignature { Value = signature, Algorithm = CmsBuilder.RsaAlgorithm };
                }
                throw new BridgeException("Kart RSA PKCS#1 imza yöntemini desteklemiyor.", false);
            }

            if (keyType == CKK.CKK_EC)
            {
                byte[] raw;
                // CKM_ECDSA signs the precomputed digest, while CKM_ECDSA_SHA256 hashes on the
                // card. PKCS#11 ECDSA output is r and s concatenated, and it goes through
                // EcdsaRawToDer before use.
                if (mechanisms.Contains(CKM.CKM_ECDSA)) raw = Sign(session, CKM.CKM_ECDSA, key, contextPin, digest);
                else if (mechanisms.Contains(CKM.CKM_ECDSA_SHA256)) raw = Sign(session, CKM.CKM_ECDSA_SHA256, key, contextPin, toBeSigned);
                else throw new BridgeException("Kart ECDSA imza yöntemini desteklemiyor.", false);
                return new RawSignature { Value = CmsBuilder.EcdsaRawToDer(raw), Algorithm = CmsBuilder.EcdsaSha256Algorithm };
            }

            // Any other key type is rejected, with the CKK name in the message.
            throw new BridgeException("Kartın anahtar türü desteklenmiyor (" + keyType + ").", false);
        }

        private static byte[] Sign(ISession session, CKM mechanismType, IObjectHandle key, byte[] contextPin, byte[] data)
        {
            // A new mechanism object with no parameters is created for each signature.
            IMechanism mechanism = Factories.MechanismFactory.Create(mechanismType);
            // With a per-operation PIN, the overload that takes the PIN is used for the key's
            // context-specific authentication; otherwise the plain overload is used.
            return contextPin == null ? session.Sign(mechanism, key, data) : session.Sign(mechanism, key, contextPin, data);
        }

        // -------------------------------------------------------------- tanılama

        public static string Describe(Exception error)
        {
            // Exceptions that are not PKCS#11 errors keep their own message.
            var pkcs = error as Pkcs11Exception;
            if (pkcs == null) return error.Message;
            switch (pkcs.RV)
            {
                case CKR.CKR_PIN_INCORRECT: return "PIN hatalı. Dikkat: art arda yanlış girilen PIN kartı kilitler.";
                case CKR.CKR_PIN_LOCKED: return "Kartın PIN'i bloke olmuş. Sertifika sağlayıcınızın PIN çözme aracını kullanın.";
                case CKR.CKR_PIN_LEN_RANGE: return "PIN uzunluğu geçersiz.";
                case CKR.CKR_PIN_EXPIRED: return "Kartın PIN süresi dolmuş; önce PIN'i değiştirin.";
                case CKR.CKR_TOKEN_NOT_PRESENT:
                case CKR.CKR_DEVICE_REMOVED: return "Kart çıkarılmış; kartı takıp yeniden deneyin.";
                case CKR.CKR_FUNCTION_CANCELED: return "İşlem iptal edildi.";
                case CKR.CKR_DEVICE_ERROR: return "Kart okuyucu hatası; kartı çıkarıp yeniden takın.";
                // Unmapped return codes show the CKR enum name, for example "Kart hatası
                // (CKR_GENERAL_ERROR).".
                default: return "Kart hatası (" + pkcs.RV + ").";
            }
        }

        public static bool IsCancel(Exception error)
        {
            var pkcs = error as Pkcs11Exception;
            // Only a PKCS#11 CKR_FUNCTION_CANCELED counts as a cancel; a null error or any other
            // exception gives false.
            return pkcs != null && pkcs.RV == CKR.CKR_FUNCTION_CANCELED;
        }
    }
}
