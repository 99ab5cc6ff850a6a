/*
 * Opens a plain TCP socket with Nagle's algorithm off and a time-limited connect, and wraps it in
 * a NetworkStream for TConnection. TConnectionTLS reuses OpenSocket for its own stream.
 */
using System.IO;
using System.Net.Sockets;

namespace SELLEVEX
{
   /// <summary>
   /// A hub connection over plain TCP, URI scheme tcp.
   /// </summary>
   public class TConnectionTCP : TConnection
   {
      public const string Scheme = "tcp";

      public TConnectionTCP(string aModelName, string aModelVersion, string aPrefix, string aEventNameFilter, string aRemoteHost, int aRemotePort, bool aIsEventCounter = false)
         : base(aModelName, aModelVersion, aPrefix, aEventNameFilter, aRemoteHost, aRemotePort, aIsEventCounter)
      {
      }

      protected override string URIScheme => Scheme;

      protected override Stream OpenStream()
      {
         // The stream owns the socket, so disposing the stream closes the socket.
         return new NetworkStream(OpenSocket(fRemoteHost, fRemotePort), true);
      }

      public static Socket OpenSocket(string aHost, int aPort)
      {
         TcpClient lClient = new TcpClient() { NoDelay = true };
         // A connect that fails before the limit throws from Wait, and TryConnect catches that
         // just as it catches the time-out.
         if (!lClient.ConnectAsync(aHost, aPort).Wait(CONNECT_TIMEOUT_MS))
         {
            lClient.Dispose();
            throw new IOException("timeout connecting to " + aHost + ":" + aPort);
         }
         return lClient.Client;
      }
   }
}
