/*
 * Runs the session with one Renterix scanner over an RFCOMM link: it connects, opens a password
 * session, reads and writes the property block, powers the sensor and captures finger images.
 * Every request goes through _SendAndReceive, which writes one packet and waits for the reply with
 * the same sequence number. Meanwhile a background reader thread fills _inDataBuffer and wakes the
 * wait. One static instance is shared, and _isConnected tells the reader whether a closed link was
 * asked for or dropped. A dropped link can reconnect by itself under _instance_lock, which
 * ReleaseResources also takes.
 */
using System;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;

namespace Renterix_SDK
{
    public sealed partial class RenterixDevice
    {
        /// <summary>
        /// A request gives up when no matching reply arrives within 5 seconds.
        /// </summary>
        private const int _replyTimeoutms = 5000;
        /// <summary>
        /// A request waits for its reply in slices of this wait; the reader thread ends a slice early
        /// when bytes arrive.
        /// </summary>
        private TimeWaitThread _timeWait = new TimeWaitThread(100);
        /// <summary>
        /// Receives connection drops and reconnect outcomes; it may be null, and then _Notify does
        /// nothing.
        /// </summary>
        private DeviceDisconnectionCallback _disconnectCallback;
        /// <summary>
        /// Colon-separated hex address of the connected device, parsed again for each session,
        /// reconnects included.
        /// </summary>
        private string _deviceAddress;
        /// <summary>
        /// Kept so a reconnect opens its session with the same password; the password commands
        /// update it.
        /// </summary>
        private string _devicePassword;

        /// <summary>
        /// Connects to a remembered device found by name: link, session, property block and
        /// firmware check. _conn_Status tells the outcome.
        /// </summary>
        private static unsafe RenterixDevice _initialize(string deviceName, string devicePassword,
            DeviceDisconnectionCallback disconnectCallback)
        {
            // One instance serves every caller; it is created on the first call and reused after
            // that.
            if (_m_instance == null)
            {
                _m_instance = new RenterixDevice();
            } // if
            RenterixDevice device = _m_instance;
            // A connected instance is returned as it is, whatever name and password are passed.
            if (device._isConnected)
            {
                _conn_Status = Connection_Errors.CONNECTION_SUCCESSFULL;
                return device;
            } // if
            _BLUETOOTH_DEVICE_INFO info;
            // A null radio with false searches the remembered devices without an inquiry, so the
            // scanner must already be remembered to be found by name.
            void* hFind = Utils.BluetoothFindFirstDevice(null, false, &info);
            for (bool found = (hFind != null); found; found = Utils.BluetoothFindNextDevice(hFind, &info))
            {
                AddBTDevice(new string(info.szName), BluetoothAdapter._AddressString(info.Address));
            } // for
            Utils.BluetoothFindDeviceClose(hFind);
            // The name is looked up in _BTdevList. When it is missing, no link is tried and the
            // status is DEVICE_NOT_CONNECTED.
            if (!device._BTdevList.TryGetValue(deviceName, out device._deviceAddress))
            {
                _conn_Status = Connection_Errors.DEVICE_NOT_CONNECTED;
                return null;
            } // if
            device._devicePassword = devicePassword;
            device._disconnectCallback = disconnectCallback;
            _conn_Status = device._OpenSession();
            if (_conn_Status != Connection_Errors.CONNECTION_SUCCESSFULL)
            {
                return null;
            } // if
            // A session is open at this point, so the property block is read over it.
            DeviceProperties properties = device._getProperties();
            // A missing block is a communication error. Otherwise the firmware version is
            // DeviceVersion0 * 10 + DeviceVersion1, so 2 and 3 give 23, and any value below
            // _minFWVerReuired is rejected.
            if (properties == null)
            {
                _conn_Status = Connection_Errors.COMMUNICATION_ERROR;
            }
            else if (((properties.DeviceVersion0 * 10) + properties.DeviceVersion1) < device._minFWVerReuired)
            {
                _conn_Status = Connection_Errors.INVALID_FIRMWARE_VERSION;
            } // if
            if (_conn_Status != Connection_Errors.CONNECTION_SUCCESSFULL)
            {
                // A failed check still closes the open session before null is returned.
                device._disconnect(false);
                return null;
            } // if
            // The product ID is kept only after all checks pass.
            device.deviceProductID = properties.ProductID;
            return device;
        } // _initialize

