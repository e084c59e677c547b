using System;
using System.IO;
using System.Runtime.InteropServices;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using System.Threading;

/// <summary>
/// Hardware interface layer
/// </summary>
internal static class UsbBridge
{
    /// <summary>
    /// All state is static, so only one analyzer can be driven at a time and every caller shares
    /// these endpoints.
    /// </summary>
    static UsbDevice MyUsbDevice;
    static UsbEndpointWriter usbWr;
    static UsbEndpointReader usbRd;

    static UsbEndpointWriter usbFastWr;
    static UsbEndpointReader usbFastRd;
    static UsbDeviceFinder MyUsbFinder;

    /// <summary>
    /// Endpoint 0x02/0x86 carry register commands; 0x04/0x88 carry bulk sample data. Bit 7 set
    /// marks an IN endpoint.
    /// </summary>
    const int EP_OUT = 0x02;
    const int EP_FAST_OUT = 0x04;
    const int EP_IN = 0x86;
    const int EP_FAST_IN = 0x88;

    /// <summary>
    /// Open the USB port and claim the interface.
    /// </summary>
    /// <param name="VendorID">Vendor ID used by USBFinder</param>
    /// <param name="ProductID">ProductID used by USBFinder</param>
    /// <returns>True if successful</returns>
    public static bool Connect(int VendorID, int ProductID)
    {
        // A random test value makes a stale register that happens to hold an earlier value
        // unlikely to pass the loopback check.
        var rnd = new Random();
        try
        {
            // Find and open the usb device.
            MyUsbFinder = new UsbDeviceFinder(VendorID, ProductID);
            MyUsbDevice = UsbDevice.OpenUsbDevice(MyUsbFinder);
            if (MyUsbDevice == null)
            {
                throw new Exception("Device Not Found.");
            }

            IUsbDevice wholeUsbDevice = MyUsbDevice as IUsbDevice;
            if (wholeUsbDevice != null)
            {
                wholeUsbDevice.SetConfiguration(1);
                wholeUsbDevice.ClaimInterface(0);
            }

            usbWr = MyUsbDevice.OpenEndpointWriter((WriteEndpointID)EP_OUT);
            usbRd = MyUsbDevice.OpenEndpointReader((ReadEndpointID)(EP_IN));
            usbFastWr = MyUsbDevice.OpenEndpointWriter((WriteEndpointID)EP_FAST_OUT);
            usbFastRd = MyUsbDevice.OpenEndpointReader((ReadEndpointID)(EP_FAST_IN));

            // Register 0 is used as a loopback: if the value written reads back unchanged, the
            // processor and FPGA are already loaded and no firmware load is needed. Any exception
            // here is swallowed so that a device without firmware falls through to the load path.
            try
            {
                int TestVal = rnd.Next();
                WriteRegister(0, (uint)(TestVal));
                var readval = ReadRegister(0);
                if (((int)(readval)) == TestVal) {
                    Logger.WriteLine2("Pass...");
                    return true;
                }
            }
            catch (Exception)
            {

            }
            
            // The hex file goes to the processor first; the device then re-enumerates, so the old
            // handle and endpoints are no longer usable.
            if (!LoadHexFile("QA401RevE.hex"))
            {
                Logger.WriteLine2("Firmware update failed. Please reset the device");
                return false;
            }

            usbWr.Dispose();
            usbRd.Dispose();
            usbFastWr.Dispose();
            usbFastRd.Dispose();
            MyUsbDevice.Close();

            // Waits for the device to reboot and enumerate again before reopening it; too short a
            // delay makes the reopen below find nothing.
            Thread.Sleep(4000);

            // Open firmware device.
            MyUsbDevice = UsbDevice.OpenUsbDevice(MyUsbFinder);
            if (MyUsbDevice == null)
            {
                throw new Exception("Device Not Found.");
            }
            wholeUsbDevice = MyUsbDevice as IUsbDevice;
            if (wholeUsbDevice != null)
            {
                wholeUsbDevice.SetConfiguration(1);
                wholeUsbDevice.ClaimInterface(0);
            }
            Logger.WriteLine2("New device open, reloading FPGA");
            // The FPGA image can only be sent once the new processor firmware is running, so this
            // must follow the reopen.
            if (!UploadFirmware("QA401FPGA.svd"))
            {
                Logger.WriteLine2("FPGA Load failed.");
                return false;
            }

            // Endpoints are reopened on the new device handle; the ones opened before the firmware
            // load belong to the previous device.
            usbWr = MyUsbDevice.OpenEndpointWriter((WriteEndpointID)EP_OUT);
            usbRd = MyUsbDevice.OpenEndpointReader((ReadEndpointID)(EP_IN));
            usbFastWr = MyUsbDevice.OpenEndpointWriter((WriteEndpointID)EP_FAST_OUT);
            usbFastRd = MyUsbDevice.OpenEndpointReader((ReadEndpointID)(EP_FAST_IN));
            PrintEndpointInfo();
            return true;
        }
        catch (Exception ex)
        {
            Logger.WriteLine2("Error: " + ex.Message);
        }
        return false;
    }
    /// <summary>
    /// Close the USB port and release the interface.
    /// </summary>
    /// <returns>True if successful</returns>
    public static bool Disconnect()
    {
        try
        {
            // Only an open device has live endpoints to dispose; a null device means nothing was
            // connected and is still a success.
            if (MyUsbDevice != null)
            {
                if (MyUsbDevice.IsOpen)
                {
                    usbWr.Dispose();
                    usbRd.Dispose();
                    usbFastWr.Dispose();
                    usbFastRd.Dispose();
                    MyUsbDevice.Close();
                }
                MyUsbDevice = null;
                UsbDevice.Exit();
            }
            return true;
        }
        catch (Exception ex)
        {
            Logger.WriteLine2("Error Closing: " + ex.Message);
        }
        return false;
    }

