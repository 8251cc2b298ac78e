/*
 * Runs Bluetooth device searches for a chosen local radio on a background thread. StartEnumeration
 * and GetSavedDevices each refuse to start while a search is running or when the radio handle or
 * callback is missing. Otherwise they store these in fields, set discoveryinProcess and start a
 * thread on _EntryPoint or _SearchforSavedDevices. StopDiscovery only raises _exitThread. Dispose
 * goes further: it waits until the thread has ended, closes each stored radio handle and empties
 * the delivered-device dictionary.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Data.SqlTypes;
using System.Runtime.ConstrainedExecution;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Security;
using System.Threading;

namespace Renterix_SDK
{
    public class LocalRadio
    {
        public string RadioName;
        public string MACAddress;
        public Int32 Manufacturer;
        public Int32 ClassofDevice;
        /// <summary>
        /// Native radio handle; StartEnumeration and GetSavedDevices refuse a null one, and adapter
        /// cleanup closes it and sets it back to null.
        /// </summary>
        internal unsafe void* lradio;
    }

    public class RenterixBTDevice
    {
        public string DeviceName;
        public string MACAddress;
        public bool isBonded;
        internal unsafe _BLUETOOTH_DEVICE_INFO* _pdeviceInfo;

        public override string ToString()
        {
            // Example: a bonded device gives name, tab, address, two tabs, then "is Paired".
            string str = DeviceName + "\t" + MACAddress + "\t\t";
            if (isBonded == true)
                str = str + "is Paired";
            else
                str = str + "Not Paired";
            return str;
        }
	}

    public partial class BluetoothAdapter : IDisposable
    {
        public BluetoothAdapter()
        {
            _listLocalRadios = new List<LocalRadio>();
            _enumThreadID = null;
            _lradio = null;
            _callBack = null;
            discoveryinProcess = false;
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool StartEnumeration(LocalRadio localRadio, RenterixDeviceFound callBack, int enumerateForSeconds)
        {
            // Only one search may run at a time; a call made during a search returns false and
            // changes nothing.
            if (discoveryinProcess)
                return false;
            if (localRadio.lradio == null || callBack == null)
                return false;

            // Example: 0 or 45 become 30, while 10 stays 10; negative values pass through
            // unchanged.
            if ((enumerateForSeconds == 0) || (enumerateForSeconds > 30))
                enumerateForSeconds = 30;    //default 30secs enumeration
            _lradio = localRadio;
            _callBack = callBack;
            _enumerateForSeconds = enumerateForSeconds;
            // Clearing the flag before the thread starts keeps a stop request from an earlier
            // search from ending this one at once.
            _exitThread = false;
            this.discoveryinProcess = true;
            _enumThreadID = new Thread(new ThreadStart(this._EntryPoint));
            _enumThreadID.Start();
            return true;
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool GetSavedDevices(LocalRadio localRadio, RenterixDeviceFound callBack)
        {
            if (discoveryinProcess)
                return false;
            if (localRadio.lradio == null || callBack == null)
                return false;

            _lradio = localRadio;
            _callBack = callBack;
            // Unlike StartEnumeration, this leaves _exitThread as it was.
            _enumerateForSeconds = 0;
            this.discoveryinProcess = true;
            _enumThreadID = new Thread(new ThreadStart(this._SearchforSavedDevices));
            _enumThreadID.Start();
            return true;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool Discovering()
        {
            return discoveryinProcess;
        }

        /// <summary>
        /// Only sets the flag and returns without waiting for the thread.
        /// </summary>
        public void StopDiscovery()
        {
            this._exitThread = true;
        }

        private void _Cleanup()
        {
            this._StopBTscanning_Thread();
        }

        private unsafe void _StopBTscanning_Thread()
        {
            int i;

            if (_enumThreadID != null)
            {
                if (_enumThreadID.IsAlive)
                {
                    // Sets the flag and sleeps one second per round until the thread ends, so
                    // cleanup blocks for as long as the worker keeps running.
                    do
                    {
                        this._exitThread = true;
                        Utils.Sleep(1000);
                    }
                    while (this._enumThreadID.IsAlive);
                }
            }
            if (this._listLocalRadios != null)
            {
                for (i = 0; i < this._listLocalRadios.Count; i++)
                {
                    // Closes every radio handle held in the list and nulls it, so no handle is
                    // closed twice.
                    Utils.CloseHandle(this._listLocalRadios[i].lradio);
                    this._listLocalRadios[i].lradio = null;
                }
                this._listLocalRadios.Clear();

                IDisposable disposableList = this._listLocalRadios as IDisposable;
                if (disposableList != null)
                {
                    disposableList.Dispose();
                }
                // The field becomes null, so the null check above skips this block on any later
                // cleanup.
                this._listLocalRadios = null;
            }
            _EmptyDeliveredDevicesdic();
        }
		
        
        private Dictionary<string, RenterixBTDevice> _deliveredDevicesdic;
        private RenterixDeviceFound _callBack;
        private Thread _enumThreadID;
        private List<LocalRadio> _listLocalRadios;
        private int _enumerateForSeconds;
        bool _exitThread;
        LocalRadio _lradio;
    	
        bool discoveryinProcess;
    	
        /// <summary>
        /// Both values of b run the same cleanup.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool b)
        {
            if (b)
            {
                _StopBTscanning_Thread();
            }
            else
            {
                _StopBTscanning_Thread();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Cleanup is already done here, so the finalizer is suppressed.
            GC.SuppressFinalize(this);
        }
    }
}

namespace msclr
{
    internal struct _detail_class
    {
        public struct dummy_struct
        {
            public static readonly string dummy_string = "";
        }

        public static string _safe_true = dummy_struct.dummy_string;
        public static string _safe_false = null;
    }
}