        /// <summary>
        /// Opens the link, starts its reader thread and opens a session with the password.
        /// </summary>
        private unsafe Connection_Errors _OpenSession()
        {
            // The address loses its colons and is parsed as hex: 00:12:AB:34:CD:56 becomes
            // 0x0012AB34CD56.
            if (!this._devIO->Open(ulong.Parse(this._deviceAddress.Replace(":", ""), NumberStyles.HexNumber)))
            {
                return Connection_Errors.DEVICE_NOT_CONNECTED;
            } // if
            // The reader must run before the request below, since the reply reaches _inDataBuffer
            // only through it. As a background thread, it does not keep the process alive.
            Thread reader = new Thread(new ParameterizedThreadStart(this._ReadThread));
            reader.IsBackground = true;
            // The reader gets a copy of the struct, so it keeps this link's socket even after a
            // reconnect puts a new socket into _devIO.
            reader.Start(*this._devIO);
            // The open-session request carries session ID 0; the real ID comes in its reply.
            this._sessionID = 0;
            Packet packet = this._SendAndReceive(Constants.RENTERIX_OPENSEESION, _PasswordBytes(this._devicePassword));
            if ((packet != null) && (packet.command == Constants.RENTERIX_OPENSESSION_RESPONSE) &&
                (packet.totalLength == Constants.RENTERIX_DEVICE_OPENSEESION_DATA_LEN))
            {
                // The session ID is the first four bytes of the reply data, and it goes into every
                // later packet.
                this._sessionID = BitConverter.ToInt32(packet.data, 0);
                this._isConnected = true;
                return Connection_Errors.CONNECTION_SUCCESSFULL;
            } // if
            // Closing the link ends the reader thread. _isConnected is still false here, so the
            // reader does not report a drop.
            this._devIO->Close();
            // _ErrorCode gives 0 for a missing reply or a packet that is not an error packet.
            // Codes that match neither check below end as COMMUNICATION_ERROR.
            byte errorCode = _ErrorCode(packet);
            if (errorCode == Constants.RENTERIX_INVALID_PASSWORD)
            {
                return Connection_Errors.INVALID_PADSSWORD;
            } // if
            if (errorCode == Constants.RENTERIX_SESSION_ALREADY_EXISTS)
            {
                return Connection_Errors.SESSION_ALREADY_EXISTS;
            } // if
            return Connection_Errors.COMMUNICATION_ERROR;
        } // _OpenSession

        private static byte[] _PasswordBytes(string password)
        {
            // A null or empty password becomes null, so the request carries no password bytes.
            return string.IsNullOrEmpty(password) ? null : Encoding.ASCII.GetBytes(password);
        } // _PasswordBytes

        /// <summary>
        /// Fills _inDataBuffer from the link it was started for until that link closes.
        /// </summary>
        private unsafe void _ReadThread(object link)
        {
            // Unboxes the copy passed at Start, so this thread reads only from its own link's
            // socket.
            DeviceIO devIO = (DeviceIO)link;
            int count;
            // Read returns 0 or less once the link closes, which ends the loop and the thread.
            while ((count = devIO.Read(this._outBuffer)) > 0)
            {
                this._inDataBuffer.put(this._outBuffer, count);
                // Wakes a request waiting in _SendAndReceive, so it checks the new bytes before
                // its 100 ms slice ends.
                this._timeWait._Exit();
            } // while
            // Only a drop of the current link counts. _disconnect clears _isConnected first, and a
            // reader of an older link holds a socket that differs from the one in _devIO.
            if (this._isConnected && (this._devIO->socket == devIO.socket))
            {
                this._ConnectionDropped();
            } // if
        } // _ReadThread

