/// <summary>
/// Used by test through the static ComputeCRC method.
/// </summary>
internal class Crc
{
    public Crc()
    {
    } // Crc

    /// <summary>
    /// CRC-32: reflected, polynomial 0xEDB88320, initial value and final XOR 0xFFFFFFFF.
    /// </summary>
    public static uint ComputeCRC(byte[] data)
    {
        uint crc = 0xFFFFFFFF;
        for (int index = 0; index < data.Length; index++)
        {
            crc ^= data[index];
            for (int bit = 0; bit < 8; bit++)
            {
                crc = ((crc & 1) != 0) ? ((crc >> 1) ^ 0xEDB88320) : (crc >> 1);
            } // for
        } // for
        return crc ^ 0xFFFFFFFF;
    } // ComputeCRC
}
