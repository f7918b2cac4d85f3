/*
 * Converts a caller's NFS-e requests into the request XML of one municipal web service and
 * converts the service's replies back into the caller's XML. Each Beltaro method that calls the
 * service does the same steps. It copies the caller's object into the service's generated type,
 * serializes it, and moves elements into the right namespaces by string replacement. It then signs
 * or validates the result, wraps it with the fixed header in a SOAP envelope, and posts it through
 * Transmite. The reply text is unescaped and stripped of its envelope by further replacements,
 * then rebuilt by a Converte...Resposta method, which catches its own exceptions and returns an
 * E99 message instead. Sending a lot writes small record files under a lotes folder, and the query
 * converters read them back to fill in the RPS number and series, so the send must run before the
 * queries, from the same working directory.
 */
using System;
using System.IO;
using System.Collections;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Security.Cryptography.X509Certificates;
using nfse_giss;
namespace plugins
{
	public class plugin_giss : nfsecomum.IPluginSolucao
	{
        /// <summary>
        /// The value returned by Versao. VERSAO is the text every Beltaro method writes to the log
        /// as its first action.
        /// </summary>
        private const string VERSAONOVA = "2";
        private const string VERSAO = "v2 30/09/2019";
        private const string VERSAO_ABRASF = "2.04";
        /// <summary>
        /// Header document sent as CDATA text inside nfseCabecMsg in front of the body of the send,
        /// both queries and the cancellation. It is the same fixed string each time and is neither
        /// parsed nor signed here.
        /// </summary>
        private const string CABECALHO = "<cabecalho versao=\"1.00\" xsi:schemaLocation=\"http://www.giss.com.br/cabecalho-v2_04.xsd\" xmlns=\"http://www.giss.com.br/cabecalho-v2_04.xsd\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"><versaoDados>4.00</versaoDados></cabecalho>";

        /// <summary>
        /// The incoming value of versao is ignored and always replaced, so callers can pass any
        /// string.
        /// </summary>
        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }

        public void RetornaURLs(ref string producao, ref string homologacao)
		{
			producao = "https://ws3524709.giss.com.br/nf/nfse-ws?wsdl";
            // Only production gets an address. homologacao receives a plain message, and passing
            // that text as url to a Beltaro method would make WebRequest.Create throw a
            // UriFormatException.
            homologacao = "Não disponibilizado.";
		}

        /// <summary>
        /// Instance state written only by BeltaroEnviarLoteRpsSincrono from the send's reply, and
        /// read back there to build the follow-up queries. A later synchronous send on the same
        /// instance overwrites it.
        /// </summary>
        private string protocolo;

		/// <summary>
		/// Server certificate check that Transmite installs on each request, not process-wide. It
		/// logs the certificate's name and accepts the TLS connection only when the platform
		/// reports no policy errors. An expired, untrusted or mismatched certificate therefore
		/// makes the request fail during the handshake, before any SOAP data is written.
		/// </summary>
		private static bool ValidaCertificado(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
		{
			nfsecomum.Log.WriteLine("Validando certificado: " + certificate.GetName());
			return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
		}

        /// <summary>
        /// Sends one lot and puts in resposta the caller-side reply built by
        /// ConverteEnviarLoteRpsResposta. Exceptions from conversion, serialization, signing, the
        /// network or the parsing of the unwrapped reply are not caught here and leave resposta as
        /// it came in. Only the final conversion turns an unexpected reply into an E99 message.
        /// </summary>
        public void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio,
            string url,
            System.Security.Cryptography.X509Certificates.X509Certificate2 certificado,
            ref string resposta)
        {
            nfsecomum.Log.WriteLine("plugin_giss BeltaroEnviarLoteRps " + VERSAO);

            // The country table must be loaded before conversion, because
            // ConverteEnviarLoteRpsEnvio looks codes up in it. It is read once per process, and if
            // the file cannot be opened the exception surfaces here, before anything is sent.
            plugin_giss.Paises.CarregaPaises();
            EnviarLoteRpsEnvio envio_giss = ConverteEnviarLoteRpsEnvio(envio);
            // 512000 is only the starting capacity, and a larger lot makes the MemoryStream grow.
            // The stream is rewound and copied into a byte array so the XML can be decoded to a
            // string and rewritten as text.
            System.IO.Stream stream = new System.IO.MemoryStream(512000);

            XmlSerializer serializerEnvio =
                new XmlSerializer(typeof(EnviarLoteRpsEnvio));
            serializerEnvio.Serialize(stream, envio_giss);
            stream.Seek(0, System.IO.SeekOrigin.Begin);
            byte[] bEnvio = new byte[stream.Length];
            stream.Read(bEnvio, 0, (int)stream.Length);
            
            string XMLEnvio = System.Text.UTF8Encoding.UTF8.GetString(bEnvio);
            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + XMLEnvio);

            XMLEnvio = XMLEnvio.Replace("<?xml version=\"1.0\"?>", "");
            // Every "<" gets the tipos: prefix, so every element lands in the types namespace.
            // Later steps then undo the prefix only on the root and on LoteRps. This works only on
            // markup, because the serializer writes a "<" inside text as &lt;. The declaration
            // must already be removed, or it would become "<tipos:?xml".
            XMLEnvio = XMLEnvio.Replace("<", "<tipos:");
            // The previous step turned every closing tag into "<tipos:/X>". This turns them into
            // "</tipos:X>". A self-closing tag becomes "<tipos:X />" and needs nothing more.
            XMLEnvio = XMLEnvio.Replace("<tipos:/", "</tipos:");
            // The root is matched with its exact attributes in both attribute orders. It is
            // replaced by an unprefixed root that makes the lot schema the default namespace and
            // binds tipos:. If neither literal matches, the root keeps a tipos: prefix that
            // nothing declares, and LoadXml below throws an XmlException.
            XMLEnvio = XMLEnvio.Replace(
                "<tipos:EnviarLoteRpsEnvio xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">",
                "<EnviarLoteRpsEnvio xmlns=\"http://www.giss.com.br/enviar-lote-rps-envio-v2_04.xsd\" xmlns:n2=\"http://www.altova.com/samplexml/other-namespace\" xmlns:tipos=\"http://www.giss.com.br/tipos-v2_04.xsd\" xmlns:dsig=\"http://www.w3.org/2000/09/xmldsig#\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">");
            XMLEnvio = XMLEnvio.Replace(
                "<tipos:EnviarLoteRpsEnvio xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">",
                "<EnviarLoteRpsEnvio xmlns=\"http://www.giss.com.br/enviar-lote-rps-envio-v2_04.xsd\" xmlns:n2=\"http://www.altova.com/samplexml/other-namespace\" xmlns:tipos=\"http://www.giss.com.br/tipos-v2_04.xsd\" xmlns:dsig=\"http://www.w3.org/2000/09/xmldsig#\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">");
            // LoteRps moves back to the root's default namespace while everything inside it keeps
            // tipos:. The opening pattern has no ">", so it also matches LoteRps when it carries
            // attributes such as Id.
            XMLEnvio = XMLEnvio.Replace("<tipos:LoteRps", "<LoteRps");
            XMLEnvio = XMLEnvio.Replace("</tipos:LoteRps>", "</LoteRps>");
            XMLEnvio = XMLEnvio.Replace("</tipos:EnviarLoteRpsEnvio>", "</EnviarLoteRpsEnvio>");
            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + XMLEnvio);

            // LoadXml drops the whitespace between elements because PreserveWhitespace is false by
            // default. The signature is computed on this compact tree, and OuterXml below writes
            // the same compact text, so the text sent matches the text signed.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(XMLEnvio);

            // Without a certificate the lot is sent as it stands, and Transmite attaches no client
            // certificate either.
            if (certificado != null)
            {
                nfsecomum.Log.WriteLine("certificado versao:" + certificado.Version);
                nfsecomum.Log.WriteLine("certificado expira:" + certificado.GetExpirationDateString());
                // AssinaXML gets the document by ref, with LoteRps as the element name and Id as
                // the attribute name. The text sent is taken from doc after this call, so it
                // includes whatever the signer added.
                nfsecomum.AssinadorXml.AssinaXML(certificado, "LoteRps", "Id", null, ref doc);
            }

            //Pega XML String da entrada pr Envelope SOAP
            XMLEnvio = doc.OuterXml;
            nfsecomum.Log.WriteLine("ENVIO assinado\r\n" + XMLEnvio);

            // Both the header and the signed lot travel as CDATA text. The envelope therefore
            // carries them as strings, not as child elements.
            string soapNFse = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:nfse=\"http://nfse.abrasf.org.br\"><soapenv:Body><nfse:RecepcionarLoteRpsRequest><nfseCabecMsg><![CDATA[" + CABECALHO + "]]></nfseCabecMsg><nfseDadosMsg><![CDATA[" + XMLEnvio + "]]></nfseDadosMsg></nfse:RecepcionarLoteRpsRequest></soapenv:Body></soapenv:Envelope>";
            nfsecomum.Log.WriteLine("ENVELOPE SOAP\r\n" + soapNFse);
            // The reply comes back as raw text, still inside its envelope and with the inner
            // document escaped.
            string respPref = Transmite(url, certificado, "RecepcionarLoteRps", soapNFse);
            // The service returns the inner XML as escaped text inside outputXML. These
            // replacements turn it back into markup in a fixed order. "&gt;&lt;" must become "><"
            // before the lone "&gt;" is replaced. Otherwise "&gt;&lt;a" would become "&gt;" turned
            // into ">", leaving "&lt;a" still escaped. A lone "&lt;" is never replaced, so a start
            // tag becomes real markup only when it directly follows another tag. Any whitespace or
            // text between tags leaves it escaped.
            respPref = respPref.Replace("&gt;&lt;/", "></").Replace("ns3:", "");
            respPref = respPref.Replace("&gt;&lt;", "><");
            respPref = respPref.Replace("&lt;/", "</");
            respPref = respPref.Replace("&gt;", ">");
            // The first opening "&lt;" has no tag before it, so the declaration is still "&lt;?xml
            // ...". Its "?&gt;" has already become "?>" by now. That is why the literal mixes both
            // forms. This string must match the reply exactly, byte for byte, or the wrapper stays
            // in the text.
            respPref = respPref.Replace("<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><ns2:RecepcionarLoteRpsResponse xmlns:ns2=\"http://nfse.abrasf.org.br\"><outputXML>&lt;?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>", "");
            // Removes the closing half of the first envelope form. A Replace whose text is absent
            // changes nothing, so several possible forms can be listed one after another.
            respPref = respPref.Replace("</outputXML></ns2:RecepcionarLoteRpsResponse></soap:Body></soap:Envelope>", "");
            // ns3: was removed from element names earlier, but "xmlns:ns3=" contains no "ns3:" and
            // survives, which is why this literal still has both declarations. Replacing it with a
            // bare root puts the reply elements in no namespace. The "*" lookups below match by
            // local name either way.
            respPref = respPref.Replace("<EnviarLoteRpsResposta xmlns:ns2=\"http://www.giss.com.br/tipos-v2_04.xsd\" xmlns:ns3=\"http://www.giss.com.br/enviar-lote-rps-resposta-v2_04.xsd\">",
                "<EnviarLoteRpsResposta>");
            // Removes the opening of a second envelope form, with the S: prefix and an ISO-8859-1
            // declaration. Like the first form, it must match the reply exactly.
            respPref = respPref.Replace(
                "<S:Envelope xmlns:S=\"http://schemas.xmlsoap.org/soap/envelope/\">" +
                "<S:Body><RecepcionarLoteRpsResponse xmlns:ns2=\"http://nfse.abrasf.org.br\">" +
                "<RecepcionarLoteRpsResponse><outputXML>" +
                "&lt;?xml version=\"1.0\" encoding=\"ISO-8859-1\" standalone=\"yes\"?>", "");
                        
            nfsecomum.Log.WriteLine("RESPOSTA RETIRANDO CARACTERES\r\n" + respPref);

            XmlDocument nota = new XmlDocument();
            // With XmlResolver set to null, no external DTD or entity is fetched while the reply
            // is parsed. LoadXml throws here, uncaught, if leftover wrapper or escaped text makes
            // the string malformed, and resposta is then never set.
            nota.XmlResolver = null;
            nota.LoadXml(respPref);
          
            // With "*" as the namespace, Protocolo is found by local name in any namespace. Files
            // are recorded only when the reply carries a Protocolo.
            XmlNodeList ListaProtocolo = nota.GetElementsByTagName("Protocolo", "*");

            if (ListaProtocolo != null && ListaProtocolo.Count > 0)
            {
                // The folder is relative to the process's current directory, the same base that
                // CaminhoLote resolves against, so the queries look in the same place.
                if (!Directory.Exists("lotes"))
                    Directory.CreateDirectory("lotes");  

                // First record, named from CpfCnpj and the protocol, for example "<cpfcnpj>.P1"
                // for protocol P1. ConverteConsultarLoteRpsResposta rebuilds this name from its
                // query. Both records hold the number and series of ListaRps[0] only, one per
                // line, so later RPSs of the same lot get no record. An existing file of the same
                // name is overwritten.
                string NomeLote = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + ListaProtocolo[0].InnerText;
                StreamWriter file = new StreamWriter(CaminhoLote(NomeLote));
                // Int64.Parse drops leading zeros, so Numero "00042" is stored as "42". A
                // non-numeric Numero throws FormatException here, after the service has already
                // taken the lot, and resposta is then left unset.
                file.WriteLine(Int64.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                file.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                file.Close();

                // This second key is CpfCnpj + "." + the RPS number without leading zeros, for
                // example Numero "00042" gives "<cpfcnpj>.42", the same form
                // ConverteConsultarNfseRpsResposta rebuilds from the queried number.
                string NomeRps = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + Int64.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero);
                // The second record holds the same two lines under the RPS-number name, so
                // BeltaroConsultarNfseRps can find the series without knowing the protocol.
                file = new StreamWriter(CaminhoLote(NomeRps));
                file.WriteLine(Int64.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                file.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                file.Close();

                nfsecomum.Log.WriteLine("Arquivo Gravado com Sucesso");
            }

            // The conversion runs whether or not a Protocolo was found, so error replies reach the
            // caller in the same caller-side format as successes.
            resposta = ConverteEnviarLoteRpsResposta(respPref);
        }

        /// <summary>
        /// Sends the lot, then polls the lot query with the protocol from the send's reply.
        /// resposta ends up holding the last reply seen: the send's own reply when no protocol came
        /// back, otherwise the latest query reply.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio,
			string url,
			System.Security.Cryptography.X509Certificates.X509Certificate2 certificado,
            int tentativas,
            int intervalo,
			ref string resposta)
		{
			nfsecomum.Log.WriteLine("plugin_giss BeltaroEnviarLoteRpsSincrono " + VERSAO);

            // After this call, resposta is the caller-side XML. Its Protocolo element appears only
            // in the success form built by ConverteEnviarLoteRpsResposta, never in the message
            // forms.
            BeltaroEnviarLoteRps(envio, url, certificado, ref resposta);
            XmlDocument respostaEnvio = new XmlDocument();
            respostaEnvio.LoadXml(resposta);
            XmlNodeList ListaProtocolo = respostaEnvio.GetElementsByTagName("Protocolo", "*");
            // Without a Protocolo there is no lot to query, and resposta stays the send's reply.
            if (ListaProtocolo.Count == 0)
                return;
            // The protocol is kept in the field and copied into the query below. Every poll in the
            // loop reuses the same consulta object.
            protocolo = ListaProtocolo[0].InnerText;

            nfsetipos.BeltaroConsultarLoteRpsEnvio consulta = new nfsetipos.BeltaroConsultarLoteRpsEnvio();
            consulta.ConsultarLoteRpsEnvio = new nfsetipos.ConsultarLoteRpsEnvio();
            consulta.ConsultarLoteRpsEnvio.Prestador = new nfsetipos.tcIdentificacaoPessoaEmpresa();
            // The query reuses the lot's own CpfCnpj and InscricaoMunicipal objects, so the
            // prestador queried is the one that sent the lot.
            consulta.ConsultarLoteRpsEnvio.Prestador.CpfCnpj = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj;
            consulta.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal = envio.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
            consulta.ConsultarLoteRpsEnvio.Protocolo = protocolo;
            // Situacao 3 (processed with errors) and 4 (processed) are final; any other answer is
            // queried again, up to tentativas times.
            for (int i = 0; i < tentativas; i++)
            {
                // The wait comes before each query and is in milliseconds, so the first query is
                // made only after one interval. For example, tentativas 3 and intervalo 2000 make
                // at most three queries, each after a two-second wait. A tentativas of zero or
                // less makes none and keeps the send's reply.
                System.Threading.Thread.Sleep(intervalo);
                BeltaroConsultarLoteRps(consulta, url, certificado, ref resposta);
                XmlDocument respostaConsulta = new XmlDocument();
                respostaConsulta.LoadXml(resposta);
                // Every reply built by ConverteConsultarLoteRpsResposta has a Situacao, so index 0
                // exists. Its exception reply uses Situacao 1, and a reply with messages but no
                // Codigo has an empty Situacao, so neither stops the loop. A transport exception
                // inside BeltaroConsultarLoteRps is not caught and ends the polling.
                string situacao = respostaConsulta.GetElementsByTagName("Situacao", "*")[0].InnerText;
                if (situacao == "3" || situacao == "4")
                    break;
            }
		}