        /// <summary>
        /// The link closed without disconnect: tells the callback, then connects back when the
        /// device's connect-back feature is on.
        /// </summary>
        private unsafe void _ConnectionDropped()
        {
            // Runs on the reader thread of the dropped link. Close zeroes the socket, which ends
            // any request waiting in _SendAndReceive.
            this._isConnected = false;
            this._devIO->Close();
            this._Notify(DEVICE_CONNECTION_STATUS.DEVICE_CONNECTION_DROPPED);
            // The connect-back settings come from the block cached by the last property read, not
            // from the device.
            if (this._gp_propertyblockData->AutoConnectBackFeature == 0)
            {
                this._Notify(DEVICE_CONNECTION_STATUS.CAN_NOT_RECONNECT_AS_CONNECTBACK_DISABLED);
                return;
            } // if
            // With a count of 3 and a frequency of 5, it waits 5 seconds before each of up to 3
            // tries, about 15 seconds in all. A count of 0 goes straight to the failure notice.
            for (int attempt = 0; attempt < this._gp_propertyblockData->AutoConnectBackAttemptCount; attempt++)
            {
                Utils.Sleep(this._gp_propertyblockData->AutoConnectBackFrequency * 1000);
                // The lock keeps ReleaseResources from freeing _devIO during an attempt. A
                // successful _OpenSession starts a new reader thread for the new link.
                lock (this._instance_lock)
                {
                    if (this._OpenSession() == Connection_Errors.CONNECTION_SUCCESSFULL)
                    {
                        this._Notify(DEVICE_CONNECTION_STATUS.DEVICE_CONNECTEDBACK);
                        return;
                    } // if
                }
            } // for
            this._Notify(DEVICE_CONNECTION_STATUS.DEVICE_RECONNECTION_FAILED);
        } // _ConnectionDropped

        private void _Notify(DEVICE_CONNECTION_STATUS status)
        {
            if (this._disconnectCallback != null)
            {
                this._disconnectCallback(status);
            } // if
        } // _Notify

        /// <summary>
        /// Sends one request and waits for the reply with its sequence number; null when none
        /// comes in time or the link is closed.
        /// </summary>
        private unsafe Packet _SendAndReceive(byte command, byte[] data)
        {
            byte packetNo;
            // CreatePacket hands back through packetNo the sequence number that the reply must
            // carry.
            byte[] request = Packet.CreatePacket(command, this._sessionID, data, &packetNo);
            // Bytes left from earlier replies are dropped before writing, so they can't be taken
            // for this reply.
            this._inDataBuffer.reset();
            // A short write counts as a failure, and nothing is awaited.
            if (!this._devIO->Write(request))
            {
                return null;
            } // if
            int start = Environment.TickCount;
            Packet reply = DataPacket.getPacket(this._inDataBuffer, packetNo);
            // Each pass waits one 100 ms slice, or less if the reader brings bytes. The loop ends
            // on a reply, on a closed link (Close sets the socket to zero), or after 5000 ms.
            while ((reply == null) && (this._devIO->socket != IntPtr.Zero) && ((Environment.TickCount - start) < _replyTimeoutms))
            {
                this._timeWait._EntryPoint();
                reply = DataPacket.getPacket(this._inDataBuffer, packetNo);
            } // while
            return reply;
        } // _SendAndReceive

        /// <summary>
        /// The code of an error packet, 0 for any other reply.
        /// </summary>
        private static byte _ErrorCode(Packet packet)
        {
            if ((packet == null) || (packet.command != Constants.RENTERIX_ERROR_PACKET) ||
                (packet.totalLength != Constants.RENTERIX_ERRORPACKET_DATA_LEN))
            {
                return 0;
            } // if
            return packet.data[0];
        } // _ErrorCode

        [return: MarshalAs(UnmanagedType.U1)]
        private bool _SendCommand(byte command, byte[] data)
        {
            // Success means the reply's error code equals RENTERIX_ERROR_SUCCESS. A missing reply
            // or a packet of another kind gives 0 from _ErrorCode.
            return _ErrorCode(this._SendAndReceive(command, data)) == Constants.RENTERIX_ERROR_SUCCESS;
        } // _SendCommand

        [return: MarshalAs(UnmanagedType.U1)]
        private bool _isDeviceAlive()
        {
            // No packet is sent when the session is already known to be closed.
            return this._isConnected && this._SendCommand(Constants.RENTERIX_AREYOUALIVE, null);
        } // _isDeviceAlive

