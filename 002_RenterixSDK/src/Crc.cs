/// <summary>
/// Used by test through the static ComputeCRC method.
/// </summary>
internal class Crc
{
    public Crc()
    {
    } // Crc
}
