using System;

namespace Peldador.Pdf
{
    /// <summary>
    /// Sayfaya olduğu gibi iletilecek hata. Cancelled, kullanıcının vazgeçtiğini bildirir; yanıtta
    /// "cancelled" olarak gider.
    /// </summary>
    internal sealed class BridgeException : Exception
    {
        public bool Cancelled { get; private set; }

        public BridgeException(string message, bool cancelled = false) : base(message)
        {
            Cancelled = cancelled;
        }
    }
}
