/*
 * Turns a raw 256-byte device property block into a managed DeviceProperties object.
 * RENTERIX_DEVICE_PROPERTIES overlays those bytes at fixed offsets. The constructor pins the
 * array, reads each field through a struct pointer and copies it into a public field. Serial
 * number and MAC fields are first copied out with _Bytes and then formatted as hex strings by the
 * helper methods. Byte flags become bools, where any nonzero byte is true. Enum bytes are cast
 * directly to their enum types.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Renterix_SDK
{
    /// <summary>
    /// One usable entry of the device's frequent Bluetooth list, decoded from one 8-byte slot of
    /// the property block.
    /// </summary>
    public class FrequentBTList_Item
    {
        /// <summary>
        /// Colon-separated uppercase hex, as produced by _GetDeviceMACAddr.
        /// </summary>
        public string MAC_Address;
        public BTProtocol devType;
        public bool enabled;
    }

    /// <summary>
    /// A snapshot of the property block. Every field is set once in the constructor and keeps no
    /// link to the source bytes afterwards.
    /// </summary>
    public class DeviceProperties
    {
        public List<FrequentBTList_Item> FrequentBTList;
        public int DeviceIdleTimeOutSec;
        public int DeviceConnectedTimeout;
        /// <summary>
        /// Read from a single byte, so the value always lies between 0 and 255.
        /// </summary>
        public int BatteryCutOff_Percentage;
        public byte DeviceVersion0;
        public byte DeviceVersion1;
        public byte ProductID;
        public bool IsCharging;
        public byte BootloaderVersion0;
        public byte BootloaderVersion1;

        public string ProductSerialNumber;
        public string MAC_Address;
        public string manufacturerString;
        public string usbSerialNumber;
        public int deviceReleaseNumber;
        public int deviceVID;
        public int devicePID;

        public bool AutoConnectBackFeature;
        public int AutoConnectBackFrequency;
        public int AutoConnectBackAttemptCount;
        public string Current_ConnectBack_MAC_Address;
        public BTProtocol connectbackDeviceType;

        public bool isSensorPowered;
        public bool ConnectionPasswordEnabled;
        public bool MAC_AccessControlEnabled;

        public float stateOfCharge;
        public int Voltage;
        public int Current;
        public float Temperature;
        public int AbsoluteRemainingChargeValue;
        public int RemTime;
        public RENTERIX_BATERRYSTATES batteryState;
        public RENTERIX_PWRSOURCES powerSource;
        public int CompletedChargeCycles;
        public int IncompleteChargeCycles;

        /// <summary>
        /// Fills every field from a 256-byte property block laid out as RENTERIX_DEVICE_PROPERTIES.
        /// </summary>
        internal unsafe DeviceProperties(byte[] data)
        {
            // Pinning stops the garbage collector from moving the array while the struct pointer
            // is in use.
            fixed (byte* p = data)
            {
                RENTERIX_DEVICE_PROPERTIES* block = (RENTERIX_DEVICE_PROPERTIES*)p;
                FrequentBTList = new List<FrequentBTList_Item>();
                for (int i = 0; i < RENTERIX_DEVICE_PROPERTIES.FREQUENT_LIST_ITEMS; i++)
                {
                    // Slot i starts 8 * i bytes into the list. For example, slot 3 covers list
                    // bytes 24 to 31, which are block offsets 116 to 123.
                    byte* item = block->FrequentBTList + (i * 8);
                    byte[] mac = _Bytes(item, 6);
                    // Slots whose MAC is made only of 0x00 and 0xFF bytes are skipped. The list
                    // can therefore hold fewer than 8 items, and a list index need not match its
                    // slot number.
                    if (_isValidMAC(mac))
                    {
                        FrequentBTList_Item entry = new FrequentBTList_Item();
                        entry.MAC_Address = _GetDeviceMACAddr(mac);
                        entry.devType = (BTProtocol)item[6];
                        // Any nonzero byte counts as enabled, not only 1.
                        entry.enabled = item[7] != 0;
                        FrequentBTList.Add(entry);
                    }
                }
                DeviceIdleTimeOutSec = block->DeviceIdleTimeOutSec;
                DeviceConnectedTimeout = block->DeviceConnectedTimeout;
                BatteryCutOff_Percentage = block->BatteryCutOff_Percentage;
                DeviceVersion0 = block->DeviceVersion0;
                DeviceVersion1 = block->DeviceVersion1;
                ProductID = block->ProductID;
                IsCharging = block->IsCharging != 0;
                BootloaderVersion0 = block->BootloaderVersion0;
                BootloaderVersion1 = block->BootloaderVersion1;

                // The helpers take byte[], so the fixed buffers are copied into managed arrays
                // first.
                ProductSerialNumber = _GetDeviceSN(_Bytes(block->ProductSerialNumber, 16));
                MAC_Address = _GetDeviceMACAddr(_Bytes(block->MAC_Address, 6));
                // The string constructor reads bytes from the pointer up to the first zero byte.
                manufacturerString = new string((sbyte*)block->manufacturerString);
                usbSerialNumber = new string((sbyte*)block->usbSerialNumber);
                deviceReleaseNumber = block->deviceReleaseNumber;
                deviceVID = block->deviceVID;
                devicePID = block->devicePID;

                AutoConnectBackFeature = block->AutoConnectBackFeature != 0;
                AutoConnectBackFrequency = block->AutoConnectBackFrequency;
                AutoConnectBackAttemptCount = block->AutoConnectBackAttemptCount;
                Current_ConnectBack_MAC_Address = _GetDeviceMACAddr(_Bytes(block->Current_ConnectBack_MAC_Address, 6));
                // The byte is cast without checking that it names a defined BTProtocol member.
                connectbackDeviceType = (BTProtocol)block->connectbackDeviceType;

                isSensorPowered = block->isSensorPowered != 0;
                ConnectionPasswordEnabled = block->ConnectionPasswordEnabled != 0;
                MAC_AccessControlEnabled = block->MAC_AccessControlEnabled != 0;

                stateOfCharge = block->stateOfCharge;
                Voltage = block->Voltage;
                // The source is a signed short, so negative readings keep their sign when widened
                // to int.
                Current = block->Current;
                Temperature = block->Temperature;
                AbsoluteRemainingChargeValue = block->AbsoluteRemainingChargeValue;
                RemTime = block->RemTime;
                batteryState = (RENTERIX_BATERRYSTATES)block->batteryState;
                powerSource = (RENTERIX_PWRSOURCES)block->powerSource;
                CompletedChargeCycles = block->CompletedChargeCycles;
                IncompleteChargeCycles = block->IncompleteChargeCycles;
            }
        }

        /// <summary>
        /// Copies exactly count bytes starting at the pointer into a new array. The caller picks a
        /// count that matches the field's size.
        /// </summary>
        private static unsafe byte[] _Bytes(byte* from, int count)
        {
            byte[] bytes = new byte[count];
            Marshal.Copy((IntPtr)from, bytes, 0, count);
            return bytes;
        }

        /// <summary>
        /// Reads the first 16 bytes, strips trailing 0xFF bytes and hex-encodes the rest. Then the
        /// first 8 hex digits (4 bytes) are dropped. For example, 12 remaining bytes give 24 digits
        /// and return the last 16. Input shorter than 16 bytes throws inside the try and returns
        /// "".
        /// </summary>
        internal string _GetDeviceSN(byte[] data)
        {
            string deviceSN;
            int cnt = 16;
            int i = 15;

            try
            {
                // The scan stops at the first byte from the end that is not 0xFF, so 0xFF bytes
                // earlier in the number are kept. If all 16 bytes are 0xFF, cnt ends at 0 and the
                // result is an empty string.
                while ((i >= 0) && (data[i] == 0xFF))
                {
                    cnt--;
                    i--;
                }
                byte[] sndata = new byte[cnt];
                Buffer.BlockCopy(data, 0, sndata, 0, cnt);
                // BitConverter gives pairs such as "1A-2B", and removing the dashes leaves two
                // digits per byte.
                deviceSN = BitConverter.ToString(sndata);
                deviceSN = deviceSN.Replace("-", "");
                // A result of 8 digits or fewer is returned whole.
                if (deviceSN.Length > 8)
                    deviceSN = deviceSN.Substring(8);

                return deviceSN;
            }
            catch (Exception x)
            {
                return "";
            }
        }

        /// <summary>
        /// Each byte becomes two uppercase hex digits joined by colons. For example, {0x00, 0x1A}
        /// gives "00:1A".
        /// </summary>
        internal string _GetDeviceMACAddr(byte[] data)
        {
            // BitConverter.ToString turns {0x00, 0x1A} into "00-1A", and the dashes then become
            // colons. An empty array gives an empty string.
            string deviceMac = BitConverter.ToString(data);
            deviceMac = deviceMac.Replace("-", ":");
            return deviceMac;
        }

        /// <summary>
        /// Returns false when each of the first six bytes is 0x00 or 0xFF. Fewer than six bytes
        /// throws, and this method does not catch it.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        internal bool _isValidMAC(byte[] mac)
        {
            int i;
            int retval = 0;
            Byte bx;
            for (i = 0; i < 6; i++)
            {

                bx = mac[i];
                // 0x00 and 0xFF leave retval unchanged. Only a byte with any other value marks the
                // address as usable.
                switch (bx)
                {
                    case 0x00:
                        break;
                    case 0xFF:
                        break;
                    default:
                        // One such byte is enough. For example, 00:00:00:00:00:01 is valid, while
                        // FF:00:FF:00:FF:00 is not.
                        retval = 1;
                        break;
                }

            }
            return retval != 0;
        }
    }

    /// <summary>
    /// The device's 256-byte property block. Offset 0 holds 61418 once the block is loaded; the
    /// setters patch offsets 13, 161 and 203.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 256)]
    internal unsafe struct RENTERIX_DEVICE_PROPERTIES
    {
        /// <summary>
        /// The DeviceProperties constructor does not compare Signature with this value.
        /// </summary>
        internal const ushort SIGNATURE = 61418;
        /// <summary>
        /// 8 entries of 8 bytes each fill the 64-byte FrequentBTList buffer at offset 92.
        /// </summary>
        internal const int FREQUENT_LIST_ITEMS = 8;

        [FieldOffset(0)] public ushort Signature;
        [FieldOffset(2)] public byte DeviceVersion0;
        [FieldOffset(3)] public byte DeviceVersion1;
        [FieldOffset(4)] public byte ProductID;
        [FieldOffset(5)] public byte IsCharging;
        [FieldOffset(6)] public byte BootloaderVersion0;
        [FieldOffset(7)] public byte BootloaderVersion1;
        /// <summary>
        /// Multi-byte fields are read through the pointer in the machine's native byte order.
        /// </summary>
        [FieldOffset(8)] public ushort DeviceIdleTimeOutSec;
        [FieldOffset(10)] public ushort DeviceConnectedTimeout;
        [FieldOffset(12)] public byte isSensorPowered;
        [FieldOffset(13)] public byte BatteryCutOff_Percentage;
        [FieldOffset(14)] public byte ConnectionPasswordEnabled;
        [FieldOffset(15)] public byte MAC_AccessControlEnabled;
        [FieldOffset(16)] public fixed byte ProductSerialNumber[16];
        [FieldOffset(32)] public fixed byte MAC_Address[6];
        [FieldOffset(38)] public ushort deviceReleaseNumber;
        [FieldOffset(40)] public ushort deviceVID;
        [FieldOffset(42)] public ushort devicePID;
        [FieldOffset(44)] public fixed byte usbSerialNumber[16];
        [FieldOffset(60)] public fixed byte manufacturerString[32];
        // FREQUENT_LIST_ITEMS entries of 8 bytes: MAC address (6), BTProtocol, enabled.
        [FieldOffset(92)] public fixed byte FrequentBTList[64];
        /// <summary>
        /// Offsets 158 to 160 and 190 to 202 have no named field and are not read by the
        /// constructor.
        /// </summary>
        [FieldOffset(156)] public byte AutoConnectBackFeature;
        [FieldOffset(157)] public byte connectbackDeviceType;
        [FieldOffset(161)] public byte AutoConnectBackAttemptCount;
        [FieldOffset(162)] public fixed byte Current_ConnectBack_MAC_Address[6];
        /// <summary>
        /// The four bytes are read directly as a float, with no scaling.
        /// </summary>
        [FieldOffset(168)] public float stateOfCharge;
        [FieldOffset(172)] public ushort Voltage;
        [FieldOffset(174)] public short Current;
        [FieldOffset(176)] public float Temperature;
        [FieldOffset(180)] public ushort AbsoluteRemainingChargeValue;
        [FieldOffset(182)] public ushort RemTime;
        [FieldOffset(184)] public byte batteryState;
        [FieldOffset(185)] public byte powerSource;
        [FieldOffset(186)] public ushort CompletedChargeCycles;
        [FieldOffset(188)] public ushort IncompleteChargeCycles;
        [FieldOffset(203)] public byte AutoConnectBackFrequency;
    }
}
