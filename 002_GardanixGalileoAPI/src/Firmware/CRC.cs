namespace Gardanix.Galileo.API.Firmware
{
    /// <summary>
    /// The CRC the firmware verification mode CRC uses: CRC-16/CCITT (polynomial 0x1021, initial
    /// value 0xFFFF, no reflection).
    /// </summary>
    public static class CRC
    {
        public static ushort ComputeCRC16(byte[] data)
        {
            ushort crc = 0xFFFF;
            foreach (var b in data)
            {
                crc ^= (ushort)(b << 8);
                for (int i = 0; i < 8; i++)
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
            return crc;
        }
    }
}
