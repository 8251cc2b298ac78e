/// <summary>
/// Holds the numeric codes shared by the packet code: the two header sizes, the request command
/// codes, the response command codes a reply may carry, the error-status codes and the expected
/// total lengths of some replies. Packet.CreatePacket and DataPacket.getPacket lay out and read
/// packets using the 16- and 20-byte header sizes. DataPacket.IsValidResponse accepts an incoming
/// command only when it matches one of the response codes. The fields are static, so every user
/// reads the same values.
/// </summary>
internal class Constants
{
    public Constants()
    {
    }

    /// <summary>
    /// The 16 bytes are command, sequence number, two reserved bytes, total length, data length and
    /// session ID. The 20-byte form adds a 32-bit CRC of the data and is used only when a packet
    /// carries data.
    /// </summary>
    internal static byte RENTERIX_PACKET_HEADER_SIZE_WITHOUTCRC = 16;
    internal static byte RENTERIX_PACKET_HEADER_SIZE_WITHCRC = 20;

    // Request commands
    internal static byte RENTERIX_SETPWD = 6;
    internal static byte RENTERIX_CLRPWD = 7;
    internal static byte RENTERIX_OPENSEESION = 8;
    internal static byte RENTERIX_CLOSESEESION = 9;
    internal static byte RENTERIX_AREYOUALIVE = 16;
    internal static byte RENTERIX_SHUTDOWN = 20;
    internal static byte RENTERIX_OPEN_SENSOR = 24;
    internal static byte RENTERIX_CLOSE_SENSOR = 25;
    internal static byte RENTERIX_GET_DEVICE_PROPERTIES = 17;
    internal static byte RENTERIX_SET_DEVICE_PROPERTIES = 18;
    internal static byte RENTERIX_START_SENSOR_PWR = 37;
    internal static byte RENTERIX_CLOSE_SENSOR_PWR = 38;
    internal static byte RENTERIX_GET_MACADDRESS = 19;
    internal static byte RENTERIX_GRABIMAGE = 21;
    internal static byte RENTERIX_GET_DEVICE_SN = 22;
    internal static byte RENTERIX_GET_BATTERY_VOLTAGE = 23;
    internal static byte RENTERIX_BLUPGRADESTART = 32;
    internal static byte RENTERIX_BLUPGRADENEXT = 33;
    internal static byte RENTERIX_BLUPGRADELAST = 34;
    internal static byte RENTERIX_SYSTEM_RESET = 35;

    //Device response commands
    internal static byte RENTERIX_OPENSESSION_RESPONSE = 0x50;
    internal static byte RENTERIX_GET_DEVICE_PROPERTIES_RESPONSE = 0x54;
    internal static byte RENTERIX_GET_DEVICE_SN_RESPONSE = 0x55;
    internal static byte RENTERIX_GET_BATTERY_VOLTAGE_RESPONSE = 0x56;
    internal static byte RENTERIX_GET_DEVICE_MAC_RESPONSE = 0x58;
    internal static byte RENTERIX_ERROR_PACKET = 0xFD;
    internal static byte RENTERIX_GRABIMAGE_RESPONSE = 0x30;
    internal static byte RENTERIX_GRABIMAGE_RESPONSE_FD = 0x31;
    internal static byte RENTERIX_GRABIMAGE_RESPONSE_P1 = 0x32;
    internal static byte RENTERIX_GRABIMAGE_RESPONSE_P2 = 0x33;
    internal static byte RENTERIX_GRABIMAGE_RESPONSE_P3 = 0x34;
    internal static byte RENTERIX_GRABIMAGE_RESPONSE_P4 = 0x35;

    /// <summary>
    /// 20 + 160*9*64 = 92180 bytes; the 92160 data bytes equal the 256 x 360 pixel count of a
    /// FingerImage.
    /// </summary>
    internal static int RENTERIX_IMAGE_DATA_LEN = RENTERIX_PACKET_HEADER_SIZE_WITHCRC + (160 * 9 * 64);

    //Error commands
    internal static byte RENTERIX_ERROR_SUCCESS = 0x90;
    internal static byte RENTERIX_ERROR_INVALID_ARGUMENT = 0x91;
    internal static byte RENTERIX_ERROR_INVALID_COMMAND = 0x92;
    internal static byte RENTERIX_ERROR_INITSENSOR = 0x93;
    internal static byte RENTERIX_INVALID_SESSION = 0x94;
    internal static byte RENTERIX_INVALID_PASSWORD = 0x95;
    internal static byte RENTERIX_SESSION_ALREADY_EXISTS = 0x96;
    internal static byte RENTERIX_PASSWORD_ALREADYSET = 0x97;
    internal static byte RENTERIX_PASSWORD_INVALIDLEN = 0x98;

    /// <summary>
    /// A 20-byte header plus one data byte, 21 bytes in total.
    /// </summary>
    internal static int RENTERIX_ERRORPACKET_DATA_LEN = RENTERIX_PACKET_HEADER_SIZE_WITHCRC + 1;
    /// <summary>
    /// 20 + 4 = 24, which fits in a byte, so the cast loses nothing.
    /// </summary>
    internal static byte RENTERIX_DEVICE_OPENSEESION_DATA_LEN = (byte)(Constants.RENTERIX_PACKET_HEADER_SIZE_WITHCRC + 4);
    /// <summary>
    /// 20 + 256 = 276 bytes.
    /// </summary>
    internal static int RENTERIX_DEVICE_PROPERTIES_RESPONSEDATA_LEN = RENTERIX_PACKET_HEADER_SIZE_WITHCRC + 256;
}
