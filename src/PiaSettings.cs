public static class PiaSettings
{
    public const int PIA_BUFFER_SIZE = 1024 * 1024 * 10; // buffer size [Byte] //Make bigger for our case
    /// <summary>
    /// Total memory must cover this plus 1024: 1024 * 1073 = 1,098,752 bytes against 51,200 + 1,024
    /// = 52,224.
    /// </summary>
    public const int PIA_EMERGENCY_MEM_SIZE = 1024 * 50; // minimum memory size for emergency send [Byte]
    // must be set EMERGENCY_MEM_SIZE + 1024[default] or more
    public const int PIA_TOTAL_MEM_SIZE = 1024 * 1073; // total available memory size [Byte]

    public const int PIA_MAX_STATIONS = 4; // maximum stations

    public const int PIA_SEND_BUFFER_NUM = 64; // buffer count of send buffer
    public const int PIA_RECEIVE_BUFFER_NUM = 64; // buffer count of receive buffer

    public const int PIA_UNRELIABLE_CHANNEL_NUM = 1; // The number of unreliable channels
    public const int PIA_RELIABLE_CHANNEL_NUM = 2; // reliable channel number

    public const int PIA_RELAY_ROUTE_MAX = 10; // Maximum number of relay routes
    public const int PIA_RELAY_RTT_MAX = 400; // RTT maximum value for relay communication [millisecond]

    /// <summary>
    /// This allows 20 keep-alive intervals: 10,000 ms / 500 ms.
    /// </summary>
    public const int PIA_SILENCE_TIME_MAX = 10 * 1000; // Silence time before timeout for connection to disconnect [ms]
    public const int PIA_KEEP_ALIVE_INTERVAL = 500; // Keep-alive system signal transmission interval [ms]
}
