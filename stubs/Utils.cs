// Stand-in for the Windows calls the SDK makes: kernel32 (Sleep, CloseHandle), the Bluetooth API's
// radio and device look-ups, and Winsock's RFCOMM socket. Each member is named after the call it
// replaces. Handles index a table of objects; the radio and the scanners are ScannerStandIn's, and
// the socket is a loopback TCP connection to the scanner stand-in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

internal unsafe struct _BLUETOOTH_DEVICE_INFO
{
    public ulong Address;
    public int fRemembered;
    public fixed char szName[248];
}

internal unsafe struct _BLUETOOTH_RADIO_INFO
{
    public ulong address;
    public fixed char szName[248];
    public uint ulClassofDevice;
    public ushort manufacturer;
}

internal static unsafe class Utils
{
    internal const int SOCKET_ERROR = -1;
    private static Dictionary<long, object> _handles = new Dictionary<long, object>();
    private static long _lastHandle;

    private static void* _NewHandle(object target)
    {
        lock (_handles)
        {
            _handles.Add(++_lastHandle, target);
            return (void*)_lastHandle;
        }
    }

    private static object _Target(void* handle)
    {
        lock (_handles)
        {
            object target;
            _handles.TryGetValue((long)handle, out target);
            return target;
        }
    }

    internal static void Sleep(int milliseconds)
    {
        Thread.Sleep(milliseconds);
    }

    internal static bool CloseHandle(void* handle)
    {
        lock (_handles)
        {
            return _handles.Remove((long)handle);
        }
    }

    // A find handle holds the enumerator of what is left to return.
    private static object _FindNext(void* hFind)
    {
        IEnumerator found = _Target(hFind) as IEnumerator;
        return (found != null && found.MoveNext()) ? found.Current : null;
    }

    private static void _CopyName(string name, char* szName)
    {
        for (int i = 0; i < name.Length; i++)
            szName[i] = name[i];
        szName[name.Length] = '\0';
    }

    internal static void* BluetoothFindFirstRadio(void** phRadio)
    {
        // Always yields exactly one radio, whatever is attached, unlike Windows, which enumerates
        // each local radio and returns null when there is none.
        void* hFind = _NewHandle(new string[] { ScannerStandIn.RADIO_NAME }.GetEnumerator());
        if (BluetoothFindNextRadio(hFind, phRadio))
            return hFind;
        CloseHandle(hFind);
        return null;
    }

    internal static bool BluetoothFindNextRadio(void* hFind, void** phRadio)
    {
        object radio = _FindNext(hFind);
        *phRadio = (radio == null) ? null : _NewHandle(radio);
        return radio != null;
    }

    internal static bool BluetoothFindRadioClose(void* hFind)
    {
        return CloseHandle(hFind);
    }

    internal static int BluetoothGetRadioInfo(void* hRadio, _BLUETOOTH_RADIO_INFO* pRadioInfo)
    {
        string name = _Target(hRadio) as string;
        if (name == null)
            return 6; // ERROR_INVALID_HANDLE
        pRadioInfo->address = ScannerStandIn.RADIO_ADDRESS;
        _CopyName(name, pRadioInfo->szName);
        // The class of device and manufacturer are fixed values here, unlike Windows, which
        // reports those of the actual radio.
        pRadioInfo->ulClassofDevice = 0x10010C;
        pRadioInfo->manufacturer = 15;
        return 0;
    }

    /// <summary>
    /// With fIssueInquiry the scanners in range are found, else the remembered ones; hRadio null
    /// searches every radio.
    /// </summary>
    internal static void* BluetoothFindFirstDevice(void* hRadio, bool fIssueInquiry, _BLUETOOTH_DEVICE_INFO* pbtdi)
    {
        List<ScannerStandIn> found = ScannerStandIn.Scanners.FindAll(
            scanner => fIssueInquiry ? scanner.InRange : scanner.Remembered);
        void* hFind = _NewHandle(found.GetEnumerator());
        if (BluetoothFindNextDevice(hFind, pbtdi))
            return hFind;
        CloseHandle(hFind);
        return null;
    }

    internal static bool BluetoothFindNextDevice(void* hFind, _BLUETOOTH_DEVICE_INFO* pbtdi)
    {
        ScannerStandIn scanner = _FindNext(hFind) as ScannerStandIn;
        if (scanner == null)
            return false;
        pbtdi->Address = scanner.Address;
        pbtdi->fRemembered = scanner.Remembered ? 1 : 0;
        _CopyName(scanner.Name, pbtdi->szName);
        return true;
    }

    internal static bool BluetoothFindDeviceClose(void* hFind)
    {
        return CloseHandle(hFind);
    }

    internal static IntPtr socket()
    {
        return (IntPtr)_NewHandle(new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp));
    }

    /// <summary>
    /// Takes the scanner's Bluetooth address in place of a SOCKADDR_BTH.
    /// </summary>
    internal static int connect(IntPtr s, ulong btAddr)
    {
        Socket link = _Target((void*)s) as Socket;
        ScannerStandIn scanner = ScannerStandIn.Scanners.Find(x => x.Address == btAddr && x.InRange);
        if (link == null || scanner == null)
            return SOCKET_ERROR;
        scanner.Accept(link);
        return 0;
    }

    internal static int send(IntPtr s, byte[] buf, int len, int flags)
    {
        try
        {
            // The flags argument is ignored and SocketFlags.None always passed, unlike Winsock
            // send, which honours the flags given.
            return ((Socket)_Target((void*)s)).Send(buf, len, SocketFlags.None);
        }
        catch (Exception)
        {
            return SOCKET_ERROR;
        }
    }

    internal static int recv(IntPtr s, byte[] buf, int len, int flags)
    {
        try
        {
            // As in send, flags are ignored here, unlike Winsock recv, which honours options such
            // as MSG_PEEK.
            return ((Socket)_Target((void*)s)).Receive(buf, len, SocketFlags.None);
        }
        catch (Exception)
        {
            return SOCKET_ERROR;
        }
    }

    internal static int closesocket(IntPtr s)
    {
        Socket link = _Target((void*)s) as Socket;
        if (link == null || !CloseHandle((void*)s))
            return SOCKET_ERROR;
        link.Close();
        return 0;
    }
}
