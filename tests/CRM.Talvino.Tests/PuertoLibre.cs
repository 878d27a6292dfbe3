/*
 * Asks the operating system for a free loopback TCP port by binding a listener to port 0, reading
 * the assigned port, then releasing it.
 */
using System.Net;
using System.Net.Sockets;

namespace CRM.Talvino.Tests
{
    internal static class PuertoLibre
    {
        public static int Obtener()
        {
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            int puerto = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return puerto;
        }
    }
}