        /// <summary>
        /// Reads the property block; a valid reply is also copied into _gp_propertyblockData.
        /// </summary>
        private unsafe Packet _LoadPropertyBlock()
        {
            Packet packet = this._SendAndReceive(Constants.RENTERIX_GET_DEVICE_PROPERTIES, null);
            if ((packet != null) && (packet.command == Constants.RENTERIX_GET_DEVICE_PROPERTIES_RESPONSE) &&
                (packet.totalLength == Constants.RENTERIX_DEVICE_PROPERTIES_RESPONSEDATA_LEN))
            {
                // Copies realDataLen bytes of the reply into the unmanaged block, which the
                // setters patch and connect-back reads.
                Marshal.Copy(packet.data, 0, (IntPtr)this._gp_propertyblockData, packet.realDataLen);
            } // if
            // The packet is returned whether or not it was valid, so callers can judge the reply
            // themselves.
            return packet;
        } // _LoadPropertyBlock

        [return: MarshalAs(UnmanagedType.U1)]
        private unsafe bool _SavePropertyBlock(RENTERIX_DEVICE_PROPERTIES* propertyBlock)
        {
            // The whole block is sent byte for byte as it lies in memory, so every setting is
            // written together.
            byte[] data = new byte[sizeof(RENTERIX_DEVICE_PROPERTIES)];
            Marshal.Copy((IntPtr)propertyBlock, data, 0, data.Length);
            return this._SendCommand(Constants.RENTERIX_SET_DEVICE_PROPERTIES, data);
        } // _SavePropertyBlock

        /// <summary>
        /// Loads the property block unless it is loaded already, so a save keeps the bytes around
        /// the patched one.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private unsafe bool _PropertyBlockLoaded()
        {
            // The block's Signature marks it as loaded. A failed load leaves it unmatched, and the
            // setters then send nothing.
            if (this._gp_propertyblockData->Signature != RENTERIX_DEVICE_PROPERTIES.SIGNATURE)
            {
                this._LoadPropertyBlock();
            } // if
            return this._gp_propertyblockData->Signature == RENTERIX_DEVICE_PROPERTIES.SIGNATURE;
        } // _PropertyBlockLoaded

        /// <summary>
        /// Accepts 1..65535 seconds, the range of the block's 16-bit field.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private unsafe bool _setDeviceIdleTimeOut(int timeOutsec)
        {
            // For example, 300 is stored as 300 seconds, while 0 or 70000 returns false without
            // any request.
            if ((timeOutsec >= 1) && (timeOutsec <= 65535) && this._PropertyBlockLoaded())
            {
                this._gp_propertyblockData->DeviceIdleTimeOutSec = (ushort)timeOutsec;
                return this._SavePropertyBlock(this._gp_propertyblockData);
            } // if
            return false;
        } // _setDeviceIdleTimeOut

        /// <summary>
        /// Accepts 1..65535 seconds, the range of the block's 16-bit field.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private unsafe bool _setDeviceConnectedTimeOut(int timeOutsec)
        {
            // The whole block is saved, so the other fields keep the values last read from the
            // device.
            if ((timeOutsec >= 1) && (timeOutsec <= 65535) && this._PropertyBlockLoaded())
            {
                this._gp_propertyblockData->DeviceConnectedTimeout = (ushort)timeOutsec;
                return this._SavePropertyBlock(this._gp_propertyblockData);
            } // if
            return false;
        } // _setDeviceConnectedTimeOut

        [return: MarshalAs(UnmanagedType.U1)]
        private unsafe bool _setAutoConnectFeature([MarshalAs(UnmanagedType.U1)] bool enabled)
        {
            if (this._PropertyBlockLoaded())
            {
                // The flag is stored as 1 or 0, and _ConnectionDropped treats 0 as connect-back
                // off.
                this._gp_propertyblockData->AutoConnectBackFeature = (byte)(enabled ? 1 : 0);
                return this._SavePropertyBlock(this._gp_propertyblockData);
            } // if
            return false;
        } // _setAutoConnectFeature

