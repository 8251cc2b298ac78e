// Stand-in for the scanners at the other end of the Bluetooth link: RENTERIX-0001 (paired) and
// RENTERIX-0002 (in range, not paired). Each answers the SDK's commands over a loopback TCP
// connection from its own property block, password and sensor state. Its finger is the 256 x 360
// gray file named by RENTERIX_STUB_FINGER, else a drawn ridge pattern. Tests take the finger away
// (FingerOnSensor), change the firmware (SetFirmware) or put it out of range (SetInRange).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Renterix_SDK;

internal unsafe class ScannerStandIn
{
    internal const string RADIO_NAME = "Stand-in radio";
    internal const ulong RADIO_ADDRESS = 0x00190E000001;
    internal static readonly List<ScannerStandIn> Scanners = new List<ScannerStandIn>
    {
        new ScannerStandIn("RENTERIX-0001", 0x00190E100001, true),
        new ScannerStandIn("RENTERIX-0002", 0x00190E100002, false)
    };

    internal readonly string Name;
    internal readonly ulong Address;
    internal readonly bool Remembered;
    internal bool InRange = true;
    internal bool FingerOnSensor = true;
    private byte[] _block = new byte[256];
    private string _password = "";
    private bool _sensorOn;
    private int _session;
    private int _grabStep;
    private byte[] _wsq;
    private Socket _link;

    private ScannerStandIn(string name, ulong address, bool remembered)
    {
        Name = name;
        Address = address;
        Remembered = remembered;
        fixed (byte* p = _block)
        {
            RENTERIX_DEVICE_PROPERTIES* block = (RENTERIX_DEVICE_PROPERTIES*)p;
            block->Signature = RENTERIX_DEVICE_PROPERTIES.SIGNATURE;
            block->ProductID = 1;
            block->BootloaderVersion0 = 1;
            block->DeviceIdleTimeOutSec = 300;
            block->DeviceConnectedTimeout = 600;
            block->BatteryCutOff_Percentage = 10;
            for (int i = 0; i < 16; i++)
                block->ProductSerialNumber[i] = (byte)(i < 12 ? address >> (i % 6 * 8) : 0xFF);
            for (int i = 0; i < 6; i++)
                block->MAC_Address[i] = (byte)(address >> ((5 - i) * 8));
            byte[] manufacturer = Encoding.ASCII.GetBytes("Renterix Biometric Solutions");
            for (int i = 0; i < manufacturer.Length; i++)
                block->manufacturerString[i] = manufacturer[i];
            block->AutoConnectBackAttemptCount = 3;
            block->AutoConnectBackFrequency = 2;
            block->stateOfCharge = 87.5f;
            block->Voltage = 3950;
            block->Temperature = 24.5f;
            block->batteryState = (byte)RENTERIX_BATERRYSTATES.BATTERY_DISCHARGING;
            block->powerSource = (byte)RENTERIX_PWRSOURCES.RENTERIX_BATTERY;
        }
        SetFirmware(2, 1);
    }

    internal void SetFirmware(byte major, byte minor)
    {
        _block[2] = major;
        _block[3] = minor;
    }

    /// <summary>
    /// Out of range, the link drops and connecting fails.
    /// </summary>
    internal void SetInRange(bool inRange)
    {
        InRange = inRange;
        if (!inRange && _link != null)
            _link.Close();
    }

