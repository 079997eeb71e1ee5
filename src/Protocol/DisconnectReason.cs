/*
 * Lists the two causes a connection can end with: local or remote.
 */
namespace Solrovia.Peripheral.Protocol
{
    public enum DisconnectReason
    {
        LocalDisconnect = 0,
        RemoteDisconnect = 1,
    }
}