    public static void PrintEndpointInfo()
    {
        try
        {
            Logger.WriteLine2("Interface Index 0");
            // Lists only the endpoints of configuration 0, interface 0, which is the interface
            // claimed in Connect.
            for (int j = 0; j < MyUsbDevice.Configs[0].InterfaceInfoList[0].EndpointInfoList.Count; j++)
            {
                var eptmp = MyUsbDevice.Configs[0].InterfaceInfoList[0].EndpointInfoList[j];
                Logger.WriteLine2(String.Format("\tEP Addr: {0:X}, max pkt: {1}", eptmp.Descriptor.EndpointID, eptmp.Descriptor.MaxPacketSize));
            }
        }
        catch (Exception ex)
        {
            Logger.WriteLineColored(LogLevel.Error, "Ex: " + ex.Message, ConsoleColor.White);
        }

    }
    /// <summary>
    /// Is the USB port open?
    /// </summary>
    public static bool IsConnected
    {
        get
        {
            if (MyUsbDevice == null)
                return false;
            return MyUsbDevice.IsOpen;
        }
    }

    /// <summary>
    /// Returns -1 rather than 0 when no device is open, so callers can tell "not connected" from
    /// "no active endpoints".
    /// </summary>
    public static int ActiveEndpointCount
    {
        get
        {
            if (MyUsbDevice == null)
                return -1;
            return MyUsbDevice.ActiveEndpoints.Count;
        }
    }
    

    /// <summary>
    /// Read the value of a command register
    /// </summary>
    /// <param name="Command">Command number</param>
    /// <returns>Unsigned integer</returns>
    public static uint ReadRegister(byte Command)
    {
        var data = new byte[] { 0x00, 0x00, 0x00, 0x00 };
        // Reads and writes share one lock so a read's command and its reply are never interleaved
        // with another thread's command.

        // Prevent another thread from using the interface while we complete this command
        lock (cmdLock)
        {
            try
            {
                // A read is requested by sending the register number with bit 7 set and a zero
                // data word; the reply is four bytes, most significant first, read with a 50 ms
                // timeout.
                WriteUSB(BuildUsbBytes((byte)(0x80 + Command), 0));
                int transferred;
                usbRd.Read(data, 50, out transferred);
            }
            catch (Exception)
            {
                throw;
            }
        }

        // Bytes are big-endian: {0x12,0x34,0x56,0x78} gives 0x12345678. If the read returns fewer
        // bytes, the rest stay zero.
        return (uint)((uint)(data[0] << 24) + (uint)(data[1] << 16) + (uint)(data[2] << 8) + data[3]);
    }

