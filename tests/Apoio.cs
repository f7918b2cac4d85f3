using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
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

        /// <summary>
        /// Answers the next request at url with the given SOAP envelope: a reply of the service that
        /// the stand-in does not give.
        /// </summary>
        public static void RespondeUmaVez(string url, string envelope)
        {
            HttpListener ouvinte = new HttpListener();
            ouvinte.Prefixes.Add(url);
            ouvinte.Start();
            new Thread(() =>
            {
                HttpListenerContext contexto = ouvinte.GetContext();
                byte[] corpo = Encoding.UTF8.GetBytes(envelope);
                contexto.Response.ContentLength64 = corpo.Length;
                contexto.Response.OutputStream.Write(corpo, 0, corpo.Length);
                contexto.Response.Close();
                ouvinte.Close();
            }) { IsBackground = true }.Start();
        }

        public static T Pedido<T>(string arquivo)
        {
            return exemplo.Program.Le<T>(Path.Combine("pedidos", arquivo));
        }
    }
}
