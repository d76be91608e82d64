using System;

namespace LorroMex.Web
{
    /// <summary>
    /// Progress of an upload or download. A TransferProgressChanged handler sets Canceled to stop
    /// the transfer.
    /// </summary>
    public class FmDataTransferProgressChangedEventArgs : EventArgs
    {
        public long BytesToTransfer { get; set; }

        public long BytesTransfered { get; set; }

        public bool Canceled { get; set; }
    }
}