		/// <summary>
		/// Queries a lot by protocol and returns the caller-side reply. The request follows the
		/// send's path of serializing, prefixing and renaming, but it is checked against its schema
		/// instead of being signed.
		/// </summary>
		public void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio,
		    string url,
		    System.Security.Cryptography.X509Certificates.X509Certificate2 certificado,
		    ref string resposta)
		{
			nfsecomum.Log.WriteLine("plugin_giss BeltaroConsultarLoteRps " + VERSAO);
			
			
            ConsultarLoteRpsEnvio consultarLote_envio_giss = ConverteConsultarLoteRpsEnvio(envio);
            System.IO.Stream stream = new System.IO.MemoryStream(512000);

            XmlSerializer serializerEnvio = new XmlSerializer(typeof(ConsultarLoteRpsEnvio));
            serializerEnvio.Serialize(stream, consultarLote_envio_giss);
            stream.Seek(0, System.IO.SeekOrigin.Begin);
            byte[] bEnvio = new byte[stream.Length];
            stream.Read(bEnvio, 0, (int)stream.Length);

            string XMLEnvio = System.Text.UTF8Encoding.UTF8.GetString(bEnvio);
            
            XMLEnvio = XMLEnvio.Replace("<?xml version=\"1.0\"?>", "");
            // Same prefixing as the send. Afterwards only the root, Prestador and Protocolo go
            // back to the root's default namespace, while the elements inside Prestador keep
            // tipos:.
            XMLEnvio = XMLEnvio.Replace("<", "<tipos:");
            XMLEnvio = XMLEnvio.Replace("<tipos:/", "</tipos:");
            // The root is rewritten for both attribute orders. A root that matches neither keeps
            // an undeclared tipos: prefix, and LoadXml throws.
            XMLEnvio = XMLEnvio.Replace(
                "<tipos:ConsultarLoteRpsEnvio xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">",
                "<ConsultarLoteRpsEnvio xmlns=\"http://www.giss.com.br/consultar-lote-rps-envio-v2_04.xsd\" xmlns:tipos=\"http://www.giss.com.br/tipos-v2_04.xsd\" xmlns:dsig=\"http://www.w3.org/2000/09/xmldsig#\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">");
            XMLEnvio = XMLEnvio.Replace(
                "<tipos:ConsultarLoteRpsEnvio xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">",
                "<ConsultarLoteRpsEnvio xmlns=\"http://www.giss.com.br/consultar-lote-rps-envio-v2_04.xsd\" xmlns:tipos=\"http://www.giss.com.br/tipos-v2_04.xsd\" xmlns:dsig=\"http://www.w3.org/2000/09/xmldsig#\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">");
            // These patterns end in ">", so they match only tags written without attributes.
            XMLEnvio = XMLEnvio.Replace("<tipos:Prestador>", "<Prestador>");
            XMLEnvio = XMLEnvio.Replace("</tipos:Prestador>", "</Prestador>");
            XMLEnvio = XMLEnvio.Replace("<tipos:Protocolo>", "<Protocolo>");
            XMLEnvio = XMLEnvio.Replace("</tipos:Protocolo>", "</Protocolo>");
            XMLEnvio = XMLEnvio.Replace("</tipos:ConsultarLoteRpsEnvio>", "</ConsultarLoteRpsEnvio>");
            
            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + XMLEnvio);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(XMLEnvio);
            // The loaded document is checked against the local schema file named in the second
            // argument, under the namespace given first, before any network call is made.
            nfsecomum.ValidadorXml.ValidaXML("http://www.giss.com.br/consultar-lote-rps-envio-v2_04.xsd", "consultar-lote-rps-envio-v2_04.xsd", doc);
            // Unlike the send's envelope, this one has an empty SOAP Header element. The request
            // text is not signed.
            string soapNFse = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:nfse=\"http://nfse.abrasf.org.br\"><soapenv:Header/><soapenv:Body><nfse:ConsultarLoteRpsRequest><nfseCabecMsg><![CDATA[" + CABECALHO + "]]></nfseCabecMsg><nfseDadosMsg><![CDATA[" + XMLEnvio + "]]></nfseDadosMsg></nfse:ConsultarLoteRpsRequest></soapenv:Body></soapenv:Envelope>";
            nfsecomum.Log.WriteLine("ENVELOPE SOAP\r\n" + soapNFse);
            string respPref = Transmite(url, certificado, "ConsultarLoteRps", soapNFse);

            // The raw reply is logged before unescaping, so a wrapper that fails to match can be
            // compared with the literals below.
            nfsecomum.Log.WriteLine("Resposta Original: " + respPref);
            // Same unescaping order as the send, except that ns2: is removed instead of ns3:. The
            // wrapper literals then expect the S: envelope with the response element nested twice,
            // once with its xmlns:ns2 declaration and once bare, in UTF-8 and ISO-8859-1 forms.
            respPref = respPref.Replace("&gt;&lt;/", "></").Replace("ns2:", "");
            respPref = respPref.Replace("&gt;&lt;", "><");
            respPref = respPref.Replace("&lt;/", "</");
            respPref = respPref.Replace("&gt;", ">");
            respPref = respPref.Replace("<S:Envelope xmlns:S=\"http://schemas.xmlsoap.org/soap/envelope/\"><S:Body><ConsultarLoteRpsResponse xmlns:ns2=\"http://nfse.abrasf.org.br\"><ConsultarLoteRpsResponse><outputXML>" +
                "&lt;?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>", "");
            respPref = respPref.Replace("</outputXML></ConsultarLoteRpsResponse></ConsultarLoteRpsResponse></S:Body></S:Envelope>", "");
            respPref = respPref.Replace("<S:Envelope xmlns:S=\"http://schemas.xmlsoap.org/soap/envelope/\"><S:Body><ConsultarLoteRpsResponse xmlns:ns2=\"http://nfse.abrasf.org.br\"><ConsultarLoteRpsResponse><outputXML>" +
                "&lt;?xml version=\"1.0\" encoding=\"ISO-8859-1\" standalone=\"yes\"?>", "");
            nfsecomum.Log.WriteLine("RESPOSTA RETIRANDO CARACTERES\r\n" + respPref);
                        
            nfsecomum.Log.WriteLine("RESPOSTA\r\n" + respPref);

            // envio is passed along because the converter names the lot record from its CpfCnpj
            // and Protocolo.
            resposta = ConverteConsultarLoteRpsResposta(respPref, envio);
		}

		/// <summary>
		/// Queries the NFS-e issued for one RPS. The request is built like the lot query, with
		/// IdentificacaoRps and Prestador moved back to the default namespace. The reply is
		/// stripped with the same wrapper literals as the lot query.
		/// </summary>
		public void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio,
			string url,
			System.Security.Cryptography.X509Certificates.X509Certificate2 certificado,
			ref string resposta)
		{
			nfsecomum.Log.WriteLine("plugin_giss BeltaroConsultarNfseRps " + VERSAO);
			
            // Numero is copied as given, leading zeros included. Only the record name built later
            // by the reply converter drops them.
            ConsultarNfseRpsEnvio consultarNfseRps_envio_giss = ConverteConsultarNfseRpsEnvio(envio);
            System.IO.Stream stream = new System.IO.MemoryStream(512000);

            XmlSerializer serializerEnvio = new XmlSerializer(typeof(ConsultarNfseRpsEnvio));
            serializerEnvio.Serialize(stream, consultarNfseRps_envio_giss);
            stream.Seek(0, System.IO.SeekOrigin.Begin);
            byte[] bEnvio = new byte[stream.Length];
            stream.Read(bEnvio, 0, (int)stream.Length);

            string XMLEnvio = System.Text.UTF8Encoding.UTF8.GetString(bEnvio);
            
            XMLEnvio = XMLEnvio.Replace("<?xml version=\"1.0\"?>", "");
            XMLEnvio = XMLEnvio.Replace("<", "<tipos:");
            XMLEnvio = XMLEnvio.Replace("<tipos:/", "</tipos:");
            XMLEnvio = XMLEnvio.Replace(
                "<tipos:ConsultarNfseRpsEnvio xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">",
                "<ConsultarNfseRpsEnvio xmlns=\"http://www.giss.com.br/consultar-nfse-rps-envio-v2_04.xsd\" xmlns:tipos=\"http://www.giss.com.br/tipos-v2_04.xsd\" xmlns:dsig=\"http://www.w3.org/2000/09/xmldsig#\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">");
            XMLEnvio = XMLEnvio.Replace(
                "<tipos:ConsultarNfseRpsEnvio xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">",
                "<ConsultarNfseRpsEnvio xmlns=\"http://www.giss.com.br/consultar-nfse-rps-envio-v2_04.xsd\" xmlns:tipos=\"http://www.giss.com.br/tipos-v2_04.xsd\" xmlns:dsig=\"http://www.w3.org/2000/09/xmldsig#\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">");
            // As in the lot query, these patterns include ">" and match only tags without
            // attributes. Elements nested under these two keep tipos:.
            XMLEnvio = XMLEnvio.Replace("<tipos:IdentificacaoRps>", "<IdentificacaoRps>");
            XMLEnvio = XMLEnvio.Replace("</tipos:IdentificacaoRps>", "</IdentificacaoRps>");
            XMLEnvio = XMLEnvio.Replace("<tipos:Prestador>", "<Prestador>");
            XMLEnvio = XMLEnvio.Replace("</tipos:Prestador>", "</Prestador>");
            XMLEnvio = XMLEnvio.Replace("</tipos:ConsultarNfseRpsEnvio>", "</ConsultarNfseRpsEnvio>");
            
            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + XMLEnvio);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(XMLEnvio);
            nfsecomum.ValidadorXml.ValidaXML("http://www.giss.com.br/consultar-nfse-rps-envio-v2_04.xsd", "consultar-nfse-rps-envio-v2_04.xsd", doc);

            string soapNFse = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:nfse=\"http://nfse.abrasf.org.br\"><soapenv:Header/><soapenv:Body><nfse:ConsultarNfsePorRpsRequest><nfseCabecMsg><![CDATA[" + CABECALHO + "]]></nfseCabecMsg><nfseDadosMsg><![CDATA[" + XMLEnvio + "]]></nfseDadosMsg></nfse:ConsultarNfsePorRpsRequest></soapenv:Body></soapenv:Envelope>";
            nfsecomum.Log.WriteLine("ENVELOPE SOAP\r\n" + soapNFse);
            string respPref = Transmite(url, certificado, "ConsultarNfsePorRps", soapNFse);

            nfsecomum.Log.WriteLine("Resposta Original: " + respPref);
            respPref = respPref.Replace("&gt;&lt;/", "></").Replace("ns2:", "");
            respPref = respPref.Replace("&gt;&lt;", "><");
            respPref = respPref.Replace("&lt;/", "</");
            respPref = respPref.Replace("&gt;", ">");
            respPref = respPref.Replace("<S:Envelope xmlns:S=\"http://schemas.xmlsoap.org/soap/envelope/\"><S:Body><ConsultarLoteRpsResponse xmlns:ns2=\"http://nfse.abrasf.org.br\"><ConsultarLoteRpsResponse><outputXML>" +
                "&lt;?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>", "");
            respPref = respPref.Replace("</outputXML></ConsultarLoteRpsResponse></ConsultarLoteRpsResponse></S:Body></S:Envelope>", "");
            respPref = respPref.Replace("<S:Envelope xmlns:S=\"http://schemas.xmlsoap.org/soap/envelope/\"><S:Body><ConsultarLoteRpsResponse xmlns:ns2=\"http://nfse.abrasf.org.br\"><ConsultarLoteRpsResponse><outputXML>" +
                "&lt;?xml version=\"1.0\" encoding=\"ISO-8859-1\" standalone=\"yes\"?>", "");
            nfsecomum.Log.WriteLine("RESPOSTA RETIRANDO CARACTERES\r\n" + respPref);

            // envio supplies the CpfCnpj and RPS number that name the record written by the send.
            resposta = ConverteConsultarNfseRpsResposta(respPref, envio);
		}

		/// <summary>
		/// Makes no request. resposta is set to whatever Rotinas.OperacaoNaoImplementada returns
		/// for ConsultarNfseFaixa, and url and certificado are not read.
		/// </summary>
		public void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio,
			string url,
			System.Security.Cryptography.X509Certificates.X509Certificate2 certificado,
			ref string resposta)
		{
			nfsecomum.Log.WriteLine("plugin_giss BeltaroConsultarNfse " + VERSAO);

            resposta = nfsecomum.Rotinas.OperacaoNaoImplementada("ConsultarNfseFaixa");
		}

		/// <summary>
		/// Cancels one NFS-e. The request is rewritten and validated like the queries, with Pedido
		/// moved back to the default namespace. On success, the confirmation returned comes from
		/// envio rather than from the reply.
		/// </summary>
		public void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio,
			string url,
			System.Security.Cryptography.X509Certificates.X509Certificate2 certificado,
			ref string resposta)
		{
			nfsecomum.Log.WriteLine("plugin_giss BeltaroCancelarNfse " + VERSAO);
			
            // ConverteCancelarNfseEnvio runs outside any try. A number longer than 11 characters
            // whose remainder is not numeric throws FormatException out of this method before
            // anything is sent.
            CancelarNfseEnvio cancelaNfse_envio_giss = ConverteCancelarNfseEnvio(envio);
            System.IO.Stream stream = new System.IO.MemoryStream(512000);

            XmlSerializer serializerEnvio = new XmlSerializer(typeof(CancelarNfseEnvio));
            serializerEnvio.Serialize(stream, cancelaNfse_envio_giss);
            stream.Seek(0, System.IO.SeekOrigin.Begin);
            byte[] bEnvio = new byte[stream.Length];
            stream.Read(bEnvio, 0, (int)stream.Length);

            string XMLEnvio = System.Text.UTF8Encoding.UTF8.GetString(bEnvio);
            
            XMLEnvio = XMLEnvio.Replace("<?xml version=\"1.0\"?>", "");
            // Prefixing as in the send. After it, only the root and Pedido return to the default
            // namespace, while InfPedidoCancelamento and its children keep tipos:.
            XMLEnvio = XMLEnvio.Replace("<", "<tipos:");
            XMLEnvio = XMLEnvio.Replace("<tipos:/", "</tipos:");
            XMLEnvio = XMLEnvio.Replace(
                "<tipos:CancelarNfseEnvio xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">",
                "<CancelarNfseEnvio xmlns=\"http://www.giss.com.br/cancelar-nfse-envio-v2_04.xsd\" xmlns:tipos=\"http://www.giss.com.br/tipos-v2_04.xsd\" xmlns:dsig=\"http://www.w3.org/2000/09/xmldsig#\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">");
            XMLEnvio = XMLEnvio.Replace("<tipos:Pedido>", "<Pedido>");
            XMLEnvio = XMLEnvio.Replace("</tipos:Pedido>", "</Pedido>");
            XMLEnvio = XMLEnvio.Replace("</tipos:CancelarNfseEnvio>", "</CancelarNfseEnvio>");
            
            nfsecomum.Log.WriteLine("ENVIO convertido\r\n" + XMLEnvio);
            //teste do xsd
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(XMLEnvio);
            nfsecomum.ValidadorXml.ValidaXML("http://www.giss.com.br/cancelar-nfse-envio-v2_04.xsd", "cancelar-nfse-envio-v2_04.xsd", doc);
            
            string soapNFse = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:nfse=\"http://nfse.abrasf.org.br\"><soapenv:Header/><soapenv:Body><nfse:CancelarNfseRequest><nfseCabecMsg><![CDATA[" + CABECALHO + "]]></nfseCabecMsg><nfseDadosMsg><![CDATA[" + XMLEnvio + "]]></nfseDadosMsg></nfse:CancelarNfseRequest></soapenv:Body></soapenv:Envelope>";
            nfsecomum.Log.WriteLine("ENVELOPE SOAP\r\n" + soapNFse);
            string respPref = Transmite(url, certificado, "CancelarNfse", soapNFse);
            nfsecomum.Log.WriteLine("Resposta Original: " + respPref);
            // Same unescaping steps and ns2: removal as the queries. Only the UTF-8 wrapper
            // literal is listed for this reply.
            respPref = respPref.Replace("&gt;&lt;/", "></").Replace("ns2:", "");
            respPref = respPref.Replace("&gt;&lt;", "><");
            respPref = respPref.Replace("&lt;/", "</");
            respPref = respPref.Replace("&gt;", ">");
            respPref = respPref.Replace("<S:Envelope xmlns:S=\"http://schemas.xmlsoap.org/soap/envelope/\"><S:Body><ConsultarLoteRpsResponse xmlns:ns2=\"http://nfse.abrasf.org.br\"><ConsultarLoteRpsResponse><outputXML>" +
                "&lt;?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>", "");
            respPref = respPref.Replace("</outputXML></ConsultarLoteRpsResponse></ConsultarLoteRpsResponse></S:Body></S:Envelope>", "");
            nfsecomum.Log.WriteLine("RESPOSTA RETIRANDO CARACTERES\r\n" + respPref);

            // envio is needed because a successful reply is answered from the request's own data
            // by MontaRetCancelamento.
            resposta = ConverteCancelarNfseResposta(respPref, envio);
		}

		/// <summary>
		/// Copies the caller's lot into the service's generated types, field by field. The two
		/// sides are separate class hierarchies, so each level is created here before its fields
		/// are set, and choice enums are cast by numeric value.
		/// </summary>
		public EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(nfsetipos.BeltaroEnviarLoteRpsEnvio orig)
		{
			EnviarLoteRpsEnvio dest = new EnviarLoteRpsEnvio();
            dest.LoteRps = new tcLoteRps();
            dest.LoteRps.Id = orig.EnviarLoteRpsEnvio.LoteRps.Id;
			dest.LoteRps.versao = orig.EnviarLoteRpsEnvio.LoteRps.versao;
			dest.LoteRps.NumeroLote = orig.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
            dest.LoteRps.Prestador = new tcIdentificacaoPessoaEmpresa();
			dest.LoteRps.Prestador.CpfCnpj = new tcCpfCnpj();
			// The cast keeps the numeric value, so both ItemChoiceType enums must list their
			// members in the same order, or the document would be written under another element
			// name.
			dest.LoteRps.Prestador.CpfCnpj.ItemElementName = (ItemChoiceType)orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName;
			dest.LoteRps.Prestador.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
			dest.LoteRps.Prestador.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
			dest.LoteRps.QuantidadeRps = orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps;
            // QuantidadeRps decides how many entries are built. A count smaller than the caller's
            // ListaRps drops the rest. A larger count throws IndexOutOfRangeException when the
            // loop reads past the source array. Zero gives an empty list.
            dest.LoteRps.ListaRps = new tcDeclaracaoPrestacaoServico[dest.LoteRps.QuantidadeRps];
			// preenche itens da lista
			for (int i = 0; i < dest.LoteRps.QuantidadeRps; i++)
			{
                dest.LoteRps.ListaRps[i] = new tcDeclaracaoPrestacaoServico();
                dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico();
                tcInfDeclaracaoPrestacaoServico infPrestDest = dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                nfsetipos.tcInfDeclaracaoPrestacaoServico infPrestOrig = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                infPrestDest.Rps = new tcInfRps();
                tcInfRps rpsDest = infPrestDest.Rps;
                nfsetipos.tcInfRps rpsOrig = infPrestOrig.Rps;
                infPrestDest.Competencia = infPrestOrig.Competencia;
                infPrestDest.Servico = new tcDadosServico();
                tcDadosServico serviDest = infPrestDest.Servico;
                nfsetipos.tcDadosServico serviOrig = infPrestOrig.Servico;
                rpsDest.Id = rpsOrig.Id;
                rpsDest.IdentificacaoRps = new tcIdentificacaoRps();
                rpsDest.IdentificacaoRps.Numero = rpsOrig.IdentificacaoRps.Numero;
                rpsDest.IdentificacaoRps.Serie = rpsOrig.IdentificacaoRps.Serie;
                rpsDest.IdentificacaoRps.Tipo = rpsOrig.IdentificacaoRps.Tipo;
                rpsDest.DataEmissao = rpsOrig.DataEmissao;
                rpsDest.Status = rpsOrig.Status;
                // No substituted RPS is carried over, whatever the caller set.
                rpsDest.RpsSubstituido = null;
                // Each xxxSpecified flag is copied along with its value, because XmlSerializer
                // writes an optional value-type member only when its flag is true. Values without
                // a flag, such as ValorServicos, are always written.
                infPrestDest.RegimeEspecialTributacaoSpecified = infPrestOrig.RegimeEspecialTributacaoSpecified;
                infPrestDest.RegimeEspecialTributacao = infPrestOrig.RegimeEspecialTributacao;
                infPrestDest.OptanteSimplesNacional = infPrestOrig.OptanteSimplesNacional;
                infPrestDest.IncentivoFiscal = infPrestOrig.IncentivoFiscal;
                serviDest.Valores = new tcValoresDeclaracaoServico();
                tcValoresDeclaracaoServico valDest = serviDest.Valores;
                nfsetipos.tcValoresDeclaracaoServico valOrig = serviOrig.Valores;
                valDest.ValorServicos = valOrig.ValorServicos;
                valDest.ValorDeducoes = valOrig.ValorDeducoes;
                valDest.ValorDeducoesSpecified = valOrig.ValorDeducoesSpecified;
                valDest.ValorPis = valOrig.ValorPis;
                valDest.ValorPisSpecified = valOrig.ValorPisSpecified;
                valDest.ValorCofins = valOrig.ValorCofins;
                valDest.ValorCofinsSpecified = valOrig.ValorCofinsSpecified;
                valDest.ValorInss = valOrig.ValorInss;
                valDest.ValorInssSpecified = valOrig.ValorInssSpecified;
                valDest.ValorIr = valOrig.ValorIr;
                valDest.ValorIrSpecified = valOrig.ValorIrSpecified;
                valDest.ValorCsll = valOrig.ValorCsll;
                valDest.ValorCsllSpecified = valOrig.ValorCsllSpecified;
                valDest.OutrasRetencoes = valOrig.OutrasRetencoes;
                valDest.OutrasRetencoesSpecified = valOrig.OutrasRetencoesSpecified;
                valDest.ValorIss = valOrig.ValorIss;
                valDest.ValorIssSpecified = valOrig.ValorIssSpecified;
                valDest.Aliquota = valOrig.Aliquota;
                valDest.AliquotaSpecified = valOrig.AliquotaSpecified;
                valDest.DescontoIncondicionado = valOrig.DescontoIncondicionado;
                valDest.DescontoIncondicionadoSpecified = valOrig.DescontoIncondicionadoSpecified;
                valDest.DescontoCondicionado = valOrig.DescontoCondicionado;
                valDest.DescontoCondicionadoSpecified = valOrig.DescontoCondicionadoSpecified;
                serviDest.IssRetido = serviOrig.IssRetido;
                serviDest.ResponsavelRetencao = serviOrig.ResponsavelRetencao;
                // The service code must be in the "NN.NN" form of the list, or nothing is sent.
                serviDest.ItemListaServico = RetornItemLista(serviOrig.ItemListaServico);
                serviDest.CodigoCnaeSpecified = serviOrig.CodigoCnaeSpecified;
                serviDest.CodigoCnae = serviOrig.CodigoCnae;
                serviDest.CodigoTributacaoMunicipio = serviOrig.CodigoTributacaoMunicipio;
                serviDest.Discriminacao = serviOrig.Discriminacao;
                serviDest.CodigoMunicipio = serviOrig.CodigoMunicipio;
                // A null or empty code takes the default below. Any other value goes through the
                // country table, and a code the table does not hold is sent unchanged.
                if (serviOrig.CodigoPais == null || serviOrig.CodigoPais.Equals(""))
                {
                    serviDest.CodigoPais = "076"; // Pega Brasil por padrão.
                }
                else
                {
                    serviDest.CodigoPais = plugin_giss.Paises.PesquisaPaises(serviOrig.CodigoPais);
                }
                serviDest.ExigibilidadeISS = serviOrig.ExigibilidadeISS;
                // Preenche o MunicipioIncidencia
                serviDest.MunicipioIncidenciaSpecified = false;
                if (serviOrig.ExigibilidadeISS == 1 || serviOrig.ExigibilidadeISS == 6 ||
                    serviOrig.ExigibilidadeISS == 7) 
                {
                    serviDest.MunicipioIncidenciaSpecified = true;
                    serviDest.MunicipioIncidencia = serviOrig.CodigoMunicipio;
                }
                serviDest.NumeroProcesso = serviOrig.NumeroProcesso;
                // The prestador inside each RPS is copied from that RPS, separately from the
                // lot-level prestador copied above.
                infPrestDest.Prestador = new tcIdentificacaoPessoaEmpresa();
                infPrestDest.Prestador.CpfCnpj = new tcCpfCnpj();
                infPrestDest.Prestador.CpfCnpj.ItemElementName = (ItemChoiceType)infPrestOrig.Prestador.CpfCnpj.ItemElementName;
                infPrestDest.Prestador.CpfCnpj.Item = infPrestOrig.Prestador.CpfCnpj.Item;
                infPrestDest.Prestador.InscricaoMunicipal = infPrestOrig.Prestador.InscricaoMunicipal;
                // Without a Tomador, no TomadorServico is created, and the country override below
                // is skipped as well.
                if (infPrestOrig.Tomador != null)
                {
                    infPrestDest.TomadorServico = new tcDadosTomador();
                    tcDadosTomador tomaDest = infPrestDest.TomadorServico;
                    nfsetipos.tcDadosTomador tomaOrig = infPrestOrig.Tomador;
                    // Each nested part is optional: a null IdentificacaoTomador, CpfCnpj or
                    // Endereco leaves the matching destination part null, so it is omitted from
                    // the XML.
                    if (tomaOrig.IdentificacaoTomador != null)
                    {
                        tomaDest.IdentificacaoTomador = new tcIdentificacaoPessoaEmpresa();
                        if (tomaOrig.IdentificacaoTomador.CpfCnpj != null)
                        {
                            tomaDest.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();
                            tomaDest.IdentificacaoTomador.CpfCnpj.ItemElementName = (ItemChoiceType)tomaOrig.IdentificacaoTomador.CpfCnpj.ItemElementName;
                            tomaDest.IdentificacaoTomador.CpfCnpj.Item = tomaOrig.IdentificacaoTomador.CpfCnpj.Item;
                        }
                        tomaDest.IdentificacaoTomador.InscricaoMunicipal = tomaOrig.IdentificacaoTomador.InscricaoMunicipal;
                    }
                    tomaDest.RazaoSocial = tomaOrig.RazaoSocial;
                    
                    // For ExigibilidadeISS 4, the country from ComplementoServicos[i] replaces the
                    // one set above, as given and without a table lookup. This needs a Tomador and
                    // an entry at index i in ComplementoServicos.
                    if (serviOrig.ExigibilidadeISS == 4)
                        if (orig.ComplementoServicos[i].Servico.CodigoPais != null)
                            serviDest.CodigoPais = orig.ComplementoServicos[i].Servico.CodigoPais;

                    if (tomaOrig.Endereco != null)
                    {
                        tomaDest.Item = new tcEndereco();
                        tcEndereco ende = (tcEndereco)tomaDest.Item;
                        ende.Endereco = tomaOrig.Endereco.Endereco;
                        ende.Numero = tomaOrig.Endereco.Numero;
                        ende.Complemento = tomaOrig.Endereco.Complemento;
                        ende.Bairro = tomaOrig.Endereco.Bairro;
                        ende.CodigoMunicipio = tomaOrig.Endereco.CodigoMunicipio;
                        // Uf goes through SelecionaUF, so an unknown state becomes DF and a null
                        // one throws NullReferenceException.
                        ende.Uf = SelecionaUF(tomaOrig.Endereco.Uf);
                        ende.Cep = tomaOrig.Endereco.Cep;

                    }
                    infPrestDest.Intermediario = null;
                }
			}
						
			return dest;
		}

        /// <summary>
        /// Turns the cleaned reply into the caller's EnviarLoteRpsResposta. The branches are tried
        /// in priority order: a CodigoErro anywhere wins, then any MensagemRetorno, and only then
        /// the success form. Any exception, including a missing element in the chosen branch, gives
        /// the fixed E99 reply.
        /// </summary>
        private string ConverteEnviarLoteRpsResposta(string orig)
		{
			string dest = "";
			XmlDocument origDoc = new XmlDocument();
			XmlNodeList dataRecebimento = null;
			XmlNodeList mensagemRetorno = null;
            XmlNodeList codigoerro = null;
            XmlNodeList mensagemerro = null;
            XmlNodeList correcao = null;

			dest = orig;

			try
			{
                origDoc.XmlResolver = null;
				origDoc.LoadXml(dest);
                dataRecebimento = origDoc.GetElementsByTagName("DataRecebimento", "*");
                mensagemRetorno = origDoc.GetElementsByTagName("MensagemRetorno", "*");
                codigoerro = origDoc.GetElementsByTagName("CodigoErro", "*");
                mensagemerro = origDoc.GetElementsByTagName("MensagemErro", "*");
                correcao = origDoc.GetElementsByTagName("Correcao", "*");

                // Only the first CodigoErro is reported, paired with the first MensagemErro. A
                // CodigoErro without any MensagemErro throws and gives E99. Correcao is added only
                // when present and not empty.
                if (codigoerro != null && codigoerro.Count > 0)
                {
                    dest = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>" + codigoerro[0].InnerText
                        + "</Codigo><Mensagem>" + mensagemerro[0].InnerText + "</Mensagem>";
                    if (correcao != null && correcao.Count > 0 && correcao[0].InnerText != "")
                    {
                        dest += "<Correcao>" + correcao[0].InnerText + "</Correcao>";
                    } 
                    dest += "</MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
                }
                else if (mensagemRetorno != null && mensagemRetorno.Count > 0)
                {
                    //Regras implementadas em 23/02/15 para tratar envio de erro de mensagem de retorno.
                    string retMensagem = "";
                    foreach (XmlNode mensagem in mensagemRetorno)
                    {
                        // The children are read by position, as code, message, then the optional
                        // correction. Each MensagemRetorno needs at least two child elements, or the
                        // catch returns E99. Whitespace-only nodes are not kept by LoadXml by default,
                        // so an indented reply keeps these positions.
                        retMensagem = retMensagem + "<MensagemRetorno><Codigo>" + mensagem.ChildNodes.Item(0).InnerText + "</Codigo><Mensagem>" + mensagem.ChildNodes.Item(1).InnerText + "</Mensagem>";

                        // A MensagemRetorno with only two children has no third item, so Item(2)
                        // is null and no Correcao is written.
                        if (mensagem.ChildNodes.Item(2) != null && mensagem.ChildNodes.Item(2).InnerText != "")
                        {
                            retMensagem = retMensagem + "<Correcao>" + mensagem.ChildNodes.Item(2).InnerText + "</Correcao>";
                        }
                        retMensagem = retMensagem + "</MensagemRetorno>";
                    }

                    dest = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + retMensagem + "</ListaMensagemRetorno></EnviarLoteRpsResposta>";
                }
                else
                {
                    // The success form needs NumeroLote, Protocolo and DataRecebimento in the
                    // reply. If any is missing, the index throws and the E99 reply is returned.
                    // This local protocolo hides the class field, which is left untouched.
                    string numlote = origDoc.GetElementsByTagName("NumeroLote", "*")[0].InnerText;
                    string protocolo = origDoc.GetElementsByTagName("Protocolo", "*")[0].InnerText;
                    dest = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                        "<NumeroLote>" + numlote + "</NumeroLote>" +
                        "<DataRecebimento>" + dataRecebimento[0].InnerText + "</DataRecebimento>" +
                        "<Protocolo>" + protocolo + "</Protocolo></EnviarLoteRpsResposta>";
                }
                                                   
			}
			catch (Exception e)
            {
                // The log gets the full exception with its stack trace, while the caller sees only
                // the fixed E99 text.
                nfsecomum.Log.WriteLine("ERRO converteEnviarLoteRpsRespostaOrig(): " + e.ToString());
				dest = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_giss</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
			}

			return dest;
		}

        /// <summary>
        /// Copies only the prestador identification and the protocol. The enum cast relies on
        /// matching member order, as in the lot conversion.
        /// </summary>
        public ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(nfsetipos.BeltaroConsultarLoteRpsEnvio orig)
        {
            ConsultarLoteRpsEnvio dest = new ConsultarLoteRpsEnvio();
            dest.Prestador = new tcIdentificacaoPessoaEmpresa();
            dest.Prestador.CpfCnpj = new tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = (ItemChoiceType)orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName;
            dest.Prestador.CpfCnpj.Item = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;
            dest.Protocolo = orig.ConsultarLoteRpsEnvio.Protocolo;

            return dest;
        }

        /// <summary>
        /// Copies the prestador and the RPS identification. Numero keeps its leading zeros here,
        /// unlike the record name that the reply conversion builds from it.
        /// </summary>
        public ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(nfsetipos.BeltaroConsultarNfseRpsEnvio orig)
        {
            ConsultarNfseRpsEnvio dest = new ConsultarNfseRpsEnvio();
            dest.Prestador = new tcIdentificacaoPessoaEmpresa();
            dest.Prestador.CpfCnpj = new tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = (ItemChoiceType)orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.ItemElementName;
            dest.Prestador.CpfCnpj.Item = orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal;
            dest.IdentificacaoRps = new tcIdentificacaoRps();
            dest.IdentificacaoRps.Numero = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero;
            dest.IdentificacaoRps.Serie = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie;
            dest.IdentificacaoRps.Tipo = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo;

            return dest;
        }

        /// <summary>
        /// Builds the range query from the prestador, the first and last NFS-e numbers and the
        /// page. Faixa must be present in the source, or reading it throws NullReferenceException.
        /// </summary>
        public ConsultarNfseFaixaEnvio ConverteConsultarNfseEnvio(nfsetipos.BeltaroConsultarNfseEnvio orig)
        {
            ConsultarNfseFaixaEnvio dest = new ConsultarNfseFaixaEnvio();
            dest.Prestador = new tcIdentificacaoPessoaEmpresa();
            dest.Prestador.CpfCnpj = new tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = (ItemChoiceType)orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.ItemElementName;
            dest.Prestador.CpfCnpj.Item = orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarNfseFaixaEnvio.Prestador.InscricaoMunicipal;
            dest.Faixa = new ConsultarNfseFaixaEnvioFaixa();
            dest.Faixa.NumeroNfseInicial = orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial;
            dest.Faixa.NumeroNfseFinal = orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal;
            dest.Pagina = orig.ConsultarNfseFaixaEnvio.Pagina;

            return dest;
        }

        /// <summary>
        /// Builds the cancellation request. A number of at most 11 characters after trimming is
        /// sent as given. A longer one loses its first four characters and its leading zeros.
        /// </summary>
        public CancelarNfseEnvio ConverteCancelarNfseEnvio(nfsetipos.BeltaroCancelarNfseEnvio orig)
        {
            CancelarNfseEnvio dest = new CancelarNfseEnvio();
            dest.Pedido = new tcPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento.Id = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.Id;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new tcIdentificacaoNfse();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new tcCpfCnpj();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = (ItemChoiceType)orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
            string Numero = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
            // Worked case: "999900000123" has 12 characters, so Substring(4) leaves "00000123",
            // Int64.Parse gives 123, and "123" is sent. The length test trims but Substring does
            // not, so leading spaces count among the four characters removed. A null Numero throws
            // NullReferenceException.
            if (Numero.Trim().Length > 11)
            {
                Numero = Int64.Parse(Numero.Substring(4)).ToString();
            }
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = Numero;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamento = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento;

            return dest;
        }

        /// <summary>
        /// Answers the caller in CancelarNfseResposta form. Correcao from the reply is never passed
        /// on, and any exception gives the fixed E99 reply.
        /// </summary>
        public string ConverteCancelarNfseResposta(string orig, nfsetipos.BeltaroCancelarNfseEnvio envio)
        {
            string dest = "";
            try
            {
                XmlDocument origDoc = new XmlDocument();
                XmlNodeList cancelamento = null;
                origDoc.XmlResolver = null;
                origDoc.LoadXml(orig);
                cancelamento = origDoc.GetElementsByTagName("Numero", "*");

                // Any Numero element anywhere in the reply counts as a successful cancellation.
                // Only this branch puts an XML declaration in front of its reply.
                if (cancelamento != null && cancelamento.Count > 0)
                {
                    dest = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                        "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                        MontaRetCancelamento(orig, envio) +
                        "</CancelarNfseResposta>";
                }
                else
                {
                    XmlNodeList tagMensagem = origDoc.GetElementsByTagName("MensagemRetorno", "*");
                    XmlNodeList codigoRetorno = origDoc.GetElementsByTagName("Codigo", "*");
                    // Each message keeps its own Codigo and Mensagem, its first and second
                    // children. A reply with no Codigo throws here and returns the E99 reply.
                    string codRet = codigoRetorno[0].InnerText;
                    string retMensagem = "";
                    foreach (XmlNode mensagem in tagMensagem)
                    {
                        // The Codigo read above is replaced here by each message's own first
                        // child, and an empty code is reported as E99.
                        codRet = mensagem.ChildNodes.Item(0).InnerText;
                        if (codRet == null || codRet.Equals(""))
                            codRet = "E99";
                        retMensagem = retMensagem + "<MensagemRetorno><Codigo>" + codRet + "</Codigo>" +
                            "<Mensagem>" + mensagem.ChildNodes.Item(1).InnerText + "</Mensagem></MensagemRetorno>";
                    }
                    // With a Codigo but no MensagemRetorno element, the message list is sent
                    // empty.
                    dest = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + retMensagem + "</ListaMensagemRetorno></CancelarNfseResposta>";
                }              
            }
            catch
            {
                nfsecomum.Log.WriteLine("Nota com erro 2: catch");
                dest = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_giss</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";
            }

            return dest;
        }

        /// <summary>
        /// Builds the RetCancelamento fragment from the request alone. DataHora is the local clock
        /// at the time of the call, written with no fraction or offset.
        /// </summary>
        public string MontaRetCancelamento(string respPrefeitura, nfsetipos.BeltaroCancelarNfseEnvio envio)
        {
            string Nfsenum = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
            string CPFCNPJ = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            // ToString gives the enum member's name, which becomes the tag around the document, so
            // renaming an ItemChoiceType member changes the XML.
            string TipoDocumento = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName.ToString();
            string DataHoraAtual = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
            string respostaxml;
            // The confirmation is built from the request, not from the service reply. It uses the
            // original NFS-e number, before the 11-character trimming. The document is wrapped in
            // Cpf or Cnpj as ItemElementName says, and CodigoCancelamento is the one asked for.
            respostaxml = "<RetCancelamento><NfseCancelamento versao=\"2.01\">" +
                "<Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>" + Nfsenum + "</Numero><CpfCnpj><" + TipoDocumento + ">" + CPFCNPJ + "</" + TipoDocumento + "></CpfCnpj>" +
                "<InscricaoMunicipal>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + "</InscricaoMunicipal><CodigoMunicipio>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio + "</CodigoMunicipio></IdentificacaoNfse>" +
                "<CodigoCancelamento>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento + "</CodigoCancelamento></InfPedidoCancelamento></Pedido><DataHora>" + DataHoraAtual + "</DataHora></Confirmacao></NfseCancelamento></RetCancelamento>";
 
            return respostaxml;
 
        }

        /// <summary>
        /// Copies codes, messages and corrections one to one. A null or empty source returns early
        /// and leaves dest.MensagemRetorno as it was.
        /// </summary>
        private void ConverteListaMensagemRetorno(nfse_giss.ListaMensagemRetorno orig, nfsetipos.ListaMensagemRetorno dest)
        {
            if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0) return;
            dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[orig.MensagemRetorno.Length];
            for (int i = 0; i < orig.MensagemRetorno.Length; ++i)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetorno();
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
                dest.MensagemRetorno[i].Correcao = orig.MensagemRetorno[i].Correcao;
            }
        }

        /// <summary>
        /// Same copy for lot messages, which carry the RPS identification instead of a correction.
        /// Every source entry must have IdentificacaoRps, or NullReferenceException is thrown.
        /// </summary>
        private void ConverteListaMensagemRetornoLote(nfse_giss.ListaMensagemRetornoLote orig, nfsetipos.ListaMensagemRetornoLote dest)
        {
            if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0) return;
            dest.MensagemRetorno = new nfsetipos.tcMensagemRetornoLote[orig.MensagemRetorno.Length];
            for (int i = 0; i < orig.MensagemRetorno.Length; ++i)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetornoLote();
                dest.MensagemRetorno[i].IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                dest.MensagemRetorno[i].IdentificacaoRps.Numero = orig.MensagemRetorno[i].IdentificacaoRps.Numero;
                dest.MensagemRetorno[i].IdentificacaoRps.Serie = orig.MensagemRetorno[i].IdentificacaoRps.Serie;
                dest.MensagemRetorno[i].IdentificacaoRps.Tipo = orig.MensagemRetorno[i].IdentificacaoRps.Tipo;
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
            }
        }

        private void ConverteNfse(nfse_giss.tcInfNfse nfseOrig, nfsetipos.tcInfNfse nfseDest)
        {
        }

        /// <summary>
        /// Builds the caller's ConsultarLoteRpsResposta from the cleaned reply and the record the
        /// send wrote for this protocol. The record is read first, so a missing file gives the
        /// Situacao 1 E99 reply even when the service answered. BeltaroEnviarLoteRpsSincrono then
        /// keeps polling.
        /// </summary>
        public string ConverteConsultarLoteRpsResposta(string respPref, nfsetipos.BeltaroConsultarLoteRpsEnvio envio)
        {
            string dest = "";
            try
            {
                // The name must match the send's "<cpfcnpj>.<protocolo>" exactly. A name that
                // CaminhoLote rejects also ends in the E99 reply.
                string NomeLote = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "." + envio.ConsultarLoteRpsEnvio.Protocolo;
                StreamReader arquivoLote = new StreamReader(CaminhoLote(NomeLote));
                string numeroRps = arquivoLote.ReadLine();
                string serieRps = arquivoLote.ReadLine();
                arquivoLote.Close();

                XmlDocument origDoc = new XmlDocument();
                XmlNodeList mensagemRetorno = null;
                XmlNodeList dataEmissao = null;
                XmlNodeList numero = null;
                XmlNodeList codigoVerificacao = null;
                origDoc.XmlResolver = null;
                origDoc.LoadXml(respPref);
                dataEmissao = origDoc.GetElementsByTagName("DataEmissao", "*");
                // numero[0] is the first Numero in document order, and it is the one reported as
                // the NFS-e number.
                numero = origDoc.GetElementsByTagName("Numero", "*");
                codigoVerificacao = origDoc.GetElementsByTagName("CodigoVerificacao", "*");
                string retMensagem = "";
                string situacao = "";

                // A CodigoVerificacao marks an issued NFS-e (a Numero alone may be the RPS of an
                // error message), and only the first one is reported, with Situacao 4. The RPS
                // Numero and Serie come from the file, Tipo and Status are fixed at 1, and
                // Competencia reuses DataEmissao.
                if (codigoVerificacao != null && codigoVerificacao.Count > 0)
                {
                    dest = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>4</Situacao><ListaNfse><CompNfse><Nfse><InfNfse>" +
                        "<Numero>" + numero[0].InnerText + "</Numero>" +
                        "<CodigoVerificacao>" + codigoVerificacao[0].InnerText + "</CodigoVerificacao>" +
                        "<DataEmissao>" + dataEmissao[0].InnerText + "</DataEmissao>" +
                        "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps>" +
                        "<Numero>" + numeroRps + "</Numero><Serie>" + serieRps + "</Serie><Tipo>1</Tipo></IdentificacaoRps>" +
                        "<DataEmissao>" + dataEmissao[0].InnerText + "</DataEmissao><Status>1</Status></Rps>" +
                        "<Competencia>" + dataEmissao[0].InnerText + "</Competencia>" +
                        "</InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ListaNfse></ConsultarLoteRpsResposta>";
                }
                else
                {
                    // With no MensagemRetorno, the E999 message is listed with Situacao 2, unless
                    // Codigo elements found below append their messages and change Situacao to 3.
                    // With MensagemRetorno but no Codigo, Situacao stays empty.
                    mensagemRetorno = origDoc.GetElementsByTagName("MensagemRetorno", "*");
                    if (mensagemRetorno.Count == 0)
                    {
                        retMensagem = "<MensagemRetorno><Codigo>E999</Codigo><Mensagem>Resposta da Prefeitura retornada vazia</Mensagem><Correcao>Verefique se os campos enviados estão com o número corretos de caracteres a ser enviados!</Correcao></MensagemRetorno>";
                        situacao = "2";
                    }

                    XmlNodeList codigos = origDoc.GetElementsByTagName("Codigo", "*");
                    XmlNodeList mensagens = origDoc.GetElementsByTagName("Mensagem", "*");
                    XmlNodeList correcoes = origDoc.GetElementsByTagName("Correcao", "*");
                    // Codigo, Mensagem and Correcao are gathered from the whole reply and paired
                    // by position, so the i-th Codigo takes the i-th Mensagem. Fewer Mensagem than
                    // Codigo elements throws and gives E99. A missing Correcao is simply skipped,
                    // and Correcao elements are counted across all messages, not per message.
                    for (int i = 0; i < codigos.Count; i++)
                    {
                        string codRet = codigos[i].InnerText;
                        if (codRet == null || codRet.Equals(""))
                            codRet = "E99";
                        retMensagem = retMensagem + "<MensagemRetorno><Codigo>" + codRet + "</Codigo><Mensagem>" + mensagens[i].InnerText + "</Mensagem>";
                        if (correcoes != null && correcoes.Count > i && correcoes[i].InnerText != "")
                        {
                            retMensagem = retMensagem + "<Correcao>" + correcoes[i].InnerText + "</Correcao>";
                        }
                        retMensagem += "</MensagemRetorno>";
                        situacao = "3";
                        nfsecomum.Log.WriteLine("RESP " + retMensagem);
                    }

                    dest = "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>" + situacao +
                        "</Situacao><ListaMensagemRetorno>" + retMensagem + "</ListaMensagemRetorno></ConsultarLoteRpsResposta>";
                }
            }
            catch (Exception e)
            {
                nfsecomum.Log.WriteLine("Nota com erro 2: catch " + e.Message);
                dest = "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>1</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_giss</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
            }

            return dest;
        }

        /// <summary>
        /// Builds the caller's ConsultarNfseRpsResposta from the cleaned reply and the record the
        /// send wrote under the RPS number. No Situacao is reported, and any exception gives the
        /// fixed E99 reply.
        /// </summary>
        public string ConverteConsultarNfseRpsResposta(string respPref, nfsetipos.BeltaroConsultarNfseRpsEnvio envio)
        {
            string dest = "";
            try
            {
                // This file name is built from the queried RPS number without leading zeros, as
                // the send records it.
                string NomeArquivo = envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item + "." + Int64.Parse(envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero);
                // Example: RPS Numero "00042" for CpfCnpj X opens lotes/X.42. A Numero that is not
                // a whole number throws before the file is opened, and the catch returns E99.
                StreamReader arquivoRps = new StreamReader(CaminhoLote(NomeArquivo));
                string numeroRps = arquivoRps.ReadLine();
                string serieRps = arquivoRps.ReadLine();
                arquivoRps.Close();

                XmlDocument origDoc = new XmlDocument();
                XmlNodeList listaMensagem = null;
                XmlNodeList mensagemRetorno = null;
                XmlNodeList dataEmissao = null;
                XmlNodeList numero = null;
                XmlNodeList codigoVerificacao = null;
                origDoc.XmlResolver = null;
                origDoc.LoadXml(respPref);
                dataEmissao = origDoc.GetElementsByTagName("DataEmissao", "*");
                numero = origDoc.GetElementsByTagName("Numero", "*");
                codigoVerificacao = origDoc.GetElementsByTagName("CodigoVerificacao", "*");
                string retMensagem = "";

                // Here any Numero in the reply counts as an issued NFS-e. CodigoVerificacao and
                // DataEmissao must then be present too, or the E99 reply is returned.
                if (numero != null && numero.Count > 0)
                {
                    dest = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><CompNfse><Nfse><InfNfse>" +
                        "<Numero>" + numero[0].InnerText + "</Numero>" +
                        "<CodigoVerificacao>" + codigoVerificacao[0].InnerText + "</CodigoVerificacao>" +
                        "<DataEmissao>" + dataEmissao[0].InnerText + "</DataEmissao>" +
                        "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps>" +
                        "<Numero>" + numeroRps + "</Numero><Serie>" + serieRps + "</Serie><Tipo>1</Tipo></IdentificacaoRps>" +
                        "<DataEmissao>" + dataEmissao[0].InnerText + "</DataEmissao><Status>1</Status></Rps>" +
                        "<Competencia>" + dataEmissao[0].InnerText + "</Competencia>" +
                        "</InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ConsultarNfseRpsResposta>";
                }
                else
                {
                    // The first MensagemRetorno must exist, because its text is read before the
                    // emptiness test, and with none the index throws and gives E99. E999 is used
                    // when there is no ListaMensagemRetorno or the first message has no text.
                    listaMensagem = origDoc.GetElementsByTagName("ListaMensagemRetorno", "*");
                    mensagemRetorno = origDoc.GetElementsByTagName("MensagemRetorno", "*");
                    string textoMensagem = mensagemRetorno[0].InnerText;
                    if (listaMensagem.Count == 0 || textoMensagem.Equals(""))
                    {
                        retMensagem = "<MensagemRetorno><Codigo>E999</Codigo><Mensagem>Resposta da Prefeitura retornada vazia</Mensagem><Correcao>Verefique se os campos enviados estão com o número corretos de caracteres a ser enviados!</Correcao></MensagemRetorno>";
                    }
                    else
                    {
                        // Codes and messages are paired by position across the whole reply, and
                        // Correcao is not passed on.
                        XmlNodeList codigos = origDoc.GetElementsByTagName("Codigo", "*");
                        XmlNodeList mensagens = origDoc.GetElementsByTagName("Mensagem", "*");
                        for (int i = 0; i < codigos.Count; i++)
                        {
                            retMensagem = retMensagem + "<MensagemRetorno><Codigo>" + codigos[i].InnerText + "</Codigo><Mensagem>" + mensagens[i].InnerText + "</Mensagem></MensagemRetorno>";
                            nfsecomum.Log.WriteLine("RESP " + retMensagem);
                        }
                    }

                    dest = "<ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + retMensagem + "</ListaMensagemRetorno></ConsultarNfseRpsResposta>";
                }
            }
            catch (Exception e)
            {
                nfsecomum.Log.WriteLine("Nota com erro 2: catch " + e.Message);
                dest = "<ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_giss</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>";
            }

            return dest;
        }

        /// <summary>
        /// Builds a range-query reply in the caller's format, reporting at most one NFS-e. The
        /// record is looked up by CpfCnpj and NumeroNfseInicial, only its first line is read as the
        /// RPS number, and the series is written as the fixed text E.
        /// </summary>
        public string ConverteConsultarNfseResposta(string respPref, nfsetipos.BeltaroConsultarNfseEnvio envio)
        {
            string dest = "";
            try
            {
                string NomeArquivo = envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item + "." + envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial;
                StreamReader arquivoRps = new StreamReader(CaminhoLote(NomeArquivo));
                string numeroRps = arquivoRps.ReadLine();
                arquivoRps.Close();

                XmlDocument origDoc = new XmlDocument();
                XmlNodeList mensagemRetorno = null;
                XmlNodeList dataEmissao = null;
                XmlNodeList numero = null;
                XmlNodeList codigoVerificacao = null;
                origDoc.XmlResolver = null;
                origDoc.LoadXml(respPref);
                dataEmissao = origDoc.GetElementsByTagName("DataEmissao", "*");
                numero = origDoc.GetElementsByTagName("Numero", "*");
                codigoVerificacao = origDoc.GetElementsByTagName("CodigoVerificacao", "*");
                string retMensagem = "";

                if (numero != null && numero.Count > 0)
                {
                    dest = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaNfse><CompNfse><Nfse><InfNfse>" +
                        "<Numero>" + numero[0].InnerText + "</Numero>" +
                        "<CodigoVerificacao>" + codigoVerificacao[0].InnerText + "</CodigoVerificacao>" +
                        "<DataEmissao>" + dataEmissao[0].InnerText + "</DataEmissao>" +
                        "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps>" +
                        "<Numero>" + numeroRps + "</Numero><Serie>E</Serie><Tipo>1</Tipo></IdentificacaoRps>" +
                        "<DataEmissao>" + dataEmissao[0].InnerText + "</DataEmissao><Status>1</Status></Rps>" +
                        "<Competencia>" + dataEmissao[0].InnerText + "</Competencia>" +
                        "</InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ListaNfse></ConsultarNfseFaixaResposta>";
                }
                else
                {
                    mensagemRetorno = origDoc.GetElementsByTagName("MensagemRetorno", "*");
                    if (mensagemRetorno.Count == 0)
                    {
                        retMensagem = "<MensagemRetorno><Codigo>E999</Codigo><Mensagem>Resposta da Prefeitura retornada vazia</Mensagem><Correcao>Verefique se os campos enviados estão com o número corretos de caracteres a ser enviados!</Correcao></MensagemRetorno>";
                    }

                    // Codes, messages and corrections are paired by position, as in the lot query.
                    // Here every Codigo needs a Correcao at the same index, or the index throws
                    // and the E99 reply is returned.
                    XmlNodeList codigos = origDoc.GetElementsByTagName("Codigo", "*");
                    XmlNodeList mensagens = origDoc.GetElementsByTagName("Mensagem", "*");
                    XmlNodeList correcoes = origDoc.GetElementsByTagName("Correcao", "*");
                    for (int i = 0; i < codigos.Count; i++)
                    {
                        retMensagem = retMensagem + "<MensagemRetorno><Codigo>" + codigos[i].InnerText + "</Codigo><Mensagem>" + mensagens[i].InnerText +
                            "</Mensagem><Correcao>" + correcoes[i].InnerText + "</Correcao></MensagemRetorno>";
                        nfsecomum.Log.WriteLine("RESP " + retMensagem);
                    }

                    dest = "<ConsultarNfseFaixaResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + retMensagem + "</ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
                }
            }
            catch (Exception e)
            {
                nfsecomum.Log.WriteLine("Nota com erro 2: catch " + e.Message);
                dest = "<ConsultarNfseFaixaResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_joinvillews</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
            }

            return dest;
        }

        /// <summary>
        /// This is an exact, case-sensitive match on "NN.NN". Any other input, including null and
        /// codes not listed such as "07.14", throws ArgumentException.
        /// </summary>
        public tsItemListaServico RetornItemLista(string itemlista)
        {
            // Example: "04.10" returns Item0410, while "4.10", "0410" or " 04.10" fall to the
            // default and throw. ConverteEnviarLoteRpsEnvio does not catch the exception, so it
            // ends BeltaroEnviarLoteRps before serialization.
            switch (itemlista)
            {
                case "01.01": return tsItemListaServico.Item0101;
                case "01.02": return tsItemListaServico.Item0102;
                case "01.03": return tsItemListaServico.Item0103;
                case "01.04": return tsItemListaServico.Item0104;
                case "01.05": return tsItemListaServico.Item0105;
                case "01.06": return tsItemListaServico.Item0106;
                case "01.07": return tsItemListaServico.Item0107;
                case "01.08": return tsItemListaServico.Item0108;
                case "02.01": return tsItemListaServico.Item0201;
                // There is no case for 03.01, 07.15, 13.01 or 17.07 either. Like 07.14, these
                // reach the default and throw.
                case "03.02": return tsItemListaServico.Item0302;
                case "03.03": return tsItemListaServico.Item0303;
                case "03.04": return tsItemListaServico.Item0304;
                case "03.05": return tsItemListaServico.Item0305;
                case "04.01": return tsItemListaServico.Item0401;
                case "04.02": return tsItemListaServico.Item0402;
                case "04.03": return tsItemListaServico.Item0403;
                case "04.04": return tsItemListaServico.Item0404;
                case "04.05": return tsItemListaServico.Item0405;
                case "04.06": return tsItemListaServico.Item0406;
                case "04.07": return tsItemListaServico.Item0407;
                case "04.08": return tsItemListaServico.Item0408;
                case "04.09": return tsItemListaServico.Item0409;
                case "04.10": return tsItemListaServico.Item0410;
                case "04.11": return tsItemListaServico.Item0411;
                case "04.12": return tsItemListaServico.Item0412;
                case "04.13": return tsItemListaServico.Item0413;
                case "04.14": return tsItemListaServico.Item0414;
                case "04.15": return tsItemListaServico.Item0415;
                case "04.16": return tsItemListaServico.Item0416;
                case "04.17": return tsItemListaServico.Item0417;
                case "04.18": return tsItemListaServico.Item0418;
                case "04.19": return tsItemListaServico.Item0419;
                case "04.20": return tsItemListaServico.Item0420;
                case "04.21": return tsItemListaServico.Item0421;
                case "04.22": return tsItemListaServico.Item0422;
                case "04.23": return tsItemListaServico.Item0423;
                case "05.01": return tsItemListaServico.Item0501;
                case "05.02": return tsItemListaServico.Item0502;
                case "05.03": return tsItemListaServico.Item0503;
                case "05.04": return tsItemListaServico.Item0504;
                case "05.05": return tsItemListaServico.Item0505;
                case "05.06": return tsItemListaServico.Item0506;
                case "05.07": return tsItemListaServico.Item0507;
                case "05.08": return tsItemListaServico.Item0508;
                case "05.09": return tsItemListaServico.Item0509;
                case "06.01": return tsItemListaServico.Item0601;
                case "06.02": return tsItemListaServico.Item0602;
                case "06.03": return tsItemListaServico.Item0603;
                case "06.04": return tsItemListaServico.Item0604;
                case "06.05": return tsItemListaServico.Item0605;
                case "07.01": return tsItemListaServico.Item0701;
                case "07.02": return tsItemListaServico.Item0702;
                case "07.03": return tsItemListaServico.Item0703;
                case "07.04": return tsItemListaServico.Item0704;
                case "07.05": return tsItemListaServico.Item0705;
                case "07.06": return tsItemListaServico.Item0706;
                case "07.07": return tsItemListaServico.Item0707;
                case "07.08": return tsItemListaServico.Item0708;
                case "07.09": return tsItemListaServico.Item0709;
                case "07.10": return tsItemListaServico.Item0710;
                case "07.11": return tsItemListaServico.Item0711;
                case "07.12": return tsItemListaServico.Item0712;
                case "07.13": return tsItemListaServico.Item0713;
                case "07.16": return tsItemListaServico.Item0716;
                case "07.17": return tsItemListaServico.Item0717;
                case "07.18": return tsItemListaServico.Item0718;
                case "07.19": return tsItemListaServico.Item0719;
                case "07.20": return tsItemListaServico.Item0720;
                case "07.21": return tsItemListaServico.Item0721;
                case "07.22": return tsItemListaServico.Item0722;
                case "08.01": return tsItemListaServico.Item0801;
                case "08.02": return tsItemListaServico.Item0802;
                case "09.01": return tsItemListaServico.Item0901;
                case "09.02": return tsItemListaServico.Item0902;
                case "09.03": return tsItemListaServico.Item0903;
                case "10.01": return tsItemListaServico.Item1001;
                case "10.02": return tsItemListaServico.Item1002;
                case "10.03": return tsItemListaServico.Item1003;
                case "10.04": return tsItemListaServico.Item1004;
                case "10.05": return tsItemListaServico.Item1005;
                case "10.06": return tsItemListaServico.Item1006;
                case "10.07": return tsItemListaServico.Item1007;
                case "10.08": return tsItemListaServico.Item1008;
                case "10.09": return tsItemListaServico.Item1009;
                case "10.10": return tsItemListaServico.Item1010;
                case "11.01": return tsItemListaServico.Item1101;
                case "11.02": return tsItemListaServico.Item1102;
                case "11.03": return tsItemListaServico.Item1103;
                case "11.04": return tsItemListaServico.Item1104;
                case "12.01": return tsItemListaServico.Item1201;
                case "12.02": return tsItemListaServico.Item1202;
                case "12.03": return tsItemListaServico.Item1203;
                case "12.04": return tsItemListaServico.Item1204;
                case "12.05": return tsItemListaServico.Item1205;
                case "12.06": return tsItemListaServico.Item1206;
                case "12.07": return tsItemListaServico.Item1207;
                case "12.08": return tsItemListaServico.Item1208;
                case "12.09": return tsItemListaServico.Item1209;
                case "12.10": return tsItemListaServico.Item1210;
                case "12.11": return tsItemListaServico.Item1211;
                case "12.12": return tsItemListaServico.Item1212;
                case "12.13": return tsItemListaServico.Item1213;
                case "12.14": return tsItemListaServico.Item1214;
                case "12.15": return tsItemListaServico.Item1215;
                case "12.16": return tsItemListaServico.Item1216;
                case "12.17": return tsItemListaServico.Item1217;
                case "13.02": return tsItemListaServico.Item1302;
                case "13.03": return tsItemListaServico.Item1303;
                case "13.04": return tsItemListaServico.Item1304;
                case "13.05": return tsItemListaServico.Item1305;
                case "14.01": return tsItemListaServico.Item1401;
                case "14.02": return tsItemListaServico.Item1402;
                case "14.03": return tsItemListaServico.Item1403;
                case "14.04": return tsItemListaServico.Item1404;
                case "14.05": return tsItemListaServico.Item1405;
                case "14.06": return tsItemListaServico.Item1406;
                case "14.07": return tsItemListaServico.Item1407;
                case "14.08": return tsItemListaServico.Item1408;
                case "14.09": return tsItemListaServico.Item1409;
                case "14.10": return tsItemListaServico.Item1410;
                case "14.11": return tsItemListaServico.Item1411;
                case "14.12": return tsItemListaServico.Item1412;
                case "14.13": return tsItemListaServico.Item1413;
                case "15.01": return tsItemListaServico.Item1501;
                case "15.02": return tsItemListaServico.Item1502;
                case "15.03": return tsItemListaServico.Item1503;
                case "15.04": return tsItemListaServico.Item1504;
                case "15.05": return tsItemListaServico.Item1505;
                case "15.06": return tsItemListaServico.Item1506;
                case "15.07": return tsItemListaServico.Item1507;
                case "15.08": return tsItemListaServico.Item1508;
                case "15.09": return tsItemListaServico.Item1509;
                case "15.10": return tsItemListaServico.Item1510;
                case "15.11": return tsItemListaServico.Item1511;
                case "15.12": return tsItemListaServico.Item1512;
                case "15.13": return tsItemListaServico.Item1513;
                case "15.14": return tsItemListaServico.Item1514;
                case "15.15": return tsItemListaServico.Item1515;
                case "15.16": return tsItemListaServico.Item1516;
                case "15.17": return tsItemListaServico.Item1517;
                case "15.18": return tsItemListaServico.Item1518;
                case "16.01": return tsItemListaServico.Item1601;
                case "17.01": return tsItemListaServico.Item1701;
                case "17.02": return tsItemListaServico.Item1702;
                case "17.03": return tsItemListaServico.Item1703;
                case "17.04": return tsItemListaServico.Item1704;
                case "17.05": return tsItemListaServico.Item1705;
                case "17.06": return tsItemListaServico.Item1706;
                case "17.08": return tsItemListaServico.Item1708;
                case "17.09": return tsItemListaServico.Item1709;
                case "17.10": return tsItemListaServico.Item1710;
                case "17.11": return tsItemListaServico.Item1711;
                case "17.12": return tsItemListaServico.Item1712;
                case "17.13": return tsItemListaServico.Item1713;
                case "17.14": return tsItemListaServico.Item1714;
                case "17.15": return tsItemListaServico.Item1715;
                case "17.16": return tsItemListaServico.Item1716;
                case "17.17": return tsItemListaServico.Item1717;
                case "17.18": return tsItemListaServico.Item1718;
                case "17.19": return tsItemListaServico.Item1719;
                case "17.20": return tsItemListaServico.Item1720;
                case "17.21": return tsItemListaServico.Item1721;
                case "17.22": return tsItemListaServico.Item1722;
                case "17.23": return tsItemListaServico.Item1723;
                case "17.24": return tsItemListaServico.Item1724;
                case "18.01": return tsItemListaServico.Item1801;
                case "19.01": return tsItemListaServico.Item1901;
                case "20.01": return tsItemListaServico.Item2001;
                case "20.02": return tsItemListaServico.Item2002;
                case "20.03": return tsItemListaServico.Item2003;
                case "21.01": return tsItemListaServico.Item2101;
                case "22.01": return tsItemListaServico.Item2201;
                case "23.01": return tsItemListaServico.Item2301;
                case "24.01": return tsItemListaServico.Item2401;
                case "25.01": return tsItemListaServico.Item2501;
                case "25.02": return tsItemListaServico.Item2502;
                case "25.03": return tsItemListaServico.Item2503;
                case "25.04": return tsItemListaServico.Item2504;
                case "26.01": return tsItemListaServico.Item2601;
                case "27.01": return tsItemListaServico.Item2701;
                case "28.01": return tsItemListaServico.Item2801;
                case "29.01": return tsItemListaServico.Item2901;
                case "30.01": return tsItemListaServico.Item3001;
                case "31.01": return tsItemListaServico.Item3101;
                case "32.01": return tsItemListaServico.Item3201;
                case "33.01": return tsItemListaServico.Item3301;
                case "34.01": return tsItemListaServico.Item3401;
                case "35.01": return tsItemListaServico.Item3501;
                case "36.01": return tsItemListaServico.Item3601;
                case "37.01": return tsItemListaServico.Item3701;
                case "38.01": return tsItemListaServico.Item3801;
                case "39.01": return tsItemListaServico.Item3901;
                case "40.01": return tsItemListaServico.Item4001;
                default: throw new ArgumentException("Item da lista de serviços inválido: " + itemlista);
            }
        }

        /// <summary>
        /// Maps a two-letter state code to tsUf, ignoring case, so "sp" gives SP. Any other text,
        /// including "" or "SP " with a trailing space, gives DF. A null estado throws
        /// NullReferenceException from ToUpper.
        /// </summary>
        public nfse_giss.tsUf SelecionaUF(string estado)
        {
            if (estado.ToUpper().Equals("AC")) return nfse_giss.tsUf.AC;
            else if (estado.ToUpper().Equals("AL")) return nfse_giss.tsUf.AL;
            else if (estado.ToUpper().Equals("AM")) return nfse_giss.tsUf.AM;
            else if (estado.ToUpper().Equals("AP")) return nfse_giss.tsUf.AP;
            else if (estado.ToUpper().Equals("BA")) return nfse_giss.tsUf.BA;
            else if (estado.ToUpper().Equals("CE")) return nfse_giss.tsUf.CE;
            else if (estado.ToUpper().Equals("DF")) return nfse_giss.tsUf.DF;
            else if (estado.ToUpper().Equals("ES")) return nfse_giss.tsUf.ES;
            else if (estado.ToUpper().Equals("GO")) return nfse_giss.tsUf.GO;
            else if (estado.ToUpper().Equals("MA")) return nfse_giss.tsUf.MA;
            else if (estado.ToUpper().Equals("MG")) return nfse_giss.tsUf.MG;
            else if (estado.ToUpper().Equals("MS")) return nfse_giss.tsUf.MS;
            else if (estado.ToUpper().Equals("MT")) return nfse_giss.tsUf.MT;
            else if (estado.ToUpper().Equals("PA")) return nfse_giss.tsUf.PA;
            else if (estado.ToUpper().Equals("PB")) return nfse_giss.tsUf.PB;
            else if (estado.ToUpper().Equals("PE")) return nfse_giss.tsUf.PE;
            else if (estado.ToUpper().Equals("PI")) return nfse_giss.tsUf.PI;
            else if (estado.ToUpper().Equals("PR")) return nfse_giss.tsUf.PR;
            else if (estado.ToUpper().Equals("RJ")) return nfse_giss.tsUf.RJ;
            else if (estado.ToUpper().Equals("RN")) return nfse_giss.tsUf.RN;
            else if (estado.ToUpper().Equals("RO")) return nfse_giss.tsUf.RO;
            else if (estado.ToUpper().Equals("RR")) return nfse_giss.tsUf.RR;
            else if (estado.ToUpper().Equals("RS")) return nfse_giss.tsUf.RS;
            else if (estado.ToUpper().Equals("SC")) return nfse_giss.tsUf.SC;
            else if (estado.ToUpper().Equals("SE")) return nfse_giss.tsUf.SE;
            else if (estado.ToUpper().Equals("SP")) return nfse_giss.tsUf.SP;
            else if (estado.ToUpper().Equals("TO")) return nfse_giss.tsUf.TO;
            else return nfse_giss.tsUf.DF;
        }
        /// <summary>
        /// Resolves a record name inside the lotes folder under the current directory and refuses
        /// any name that would land elsewhere. For example, "X.42" becomes
        /// &lt;current&gt;/lotes/X.42, while "../X", a rooted path outside the folder, or an empty
        /// name throws ArgumentException. The separator after the folder is required, so a sibling
        /// such as lotes2 does not pass. The prefix test ignores case.
        /// </summary>
        private static string CaminhoLote(string nome)
        {
            string pasta = Path.GetFullPath("lotes");
            string caminho = Path.GetFullPath(Path.Combine(pasta, nome));
            if (!caminho.StartsWith(pasta + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Nome de arquivo de lote inválido: " + nome);
            return caminho;
        }

        /// <summary>
        /// Posts one SOAP envelope and returns the whole response body as text. The server
        /// certificate is checked by ValidaCertificado for this request only. Timeouts and TLS or
        /// HTTP failures propagate to the calling Beltaro method.
        /// </summary>
        private string Transmite(string url, X509Certificate2 certificado, string operacao, string soap)
		{
			System.Net.HttpWebRequest requisicao = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
			requisicao.ServerCertificateValidationCallback = ValidaCertificado;
            // The client certificate is attached only for https URLs, and only when one is given;
            // the scheme test ignores case. A plain http URL sends no certificate.
            if (url.ToLower().StartsWith("https") && certificado != null)
            {
                requisicao.ClientCertificates.Add(certificado);
            }

			requisicao.Method = "POST";
            requisicao.ContentType = "text/xml;charset=UTF-8";
            // The SOAPAction header is the operation name after a fixed namespace prefix, for
            // example RecepcionarLoteRps for the send and CancelarNfse for the cancellation.
            requisicao.Headers.Add("SOAPAction", "http://nfse.abrasf.org.br/" + operacao);
											
			UTF8Encoding utf8Encoding = new UTF8Encoding();
			
			// ContentLength must be the UTF-8 byte count, not the string length: "Serviço" has 7
			// characters but 8 bytes, because ç takes two.
			byte[] bytes = utf8Encoding.GetBytes(soap);

			// Set the content length of the string being posted.
			requisicao.ContentLength = bytes.Length;
			
			System.IO.Stream requestStream = requisicao.GetRequestStream();
			requestStream.Write(bytes, 0, bytes.Length);
			requestStream.Close();
			// GetResponse throws WebException for an error HTTP status, such as a SOAP fault sent
			// with status 500. That reply never reaches the string handling, and the exception
			// propagates out of the calling Beltaro method.
			System.Net.WebResponse resposta = requisicao.GetResponse();
			// StreamReader decodes the body as UTF-8 unless a byte-order mark says otherwise. The
			// charset in the response headers is not consulted.
			System.IO.StreamReader sr = new System.IO.StreamReader(resposta.GetResponseStream());
            string retorno = sr.ReadToEnd();
			sr.Close();
			return retorno;
		}

        /// <summary>
        /// Process-wide country table shared by all plugin instances. Each entry pairs the code
        /// from the file's first column with the one from its fifth column, and PesquisaPaises maps
        /// the first to the second.
        /// </summary>
        private class Paises
        {
            /// <summary>
            /// Stays null until CarregaPaises has opened the file. Once it is set it is never
            /// reloaded, so edits to the file take effect only in a new process.
            /// </summary>
            private static ArrayList listaPaises = null;

            public string codigoBacen;
            public string codigoIBGE;

            public static void CarregaPaises()
            {
                if (listaPaises != null) return;

                // The file is opened relative to the current directory. If it cannot be opened,
                // the exception propagates and listaPaises stays null, so the next send tries
                // again.
                StreamReader arquivoPaises = new StreamReader("CodPaisesBacenIBGE.txt");
                listaPaises = new ArrayList();

                String linha;
                while ((linha = arquivoPaises.ReadLine()) != null)
                {
                    // Lines are split on semicolons and need at least five fields, so shorter
                    // lines, blank ones included, are skipped. Example: the line "123;a;b;c; abc "
                    // yields the pair "123" and "ABC", trimmed and upper-cased.
                    string[] pais = linha.Split(';');

                    if (pais.Length < 5)
                        continue;

                    Paises dados = new Paises();
                    dados.codigoBacen = pais[0].Trim();
                    dados.codigoIBGE = pais[4].Trim().ToUpper();

                    listaPaises.Add(dados);
                }

                arquivoPaises.Close();
            }
            /// <summary>
            /// Linear search with an exact, case-sensitive match on the first column, so the
            /// caller's code must be written as in the file and without spaces. The first matching
            /// entry wins when codes repeat. With no match, or with the table never loaded, the
            /// input is returned unchanged.
            /// </summary>
            public static string PesquisaPaises(string CodPaisBacen)
            {
                try
                {
                    foreach (plugin_giss.Paises p in listaPaises)
                        if (p.codigoBacen.Equals(CodPaisBacen))
                        {
                            return p.codigoIBGE;
                        }

                    return CodPaisBacen;
                }
                catch
                {
                    nfsecomum.Log.WriteLine("ERRO na Pesquisa() de Países: código: " + CodPaisBacen);
                    return CodPaisBacen;
                }
            }
        }
	}
}