    /// <summary>
    /// Write the value of a command register
    /// </summary>
    /// <param name="cmd">Command number</param>
    /// <param name="data">Unsigned integer</param>
    public static void WriteRegister(byte cmd, uint data)
    {
        // Register numbers at or above 0x80 would look like read commands, since bit 7 selects a
        // read.
        if (cmd >= 0x80)
        {
            throw new System.IO.InvalidDataException("Setcommand > 7f");
        }

        var buffer = BuildUsbBytes(cmd, data);

        // Prevent another thread from using the interface while we complete this command
        lock (cmdLock)
        {
            WriteUSB(buffer);
        }
    }

    private static void WriteUSB (byte [] buffer )
    {
        int transferred = buffer.Length;
        usbWr.Write(buffer, 1000, out transferred);
    }
    private static byte[] BuildUsbBytes(byte cmd, uint data)
    {
        // Packet is five bytes: the command byte then the 32-bit value big-endian; 0x01020304
        // becomes {cmd,1,2,3,4}.
        return new byte[] { cmd, (byte)(data >> 24), (byte)(data >> 16), (byte)(data >> 8), (byte)(data) };
    }
    /// <summary>
    /// Set individual bits in a command register.
    /// </summary>
    /// <param name="Command">Command to modify.</param>
    /// <param name="bits">Bit mask of bits to set</param>
    public static void SetBits(byte Command, uint bits)
    {
        // The read and the write take the lock separately, so another thread may change the
        // register between them and its change can be overwritten.
        uint cmd;

        cmd = ReadRegister(Command);
        cmd |= bits;
        WriteRegister(Command, cmd);
    }
    /// <summary>
    /// Clear individual bits in a command register.
    /// </summary>
    /// <param name="Command">Command to modify</param>
    /// <param name="bits">Bit mask of bits to clear</param>
    public static void ClearBits(byte Command, uint bits)
    {
        uint cmd;

        cmd = ReadRegister(Command);
        cmd &= ~(bits);
        WriteRegister(Command, cmd);
    }

