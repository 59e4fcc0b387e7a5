/*
 * Pairs raw signature bytes with a BouncyCastle algorithm identifier.
 */
using Org.BouncyCastle.Asn1.X509;

namespace Peldador.Pdf.Signing
{
    internal sealed class RawSignature
    {
        public byte[] Value;
        public AlgorithmIdentifier Algorithm;
    }
}
