/*
 * Detects a closed peer: a socket that is readable but has zero bytes available means the remote
 * end closed. Disposed or failing sockets also count as disconnected.
 */
using System;
using System.Net.Sockets;

namespace ODB.TCP
{
    public static class SocketExtensions
    {
        public static bool IsConnected(this Socket socket)
        {
            try
            {
                return !(socket.Poll(1, SelectMode.SelectRead) && socket.Available == 0);
            }
            catch (SocketException) { return false; }
            catch (ObjectDisposedException) { return false; }
        }
    }
}