    /// <summary>
    /// Upload a programming file to the board in 64 byte blocks.
    /// </summary>
    /// <param name="filename">Programming file</param>
    /// <returns>True if successful</returns>
    public static bool UploadFirmware(string filename)
    {
        // The file is sent in 64-byte control transfers; the last block is padded with zeros, so a
        // 100-byte file sends 128 bytes.
        int RequestSize = 64;
        try
        {
            var ext = FileHasher.GetFileType(filename);
            
            if (ext != AppSettings.FpgaFileExtension)
            {
                throw new Exception(string.Format("File extention must be {0}, got {1}", AppSettings.FpgaFileExtension, ext));
            }

            Logger.WriteLineFormat("Firmware update started ({0}), file type {1} {2}...", new object[] { filename, ext, (ext == AppSettings.FpgaFileExtension) ? "(Legacy)" : "" });

            DateTime fileModified = File.GetLastWriteTime(filename);
            Logger.WriteLine2("File date was: " + fileModified.ToShortDateString() + " @ " + fileModified.ToShortTimeString());
            var data = File.ReadAllBytes(filename);
            var buffer = new byte[RequestSize];
            // Vendor request 2 with index 0 starts the load, index 1 carries each data block, and
            // index 2 ends it; the order must be kept.
            writeFirmwareArmCommand(64, 0x2, 0, (short)(0));
                        
            int i = 0;
            while (i < data.Length)
            {
                // Prints one progress dot per 8 KiB, since i advances in multiples of 64.
                if (i % (8 * 1024) == 0)
                {
                    Logger.WriteColored(LogLevel.Info, ".", ConsoleColor.White);
                }
                // Prepare buffer to write.
                for (int j = 0; j < RequestSize; j++)
                {
                    if (i + j > data.Length - 1)
                    {
                        buffer[j] = 0x00;
                    }
                    else
                    {
                        buffer[j] = data[i + j];
                    }
                }
                // Send buffer.
                writeFirmwareCommand(64, 0x2, 0, 0x1, buffer);
                i += RequestSize;
            }
            
            writeFirmwareArmCommand(64, 0x2, 0, 0x2);
            Logger.WriteLine2("");
            Logger.WriteLine2("Firmware update completed.");
            return true;
        }
        catch(Exception ex)
        {
            Logger.WriteLine2("Firmware Upload Exception: " + ex.ToString());
        }
        return false;
    }
    /// <summary>
    /// Write all data records of an Intel hex file to the board.
    /// The board will take several seconds to reboot once this function has been
    /// called.
    /// </summary>
    /// <param name="filename">Intel hex file</param>
    /// <returns>True if successful</returns>
    public static bool LoadHexFile(string filename)
    {
        try
        {
            // The processor is held in reset through request 0xA0 before hex records are written,
            // and released after the last one. 58880 is 0xE600; the low 16 bits go in Value, the
            // high bits in Index.
            HoldProcessorInReset(58880);
            var ext = FileHasher.GetFileType(filename);

            if (ext != AppSettings.HexFileExtension)
            {
                throw new Exception(string.Format("File extention must be {0}, got {1}", AppSettings.HexFileExtension, ext));
            }

            Logger.WriteLineFormat("FPGA Load started ({0}), file type {1} {2}...", new object[] { filename, ext, (ext == AppSettings.HexFileExtension) ? "(Legacy)" : "" });
            var data = File.ReadAllLines(filename);

            foreach (string line in data)
            {
                // An empty line throws here and aborts the whole load.
                char start = line[0];
                if (start == ':')
                {
                    int byteCount = Convert.ToInt32(line.Substring(1, 2), 16);
                    UInt32 startAddr = Convert.ToUInt32(line.Substring(3, 4), 16);
                    // Only type 0 data records are written; other record types are skipped, so
                    // addresses above 64 KiB cannot be reached.
                    int recordType = Convert.ToByte(line.Substring(7, 2), 16);
                    if (recordType == 0)
                    {
                        Byte[] bytes = new Byte[byteCount];
                        for (int i = 0; i < byteCount; i++)
                        {
                            // Data bytes start at character 9, two hex digits each, after ':'
                            // count(2) address(4) type(2).
                            bytes[i] = Convert.ToByte(line.Substring((9 + (i * 2)), 2), 16);
                        }

                        WriteProcessorMemory(startAddr, bytes);
                    }
                }
            }
            ReleaseProcessorReset(58880);

            return true;
        }
        catch (Exception ex)
        {
            Logger.WriteLine2("LoadFPGA Exception: " + ex.Message);
        }

        return false;
    }

    private static void HoldProcessorInReset(uint address)
    {
        Byte[] buffer = new byte[1];
        buffer[0] = 1;
        writeFirmwareCommand(0x40, 0xa0, (short)address, (short)(address >> 16), buffer);
    }
    private static void ReleaseProcessorReset(uint address)
    {
        Byte[] buffer = new byte[1];
        buffer[0] = 0;
        writeFirmwareCommand(0x40, 0xa0, (short)address, (short)(address >> 16), buffer);
    }
    private static void WriteProcessorMemory(uint address, Byte[] buffer)
    {
        writeFirmwareCommand(0x40, 0xa0, (short)address, 0, buffer);
    }

