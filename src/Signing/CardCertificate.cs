/*
 * Describes a signing certificate for listing and selection, whatever source it comes from, and
 * serializes it with ToJson. FromDer fills the description from DER bytes using BouncyCastle,
 * while AdaletListener builds instances straight from JSON through the static helpers
 * NormalizeSerial and CommonNameOf. IsSigningCertificate and IsCaCertificate classify raw DER for
 * filtering, and SubFilter chooses the PDF signature sub-filter from Source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;

namespace Peldador.Pdf.Signing
{
    // Listelenebilen bir imza sertifikasının açıklaması.
    internal sealed class CardCertificate
    {
        public const string SourcePkcs11 = "pkcs11";
        public const string SourceListener = "dinleyici";
        public const string SourceWindows = "windows";

        public string Id;                 // e-imza kaynak kimliği (pkcs11:… / dinleyici:…)
        public string Source;             // SourcePkcs11 | SourceListener | SourceWindows
        public string Subject;
        public string CommonName;
        public string SerialNumber;       // konu adındaki seri numarası
        public string Issuer;
        public string NotBefore;
        public string NotAfter;
        public bool Valid;                // geçerlilik tarihi aralığında mı
        public bool NonRepudiation;       // inkâr edilemezlik biti
        public string Thumbprint;         // DER sertifikanın SHA-1 özeti, 40 büyük hex hane
        public string CertSerial;         // sertifika seri numarası (SerialNumber ile karıştırılmıyor)
        public string Device;             // kartı taşıyan okuyucu
        public byte[] CertificateDer;
        /// <summary>
        /// Starts empty rather than null, so callers can add chain certificates without checking.
        /// </summary>
        public List<byte[]> ChainDer = new List<byte[]>();

        /// <summary>
        /// Listener certificates get adbe.pkcs7.detached; every other source, including an unset
        /// one, gets ETSI.CAdES.detached.
        /// </summary>
        public string SubFilter { get { return Source == SourceListener ? "adbe.pkcs7.detached" : "ETSI.CAdES.detached"; } }

        /// <summary>
        /// CertificateDer and ChainDer are left out; only descriptive fields and SubFilter are
        /// emitted.
        /// </summary>
        public Dictionary<string, object> ToJson()
        {
            return new Dictionary<string, object>
            {
                { "id", Id },
                { "subject", Subject },
                { "commonName", CommonName },
                { "serialNumber", SerialNumber },
                { "issuer", Issuer },
                { "notBefore", NotBefore },
                { "notAfter", NotAfter },
                { "source", Source },
                { "valid", Valid },
                { "nonRepudiation", NonRepudiation },
                { "thumbprint", Thumbprint },
                { "certSerial", CertSerial },
                { "device", Device },
                { "subFilter", SubFilter }
            };
        }

        public static CardCertificate FromDer(byte[] der, string source)
        {
            X509Certificate cert = Parse(der);
            CardCertificate result = new CardCertificate { Source = source, CertificateDer = der };
            result.Subject = cert.SubjectDN.ToString(false, X509Name.DefaultSymbols);
            result.CommonName = First(cert.SubjectDN, X509Name.CN) ?? result.Subject;
            // Without a serialNumber attribute in the subject, the certificate serial is used as
            // uppercase hex, so serial 255 gives "FF".
            result.SerialNumber = First(cert.SubjectDN, X509Name.SerialNumber) ?? cert.SerialNumber.ToString(16).ToUpperInvariant();
            result.Issuer = First(cert.IssuerDN, X509Name.CN) ?? cert.IssuerDN.ToString();
            result.NotBefore = Json.IsoUtc(cert.NotBefore);
            result.NotAfter = Json.IsoUtc(cert.NotAfter);
            DateTime now = DateTime.UtcNow;
            // Validity is computed once, at parse time, against the current UTC clock; the stored
            // flag does not change later.
            result.Valid = now >= cert.NotBefore.ToUniversalTime() && now <= cert.NotAfter.ToUniversalTime();

            bool[] keyUsage = cert.GetKeyUsage();
            result.NonRepudiation = keyUsage != null && keyUsage.Length > 1 && keyUsage[1]; // contentCommitment biti
            result.Thumbprint = Sha1Hex(der);
            result.CertSerial = NormalizeSerial(cert.SerialNumber.ToString(16));
            return result;
        }

        // Boşluk, iki nokta ve baştaki sıfırlar atılır, büyük harfe çevrilir.
        public static string NormalizeSerial(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex)) return null;
            // "00:1a:2B" becomes "1A2B", and "00" trims to empty and is returned as "0"; blank
            // input gives null.
            string compact = hex.Replace(" ", "").Replace(":", "").ToUpperInvariant().TrimStart('0');
            return compact.Length == 0 ? "0" : compact;
        }

        public static X509Certificate Parse(byte[] der)
        {
            X509Certificate cert = new X509CertificateParser().ReadCertificate(der);
            // A null parse result is turned into a BridgeException, so callers never receive null.
            if (cert == null) throw new BridgeException("Sertifika okunamadı.", false);
            return cert;
        }

        static string First(X509Name name, DerObjectIdentifier oid)
        {
            IList<string> values = name.GetValueList(oid);
            return values != null && values.Count > 0 ? values[0] : null;
        }

        /// <summary>
        /// Each of the 20 hash bytes is written as two uppercase hex digits, which gives 40
        /// characters.
        /// </summary>
        public static string Sha1Hex(byte[] data)
        {
            using (SHA1 sha = SHA1.Create())
                return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("X2")));
        }

        // Yalnızca belge imzalamaya uygun son kullanıcı sertifikaları kabul edilir; alt sertifika ya da
        // yalnız sunucu/kod/zaman damgası/OCSP amaçlı sertifika kabul edilmez.
        public static bool IsSigningCertificate(byte[] der)
        {
            X509Certificate cert;
            try { cert = Parse(der); } catch { return false; }
            // BouncyCastle returns -1 for a certificate that is not a CA, so any value of 0 or
            // more rejects a CA certificate.
            if (cert.GetBasicConstraints() >= 0) return false; // son kullanıcı olmalı
            bool[] keyUsage = cert.GetKeyUsage();
            // A certificate with no key usage extension passes this step; with the extension
            // present, digitalSignature or nonRepudiation must be set.
            if (keyUsage != null)
            {
                bool signatureBit = keyUsage.Length > 0 && keyUsage[0];
                bool nonRepudiationBit = keyUsage.Length > 1 && keyUsage[1];
                if (!signatureBit && !nonRepudiationBit) return false;
            }
            IList<DerObjectIdentifier> extendedKeyUsage;
            try { extendedKeyUsage = cert.GetExtendedKeyUsage(); } catch { extendedKeyUsage = null; }
            if (extendedKeyUsage != null && extendedKeyUsage.Count > 0)
            {
                HashSet<string> notForDocuments = new HashSet<string>
                {
                    "1.3.6.1.5.5.7.3.1" /* serverAuth */, "1.3.6.1.5.5.7.3.3" /* codeSigning */,
                    "1.3.6.1.5.5.7.3.8" /* timeStamping */, "1.3.6.1.5.5.7.3.9" /* OCSPSigning */
                };
                // The certificate is rejected only when every listed purpose is excluded, so
                // serverAuth together with clientAuth still passes.
                bool onlyExcluded = extendedKeyUsage.All(o => notForDocuments.Contains(o.Id));
                if (onlyExcluded) return false;
            }
            return true;
        }

        public static bool IsCaCertificate(byte[] der)
        {
            // Unparsable DER counts as not a CA.
            try { return Parse(der).GetBasicConstraints() >= 0; } catch { return false; }
        }

        /// <summary>
        /// "O=Org, CN=Signer" gives "Signer", a plain "Signer" with no '=' is returned trimmed, and
        /// a subject with no CN part is returned whole and trimmed.
        /// </summary>
        public static string CommonNameOf(string subject)
        {
            if (string.IsNullOrWhiteSpace(subject)) return subject;
            if (subject.IndexOf('=') < 0) return subject.Trim();   // CN= öneki yok
            foreach (string part in subject.Split(','))
            {
                string t = part.Trim();
                if (t.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                    return t.Substring(3).Trim();
            }
            return subject.Trim();
        }
    }
}
