/*
 * Names the four connection states a device link can be in, numbered zero to three.
 */
namespace Syvatia.Plugin
{
    internal enum CsdWideConnectionState
    {
        Disconnected = 0,
        Connecting = 1,
        Connected = 2,
        ConnectionError = 3,
    }
}
