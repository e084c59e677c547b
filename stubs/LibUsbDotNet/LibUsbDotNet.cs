// Stand-in for the LibUsbDotNet library and the USB audio analyzer behind it, which no registry
// here serves: one analyzer whose outputs are wired to its inputs (a loopback cable), behind only
// the library members that the program calls. Its firmware counts as loaded, so its registers
// answer from the start.
using System;
using System.Collections.Generic;
using LibUsbDotNet.Main;

namespace LibUsbDotNet
{
    public interface IUsbDevice
    {
        bool SetConfiguration(byte config);
        bool ClaimInterface(int interfaceID);
    }

    public class UsbDevice : IUsbDevice
    {
        private const int VendorId = 5824;
        private const int ProductId = 20007;

        internal static readonly LoopbackAnalyzer Analyzer = new LoopbackAnalyzer();

        public bool IsOpen { get; private set; } = true;

        public List<UsbEndpointBase> ActiveEndpoints { get; } = new List<UsbEndpointBase>();

        public List<UsbConfigInfo> Configs { get; } = new List<UsbConfigInfo> { new UsbConfigInfo() };

        public static UsbDevice OpenUsbDevice(UsbDeviceFinder finder)
        {
            // Only this one fixed vendor and product id pair opens a device, and nothing on the
            // system is searched.
            return finder.Vid == VendorId && finder.Pid == ProductId ? new UsbDevice() : null;
        }

        // The library's global clean-up; the loopback holds nothing that needs freeing.
        public static void Exit()
        {
        }

        public bool SetConfiguration(byte config)
        {
            // Returns true while the device is open and applies nothing, unlike the library, which
            // sends the configuration request to the device.
            return IsOpen;
        }

        public bool ClaimInterface(int interfaceID)
        {
            return IsOpen;
        }

        public void Close()
        {
            IsOpen = false;
            ActiveEndpoints.Clear();
        }

        public UsbEndpointWriter OpenEndpointWriter(WriteEndpointID endpointID)
        {
            return new UsbEndpointWriter(this, (byte)endpointID);
        }

        public UsbEndpointReader OpenEndpointReader(ReadEndpointID endpointID)
        {
            return new UsbEndpointReader(this, (byte)endpointID);
        }

        // Vendor requests (firmware loading) are accepted whole.
        public bool ControlTransfer(ref UsbSetupPacket setupPacket, IntPtr buffer, int bufferLength, out int lengthTransferred)
        {
            lengthTransferred = bufferLength;
            return IsOpen;
        }
    }

    public class UsbConfigInfo
    {
        public List<UsbInterfaceInfo> InterfaceInfoList { get; } = new List<UsbInterfaceInfo> { new UsbInterfaceInfo() };
    }

    public class UsbInterfaceInfo
    {
        public List<UsbEndpointInfo> EndpointInfoList { get; } = new List<UsbEndpointInfo>
        {
            new UsbEndpointInfo(0x02, 512), new UsbEndpointInfo(0x04, 512), new UsbEndpointInfo(0x86, 512), new UsbEndpointInfo(0x88, 512)
        };
    }

    public class UsbEndpointInfo
    {
        public UsbEndpointDescriptor Descriptor { get; }

        internal UsbEndpointInfo(byte endpointID, short maxPacketSize)
        {
            Descriptor = new UsbEndpointDescriptor { EndpointID = endpointID, MaxPacketSize = maxPacketSize };
        }
    }

    public class UsbEndpointDescriptor
    {
        public byte EndpointID;
        public short MaxPacketSize;
    }

    public abstract class UsbEndpointBase : IDisposable
    {
        protected readonly byte EndpointID;
        private readonly UsbDevice device;

        internal UsbEndpointBase(UsbDevice device, byte endpointID)
        {
            this.device = device;
            EndpointID = endpointID;
            device.ActiveEndpoints.Add(this);
        }

        public void Dispose()
        {
            device.ActiveEndpoints.Remove(this);
        }
    }

    public class UsbEndpointWriter : UsbEndpointBase
    {
        internal UsbEndpointWriter(UsbDevice device, byte endpointID) : base(device, endpointID)
        {
        }

        /// <summary>
        /// The timeout is ignored and the whole buffer is handed over at once; the library's Write
        /// returns an ErrorCode, this one returns nothing.
        /// </summary>
        public void Write(byte[] buffer, int timeout, out int transferLength)
        {
            transferLength = UsbDevice.Analyzer.Receive(EndpointID, buffer, 0, buffer.Length);
        }

        // A write completes as soon as it is submitted.
        public void SubmitAsyncTransfer(byte[] buffer, int offset, int length, int timeout, out UsbTransfer transfer)
        {
            int transferred = UsbDevice.Analyzer.Receive(EndpointID, buffer, offset, length);
            transfer = new UsbTransfer(() => transferred, length);
        }
    }

