/*
 * Reassembles reply packets from received bytes. DataBuffer is a fixed-capacity byte store that
 * appends at its end and removes from its front under a lock. DataPacket.getPacket peeks at the
 * first 16 bytes and checks the sequence number, the command and the lengths. It waits until the
 * whole packet has arrived, then removes it, checks the CRC and returns a Packet. A failed
 * sequence, command or length check discards everything buffered.
 */
using System;
using System.Runtime.InteropServices;
using msclr;

internal class DataBuffer
{
    private byte[] dBuffer;
    private int position;
    private object mylock;

    /// <summary>
    /// The capacity is fixed; put never grows the array, so appending past maxSize makes BlockCopy
    /// throw.
    /// </summary>
    public DataBuffer(int maxSize)
    {
        this.dBuffer = new byte[maxSize];
        this.mylock = new object();
        this.position = 0;
    }
    
    [return: MarshalAs(UnmanagedType.U1)]
    public bool hasData()
    {
        return (this.position > 0);
    }

    /// <summary>
    /// Discards all held bytes by moving the write position; the array contents are not cleared.
    /// </summary>
    public void reset()
    {
        this.position = 0;
    }

    public int getPosition()
    {
        return this.position;
    }

    public void put(byte[] buffer, int startfromOffset, int length)
    {
        using (@lock l = new @lock(this.mylock))
        {
            Buffer.BlockCopy(buffer, startfromOffset, this.dBuffer, this.position, length);
            this.position += length;
        }
    }

    public void put(byte[] buffer, int length)
    {
        using (@lock l = new @lock(this.mylock))
        {
            Buffer.BlockCopy(buffer, 0, this.dBuffer, this.position, length);
            this.position += length;
        }
    }

    /// <summary>
    /// Takes up to maxLength bytes from the front and shifts the rest down. Example: with 30 bytes
    /// held, get(24) returns 24 bytes and leaves 6 at index 0.
    /// </summary>
    public byte[] get(int maxLength)
    {
        int cnt;

        if (maxLength <= 0)
            return null;

        cnt = Math.Min(maxLength, this.position);
        byte[] data = new byte[cnt];
        using (@lock l2 = new @lock(this.mylock))
        {
            Buffer.BlockCopy(this.dBuffer, 0, data, 0, cnt);
            int oldlen = this.position;
            if (cnt < oldlen)
            {
                Buffer.BlockCopy(this.dBuffer, cnt, this.dBuffer, 0, oldlen - cnt);
            }
            this.position -= cnt;
        }
        return data;
    }

    /// <summary>
    /// Copies like get but leaves the bytes and the position unchanged.
    /// </summary>
    public byte[] peek(int maxLength)
    {
        int cnt = Math.Min(maxLength, this.position);
        byte[] data = new byte[cnt];

        using (@lock l2 = new @lock(this.mylock))
        {
            Buffer.BlockCopy(this.dBuffer, 0, data, 0, cnt);
        }
        
        return data;
    }
}

internal class DataPacket
{
    public static Packet getPacket(DataBuffer dBuffer, byte packetSeq)
    {
        int readLength = Constants.RENTERIX_PACKET_HEADER_SIZE_WITHOUTCRC;
       
        // A complete 16-byte header must be buffered before any field can be read.
        if (!dBuffer.hasData() || dBuffer.getPosition() < readLength)
        {
            return null;
        }

        byte[] peekdata = dBuffer.peek(readLength);

        byte cmd = peekdata[0];
        byte seqNo = peekdata[1];
        // A reply must carry the number CreatePacket stamped on the request; a mismatch drops all
        // buffered bytes.
        if (seqNo != packetSeq)
        {
            dBuffer.reset();
            return null;
        }

        if (!IsValidResponse(cmd))
        {
            dBuffer.reset();
            return null;
        }

        // Little-endian decode. Example: bytes 4..7 = 0x18,0,0,0 give 24. A top byte of 0x80 or
        // more wraps the int negative, and the checks below reject that.
        int totalLength = (((peekdata[7] * 256) + peekdata[6]) * 256 + peekdata[5]) * 256 + peekdata[4];
        int realDataLength = (((peekdata[11] * 256) + peekdata[10]) * 256 + peekdata[9]) * 256 + peekdata[8];
        int sessionID = (((peekdata[15] * 256) + peekdata[14]) * 256 + peekdata[13]) * 256 + peekdata[12];

        // The packet must hold at least its header, and declared data must fit after the 20-byte
        // header.
        if ((totalLength < readLength) || (realDataLength < 0) ||
            ((realDataLength > 0) && (realDataLength > totalLength - Constants.RENTERIX_PACKET_HEADER_SIZE_WITHCRC)))
        {
            dBuffer.reset();
            return null;
        }

        // The packet is incomplete: return null but keep the bytes so a later call can finish it.
        if (totalLength > dBuffer.getPosition())
        {
            return null;
        }

        // Removes exactly one packet from the front of the buffer.
        byte[] data = dBuffer.get(totalLength);
        Packet p = new Packet();
        p.command = cmd;
        p.SeqNo = seqNo;
        p.totalLength = totalLength;
        p.realDataLen = realDataLength;
        p.SessionID = sessionID;
        if (realDataLength > 0)
        {
            p.dataCRC = (((data[19] * 256) + data[18]) * 256 + data[17]) * 256 + data[16];
            byte[] pdata = new byte[realDataLength];
            p.data = pdata;
            Buffer.BlockCopy(data, Constants.RENTERIX_PACKET_HEADER_SIZE_WITHCRC, pdata, 0, realDataLength);
            // On a CRC mismatch the packet is already removed and null is returned without a
            // reset, so bytes after it remain.
            if (p.dataCRC != (int)Crc.ComputeCRC(pdata))
                return null;
        }
        else
        {
            p.dataCRC = 0;
            p.data = null;
        }

        // Any bytes that arrived after this packet are discarded.
        dBuffer.reset();

        return p;
    }

    /// <summary>
    /// Accepts only reply command codes; request codes and the error-status codes fail.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    static bool IsValidResponse(byte cmd)
    {
        return (cmd == Constants.RENTERIX_GET_DEVICE_PROPERTIES_RESPONSE || 
            cmd == Constants.RENTERIX_GET_DEVICE_SN_RESPONSE ||
            cmd == Constants.RENTERIX_GET_BATTERY_VOLTAGE_RESPONSE ||
            cmd == Constants.RENTERIX_GET_DEVICE_MAC_RESPONSE ||
            cmd == Constants.RENTERIX_ERROR_PACKET || cmd == Constants.RENTERIX_GRABIMAGE_RESPONSE
            || cmd == Constants.RENTERIX_GRABIMAGE_RESPONSE_FD 
            || cmd == Constants.RENTERIX_GRABIMAGE_RESPONSE_P1
            || cmd == Constants.RENTERIX_GRABIMAGE_RESPONSE_P2 || cmd == Constants.RENTERIX_GRABIMAGE_RESPONSE_P3 || cmd == Constants.RENTERIX_GRABIMAGE_RESPONSE_P4 ||
            cmd == Constants.RENTERIX_OPENSESSION_RESPONSE);
    }
}
