using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

// The plug-in keeps lotes/, the log and its country table in the working directory, shared by
// every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace testes
{
    public static class Apoio
    {
        public static int PortaLivre()
        {
            TcpListener ouvinte = new TcpListener(IPAddress.Loopback, 0);
            ouvinte.Start();
            int porta = ((IPEndPoint)ouvinte.LocalEndpoint).Port;
            ouvinte.Stop();
            return porta;
        }

        public static T Pedido<T>(string arquivo)
        {
            return exemplo.Program.Le<T>(Path.Combine("pedidos", arquivo));
        }
    }
}