    public class UsbEndpointReader : UsbEndpointBase
    {
        internal UsbEndpointReader(UsbDevice device, byte endpointID) : base(device, endpointID)
        {
        }

        /// <summary>
        /// The timeout is ignored: the read returns at once with what is queued, which may be zero
        /// bytes, and gives no ErrorCode, unlike the library, which waits up to the timeout and
        /// returns one.
        /// </summary>
        public void Read(byte[] buffer, int timeout, out int transferLength)
        {
            transferLength = UsbDevice.Analyzer.Send(EndpointID, buffer, 0, buffer.Length);
        }

        // A read completes on Wait, with what the analyzer has captured by then; a read it cannot
        // fill times out.
        public void SubmitAsyncTransfer(byte[] buffer, int offset, int length, int timeout, out UsbTransfer transfer)
        {
            transfer = new UsbTransfer(() => UsbDevice.Analyzer.Send(EndpointID, buffer, offset, length), length);
        }
    }

    /// <summary>
    /// The analyzer: 128 registers of 32 bits on endpoints 0x02/0x86, and the sample stream on
    /// 0x04/0x88. Register 4 bit 1 empties the capture and bit 2 streams; register 5 bit 1 clear
    /// selects the 26 dBV input range, which reads a tenth of the 6 dBV range.
    /// </summary>
    internal class LoopbackAnalyzer
    {
        // A tone generated at L dBV reads back at L dBV: the output scale of the generator over
        // the input scale of the time data.
        private static readonly double Gain = Math.Sqrt(2.0) * 1.9551 / 0.999 / 3.59469924;

        private readonly uint[] registers = new uint[128];
        private readonly List<byte> captured = new List<byte>();
        private readonly List<byte> reply = new List<byte>();

        public int Receive(byte endpointID, byte[] buffer, int offset, int length)
        {
            lock (this)
            {
                if (endpointID == 0x02)
                {
                    for (int i = offset; i + 5 <= offset + length; i += 5)
                    {
                        Command(buffer[i], (uint)ReadInt(buffer, i + 1));
                    }
                }
                else if (endpointID == 0x04 && (registers[4] & 4u) != 0)
                {
                    double gain = (registers[5] & 2u) != 0 ? Gain : Gain * 0.1;
                    for (int i = offset; i + 8 <= offset + length; i += 8)
                    {
                        AddInt(captured, (int)Math.Round(-ReadInt(buffer, i + 4) * gain));
                        AddInt(captured, (int)Math.Round(ReadInt(buffer, i) * gain));
                    }
                }
                return length;
            }
        }

        public int Send(byte endpointID, byte[] buffer, int offset, int length)
        {
            lock (this)
            {
                List<byte> source = endpointID == 0x86 ? reply : captured;
                int count = Math.Min(length, source.Count);
                source.CopyTo(0, buffer, offset, count);
                source.RemoveRange(0, count);
                return count;
            }
        }

        private void Command(byte command, uint value)
        {
            if ((command & 0x80) != 0)
            {
                reply.Clear();
                AddInt(reply, (int)registers[command & 0x7F]);
                return;
            }
            registers[command] = value;
            if (command == 4 && (value & 2u) != 0)
            {
                captured.Clear();
            }
        }

        private static int ReadInt(byte[] buffer, int index)
        {
            return (buffer[index] << 24) | (buffer[index + 1] << 16) | (buffer[index + 2] << 8) | buffer[index + 3];
        }

        private static void AddInt(List<byte> target, int value)
        {
            target.AddRange(new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value });
        }
    }
}

namespace LibUsbDotNet.Main
{
    public class UsbDeviceFinder
    {
        public int Vid;
        public int Pid;

        public UsbDeviceFinder(int vid, int pid)
        {
            Vid = vid;
            Pid = pid;
        }
    }

    /// <summary>
    /// Has no members here, unlike the library's enumeration, which names each write endpoint;
    /// values reach the stub only as cast numbers.
    /// </summary>
    public enum WriteEndpointID : byte
    {
    }

    /// <summary>
    /// Has no members here, unlike the library's enumeration, which names each read endpoint.
    /// </summary>
    public enum ReadEndpointID : byte
    {
    }

    public struct UsbSetupPacket
    {
        public byte RequestType;
        public byte Request;
        public short Value;
        public short Index;
        public short Length;
    }

    public class UsbTransfer
    {
        private readonly Func<int> complete;
        private readonly int length;

        internal UsbTransfer(Func<int> complete, int length)
        {
            this.complete = complete;
            this.length = length;
        }

        public ErrorCode Wait(out int transferredCount)
        {
            transferredCount = complete();
            return transferredCount < length ? ErrorCode.IoTimedOut : ErrorCode.None;
        }
    }

    /// <summary>
    /// Only two codes exist here; the library's enumeration has many more.
    /// </summary>
    public enum ErrorCode
    {
        None,
        IoTimedOut
    }
}
