// Stand-in for the WSQ codec, which no served package provides: its bytes are not WSQ but the
// pixels deflated, and they decode back to exactly the same pixels.
using System.IO;
using System.IO.Compression;

internal static class WsqCodec
{
    internal static byte[] Encode(byte[] pixels)
    {
        MemoryStream output = new MemoryStream();
        using (DeflateStream deflate = new DeflateStream(output, CompressionMode.Compress))
        {
            deflate.Write(pixels, 0, pixels.Length);
        }
        return output.ToArray();
    }

    internal static byte[] Decode(byte[] data)
    {
        MemoryStream output = new MemoryStream();
        using (DeflateStream inflate = new DeflateStream(new MemoryStream(data), CompressionMode.Decompress))
        {
            inflate.CopyTo(output);
        }
        return output.ToArray();
    }
}
