/*
 * Builds a detached CMS SignedData envelope around a 32-byte SHA-256 digest, and provides helpers
 * that convert signature values between the forms a token produces and the forms CMS expects.
 * BuildDetached assembles the signed attributes and passes their DER encoding to a caller-supplied
 * callback. It then wraps the returned RawSignature, the signer certificate and a deduplicated
 * chain into a DER-encoded ContentInfo. RsaPkcs1DigestInfo and EcdsaRawToDer are independent
 * helpers, and RsaAlgorithm and EcdsaSha256Algorithm return a new algorithm identifier on every
 * read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Math;
using ContentInfo = Org.BouncyCastle.Asn1.Cms.ContentInfo;
using IssuerAndSerialNumber = Org.BouncyCastle.Asn1.Cms.IssuerAndSerialNumber;
using SignedData = Org.BouncyCastle.Asn1.Cms.SignedData;
using SignerInfo = Org.BouncyCastle.Asn1.Cms.SignerInfo;

namespace Peldador.Pdf.Signing
{
    // ISO 32000-2 §12.8.3.3.4 (s.adbe.pkcs7.detached) ile uyumlu ayrık CMS (PKCS#7) imza zarfı.
    // Yapı PAdES-B-B / CAdES-BES ile hizalıdır: SignedData + SignerInfo + SigningCertificateV2.
    internal static class CmsBuilder
    {
        // "30 31 30 0d 06 09 60 86 48 01 65 03 04 02 01 05 00 04 20" — RFC 8017 §9.2 / RFC 3447 §9.2.
        public static readonly byte[] Sha256DigestInfoPrefix =
            { 0x30, 0x31, 0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0x04, 0x20 };

        /// <summary>
        /// The document content is never embedded; only the digest travels, as the messageDigest
        /// attribute. The callback receives the signed-attributes bytes, not the digest, so any
        /// hashing of those bytes is the callback's job.
        /// </summary>
        public static byte[] BuildDetached(byte[] signerCertDer, IList<byte[]> chainDer, byte[] digest, Func<byte[], RawSignature> signSignedAttributes)
        {
            // Only 32 bytes are accepted because the digest algorithm written below is fixed to
            // SHA-256; a 20-byte value, for example, is rejected before the callback runs.
            if (digest == null || digest.Length != 32)
                throw new BridgeException("SHA-256 özeti 32 bayt olmalı.", false);
            // The certificate is parsed once, and its issuer and serial feed both the ESS
            // IssuerSerial and the SignerIdentifier, so both name the same certificate; the ESS
            // hash covers the exact DER bytes passed in.
            var signer = X509CertificateStructure.GetInstance(Asn1Object.FromByteArray(signerCertDer));
            var essCert = new EssCertIDv2(Sha256(signerCertDer),
                new IssuerSerial(new GeneralNames(new GeneralName(signer.Issuer)), signer.SerialNumber));

            // SignedAttributes: contentType, messageDigest, signingCertificateV2.
            var attrs = new Asn1EncodableVector();
            attrs.Add(new Org.BouncyCastle.Asn1.Cms.Attribute(PkcsObjectIdentifiers.Pkcs9AtContentType,
                new DerSet(CmsObjectIdentifiers.Data)));
            attrs.Add(new Org.BouncyCastle.Asn1.Cms.Attribute(PkcsObjectIdentifiers.Pkcs9AtMessageDigest,
                new DerSet(new DerOctetString(digest))));
            // signingCertificateV2 (RFC 5035) imzalayan sertifikanın SHA-256 özetini taşır.
            attrs.Add(new Org.BouncyCastle.Asn1.Cms.Attribute(PkcsObjectIdentifiers.IdAASigningCertificateV2,
                new DerSet(new SigningCertificateV2(new[] { essCert }))));
            // This same set is encoded for the callback and stored in SignerInfo, so the signed
            // bytes match what a verifier re-encodes; DER set encoding orders the elements, so the
            // Add order above does not change those bytes.
            var signedAttrs = new DerSet(attrs);

            // İmza değeri çağırıcıdan alınır; iptal/PIN hatası yukarı çıkar.
            var raw = signSignedAttributes(signedAttrs.GetEncoded(Asn1Encodable.Der));
            // A null result, a null value or an empty value is rejected here, while any exception
            // thrown inside the callback passes through unchanged.
            if (raw == null || raw.Value == null || raw.Value.Length == 0)
                throw new BridgeException("İmza değeri üretilemedi.", false);

            // The one identifier instance goes into both SignerInfo and the SignedData
            // digestAlgorithms set, keeping the two consistent.
            var digestAlg = new AlgorithmIdentifier(NistObjectIdentifiers.IdSha256);
            // The signature algorithm comes verbatim from the callback's RawSignature, and
            // unsigned attributes are null, so no timestamp or other unsigned data is attached.
            var signerInfo = new SignerInfo(
                new SignerIdentifier(new IssuerAndSerialNumber(signer.Issuer, signer.SerialNumber.Value)),
                digestAlg,
                signedAttrs,
                raw.Algorithm,
                new DerOctetString(raw.Value),
                null);

            // Zincir: imzalayan sertifika + gönderilen ara/kök sertifikalar (yinelenenler elenir).
            var certVec = new Asn1EncodableVector();
            // The signer certificate is always first; duplicates are detected by the exact DER
            // bytes, so a chain of [signer, intermediate, intermediate] adds only one
            // intermediate.
            certVec.Add(signer);
            var seen = new HashSet<string> { Convert.ToBase64String(signerCertDer) };
            if (chainDer != null)
                foreach (var c in chainDer)
                {
                    // Null entries are skipped, and a null list yields a set holding only the
                    // signer.
                    if (c == null) continue;
                    var key = Convert.ToBase64String(c);
                    if (!seen.Add(key)) continue;
                    // A malformed chain entry throws here and aborts the whole build.
                    certVec.Add(X509CertificateStructure.GetInstance(Asn1Object.FromByteArray(c)));
                }

            // The CRL argument is null, so no revocation data is included; the single SignerInfo
            // uses the same digest algorithm listed here.
            var signedData = new SignedData(
                new DerSet(digestAlg),
                new ContentInfo(CmsObjectIdentifiers.Data, null), // detached: content yok
                new DerSet(certVec),
                null,
                new DerSet(signerInfo));

            return new ContentInfo(CmsObjectIdentifiers.SignedData, signedData)
                .GetEncoded(Asn1Encodable.Der);
        }

        public static AlgorithmIdentifier RsaAlgorithm
        {
            // RSA carries an explicit NULL parameter, whereas the ECDSA identifier below has no
            // parameters.
            get { return new AlgorithmIdentifier(PkcsObjectIdentifiers.RsaEncryption, DerNull.Instance); }
        }
        public static AlgorithmIdentifier EcdsaSha256Algorithm
        {
            get { return new AlgorithmIdentifier(X9ObjectIdentifiers.ECDsaWithSha256); }
        }

        // SHA-256 özetini PKCS#1 v1.5 DigestInfo yapısına sarar.
        public static byte[] RsaPkcs1DigestInfo(byte[] sha256Hash)
        {
            if (sha256Hash == null || sha256Hash.Length != 32) throw new ArgumentException("hash");
            // The result is the 19-byte prefix followed by the hash, 51 bytes in all.
            var info = new byte[Sha256DigestInfoPrefix.Length + 32];
            Buffer.BlockCopy(Sha256DigestInfoPrefix, 0, info, 0, Sha256DigestInfoPrefix.Length);
            Buffer.BlockCopy(sha256Hash, 0, info, Sha256DigestInfoPrefix.Length, 32);
            return info;
        }

        // PKCS#11 ECDSA imzası ham (r||s); CMS SignerInfo'ya DER (SEQUENCE r,s) gerekir.
        public static byte[] EcdsaRawToDer(byte[] raw)
        {
            // The input must split into two equal halves; lengths of 0, 1 or any odd value are
            // rejected.
            if (raw == null || raw.Length < 2 || raw.Length % 2 != 0)
                throw new BridgeException("ECDSA imza değeri geçersiz.", false);
            var half = raw.Length / 2;
            // Each half is read as an unsigned big-endian integer, so a set high bit never makes r
            // or s negative; a 64-byte input yields two 32-byte integers.
            var r = new BigInteger(1, raw, 0, half);
            var s = new BigInteger(1, raw, half, half);
            return new DerSequence(new DerInteger(r), new DerInteger(s)).GetEncoded(Asn1Encodable.Der);
        }

        public static byte[] Sha256(byte[] data)
        {
            // A new hasher is created and disposed on every call.
            using (var sha = SHA256.Create()) return sha.ComputeHash(data);
        }
    }
}