        [return: MarshalAs(UnmanagedType.U1)]
        private bool _setDevicePassword(string devicePassword)
        {
            // The stored password changes only after the device accepts the command, so a refused
            // change keeps the old one for reconnects.
            if (!this._SendCommand(Constants.RENTERIX_SETPWD, _PasswordBytes(devicePassword)))
            {
                return false;
            } // if
            // A connect-back opens its session with the new password.
            this._devicePassword = devicePassword;
            return true;
        } // _setDevicePassword

        [return: MarshalAs(UnmanagedType.U1)]
        private bool _disableDevicePassword(string devicePassword)
        {
            if (!this._SendCommand(Constants.RENTERIX_CLRPWD, _PasswordBytes(devicePassword)))
            {
                return false;
            } // if
            // With the password cleared, a reconnect opens its session with no password bytes.
            this._devicePassword = null;
            return true;
        } // _disableDevicePassword

        [return: MarshalAs(UnmanagedType.U1)]
        private bool _StartSensorPower()
        {
            return this._SendCommand(Constants.RENTERIX_START_SENSOR_PWR, null);
        } // _StartSensorPower

        [return: MarshalAs(UnmanagedType.U1)]
        private bool _CloseSensorPower()
        {
            return this._SendCommand(Constants.RENTERIX_CLOSE_SENSOR_PWR, null);
        } // _CloseSensorPower

        private FingerImage _getFingerScan([MarshalAs(UnmanagedType.U1)] bool aSync, int timeoutms, FingerscanProgress scanProgresscallback)
        {
            FingerImage fi = new FingerImage();
            // A non-null thread field means an asynchronous scan is running, and any second scan
            // is refused.
            if (this._asyncScanThreadhwnd != null)
            {
                fi.capture_Status = FingerImage.ImageCaptureStatus.ALREADY_CAPTURING;
            }
            else if (aSync && (scanProgresscallback == null))
            {
                fi.capture_Status = FingerImage.ImageCaptureStatus.INVALID_CALLBACK;
            }
            else
            {
                // A cancel left from an earlier scan would stop this one at once, so the flag is
                // cleared first.
                this._breakAsyncScan = false;
                if (!aSync)
                {
                    // A synchronous scan runs on the caller's thread and returns the final image.
                    return this._CaptureImageonBT(false, timeoutms, scanProgresscallback);
                } // if
                postbackThreadParams pt = new postbackThreadParams();
                pt.timeout = timeoutms;
                pt.callBack = scanProgresscallback;
                this._asyncScanThreadhwnd = new Thread(new ParameterizedThreadStart(this._asyncScanThread));
                // The caller gets CAPTURING_ASYNC at once while the scan runs on the new thread.
                this._asyncScanThreadhwnd.Start(pt);
                fi.capture_Status = FingerImage.ImageCaptureStatus.CAPTURING_ASYNC;
            } // if
            return fi;
        } // _getFingerScan

