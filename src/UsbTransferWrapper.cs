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
        transfer.Wait(out n_bytes);
        return n_bytes;
    }
}
