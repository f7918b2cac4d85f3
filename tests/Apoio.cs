using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml.Serialization;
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
            using (StreamReader leitor = new StreamReader(Path.Combine("pedidos", arquivo)))
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
        }
    }
}
