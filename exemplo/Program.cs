// Does the host's part for plugin_giss: creates the plug-in, reads the request of an operation
// from an XML file, loads the A1 certificate when one is given, calls the operation and prints
// its reply.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;

namespace exemplo
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no arguments it prints the usage line and exits with code 1 before the plug-in
            // is created.
            if (args.Length == 0)
            {
                Console.WriteLine("uso: exemplo.exe Versao | RetornaURLs | <operação> <url> <pedido.xml> [certificado.pfx senha]");
                return 1;
            }
            // The plug-in is used only through IPluginSolucao, so each command below calls an
            // interface member.
            nfsecomum.IPluginSolucao plugin = new plugins.plugin_giss();
            // Every operation writes its reply into resposta by ref. It starts empty, so an
            // operation that leaves it untouched prints an empty line.
            string resposta = "";
            try
            {
                if (args[0] == "Versao")
                {
                    plugin.Versao(ref resposta);
                    Console.WriteLine(resposta);
                    return 0;
                }
                if (args[0] == "RetornaURLs")
                {
                    string homologacao = "";
                    plugin.RetornaURLs(ref resposta, ref homologacao);
                    Console.WriteLine("producao: " + resposta + Environment.NewLine + "homologacao: " + homologacao);
                    return 0;
                }
                // Only operation commands reach this point. When args[1] or args[2] is missing,
                // the IndexOutOfRangeException goes to the catch below, which prints its message
                // and returns 1.
                string url = args[1];
                // The certificate is loaded only when both the path and the password are given,
                // which means five arguments. With four arguments certificado stays null and the
                // operation runs without one.
                X509Certificate2 certificado = args.Length > 4 ? new X509Certificate2(args[3], args[4]) : null;
                switch (args[0])
                {
                    case "EnviarLoteRps":
                        plugin.BeltaroEnviarLoteRps(Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>(args[2]), url, certificado, ref resposta);
                        break;
                    case "EnviarLoteRpsSincrono":
                        // The synchronous send also passes 5 as tentativas and 1000 as intervalo.
                        plugin.BeltaroEnviarLoteRpsSincrono(Le<nfsetipos.BeltaroEnviarLoteRpsEnvio>(args[2]), url, certificado, 5, 1000, ref resposta);
                        break;
                    case "ConsultarLoteRps":
                        plugin.BeltaroConsultarLoteRps(Le<nfsetipos.BeltaroConsultarLoteRpsEnvio>(args[2]), url, certificado, ref resposta);
                        break;
                    case "ConsultarNfseRps":
                        plugin.BeltaroConsultarNfseRps(Le<nfsetipos.BeltaroConsultarNfseRpsEnvio>(args[2]), url, certificado, ref resposta);
                        break;
                    case "ConsultarNfse":
                        plugin.BeltaroConsultarNfse(Le<nfsetipos.BeltaroConsultarNfseEnvio>(args[2]), url, certificado, ref resposta);
                        break;
                    case "CancelarNfse":
                        plugin.BeltaroCancelarNfse(Le<nfsetipos.BeltaroCancelarNfseEnvio>(args[2]), url, certificado, ref resposta);
                        break;
                    default:
                        throw new ArgumentException("Operação desconhecida: " + args[0]);
                }
                Console.WriteLine(resposta);
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
        }

        /// <summary>
        /// Deserializes the file into T. The XML root must match T's XmlRoot name and the ABRASF
        /// namespace, or Deserialize throws, and that exception reaches the catch in Main. The
        /// reader is disposed when the method returns.
        /// </summary>
        public static T Le<T>(string arquivo)
        {
            using (StreamReader leitor = new StreamReader(arquivo))
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
        }
    }
}
