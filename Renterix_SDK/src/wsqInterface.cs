/// <summary>
/// Passes WSQ encoding and decoding on to WsqCodec; EncodeWSQ hands over only the pixels and
/// ignores its other arguments.
/// </summary>
public class wsqInterface
{
    internal static byte[] EncodeWSQ(byte[] pixels, int width, int height, int depth, int ppi, float bitrate)
    {
        return WsqCodec.Encode(pixels);
    }

    internal static byte[] DecodeWSQ(byte[] wsqData)
    {
        return WsqCodec.Decode(wsqData);
    }
}