    private static void writeFirmwareArmCommand(byte requestType, byte request, short value, short index)
    {
        writeFirmwareCommand(requestType, request, value, index, new byte[0]);
    }
    private static void writeFirmwareCommand(byte requestType, byte request, short value, short index, Byte[] buffer)
    {
        UsbSetupPacket UsbPacket = new UsbSetupPacket();
        UsbPacket.Request = request;
        UsbPacket.RequestType = requestType;
        UsbPacket.Value = value;
        UsbPacket.Index = index;
        UsbPacket.Length = (short)(buffer.Length);
        // The buffer is pinned so the garbage collector cannot move it while the native transfer
        // reads from its address. If ControlTransfer throws, the handle is never freed.
        GCHandle pinnedPacket = GCHandle.Alloc(buffer, GCHandleType.Pinned);
        int lengthTransfered;
        bool sent = MyUsbDevice.ControlTransfer(ref UsbPacket, pinnedPacket.AddrOfPinnedObject(), buffer.Length, out lengthTransfered);

        pinnedPacket.Free();
        // A failed or short transfer aborts the load, so its routine reports the failure.
        if (!sent || lengthTransfered != buffer.Length)
            throw new Exception("Control transfer failed");
    }

    /// <summary>
    /// Remove pending transfers from the send and receive queues. This 
    /// is used between captures to avoid buffering long amounts 
    /// of data and delaying the latest data.
    /// </summary>

    public static void ClearTransfers()
    {
        // Dropping the wrappers discards their results without waiting for the queued transfers to
        // complete.
        writeTransfers.Clear();
        readTransfers.Clear();
    }
    /// <summary>
    /// Send a buffer of samples to the device for transmit.
    /// </summary>
    /// <param name="data">Buffer of stereo samples to send (2 uint32 per sample)</param>
    /// <param name="startoffset">Offset into Array in bytes</param>
    /// <param name="length">Length of data to copy</param>

    public static void SubmitWrite(byte[] data, int startoffset, int length)
    {
        // If there is nothing to send, don't send it
        if (length == 0)
            return;
        // Data is copied so the caller may reuse its array while the asynchronous transfer is
        // still pending.
        byte[] OutBuf = new byte[length];
        Array.Copy(data, startoffset, OutBuf, 0, length);
        UsbTransfer transfer;
        usbFastWr.SubmitAsyncTransfer(OutBuf, 0, OutBuf.Length, 1000, out transfer);
        writeTransfers.Add(new UsbTransferWrapper(transfer));
    }
    /// <summary>
    /// Send a buffer of samples to the device for transmit
    /// </summary>
    /// <param name="data">Buffer of stereo samples to send (2 uint32 per sample)</param>

    public static void Write(byte[] data)
    {
        SubmitWrite(data, 0, data.Length);
    }

    /// <summary>
    /// Take the oldest queued output buffer and return its transferred length
    /// </summary>
    /// <returns>Count of transferred bytes</returns>
    public static int DequeueWriteResult()
    {
        // Results must be dequeued in submission order. Calling this with an empty queue throws
        // ArgumentOutOfRangeException.
        var AudioIO = writeTransfers[0];
        writeTransfers.RemoveAt(0);
        return AudioIO.GetTransferredLength();
    }
    /// <summary>
    /// Begin fast receive from the device
    /// </summary>
    /// <param name="length">Length in bytes</param>
    public static void SubmitRead(int length)
    {
        byte[] data = new byte[length];
        UsbTransfer transfer;
        usbFastRd.SubmitAsyncTransfer(data, 0, data.Length, 1000, out transfer);
        readTransfers.Add(new UsbTransferWrapper(transfer, data));
    }
    /// <summary>
    /// Return a buffer of audio data from the device
    /// This is the data that was queued with the SubmitRead call
    /// </summary>
    /// <returns>Buffer, or null if nothing was transferred</returns>
    public static byte[] DequeueReadResult()
    {
        // Returns null when the transfer moved no bytes, for example after the 1000 ms timeout.
        // The buffer is the full requested length even if fewer bytes arrived.
        var AudioIo = readTransfers[0];
        readTransfers.RemoveAt(0);
        if (AudioIo.GetTransferredLength() == 0)
        {
            return null;
        }
        return AudioIo.Data;
    }

    static object cmdLock = new object();

    static private System.Collections.Generic.List<UsbTransferWrapper> writeTransfers = new System.Collections.Generic.List<UsbTransferWrapper>();
    static private System.Collections.Generic.List<UsbTransferWrapper> readTransfers = new System.Collections.Generic.List<UsbTransferWrapper>();
}