        /// <summary>
        /// Asks for the image until the device has the finger, then takes its four parts. While
        /// waiting it asks again every 100 ms until timeoutms or a cancel.
        /// </summary>
        private FingerImage _CaptureImageonBT([MarshalAs(UnmanagedType.U1)] bool aSync, int timeoutms, FingerscanProgress callback)
        {
            FingerImage fi = new FingerImage();
            Packet[] parts = new Packet[4];
            int start = Environment.TickCount;
            while (true)
            {
                // Each pass asks for the image again. The kind of reply decides whether this is
                // the whole image, a part, a status or an error.
                Packet packet = this._SendAndReceive(Constants.RENTERIX_GRABIMAGE, null);
                // Part replies use consecutive commands counted from
                // RENTERIX_GRABIMAGE_RESPONSE_P1, so P1 + 2 gives index 2. Other commands give an
                // index outside 0..3, and a missing reply gives -1.
                int part = (packet == null) ? -1 : (packet.command - Constants.RENTERIX_GRABIMAGE_RESPONSE_P1);
                if ((packet != null) && (packet.command == Constants.RENTERIX_GRABIMAGE_RESPONSE))
                {
                    // A single-packet reply holds the whole image, so captured and total bytes are
                    // both its length.
                    fi._putImage(packet.data);
                    fi.capturedBytes = fi.totalBytes = packet.realDataLen;
                    fi.capture_Status = FingerImage.ImageCaptureStatus.IMAGE_CAPTURED;
                    return fi;
                }
                else if ((part >= 0) && (part < 4))
                {
                    parts[part] = packet;
                    // capturedBytes grows by each part's length, for the progress report.
                    fi.capturedBytes += packet.realDataLen;
                    if (part == 3)
                    {
                        // The fourth part ends the capture, and all four parts go to
                        // _FinishImageCapturing.
                        return this._FinishImageCapturing(fi, parts[0], parts[1], parts[2], parts[3], callback, (byte)(aSync ? 1 : 0));
                    } // if
                }
                else if ((packet == null) || (packet.command != Constants.RENTERIX_GRABIMAGE_RESPONSE_FD))
                {
                    fi.capture_Status = FingerImage.ImageCaptureStatus.ERROR_UNKNOWN;
                    return fi;
                }
                else
                {
                    // The first data byte is the device's status, cast straight to
                    // ImageCaptureStatus.
                    fi.capture_Status = (FingerImage.ImageCaptureStatus)packet.data[0];
                    if (fi.capture_Status == FingerImage.ImageCaptureStatus.COMPRESSING_WSQ)
                    {
                        // This status carries the image size in the four bytes after it, which the
                        // progress report shows as totalBytes.
                        fi.totalBytes = BitConverter.ToInt32(packet.data, 1);
                    }
                    else if ((fi.capture_Status == FingerImage.ImageCaptureStatus.SENSOR_NO_POWER) ||
                        (fi.capture_Status == FingerImage.ImageCaptureStatus.GRABIMAGE_FAILED))
                    {
                        // An unpowered sensor or a failed grab ends the scan with that status.
                        return fi;
                    }
                    else if (this._breakAsyncScan)
                    {
                        // A cancel is seen only between status replies, not while the parts
                        // arrive.
                        fi.capture_Status = FingerImage.ImageCaptureStatus.USER_CANCELED_CAPTURE;
                        return fi;
                    }
                    else if ((Environment.TickCount - start) >= timeoutms)
                    {
                        // The timeout counts from the first request. With 10000 ms, the device is
                        // asked about every 100 ms plus reply time until the 10 seconds pass.
                        fi.capture_Status = FingerImage.ImageCaptureStatus.FINGERIMAGE_TIMEDOUT;
                        return fi;
                    }
                    else
                    {
                        Utils.Sleep(100);
                    } // if
                } // if
                // Parts and COMPRESSING_WSQ reach this point without a sleep, and
                // _CallbackIfRequired gets the scan state after each pass.
                this._CallbackIfRequired(aSync, fi, callback);
            } // while
        } // _CaptureImageonBT

        /// <summary>
        /// Closes the session, or shuts the scanner down, then closes the link.
        /// </summary>
        private unsafe void _disconnect([MarshalAs(UnmanagedType.U1)] bool shutdownDevice)
        {
            // A second call, or a call after a drop, does nothing.
            if (!this._isConnected)
            {
                return;
            } // if
            // Cleared first, so the reader thread takes the closed link as asked for.
            this._isConnected = false;
            // The reply is awaited for up to 5 seconds. Its outcome is not checked, and the link
            // is closed either way.
            this._SendCommand(shutdownDevice ? Constants.RENTERIX_SHUTDOWN : Constants.RENTERIX_CLOSESEESION, null);
            this._devIO->Close();
        } // _disconnect

        private unsafe void ReleaseResources()
        {
            // The asynchronous scan is canceled before the link is closed and freed.
            this._cancelAsyncScan();
            lock (this._instance_lock)
            {
                this._disconnect(false);
                // The unmanaged link and property block are freed only under _instance_lock, which
                // a reconnect in _ConnectionDropped also holds. Nulling the pointers marks them as
                // gone.
                Marshal.FreeHGlobal((IntPtr)this._devIO);
                Marshal.FreeHGlobal((IntPtr)this._gp_propertyblockData);
                this._devIO = null;
                this._gp_propertyblockData = null;
            }
        } // ReleaseResources
    } // RenterixDevice
} // Renterix_SDK
