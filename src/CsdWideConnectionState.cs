namespace Syvatia.Plugin
{
    internal enum CsdWideConnectionState
    {
        /// <summary>
        /// Values are numbered explicitly, so reordering members does not change them.
        /// </summary>
        Disconnected = 0,
        Connecting = 1,
        Connected = 2,
        ConnectionError = 3,
    }
}
