using System;

/// <summary>
/// The link to the scanner: the RFCOMM socket handle. RenterixDevice keeps it in unmanaged memory.
/// </summary>
internal struct DeviceIO
{
    public IntPtr socket;

    internal bool Open(ulong btAddress)
    {
        this.socket = Utils.socket();
        if (Utils.connect(this.socket, btAddress) == 0)
            return true;
        this.Close();
        return false;
    }

    /// <summary>
    /// Returns the byte count, or 0 or less once the link is closed.
    /// </summary>
    internal int Read(byte[] buffer)
    {
        return Utils.recv(this.socket, buffer, buffer.Length, 0);
    }

    internal bool Write(byte[] buffer)
    {
        return Utils.send(this.socket, buffer, buffer.Length, 0) == buffer.Length;
    }

    internal void Close()
    {
        Utils.closesocket(this.socket);
        this.socket = IntPtr.Zero;
    }
}
