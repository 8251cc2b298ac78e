/*
 * Builds outgoing request packets and holds parsed incoming ones. CreatePacket writes a 16-byte
 * header, adds a 4-byte CRC and the payload when there is data, and passes out through packetno
 * the sequence number it stamped. DataPacket.getPacket later compares that number with the second
 * byte of a reply, and it fills the instance fields.
 */
using System;

internal unsafe class Packet
{
    //Message Structure 
    //------------------------------------------------------------------------
    // Command|PacketNO| res^2 | Total Length | DataLength | TerminalID | CRC
    // 1byte  | 1byte  | 2bytes|  4 bytes     |  4 bytes   |  4 bytes   | var
    
    private static byte PacketNumber;
    /// <summary>
    /// PacketNumber is static and shared by every call; being a byte, it wraps from 255 to 0.
    /// </summary>
    public static byte[] CreatePacket(byte command, int sessionID, byte[] data, byte* packetno)
    {
        byte[] packetbuffer;
        int dataLen;
        int totalLen;
        // Example: 4 data bytes give dataLen 4 and totalLen 24; null data gives a 16-byte packet
        // with no CRC field. A non-null empty array gives totalLen 20, with the CRC bytes left
        // zero.
        if (data != null)
        {
            dataLen = data.Length;
            totalLen = Constants.RENTERIX_PACKET_HEADER_SIZE_WITHCRC + dataLen;
        }
        else
        {
            dataLen = 0;
            totalLen = Constants.RENTERIX_PACKET_HEADER_SIZE_WITHOUTCRC;
        }
        packetbuffer = new byte[totalLen];
		*packetno = PacketNumber;
        packetbuffer.SetValue(command, 0);
        packetbuffer.SetValue(PacketNumber, 1);
        packetbuffer.SetValue((byte)0, 2);
        packetbuffer.SetValue((byte)0, 3);		//first 2 reserved bytes are zeroed
		// The number is copied out before this increment, so the caller learns the value actually
		// sent.
		PacketNumber++;
		
        // Multi-byte fields are written least significant byte first.
        packetbuffer.SetValue((byte)totalLen, 4);
        packetbuffer.SetValue((byte)(totalLen >> 8), 5);
        packetbuffer.SetValue((byte)(totalLen >> 16), 6);
        packetbuffer.SetValue((byte)(totalLen >> 24), 7);

        packetbuffer.SetValue((byte)dataLen, 8);
        packetbuffer.SetValue((byte)(dataLen >> 8), 9);
        packetbuffer.SetValue((byte)(dataLen >> 16), 10);
        packetbuffer.SetValue((byte)(dataLen >> 24), 11);

        packetbuffer.SetValue((byte)sessionID, 12);
        packetbuffer.SetValue((byte)(sessionID >> 8), 13);
        packetbuffer.SetValue((byte)(sessionID >> 16), 14);
        packetbuffer.SetValue((byte)(sessionID >> 24), 15);

        if (dataLen > 0)    //compute CRC if there is data to send
        {
            int dataCRC = (int)Crc.ComputeCRC(data);
            packetbuffer.SetValue((byte)dataCRC, 16);
            packetbuffer.SetValue((byte)(dataCRC >> 8), 17);
            packetbuffer.SetValue((byte)(dataCRC >> 16), 18);
            packetbuffer.SetValue((byte)(dataCRC >> 24), 19);
            Buffer.BlockCopy(data, 0, packetbuffer, Constants.RENTERIX_PACKET_HEADER_SIZE_WITHCRC, data.Length);
        }

        return packetbuffer;
    }

    public byte command;
    public byte SeqNo;
    
    public int SessionID;
    public int totalLength;
    public int realDataLen;
    
    public int dataCRC;
    public byte[] data;
}
