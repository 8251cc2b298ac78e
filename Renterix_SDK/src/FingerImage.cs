/*
 * Holds one fingerprint as 256 x 360 8-bit grayscale pixels and hands it out as raw bytes,
 * WSQ-compressed bytes or a GDI+ Bitmap. Other SDK code fills it with _putImage for raw pixels or
 * with _putWSQImage, which stores the WSQ bytes and decodes them into the pixel array. Either call
 * sets the validity flag, and the data getters return null while it is false. The WSQ bytes are
 * cached, so once stored or encoded the same array is returned again. capture_Status starts as
 * ERROR_UNKNOWN until other code sets it.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;

using System.Security;
using System.Runtime.ConstrainedExecution;

public class FingerImage
{
    public enum ImageCaptureStatus : byte
    {
        FINGER_REMOVE = 0x46,
        FINGER_MOVE = 0x45,
        FINGER_HARDER = 0x44,
        FINGER_MOVERIGHT = 0x43,
        FINGER_MOVELEFT = 0x42,
        FINGER_MOVEDOWN = 0x41,
        FINGER_MOVEUP = 0x40,
        COMPRESSING_WSQ = 0x69,
        USER_CANCELED_CAPTURE = 0x67,
        ALREADY_CAPTURING = 0x66,
        INVALID_CALLBACK = 0x64,
        CAPTURING_ASYNC = 0x61,
        FINGERIMAGE_TIMEDOUT = 0x65,
        ERROR_UNKNOWN = 0x63,
        IMAGE_CAPTURED = 0x62,
        FINGER_NOT_ON_SENSOR = 0x5A,
        SENSOR_NO_POWER = 0x5C,
        GRABIMAGE_FAILED = 0x5B

    };

    /// <summary>
    /// All instances share this size; the pixel array is allocated as 360 * 256 = 92160 bytes.
    /// </summary>
    private static int _ImageWidth = 256;
    private static int _ImageHeight = 360;
    public ImageCaptureStatus capture_Status;

    public int capturedBytes;
    public int totalBytes;
    private byte[] _mImageData;
    
    private byte[] _wsqImagedata;
    private bool _m_isValidImage;

    /// <summary>
    /// Returns the internal array itself, so changes made by the caller alter this image.
    /// </summary>
    public byte[] getGrayScaleImageData()
    {
        if (_m_isValidImage == false)
            return null;

        if (_mImageData != null)
            return _mImageData;

        return null;
    }

    public byte[] getWSQImageData()
    {
        if (_m_isValidImage == false)
            return null;

        if (_wsqImagedata != null)
            return _wsqImagedata;

        byte[] imageData;

        // Encoding happens only on the first request after raw pixels are stored; the result is
        // cached and later calls return that same array.
        imageData = wsqInterface.EncodeWSQ(this._mImageData, _ImageWidth, _ImageHeight, 8, 500, 2.25f);
        _wsqImagedata = imageData;
        return imageData;
    }

    public int getImageWidth()
    {
        return _ImageWidth;
    }
    public int getImageHeight()
    {
        return _ImageHeight;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public bool isValidImage()
    {
        return _m_isValidImage;
    }

    /// <summary>
    /// Builds a new Bitmap on every call; any exception during creation yields null.
    /// </summary>
    public Bitmap getBitmapImage()
    {
        Bitmap bmp = null;
        try
        {
            if (_m_isValidImage == false)
                return null;

            bmp = _CreateBitmapfromRawPixeldata(_mImageData, _ImageWidth, _ImageHeight);
            return bmp;
        }
        catch (Exception x)
        {
            return null;
        }
    }
	
    internal FingerImage() //internal constructor
    {
        _mImageData = new byte[_ImageHeight * _ImageWidth];
        _wsqImagedata = null;
        _m_isValidImage = false;
        capture_Status = ImageCaptureStatus.ERROR_UNKNOWN;
    }

    internal void _putImage(byte[] buffer)
    {
        try
        {
            // A buffer longer than 92160 bytes makes BlockCopy throw; the exception is swallowed
            // and the validity flag keeps its previous value. A shorter buffer overwrites only the
            // leading pixels.
            Buffer.BlockCopy(buffer, 0, _mImageData, 0, buffer.Length);
            _m_isValidImage = true;
        }
        catch (Exception x)
        {
        }
    }

    internal void _putWSQImage(byte[] buffer)
    {
        try
        {
            // The array is allocated again whenever the buffer's length differs from it.
            if(this._wsqImagedata == null || this._wsqImagedata.Length != buffer.Length)
            {
                this._wsqImagedata = new byte[buffer.Length];
            }
            Buffer.BlockCopy(buffer, 0, this._wsqImagedata, 0, buffer.Length);
            byte[] rawdata = wsqInterface.DecodeWSQ(this._wsqImagedata);
            // Decoded pixels are copied over the start of the pixel array; a decoded result longer
            // than 92160 bytes throws, and that exception is swallowed.
            if(rawdata != null)
                Buffer.BlockCopy(rawdata, 0, _mImageData, 0, rawdata.Length);
            // The image is valid only when decoding gave its pixels.
            _m_isValidImage = (rawdata != null);
        }
        catch (Exception x)
        {
        }
    }
    
    private Bitmap _CreateBitmapfromRawPixeldata(byte[] pixeldata, int width, int height)
    {
        int i;
        // An 8bpp indexed format stores one byte per pixel as an index into the palette.
        Bitmap bmp = new Bitmap(width, height, PixelFormat.Format8bppIndexed);
        ColorPalette pal = bmp.Palette;

        Rectangle rect = new Rectangle(0, 0, width, height);
        // Get the address of the first line.
        BitmapData bmpData =
        bmp.LockBits(rect, ImageLockMode.ReadWrite,
        bmp.PixelFormat);
        // One block copy of width*height bytes needs the rows to lie back to back; a 256-byte row
        // already meets GDI+'s 4-byte stride alignment, so no padding comes between rows.
        IntPtr ptr = bmpData.Scan0;

        // Copy the pixel values from the array to the bitmap.
        Marshal.Copy(pixeldata, 0, ptr, width * height);

        // Unlock the bits.
        bmp.UnlockBits(bmpData);

        // Entry i becomes gray (i,i,i), so each pixel byte is its own brightness. Bitmap.Palette
        // returns a copy, so it must be assigned back below.
        for (i = 0; i < 256; i++)
            pal.Entries[i] = Color.FromArgb(i, i, i);

        bmp.Palette = pal;

        return bmp;
    }



}
