using LibUsbDotNet.Main;

class UsbTransferWrapper
{
    public byte[] Data;
    private UsbTransfer transfer;

    public UsbTransferWrapper(UsbTransfer transfer)
    {
        this.transfer = transfer;
    }

    public UsbTransferWrapper(UsbTransfer transfer, byte[] data) : this(transfer)
    {
        this.Data = data;
    }

    public int GetTransferredLength()
    {
        int n_bytes = 0;
        // A transfer that timed out, was cancelled or failed counts as having moved nothing.
        return transfer.Wait(out n_bytes) == ErrorCode.None ? n_bytes : 0;
    }
}
