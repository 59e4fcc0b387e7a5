/*
 * Parses a CMS blob and checks it against an expected SHA-256 digest, recording the outcome in a
 * Report instead of throwing. Inspect reads the outer ContentInfo and lets BouncyCastle's
 * CmsSignedData use the supplied digest in place of the detached content. It then lists the first
 * signer's attributes, locates that signer's certificate inside the CMS and verifies the signature
 * with it. Each failure sets Problem and returns the partly filled report. AttributeNames turns
 * attribute OIDs into the readable names that both the attribute lists and MissingOf work with.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Utilities.Collections;
using ContentInfo = Org.BouncyCastle.Asn1.Cms.ContentInfo;
using SignedData = Org.BouncyCastle.Asn1.Cms.SignedData;

namespace Peldador.Pdf.Signing
{
    // Eklenen CMS'i BC ile doğrular: SignerInfo'nun bildirdiği sertifika ve SignedAttr messageDigest
    // değerine karşı imza taşıyıcı imzasını doğrular. Öz-doğrulama (signer kendi ürettiğini okuyor).
    internal static class CmsInspector
    {
        /// <summary>
        /// When Inspect stops early, the remaining fields keep their defaults, so a false
        /// SignatureValid can mean "never checked"; a null Problem after a full run implies the
        /// digest matched and the signature verified.
        /// </summary>
        internal sealed class Report
        {
            public bool Detached;
            public bool SignatureValid;
            public bool DigestMatches;
            public bool SignerCertificateIncluded;
            public int CertificateCount;
            public List<string> SignedAttributes = new List<string>();
            public List<string> UnsignedAttributes = new List<string>();
            public string SignerCommonName;
            public string DigestAlgorithm;
            public string SignatureAlgorithm;
            public byte[] SignerCertificateDer;
            public string Problem;

            /// <summary>
            /// Matching uses readable names, so callers pass names such as "messageDigest"; for
            /// example, MissingOf("contentType", "signingTime") on a report holding only
            /// contentType returns ["signingTime"].
            /// </summary>
            public List<string> MissingOf(params string[] required)
            {
                return required.Where(r => !SignedAttributes.Contains(r)).ToList();
            }
        }

        /// <summary>
        /// Any OID not listed here is reported as its dotted string by NameOf.
        /// </summary>
        private static readonly Dictionary<string, string> AttributeNames = new Dictionary<string, string>
        {
            { "1.2.840.113549.1.9.3", "contentType" },
            { "1.2.840.113549.1.9.4", "messageDigest" },
            { "1.2.840.113549.1.9.5", "signingTime" },
            { "1.2.840.113549.1.9.16.2.12", "signingCertificate" },
            { "1.2.840.113549.1.9.16.2.47", "signingCertificateV2" },
            { "1.2.840.113549.1.9.16.2.15", "signaturePolicyIdentifier" },
            { "1.2.840.113549.1.9.52", "cmsAlgorithmProtection" },
            { "1.2.840.113549.1.9.16.2.14", "signatureTimeStampToken" }
        };

        public static Report Inspect(byte[] cms, byte[] digest)
        {
            // Every failure path below, including parse exceptions caught by the outer handler,
            // ends by returning this report.
            var report = new Report();
            try
            {
                var info = ContentInfo.GetInstance(Asn1Object.FromByteArray(cms));
                if (!CmsObjectIdentifiers.SignedData.Equals(info.ContentType))
                {
                    report.Problem = "CMS bir SignedData değil.";
                    return report;
                }
                var sd = SignedData.GetInstance(info.Content);
                // A missing encapsulated content marks the signature as detached, which matches
                // what CmsBuilder produces.
                report.Detached = sd.EncapContentInfo.Content == null;
                // This counts every certificate in the set, the signer's included.
                report.CertificateCount = sd.Certificates == null ? 0 : sd.Certificates.Count;

                // The same digest is registered under the SHA-256 OID and two name spellings, so
                // CmsSignedData finds it whichever key it looks up; signers using any other digest
                // algorithm find no precomputed value.
                var digests = new Dictionary<string, byte[]>
                {
                    { NistObjectIdentifiers.IdSha256.Id, digest },
                    { "SHA256", digest }, { "SHA-256", digest }
                };
                var parser = new CmsSignedData(digests, cms);
                var signers = parser.GetSignerInfos().GetSigners();
                var list = signers.ToList();
                if (list.Count == 0)
                {
                    report.Problem = "CMS imzalayan içermiyor.";
                    return report;
                }
                // Only the first signer is examined; any further signers are ignored.
                var si = list[0];
                report.DigestAlgorithm = si.DigestAlgorithmID.Algorithm.Id;
                report.SignatureAlgorithm = si.SignatureAlgorithm.Algorithm.Id;

                // SignedAttributes envanteri + messageDigest karşılığı
                if (si.SignedAttributes != null)
                    foreach (var raw in si.SignedAttributes.ToAsn1EncodableVector())
                    {
                        var attr = Org.BouncyCastle.Asn1.Cms.Attribute.GetInstance(raw);
                        report.SignedAttributes.Add(NameOf(attr.AttrType.Id));
                        // Only the attribute's first value is compared, byte for byte; if the
                        // attribute is absent, DigestMatches stays false.
                        if (PkcsObjectIdentifiers.Pkcs9AtMessageDigest.Equals(attr.AttrType))
                        {
                            var value = Asn1OctetString.GetInstance(attr.AttrValues[0]).GetOctets();
                            report.DigestMatches = value.SequenceEqual(digest);
                        }
                    }
                if (si.UnsignedAttributes != null)
                    foreach (var raw in si.UnsignedAttributes.ToAsn1EncodableVector())
                    {
                        var attr = Org.BouncyCastle.Asn1.Cms.Attribute.GetInstance(raw);
                        report.UnsignedAttributes.Add(NameOf(attr.AttrType.Id));
                    }

                var certs = parser.GetCertificates();
                // The certificate is looked up by SignerID inside the CMS itself; if none matches,
                // the signature is not verified at all.
                var signerCert = certs.EnumerateMatches(si.SignerID).FirstOrDefault();
                report.SignerCertificateIncluded = signerCert != null;
                if (signerCert == null)
                {
                    report.Problem = "İmzalayan sertifikası CMS içinde yok.";
                    return report;
                }
                report.SignerCertificateDer = signerCert.GetEncoded();
                var cn = signerCert.SubjectDN.GetValueList(Org.BouncyCastle.Asn1.X509.X509Name.CN);
                // The first CN value is used if present; otherwise the whole subject string is
                // used.
                report.SignerCommonName = cn != null && cn.Count > 0 ? cn[0] : signerCert.SubjectDN.ToString();

                try
                {
                    // Verification errors are caught separately, so the attributes and certificate
                    // data already gathered survive in the report.
                    report.SignatureValid = si.Verify(signerCert);
                }
                catch (Exception ex)
                {
                    report.Problem = "İmza doğrulanamadı: " + ex.Message;
                }
                // Problem precedence runs: a Verify exception first, then a digest mismatch, then
                // an invalid signature; for example, a mismatched digest together with a bad
                // signature reports only the mismatch.
                if (!report.DigestMatches && report.Problem == null)
                    report.Problem = "İmza, gönderilen özetle eşleşmiyor.";
                else if (!report.SignatureValid && report.Problem == null)
                    report.Problem = "İmza değeri doğrulanamadı.";
            }
            catch (Exception ex)
            {
                report.Problem = "CMS çözümlenemedi: " + ex.Message;
            }
            return report;
        }

        private static string NameOf(string oid)
        {
            string name;
            // Unknown OIDs are returned unchanged.
            return AttributeNames.TryGetValue(oid, out name) ? name : oid;
        }
    }
}
