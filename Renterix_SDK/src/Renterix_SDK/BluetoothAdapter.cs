/*
 * Finds the local Bluetooth radios and the remote devices they can see, and hands each remote
 * device to the caller's callback once. GetLocalRadios caches the radio list. Discovery repeats
 * inquiries until its time runs out, while the saved-device search makes one pass over remembered
 * devices. Both searches share _deliveredDevicesdic, which is keyed by address. It skips repeats
 * and holds the unmanaged info buffer of each delivered device until the next search frees them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Renterix_SDK
{
    public partial class BluetoothAdapter
    {
        /// <summary>
        /// The local radios, with the handles that StartEnumeration and GetSavedDevices need; looked
        /// up on the first call.
        /// </summary>
        public unsafe List<LocalRadio> GetLocalRadios()
        {
            // Later calls return the same cached list without asking the system again, so radios
            // added afterwards are not seen.
            if (_listLocalRadios.Count > 0)
                return _listLocalRadios;
            _BLUETOOTH_RADIO_INFO info;
            void* hRadio;
            void* hFind = Utils.BluetoothFindFirstRadio(&hRadio);
            // A null find handle means no radio, so nothing is added. The list stays empty, and
            // the next call searches again.
            for (bool found = (hFind != null); found; found = Utils.BluetoothFindNextRadio(hFind, &hRadio))
            {
                Utils.BluetoothGetRadioInfo(hRadio, &info);
                LocalRadio radio = new LocalRadio();
                radio.RadioName = new string(info.szName);
                radio.MACAddress = _AddressString(info.address);
                radio.Manufacturer = info.manufacturer;
                radio.ClassofDevice = (int)info.ulClassofDevice;
                // The radio handle is kept so later device searches can run on this radio.
                radio.lradio = hRadio;
                _listLocalRadios.Add(radio);
            }
            Utils.BluetoothFindRadioClose(hFind);
            return _listLocalRadios;
        }

        /// <summary>
        /// A Bluetooth address as six colon-separated hex bytes, most significant first.
        /// </summary>
        internal static string _AddressString(ulong address)
        {
            // X12 gives twelve hex digits, and the pattern adds a colon after every pair that is
            // not at the end: 0x0012AB34CD56 becomes 00:12:AB:34:CD:56.
            return Regex.Replace(address.ToString("X12"), "(..)(?!$)", "$1:");
        }

        /// <summary>
        /// Discovery: inquiries repeat until the time is up, StopDiscovery is called or the callback
        /// returns false.
        /// </summary>
        private void _EntryPoint()
        {
            // For 10 seconds, endTick is now plus 10000. The test below compares the difference
            // with 0, which keeps working when TickCount wraps past int.MaxValue.
            int endTick = Environment.TickCount + (_enumerateForSeconds * 1000);
            _EmptyDeliveredDevicesdic();
            // Each round is one inquiry pass followed by 500 ms of sleep, and only devices new to
            // this discovery reach the callback.
            while (_DeliverDevices(true) && !_exitThread && (Environment.TickCount - endTick < 0))
                Utils.Sleep(500);
            discoveryinProcess = false;
        }

        private void _SearchforSavedDevices()
        {
            _EmptyDeliveredDevicesdic();
            // false asks for remembered devices in a single pass, without an inquiry.
            _DeliverDevices(false);
            discoveryinProcess = false;
        }

        /// <summary>
        /// Hands each device not delivered yet to the callback; false once the callback says stop.
        /// </summary>
        private unsafe bool _DeliverDevices(bool inquiry)
        {
            bool goOn = true;
            _BLUETOOTH_DEVICE_INFO* info = (_BLUETOOTH_DEVICE_INFO*)Marshal.AllocHGlobal(sizeof(_BLUETOOTH_DEVICE_INFO));
            void* hFind = Utils.BluetoothFindFirstDevice(_lradio.lradio, inquiry, info);
            for (bool found = (hFind != null); found && goOn; found = Utils.BluetoothFindNextDevice(hFind, info))
            {
                string address = _AddressString(info->Address);
                if (!_deliveredDevicesdic.ContainsKey(address))
                {
                    RenterixBTDevice device = new RenterixBTDevice();
                    device.DeviceName = new string(info->szName);
                    device.MACAddress = address;
                    device.isBonded = (info->fRemembered != 0);
                    // The device keeps this buffer, so a fresh one is allocated for the next find.
                    // The last, unused buffer is freed after the loop.
                    device._pdeviceInfo = info;
                    _deliveredDevicesdic.Add(address, device);
                    info = (_BLUETOOTH_DEVICE_INFO*)Marshal.AllocHGlobal(sizeof(_BLUETOOTH_DEVICE_INFO));
                    goOn = _callBack(device);
                }
            }
            Marshal.FreeHGlobal((IntPtr)info);
            Utils.BluetoothFindDeviceClose(hFind);
            return goOn;
        }

        private unsafe void _EmptyDeliveredDevicesdic()
        {
            if (_deliveredDevicesdic != null)
            {
                foreach (RenterixBTDevice device in _deliveredDevicesdic.Values)
                {
                    // Frees the buffers of devices delivered by the previous search and clears
                    // their pointers, so device objects from that search no longer hold device
                    // info.
                    Marshal.FreeHGlobal((IntPtr)device._pdeviceInfo);
                    device._pdeviceInfo = null;
                }
            }
            _deliveredDevicesdic = new Dictionary<string, RenterixBTDevice>();
        }
    }
}
