/*
 * Wraps one connected Renterix device behind a single static instance, with a public method for
 * each device operation. The static initialize runs under a static lock, and every public instance
 * call except getSDKVersion and cancelAsyncScan takes the per-instance lock before calling its
 * private underscore counterpart, so device commands never interleave. The setters check their
 * argument's range, update one byte of a property block kept in unmanaged memory, and write the
 * block back with _SavePropertyBlock. An async finger scan captures on a worker thread while
 * holding the instance lock, hands each result to the callback on a new thread, and then clears
 * the thread handle that _cancelAsyncScan polls for. Dispose(true) releases resources and clears
 * the static instance; Dispose(false) only releases resources.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
namespace Renterix_SDK
{
    public sealed partial class RenterixDevice : IDisposable
    {
        /// <summary>
        /// Lowest firmware version (DeviceVersion0 * 10 + DeviceVersion1) that initialize accepts.
        /// </summary>
        private int _minFWVerReuired;
        private int _sessionID;
        private int _sdkVersion;
        private object _instance_lock;
        /// <summary>
        /// Connection state is allocated in unmanaged memory by the constructor, with its socket
        /// starting as IntPtr.Zero.
        /// </summary>
        private unsafe DeviceIO* _devIO;
        private bool _isConnected;
        private byte[] _outBuffer;
        private DataBuffer _inDataBuffer;
        /// <summary>
        /// Cached device property block in unmanaged memory. The setters treat it as loaded only
        /// when its Signature equals RENTERIX_DEVICE_PROPERTIES.SIGNATURE.
        /// </summary>
        private unsafe RENTERIX_DEVICE_PROPERTIES* _gp_propertyblockData;
        /// <summary>
        /// The handle is non-null while an async capture is running. _asyncScanThread sets it to
        /// null when it finishes, and _cancelAsyncScan waits for that.
        /// </summary>
        private Thread _asyncScanThreadhwnd;
        private int _Scantimeout;
        private FingerscanProgress _callBack;
        private Dictionary<string, string> _BTdevList;
        /// <summary>
        /// This flag starts false, and _cancelAsyncScan sets it to true on every pass of its wait
        /// loop.
        /// </summary>
        private bool _breakAsyncScan;
        private int deviceProductID;
        /// <summary>
        /// This value is shared by all callers and starts as UNKNOWN. GetConnectionError reads it
        /// without taking a lock.
        /// </summary>
        private static Connection_Errors _conn_Status = Connection_Errors.UNKNOWN;
        /// <summary>
        /// Used only by initialize, so that two threads can never run _initialize at the same time.
        /// </summary>
        private static object _m_lock = new object();
        /// <summary>
        /// DestroyInstance sets this to null, and AddBTDevice dereferences it, so AddBTDevice needs
        /// a live instance.
        /// </summary>
        private static RenterixDevice _m_instance = null;
        /// <summary>
        /// Builds the 256 bytes 0, 1, …, 255 in order, runs them through Crc.ComputeCRC, and
        /// discards the checksum.
        /// </summary>
        public static void test()
        {
            byte[] testData = new byte[256];
            for (int index = 0; index < 256; index++)
            {
                testData[index] = (byte)index;
            } // for
            Crc.ComputeCRC(testData);
        } // test
        /// <summary>
        /// The constructor is private, so instances come only from inside the class. Both unmanaged
        /// blocks come from Marshal.AllocHGlobal, which does not zero the memory it returns.
        /// </summary>
        private unsafe RenterixDevice()
        {
            // Initialize control structures
            this._gp_propertyblockData = ((RENTERIX_DEVICE_PROPERTIES*)Marshal.AllocHGlobal(sizeof(RENTERIX_DEVICE_PROPERTIES)).ToPointer());
            this._devIO = ((DeviceIO*)Marshal.AllocHGlobal(sizeof(DeviceIO)).ToPointer());
            this._devIO->socket = IntPtr.Zero;
            this._sessionID = 0;
            // With the version formula DeviceVersion0 * 10 + DeviceVersion1, firmware 2.0 gives 20
            // and is accepted, while 1.9 gives 19 and falls below this value.
            this._minFWVerReuired = 20;
            this._isConnected = false;
            this._sdkVersion = 33554450;
            this._outBuffer = new byte[512];
            // The input buffer is created with a capacity of 128 * 840 = 107,520 bytes.
            this._inDataBuffer = new DataBuffer(128 * 840);
            this._BTdevList = new Dictionary<string, string>();
            this._instance_lock = new object();
            this._asyncScanThreadhwnd = null;
            this._breakAsyncScan = false;
        }
        /// <summary>
        /// The static lock serializes connection attempts. The returned object is whatever
        /// _initialize produces, and that may differ from call to call.
        /// </summary>
        public static RenterixDevice initialize(string deviceName, string devicePassword, 
            DeviceDisconnectionCallback disconnectCallback)
        {
            lock (_m_lock)
            {
                return _initialize(deviceName, devicePassword, disconnectCallback);
            }
        } // initialize
        public static Connection_Errors GetConnectionError()
        {
            return _conn_Status;
        } // GetConnectionError
        [return: MarshalAs(UnmanagedType.U1)]
        public bool isConnected()
        {
            // The liveness check runs under the instance lock, so it cannot overlap a command or a
            // scan already in progress.
            lock (this._instance_lock)
            {
                return this._isDeviceAlive();
            }
        } // isConnected
        /// <summary>
        /// This takes no lock because the value is set once, in the constructor.
        /// </summary>
        public int getSDKVersion()
        {
            return this._sdkVersion;
        } // getSDKVersion
        /// <summary>
        /// Returns null when the property request fails or the response has the wrong command or
        /// length.
        /// </summary>
        public DeviceProperties getProperties()
        {
            lock (this._instance_lock)
            {
                return this._getProperties();
            }
        } // getProperties
        [return: MarshalAs(UnmanagedType.U1)]
        public bool setDeviceIdleTimeOut(int timeOutsec)
        {
            lock (this._instance_lock)
            {
                return this._setDeviceIdleTimeOut(timeOutsec);
            }
        } // setDeviceIdleTimeOut
        [return: MarshalAs(UnmanagedType.U1)]
        public bool setDeviceConnectedTimeOut(int timeOutsec)
        {
            lock (this._instance_lock)
            {
                return this._setDeviceConnectedTimeOut(timeOutsec);
            }
        } // setDeviceConnectedTimeOut
        [return: MarshalAs(UnmanagedType.U1)]
        public bool setDeviceAutoConnectCount(int count)
        {
            lock (this._instance_lock)
            {
                return this._setDeviceAutoConnectCount(count);
            }
        } // setDeviceAutoConnectCount
        [return: MarshalAs(UnmanagedType.U1)]
        public bool setDevicePassword(string devicePassword)
        {
            lock (this._instance_lock)
            {
                return this._setDevicePassword(devicePassword);
            }
        } // setDevicePassword
        [return: MarshalAs(UnmanagedType.U1)]
        public bool disableDevicePassword(string devicePassword)
        {
            lock (this._instance_lock)
            {
                return this._disableDevicePassword(devicePassword);
            }
        } // disableDevicePassword
        [return: MarshalAs(UnmanagedType.U1)]
        public bool setDeviceAutoConnectFrequency(int frequencysecs)
        {
            lock (this._instance_lock)
            {
                return this._setDeviceAutoConnectFrequency(frequencysecs);
            }
        } // setDeviceAutoConnectFrequency
        [return: MarshalAs(UnmanagedType.U1)]
        public bool setAutoConnectFeature([MarshalAs(UnmanagedType.U1)] bool enabled)
        {
            lock (this._instance_lock)
            {
                return this._setAutoConnectFeature(enabled);
            }
        } // setAutoConnectFeature
        [return: MarshalAs(UnmanagedType.U1)]
        public bool StartSensorPower()
        {
            lock (this._instance_lock)
            {
                return this._StartSensorPower();
            }
        } // StartSensorPower
        [return: MarshalAs(UnmanagedType.U1)]
        public bool CloseSensorPower()
        {
            lock (this._instance_lock)
            {
                return this._CloseSensorPower();
            }
        } // CloseSensorPower
        [return: MarshalAs(UnmanagedType.U1)]
        public bool setDeviceAutoShutdown(int batteryPercent)
        {
            lock (this._instance_lock)
            {
                return this._setDeviceAutoShutdown(batteryPercent);
            }
        } // setDeviceAutoShutdown
        /// <summary>
        /// The instance lock is held for the whole call. For a synchronous scan, that means for the
        /// whole capture.
        /// </summary>
        public FingerImage getFingerScan([MarshalAs(UnmanagedType.U1)] bool aSync, int timeoutms, FingerscanProgress scanProgresscallback)
        {
            lock(this._instance_lock)
            {
                return this._getFingerScan(aSync, timeoutms, scanProgresscallback);
            }
        } // getFingerScan
        /// <summary>
        /// No lock is taken here. _asyncScanThread holds _instance_lock while it captures, so
        /// locking would block until the capture it is meant to stop had already ended.
        /// </summary>
        public void cancelAsyncScan()
        {
            this._cancelAsyncScan();
        } // cancelAsyncScan
        public void disconnect([MarshalAs(UnmanagedType.U1)] bool shutdownDevice)
        {
            lock (this._instance_lock)
            {
                this._disconnect(shutdownDevice);
            }
        } // disconnect
        /// <summary>
        /// With true, the instance is destroyed: resources are released and the static instance is
        /// cleared. With false, only the resources are released.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected void Dispose([MarshalAs(UnmanagedType.U1)] bool b)
        {
            if (b)
            {
                this.DestroyInstance();
            }
            else
            {
                this.ReleaseResources();
            }
        } // Dispose
        public void Dispose()
        {
            this.Dispose(true);
            // The resources were already released above, so the finalizer does not need to run.
            GC.SuppressFinalize(this);
        } // Dispose
        private void DestroyInstance()
        {
            this.ReleaseResources();
            RenterixDevice._m_instance = null;
        } // DestroyInstance
        internal static void AddBTDevice(string devName, string macAddress)
        {
            // The indexer replaces any MAC address already stored under the same name. A null
            // devName makes Dictionary throw ArgumentNullException.
            RenterixDevice._m_instance._BTdevList[devName] = macAddress;
        } // AddBTDevice
        private DeviceProperties _getProperties()
        {
            Packet packet = this._LoadPropertyBlock();
            if (packet == null)
            {
                return null;
            } // if
            // The response is accepted only if both the command code and the total length match
            // the expected property response.
            if (((packet.command != Constants.RENTERIX_GET_DEVICE_PROPERTIES_RESPONSE) || 
                (packet.totalLength != Constants.RENTERIX_DEVICE_PROPERTIES_RESPONSEDATA_LEN)))
            {
                return null;
            } // if
            return new DeviceProperties(packet.data);
        } // _getProperties
        /// <summary>
        /// The value is written only when count is between 1 and 50, so the byte cast never
        /// truncates. Any other value returns false without contacting the device.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private unsafe bool _setDeviceAutoConnectCount(int count)
        {
            // Accepts 1..50.
            if ((count >= 1) && (count <= 50))
            {
                Packet packet;
                // When the cached block lacks the signature, the properties are requested from the
                // device first. A failed or malformed reply returns false before anything is
                // written.
                if (this._gp_propertyblockData->Signature != RENTERIX_DEVICE_PROPERTIES.SIGNATURE)
                {
                    packet = this._LoadPropertyBlock();
                    if (packet == null) return false;
                    if (((packet.command != Constants.RENTERIX_GET_DEVICE_PROPERTIES_RESPONSE) || 
                        (packet.totalLength != Constants.RENTERIX_DEVICE_PROPERTIES_RESPONSEDATA_LEN)))
                    {
                        return false;
                    } // if
                    this._gp_propertyblockData->AutoConnectBackAttemptCount = (byte)count;
                }
                else
                {
                    this._gp_propertyblockData->AutoConnectBackAttemptCount = (byte)count;
                } // if
                // The result reflects whether the whole block was written back, not just the
                // changed byte.
                return this._SavePropertyBlock(this._gp_propertyblockData);
            } // if
            return false;
        } // _setDeviceAutoConnectCount
        /// <summary>
        /// This follows the same load-if-uncached, set, save sequence as
        /// _setDeviceAutoConnectCount, for the battery cut-off byte. Values from 5 to 20 fit in a
        /// byte; any other value returns false.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private unsafe bool _setDeviceAutoShutdown(int batteryPercent)
        {
            // Accepts 5..20.
            if ((batteryPercent >= 5) && (batteryPercent <= 20))
            {
                Packet packet;
                if (this._gp_propertyblockData->Signature != RENTERIX_DEVICE_PROPERTIES.SIGNATURE)
                {
                    packet = this._LoadPropertyBlock();
                    if (packet == null) return false;
                    if (((packet.command != Constants.RENTERIX_GET_DEVICE_PROPERTIES_RESPONSE) || 
                        (packet.totalLength != Constants.RENTERIX_DEVICE_PROPERTIES_RESPONSEDATA_LEN)))
                    {
                        return false;
                    } // if
                    this._gp_propertyblockData->BatteryCutOff_Percentage = (byte)batteryPercent;
                }
                else
                {
                    this._gp_propertyblockData->BatteryCutOff_Percentage = (byte)batteryPercent;
                } // if
                return this._SavePropertyBlock(this._gp_propertyblockData);
            } // if
            return false;
        } // _setDeviceAutoShutdown
        /// <summary>
        /// This follows the same sequence for the reconnect frequency byte, accepting 1 to 5
        /// seconds.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private unsafe bool _setDeviceAutoConnectFrequency(int frequencysecs)
        {
            // Accepts 1..5.
            if ((frequencysecs >= 1) && (frequencysecs <= 5))
            {
                Packet packet;
                if (this._gp_propertyblockData->Signature != RENTERIX_DEVICE_PROPERTIES.SIGNATURE)
                {
                    packet = this._LoadPropertyBlock();
                    if (packet == null) return false;
                    if (((packet.command != Constants.RENTERIX_GET_DEVICE_PROPERTIES_RESPONSE) || 
                        (packet.totalLength != Constants.RENTERIX_DEVICE_PROPERTIES_RESPONSEDATA_LEN)))
                    {
                        return false;
                    } // if
                    this._gp_propertyblockData->AutoConnectBackFrequency = (byte)frequencysecs;
                }
                else
                {
                    this._gp_propertyblockData->AutoConnectBackFrequency = (byte)frequencysecs;
                } // if
                return this._SavePropertyBlock(this._gp_propertyblockData);
            } // if
            return false;
        } // _setDeviceAutoConnectFrequency
        /// <summary>
        /// The worker thread captures under the instance lock, with aSync set to true, and then
        /// delivers the final image on another new thread. Because the handle is cleared only after
        /// that thread starts, the callback can run before _cancelAsyncScan sees the handle become
        /// null.
        /// </summary>
        private void _asyncScanThread(object paramObj)
        {
            postbackThreadParams pt = (postbackThreadParams)paramObj;
            lock (this._instance_lock)
            {
                pt.Image = this._CaptureImageonBT(true, pt.timeout, (FingerscanProgress)pt.callBack);
            }
            Thread pt_thread = new Thread(new ParameterizedThreadStart(this._postbackMessage));
            // Marshal callback messages to app thread context here
            pt_thread.Start(pt);
            this._asyncScanThreadhwnd = null;
        } // _asyncScanThread
        /// <summary>
        /// Casts the stored callback back to FingerscanProgress and invokes it with the image. This
        /// runs on whatever new thread started it, not on the caller's thread.
        /// </summary>
        private void _postbackMessage(object paramObj)
        {
            postbackThreadParams pt = (postbackThreadParams)paramObj;
            ((FingerscanProgress)pt.callBack)(pt.Image);
        } // _postbackMessage
        /// <summary>
        /// In sync mode this only returns fi. In async mode it starts a thread that passes the same
        /// FingerImage object to the callback, and returns without waiting for that thread.
        /// </summary>
        private FingerImage _CallbackIfRequired([MarshalAs(UnmanagedType.U1)] bool aSync, FingerImage fi, FingerscanProgress callback)
        {
            postbackThreadParams pt;
            Thread threadx;
            if (!(aSync))
            {
                return fi;
            } // if
            pt = new postbackThreadParams();
            pt.callBack = callback;
            threadx = new Thread(new ParameterizedThreadStart(this._postbackMessage));
            pt.Image = fi;
            threadx.Start(pt);
            return fi;
        } // _CallbackIfRequired
        /// <summary>
        /// The first callback receives the FingerImage before the WSQ data is stored. The packets
        /// are then joined at cumulative offsets: with lengths 200, 300, 100 and 50, they land at
        /// offsets 0, 200, 500 and 600. A later packet's offset reads the earlier packets' lengths,
        /// so each earlier packet must be non-null.
        /// </summary>
        private FingerImage _FinishImageCapturing(FingerImage fi, Packet _imgP1, Packet _imgP2, Packet _imgP3, Packet _imgP4, FingerscanProgress callback, byte aSync)
        {
            byte[] imageBuffer;
            postbackThreadParams pt;
            Thread threadx;
            // Setting totalBytes to capturedBytes means the buffer below is sized to exactly the
            // captured bytes. If the packet lengths add up to more than that, BlockCopy throws
            // ArgumentException.
            fi.totalBytes = fi.capturedBytes;
            this._CallbackIfRequired(aSync != 0, fi, callback);
            imageBuffer = new byte[fi.totalBytes];
            if (_imgP1 != null)
                Buffer.BlockCopy(_imgP1.data, 0, imageBuffer, 0, _imgP1.realDataLen);
            if (_imgP2 != null)
                Buffer.BlockCopy(_imgP2.data, 0, imageBuffer, _imgP1.realDataLen, _imgP2.realDataLen);
            if (_imgP3 != null)
                Buffer.BlockCopy(_imgP3.data, 0, imageBuffer, _imgP1.realDataLen + _imgP2.realDataLen, _imgP3.realDataLen);
            if (_imgP4 != null)
                Buffer.BlockCopy(_imgP4.data, 0, imageBuffer, 
                    _imgP1.realDataLen + _imgP2.realDataLen + _imgP3.realDataLen, _imgP4.realDataLen);
            // The status is marked captured only after the image is stored, so the second callback
            // receives the complete image; an image that did not decode ends as ERROR_UNKNOWN.
            fi._putWSQImage(imageBuffer);
            fi.capture_Status = fi.isValidImage() ? FingerImage.ImageCaptureStatus.IMAGE_CAPTURED : FingerImage.ImageCaptureStatus.ERROR_UNKNOWN;
            pt = new postbackThreadParams();
            // Only async scans get the second callback. A synchronous caller receives fi as the
            // return value instead.
            if (aSync != 0)
            {
                pt.callBack = callback;
                threadx = new Thread(new ParameterizedThreadStart(this._postbackMessage));
                pt.Image = fi;
                threadx.Start(pt);
            } // if
            return fi;
        } // _FinishImageCapturing
        /// <summary>
        /// The loop returns only after _asyncScanThread sets the handle to null. It sets the break
        /// flag on each pass and sleeps for 100 ms whenever the thread is still alive.
        /// </summary>
        private void _cancelAsyncScan()
        {
            if (this._asyncScanThreadhwnd != null)
            {
                do
                {
                    this._breakAsyncScan = true;
                    if (this._asyncScanThreadhwnd.IsAlive)
                    {
                        Thread.Sleep(100);
                    } // if
                }
                while (this._asyncScanThreadhwnd != null);
            } // if
        } // _cancelAsyncScan
        /// <summary>
        /// This is the type of the static _conn_Status, which GetConnectionError returns.
        /// </summary>
        public enum Connection_Errors : byte
        {
            CONNECTION_SUCCESSFULL = 0,
            DEVICE_NOT_CONNECTED = 1,
            INVALID_FIRMWARE_VERSION = 2,
            COMMUNICATION_ERROR = 3,
            INVALID_PADSSWORD = 4,
            SESSION_ALREADY_EXISTS = 5,
            UNKNOWN = 6
        } // Connection_Errors
        /// <summary>
        /// The values are not contiguous: UNKNOWN is 255, and no member has the value 1.
        /// </summary>
        public enum DEVICE_CONNECTION_STATUS : byte
        {
            UNKNOWN = 255,
            DEVICE_CONNECTION_DROPPED = 0,
            CAN_NOT_RECONNECT_AS_CONNECTBACK_DISABLED = 2,
            DEVICE_CONNECTEDBACK = 3,
            DEVICE_RECONNECTION_FAILED = 4
        } // DEVICE_CONNECTION_STATUS
        /// <summary>
        /// This delegate type carries a DEVICE_CONNECTION_STATUS value. It is the type of the
        /// disconnectCallback parameter that initialize passes on to _initialize.
        /// </summary>
        public delegate void DeviceDisconnectionCallback(DEVICE_CONNECTION_STATUS connectionStatus);
        /// <summary>
        /// For async scans this callback is invoked on newly started threads: once before the image
        /// data is stored and once after its status is set.
        /// </summary>
        public delegate void FingerscanProgress(FingerImage fingerimage);
    } // RenterixDevice
    /// <summary>
    /// The members have the values 1, 2 and 3, because SPP and NA continue from Apple = 1.
    /// </summary>
    public enum BTProtocol : byte
    {
        Apple = 1,
        SPP,
        NA
    } // BTProtocol
    /// <summary>
    /// The bool return value is marshalled as a single byte.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public delegate bool RenterixDeviceFound(RenterixBTDevice devFound);
    /// <summary>
    /// The implicit values run from 1 (BATTERY_CHARGING) to 6 (BATTERY_UNKNOWN).
    /// </summary>
    public enum RENTERIX_BATERRYSTATES : byte
    {
        BATTERY_CHARGING = 1,
        BATTERY_DISCHARGING,
        BATTERY_LOW,
        BATTERY_CRITICALLOW,
        BATTERY_IDLE,
        BATTERY_UNKNOWN
    } // RENTERIX_BATERRYSTATES
    /// <summary>
    /// The implicit values run from 1 (RENTERIX_BATTERY) to 4 (RENTERIX_PWR_UNKNOWN).
    /// </summary>
    public enum RENTERIX_PWRSOURCES : byte
    {
        RENTERIX_BATTERY = 1,
        RENTERIX_USB_SRC,
        RENTERIX_EXTPWR,
        RENTERIX_PWR_UNKNOWN
    } // RENTERIX_PWRSOURCES
} // Renterix_SDK
