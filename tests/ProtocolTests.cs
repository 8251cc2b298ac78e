/*
 * Tests the packet layer. It checks the header and CRC that Packet.CreatePacket writes, which
 * buffered bytes DataPacket.getPacket discards, keeps or returns, and how DataBuffer.get and peek
 * consume bytes.
 */
using System;
using System.Linq;
using System.Text;
using Xunit;

public unsafe class ProtocolTests
{
    /// <summary>
    /// Builds a packet with session 7, then overwrites byte 1 (the sequence number), so getPacket
    /// can be tested against a sequence the caller picks.
    /// </summary>
    private static byte[] Reply(byte command, byte seq, byte[] data)
    {
        byte packetNo;
        byte[] packet = Packet.CreatePacket(command, 7, data, &packetNo);
        packet[1] = seq;
        return packet;
    }

    [Fact]
    public void PacketHeaderAndCrc()
    {
        byte[] data = Encoding.ASCII.GetBytes("123456789");
        // "123456789" is the standard CRC-32 check input, and 0xCBF43926 is its well-known check
        // value.
        Assert.Equal(0xCBF43926u, Crc.ComputeCRC(data));
        byte packetNo;
        byte[] packet = Packet.CreatePacket(Constants.RENTERIX_SETPWD, 0x01020304, data, &packetNo);
        // Traced layout: command 6, packetNo, two zero bytes, total length 29 (16 header + 4 CRC +
        // 9 data), data length 9, session little-endian, then the data's CRC little-endian ahead
        // of the data itself.
        Assert.Equal(new byte[] { 6, packetNo, 0, 0, 29, 0, 0, 0, 9, 0, 0, 0, 4, 3, 2, 1, 0x26, 0x39, 0xF4, 0xCB }, packet.Take(20));
        // With no data the packet is the bare 16-byte header, with no CRC field.
        Assert.Equal(16, Packet.CreatePacket(Constants.RENTERIX_AREYOUALIVE, 0, null, &packetNo).Length);
    }

    [Fact]
    public void GetPacketDropsWrongSequenceCommandAndCrcAndWaitsForShortPacket()
    {
        DataBuffer buffer = new DataBuffer(1024);
        byte[] reply = Reply(Constants.RENTERIX_ERROR_PACKET, 5, new byte[] { 0x90 });
        buffer.put(reply, reply.Length);
        // A reply whose sequence is 5 is dropped when 4 is expected, and its bytes are consumed.
        Assert.Null(DataPacket.getPacket(buffer, 4));
        Assert.False(buffer.hasData());

        byte[] request = Reply(Constants.RENTERIX_SETPWD, 5, new byte[] { 1 });
        buffer.put(request, request.Length);
        // SETPWD is a request, not a reply, so it is dropped even with the right sequence.
        Assert.Null(DataPacket.getPacket(buffer, 5));
        Assert.False(buffer.hasData());

        byte[] shortHeader = Reply(Constants.RENTERIX_ERROR_PACKET, 5, null);
        // A claimed total length of 5, shorter than the header, makes getPacket discard the bytes.
        shortHeader[4] = 5;
        buffer.put(shortHeader, shortHeader.Length);
        Assert.Null(DataPacket.getPacket(buffer, 5));
        Assert.False(buffer.hasData());

        buffer.put(reply, reply.Length - 1);
        // All but the last byte gives null but keeps the bytes, so the packet parses once the last
        // byte arrives.
        Assert.Null(DataPacket.getPacket(buffer, 5));
        buffer.put(reply, reply.Length - 1, 1);
        Packet packet = DataPacket.getPacket(buffer, 5);
        Assert.Equal(new byte[] { 0x90 }, packet.data);
        Assert.Equal(7, packet.SessionID);

        // Byte 20 is the first data byte (16 header + 4 CRC), so changing it after the CRC was
        // computed makes the CRC check fail.
        reply[20] = 0x91;
        buffer.put(reply, reply.Length);
        Assert.Null(DataPacket.getPacket(buffer, 5));
    }

    [Fact]
    public void DataBufferGetAndPeek()
    {
        DataBuffer buffer = new DataBuffer(64);
        byte[] bytes = new byte[30];
        for (int i = 0; i < bytes.Length; i++)
            bytes[i] = (byte)i;
        buffer.put(bytes, bytes.Length);
        // peek does not consume: the position stays at 30 and the next get starts again from byte
        // 0.
        Assert.Equal(new byte[] { 0, 1 }, buffer.peek(2));
        Assert.Equal(30, buffer.getPosition());
        Assert.Equal(20, buffer.get(20).Length);
        Assert.Equal(new byte[] { 20, 21 }, buffer.get(2));
        // Asking for 100 bytes returns only the 8 that remain; once the buffer is drained, get(0)
        // gives null.
        Assert.Equal(8, buffer.get(100).Length);
        Assert.Null(buffer.get(0));
    }
}
