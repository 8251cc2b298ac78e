using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Renterix_SDK
{
    public class FrequentBTList_Item
    {
        public string MAC_Address;
        public BTProtocol devType;
        public bool enabled;
    }

    public class DeviceProperties
    {
        public List<FrequentBTList_Item> FrequentBTList;
        public int DeviceIdleTimeOutSec;
        public int DeviceConnectedTimeout;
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
                while ((i >= 0) && (data[i] == 0xFF))
                {
                    cnt--;
                    i--;
                }
                byte[] sndata = new byte[cnt];
                Buffer.BlockCopy(data, 0, sndata, 0, cnt);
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
                switch (bx)
                {
                    case 0x00:
                        break;
                    case 0xFF:
                        break;
                    default:
                        retval = 1;
                        break;
                }

            }
            return retval == 0 ? false : true;
        }
    }
}