    internal void Accept(Socket client)
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        client.Connect(listener.LocalEndpoint);
        Socket link = listener.AcceptSocket();
        listener.Stop();
        if (_link != null)
            _link.Close();
        _link = link;
        _session = 0;
        _sensorOn = false;
        _grabStep = 0;
        Thread thread = new Thread(() => _Serve(link));
        thread.IsBackground = true;
        thread.Start();
    }

    private static bool _Receive(Socket link, byte[] buffer)
    {
        int received = 0, count = 1;
        while (received < buffer.Length && count > 0)
        {
            count = link.Receive(buffer, received, buffer.Length - received, SocketFlags.None);
            received += count;
        }
        return received == buffer.Length;
    }

    private void _Serve(Socket link)
    {
        byte[] header = new byte[Constants.RENTERIX_PACKET_HEADER_SIZE_WITHOUTCRC];
        try
        {
            while (_Receive(link, header))
            {
                byte[] rest = new byte[BitConverter.ToInt32(header, 4) - header.Length];
                if (!_Receive(link, rest))
                    break;
                byte[] data = new byte[BitConverter.ToInt32(header, 8)];
                Buffer.BlockCopy(rest, rest.Length - data.Length, data, 0, data.Length);
                byte[] reply;
                byte replyCommand = _Answer(header[0], BitConverter.ToInt32(header, 12), data, out reply);
                byte packetNo;
                byte[] packet = Packet.CreatePacket(replyCommand, _session, reply, &packetNo);
                packet[1] = header[1]; // a reply echoes its request's sequence number
                link.Send(packet);
                if (header[0] == Constants.RENTERIX_SHUTDOWN)
                    break;
            }
        }
        catch (Exception)
        {
        }
        link.Close();
    }

    private byte _Answer(byte command, int session, byte[] data, out byte[] reply)
    {
        byte replyCommand = Constants.RENTERIX_ERROR_PACKET;
        reply = new byte[] { Constants.RENTERIX_ERROR_SUCCESS };
        string text = Encoding.ASCII.GetString(data);
        if (command != Constants.RENTERIX_GRABIMAGE)
            _grabStep = 0;
        if (command == Constants.RENTERIX_OPENSEESION)
        {
            if (_session != 0)
                reply[0] = Constants.RENTERIX_SESSION_ALREADY_EXISTS;
            else if (text != _password)
                reply[0] = Constants.RENTERIX_INVALID_PASSWORD;
            else
            {
                _session = new Random().Next(1, int.MaxValue);
                replyCommand = Constants.RENTERIX_OPENSESSION_RESPONSE;
                reply = BitConverter.GetBytes(_session);
            }
        }
        else if (_session == 0 || session != _session)
            reply[0] = Constants.RENTERIX_INVALID_SESSION;
        else if (command == Constants.RENTERIX_CLOSESEESION || command == Constants.RENTERIX_SHUTDOWN)
            _session = 0;
        else if (command == Constants.RENTERIX_SETPWD)
        {
            if (_password.Length > 0)
                reply[0] = Constants.RENTERIX_PASSWORD_ALREADYSET;
            else if (text.Length < 4 || text.Length > 16)
                reply[0] = Constants.RENTERIX_PASSWORD_INVALIDLEN;
            else
                _password = text;
        }
        else if (command == Constants.RENTERIX_CLRPWD)
        {
            if (text != _password)
                reply[0] = Constants.RENTERIX_INVALID_PASSWORD;
            else
                _password = "";
        }
        else if (command == Constants.RENTERIX_START_SENSOR_PWR || command == Constants.RENTERIX_CLOSE_SENSOR_PWR)
            _sensorOn = command == Constants.RENTERIX_START_SENSOR_PWR;
        else if (command == Constants.RENTERIX_GET_DEVICE_PROPERTIES)
        {
            fixed (byte* p = _block)
            {
                ((RENTERIX_DEVICE_PROPERTIES*)p)->isSensorPowered = (byte)(_sensorOn ? 1 : 0);
                ((RENTERIX_DEVICE_PROPERTIES*)p)->ConnectionPasswordEnabled = (byte)(_password.Length > 0 ? 1 : 0);
            }
            replyCommand = Constants.RENTERIX_GET_DEVICE_PROPERTIES_RESPONSE;
            reply = (byte[])_block.Clone();
        }
        else if (command == Constants.RENTERIX_SET_DEVICE_PROPERTIES)
        {
            if (data.Length == _block.Length)
                _block = data;
            else
                reply[0] = Constants.RENTERIX_ERROR_INVALID_ARGUMENT;
        }
        else if (command == Constants.RENTERIX_GRABIMAGE)
            replyCommand = _Grab(ref reply);
        else if (command != Constants.RENTERIX_AREYOUALIVE)
            reply[0] = Constants.RENTERIX_ERROR_INVALID_COMMAND;
        return replyCommand;
    }

    /// <summary>
    /// Says FINGER_NOT_ON_SENSOR once, then COMPRESSING_WSQ with the compressed length, then sends
    /// the compressed finger in four parts.
    /// </summary>
    private byte _Grab(ref byte[] reply)
    {
        reply[0] = (byte)FingerImage.ImageCaptureStatus.FINGER_NOT_ON_SENSOR;
        if (!_sensorOn)
            reply[0] = (byte)FingerImage.ImageCaptureStatus.SENSOR_NO_POWER;
        else if (_grabStep == 0 || !FingerOnSensor)
            _grabStep = 1;
        else if (_grabStep == 1)
        {
            _wsq = WsqCodec.Encode(_Finger());
            reply = new byte[5];
            reply[0] = (byte)FingerImage.ImageCaptureStatus.COMPRESSING_WSQ;
            BitConverter.GetBytes(_wsq.Length).CopyTo(reply, 1);
            _grabStep = 2;
        }
        else
        {
            int part = _grabStep - 2;
            int partSize = (_wsq.Length + 3) / 4;
            reply = new byte[Math.Min(partSize, _wsq.Length - (part * partSize))];
            Buffer.BlockCopy(_wsq, part * partSize, reply, 0, reply.Length);
            _grabStep = (part == 3) ? 0 : _grabStep + 1;
            return (byte)(Constants.RENTERIX_GRABIMAGE_RESPONSE_P1 + part);
        }
        return Constants.RENTERIX_GRABIMAGE_RESPONSE_FD;
    }

    private static byte[] _Finger()
    {
        string path = Environment.GetEnvironmentVariable("RENTERIX_STUB_FINGER");
        if (!string.IsNullOrEmpty(path))
            return File.ReadAllBytes(path);
        // A whorl of ridges inside an oval, white around it.
        byte[] pixels = new byte[256 * 360];
        for (int y = 0; y < 360; y++)
        {
            for (int x = 0; x < 256; x++)
            {
                double dx = (x - 128) / 110.0, dy = (y - 180) / 160.0;
                double ridge = Math.Sin((Math.Sqrt((dx * dx) + (dy * dy * 0.7)) * 60) + (Math.Atan2(dy, dx) * 2));
                pixels[(y * 256) + x] = (byte)(((dx * dx) + (dy * dy) > 1) ? 255 : 130 + (ridge * 110));
            }
        }
        return pixels;
    }
}
