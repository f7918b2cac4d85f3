// Stand-in for the GISS NFS-e web service (ABRASF 2.04, SOAP), so that plugin_giss can run on
// this machine: it answers the four operations the plug-in sends, keeping its state in memory.
// It is not the real service and knows only what the plug-in sends and reads.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace giss
{
    public class ServidorGiss
    {
        public const string PrefixoPadrao = "http://127.0.0.1:8080/nf/nfse-ws/";
        private const string Declaracao = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>";

        private class Nfse
        {
            public string Cnpj;
            public long Numero;
            public string CodigoVerificacao;
            public string DataEmissao;
            public long NumeroRps;
            public string SerieRps;
            public string TipoRps;
            public bool Cancelada;
        }

        private class Lote
        {
            public string Cnpj;
            public List<Nfse> Notas = new List<Nfse>();
            public List<string> Erros = new List<string>();
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, Lote> lotes = new Dictionary<string, Lote>();
        private readonly List<Nfse> notas = new List<Nfse>();
        private int ultimoProtocolo;

        public static void Main(string[] args)
        {
            string prefixo = args.Length > 0 ? args[0] : PrefixoPadrao;
            Console.WriteLine("Stand-in for the GISS NFS-e web service (ABRASF 2.04): not the real service.");
            new ServidorGiss().Inicia(prefixo);
            Console.WriteLine("Listening on " + prefixo + " (Ctrl+C stops it).");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Inicia(string prefixo)
        {
            listener.Prefixes.Add(prefixo);
            listener.Start();
            new Thread(Atende) { IsBackground = true }.Start();
        }

        public void Para()
        {
            listener.Close();
        }

        private void Atende()
        {
            while (true)
            {
                HttpListenerContext contexto;
                try
                {
                    contexto = listener.GetContext();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                string resposta;
                try
                {
                    resposta = Responde(contexto.Request);
                }
                catch (Exception e)
                {
                    contexto.Response.StatusCode = 500;
                    resposta = e.Message;
                }
                byte[] corpo = Encoding.UTF8.GetBytes(resposta);
                contexto.Response.ContentType = "text/xml;charset=UTF-8";
                contexto.Response.ContentLength64 = corpo.Length;
                contexto.Response.OutputStream.Write(corpo, 0, corpo.Length);
                contexto.Response.Close();
            }
        }

        private string Responde(HttpListenerRequest pedido)
        {
            XmlDocument envelope = new XmlDocument();
            envelope.Load(pedido.InputStream);
            XmlDocument dados = new XmlDocument();
            dados.LoadXml(envelope.GetElementsByTagName("nfseDadosMsg")[0].InnerText);
            switch (pedido.Headers["SOAPAction"].Trim('"'))
            {
                case "http://nfse.abrasf.org.br/RecepcionarLoteRps":
                    return "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><ns2:RecepcionarLoteRpsResponse xmlns:ns2=\"http://nfse.abrasf.org.br\"><outputXML>" +
                        Escapa(RecepcionaLote(dados)) + "</outputXML></ns2:RecepcionarLoteRpsResponse></soap:Body></soap:Envelope>";
                case "http://nfse.abrasf.org.br/ConsultarLoteRps":
                    return EnvelopeConsulta(ConsultaLote(dados.DocumentElement));
                case "http://nfse.abrasf.org.br/ConsultarNfsePorRps":
                    return EnvelopeConsulta(ConsultaNfseRps(dados.DocumentElement));
                case "http://nfse.abrasf.org.br/CancelarNfse":
                    return EnvelopeConsulta(CancelaNfse(dados.DocumentElement));
                default:
                    throw new ArgumentException("Operação desconhecida: " + pedido.Headers["SOAPAction"]);
            }
        }

        /// <summary>
        /// plugin_giss strips this form from the replies of the queries and of the cancel alike.
        /// </summary>
        private static string EnvelopeConsulta(string xml)
        {
            return "<S:Envelope xmlns:S=\"http://schemas.xmlsoap.org/soap/envelope/\"><S:Body><ns2:ConsultarLoteRpsResponse xmlns:ns2=\"http://nfse.abrasf.org.br\"><ConsultarLoteRpsResponse><outputXML>" +
                Escapa(xml) + "</outputXML></ConsultarLoteRpsResponse></ns2:ConsultarLoteRpsResponse></S:Body></S:Envelope>";
        }

        /// <summary>
        /// The reply travels as the text of outputXML, with only &amp;, &lt; and &gt; escaped.
        /// </summary>
        private static string Escapa(string xml)
        {
            return (Declaracao + xml).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        /// <summary>
        /// The root is in the ns3 prefix, bound to the namespace named after it (ConsultarLoteRpsResposta:
        /// consultar-lote-rps-resposta-v2_04.xsd), and ns2 is bound to the types.
        /// </summary>
        private static string Resposta(string raiz, string conteudo)
        {
            string ns = Regex.Replace(raiz, "(?<!^)([A-Z])", "-$1").ToLower();
            return "<ns3:" + raiz + " xmlns:ns2=\"http://www.giss.com.br/tipos-v2_04.xsd\" xmlns:ns3=\"http://www.giss.com.br/" + ns + "-v2_04.xsd\">" +
                conteudo + "</ns3:" + raiz + ">";
        }

        private static string E(string nome, object valor)
        {
            return "<" + nome + ">" + valor + "</" + nome + ">";
        }

        private static string MensagemRetorno(string prefixo, string codigo, string mensagem, string correcao)
        {
            return E(prefixo + "MensagemRetorno", E(prefixo + "Codigo", codigo) + E(prefixo + "Mensagem", mensagem) + E(prefixo + "Correcao", correcao));
        }

        private static string Texto(XmlElement no, string nome)
        {
            return no.GetElementsByTagName(nome, "*")[0].InnerText;
        }

        private static string Agora()
        {
            return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
        }

        /// <summary>
        /// The batch reply keeps every element in ns3, the only prefix plugin_giss removes from it.
        /// </summary>
        private string RecepcionaLote(XmlDocument dados)
        {
            XmlNodeList assinatura = dados.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            if (assinatura.Count > 0)
            {
                SignedXml assinado = new SignedXml(dados);
                assinado.LoadXml((XmlElement)assinatura[0]);
                if (!assinado.CheckSignature())
                    return Resposta("EnviarLoteRpsResposta", E("ns3:ListaMensagemRetorno",
                        MensagemRetorno("ns3:", "E515", "Assinatura do lote inválida.", "Assine o lote com o certificado do prestador.")));
            }

            string protocolo = (++ultimoProtocolo).ToString();
            Lote lote = new Lote { Cnpj = Texto(dados.DocumentElement, "CpfCnpj") };
            lotes[protocolo] = lote;
            foreach (XmlElement rps in dados.GetElementsByTagName("IdentificacaoRps", "*"))
            {
                Nfse nota = new Nfse { Cnpj = lote.Cnpj, NumeroRps = long.Parse(Texto(rps, "Numero")), SerieRps = Texto(rps, "Serie"), TipoRps = Texto(rps, "Tipo") };
                if (notas.Any(n => n.Cnpj == nota.Cnpj && n.NumeroRps == nota.NumeroRps && n.SerieRps == nota.SerieRps))
                    lote.Erros.Add(E("ns2:MensagemRetorno", IdentificacaoRps(nota) + E("ns2:Codigo", "E10") +
                        E("ns2:Mensagem", "RPS " + nota.NumeroRps + " série " + nota.SerieRps + " já enviado.")));
                lote.Notas.Add(nota);
            }
            if (lote.Erros.Count == 0)
            {
                foreach (Nfse nota in lote.Notas)
                {
                    nota.Numero = notas.Count(n => n.Cnpj == lote.Cnpj) + 1;
                    using (SHA1 sha1 = SHA1.Create())
                        nota.CodigoVerificacao = BitConverter.ToString(sha1.ComputeHash(Encoding.UTF8.GetBytes(nota.Cnpj + "." + nota.Numero))).Replace("-", "").Substring(0, 9);
                    nota.DataEmissao = Agora();
                    notas.Add(nota);
                }
            }
            return Resposta("EnviarLoteRpsResposta", E("ns3:NumeroLote", Texto(dados.DocumentElement, "NumeroLote")) +
                E("ns3:DataRecebimento", Agora()) + E("ns3:Protocolo", protocolo));
        }

        private static string CompNfse(Nfse nota)
        {
            return E("ns2:CompNfse", E("ns2:Nfse", E("ns2:InfNfse", E("ns2:Numero", nota.Numero) +
                E("ns2:CodigoVerificacao", nota.CodigoVerificacao) + E("ns2:DataEmissao", nota.DataEmissao) +
                IdentificacaoRps(nota))));
        }

        private static string IdentificacaoRps(Nfse nota)
        {
            return E("ns2:IdentificacaoRps", E("ns2:Numero", nota.NumeroRps) + E("ns2:Serie", nota.SerieRps) + E("ns2:Tipo", nota.TipoRps));
        }

        private string ConsultaLote(XmlElement dados)
        {
            Lote lote;
            if (!lotes.TryGetValue(Texto(dados, "Protocolo"), out lote) || lote.Cnpj != Texto(dados, "CpfCnpj"))
                return Resposta("ConsultarLoteRpsResposta", E("ns2:ListaMensagemRetorno",
                    MensagemRetorno("ns2:", "E86", "Protocolo não encontrado para este prestador.", "Informe o protocolo recebido no envio do lote.")));
            if (lote.Erros.Count > 0)
                return Resposta("ConsultarLoteRpsResposta", E("ns3:Situacao", 3) + E("ns2:ListaMensagemRetornoLote", string.Concat(lote.Erros)));
            return Resposta("ConsultarLoteRpsResposta", E("ns3:Situacao", 4) + E("ns3:ListaNfse", string.Concat(lote.Notas.Select(CompNfse))));
        }

        private string ConsultaNfseRps(XmlElement dados)
        {
            XmlElement rps = (XmlElement)dados.GetElementsByTagName("IdentificacaoRps", "*")[0];
            Nfse nota = notas.FirstOrDefault(n => n.Cnpj == Texto(dados, "CpfCnpj") && n.NumeroRps == long.Parse(Texto(rps, "Numero")) && n.SerieRps == Texto(rps, "Serie"));
            return Resposta("ConsultarNfseRpsResposta", nota != null ? CompNfse(nota) : E("ns2:ListaMensagemRetorno",
                MensagemRetorno("ns2:", "E92", "RPS não encontrado para este prestador.", "Consulte o lote do RPS.")));
        }

        private string CancelaNfse(XmlElement dados)
        {
            long numero = long.Parse(Texto(dados, "Numero"));
            Nfse nota = notas.FirstOrDefault(n => n.Cnpj == Texto(dados, "CpfCnpj") && n.Numero == numero);
            if (nota == null || nota.Cancelada)
                return Resposta("CancelarNfseResposta", E("ns2:ListaMensagemRetorno", MensagemRetorno("ns2:", nota == null ? "E78" : "E79",
                    "NFS-e " + numero + (nota == null ? " não encontrada." : " já cancelada."), "Informe uma NFS-e emitida e não cancelada.")));
            nota.Cancelada = true;
            return Resposta("CancelarNfseResposta", E("ns3:RetCancelamento", E("ns2:NfseCancelamento", E("ns2:Confirmacao",
                E("ns2:Pedido", E("ns2:InfPedidoCancelamento", E("ns2:IdentificacaoNfse", E("ns2:Numero", numero)))) + E("ns2:DataHora", Agora())))));
        }
    }
}
