using System;
using System.Net;
using System.Xml.Schema;
using nfse_giss;
using Xunit;

namespace testes
{
    public class ConversaoTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own plug-in and its own
        /// free port for semServidor.
        /// </summary>
        private readonly nfsecomum.IPluginSolucao plugin = new plugins.plugin_giss();
        // https with no certificate: a send goes as far as the connection, which nothing answers.
        private readonly string semServidor = "https://127.0.0.1:" + Apoio.PortaLivre() + "/nf/nfse-ws";

        [Fact]
        public void ConverteEnviarLoteRpsEnvio_copia_tomador_pais_e_incidencia()
        {
            nfsetipos.BeltaroEnviarLoteRpsEnvio envio = Apoio.Pedido<nfsetipos.BeltaroEnviarLoteRpsEnvio>("enviar-lote-rps.xml");
            string resposta = "";
            // The send loads CodPaisesBacenIBGE.txt and converts before it fails to connect.
            Assert.Throws<WebException>(() => plugin.BeltaroEnviarLoteRps(envio, semServidor, null, ref resposta));

            // Converts the same request directly and reads the first two RPS; the asserts fix how
            // the prestador CNPJ, the CPF choice, the tomador's state and the service item map
            // onto the GISS types.
            tcLoteRps lote = ((plugins.plugin_giss)plugin).ConverteEnviarLoteRpsEnvio(envio).LoteRps;
            tcDadosServico servico1 = lote.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico;
            tcDadosServico servico2 = lote.ListaRps[1].InfDeclaracaoPrestacaoServico.Servico;
            Assert.Equal("11222333000181", lote.Prestador.CpfCnpj.Item);
            Assert.Equal(ItemChoiceType.Cpf, lote.ListaRps[0].InfDeclaracaoPrestacaoServico.TomadorServico.IdentificacaoTomador.CpfCnpj.ItemElementName);
            // TomadorServico.Item holds a choice, so the address is reached by casting it to
            // tcEndereco.
            Assert.Equal(tsUf.SP, ((tcEndereco)lote.ListaRps[0].InfDeclaracaoPrestacaoServico.TomadorServico.Item).Uf);
            Assert.Equal(tsItemListaServico.Item0107, servico1.ItemListaServico);
            Assert.Equal("076", servico1.CodigoPais);
            Assert.True(servico1.MunicipioIncidenciaSpecified);
            Assert.Equal(3524709, servico1.MunicipioIncidencia);
            // ExigibilidadeISS 4 with a Tomador: the country of ComplementoServicos, as given.
            Assert.Equal("032", servico2.CodigoPais);
            Assert.False(servico2.MunicipioIncidenciaSpecified);

            // Edits the loaded request in place and converts again: with no Tomador, the given
            // country 2496 is converted and comes out as 840, whereas with a Tomador it went
            // through unchanged.
            nfsetipos.tcInfDeclaracaoPrestacaoServico rps2 = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico;
            rps2.Tomador = null;
            rps2.Servico.CodigoPais = "2496";
            servico2 = ((plugins.plugin_giss)plugin).ConverteEnviarLoteRpsEnvio(envio).LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico.Servico;
            Assert.Equal("840", servico2.CodigoPais);

            // A service code outside the list stops the send before anything goes out.
            rps2.Servico.ItemListaServico = "07.14";
            // An ArgumentException rather than the WebException of the first send shows that the
            // item is checked before any connection is tried; its message names the rejected code.
            Assert.Contains("07.14", Assert.Throws<ArgumentException>(() => plugin.BeltaroEnviarLoteRps(envio, semServidor, null, ref resposta)).Message);
        }

        [Fact]
        public void EnviarLoteRps_mensagem_sem_correcao()
        {
            string url = "http://127.0.0.1:" + Apoio.PortaLivre() + "/nf/nfse-ws/";
            Apoio.RespondeUmaVez(url, "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><ns2:RecepcionarLoteRpsResponse xmlns:ns2=\"http://nfse.abrasf.org.br\"><outputXML>" +
                "&lt;?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?&gt;&lt;ns3:EnviarLoteRpsResposta xmlns:ns2=\"http://www.giss.com.br/tipos-v2_04.xsd\" xmlns:ns3=\"http://www.giss.com.br/enviar-lote-rps-resposta-v2_04.xsd\"&gt;" +
                "&lt;ns3:ListaMensagemRetorno&gt;&lt;ns3:MensagemRetorno&gt;&lt;ns3:Codigo&gt;E160&lt;/ns3:Codigo&gt;&lt;ns3:Mensagem&gt;Arquivo em desacordo com o XML Schema.&lt;/ns3:Mensagem&gt;&lt;/ns3:MensagemRetorno&gt;" +
                "&lt;/ns3:ListaMensagemRetorno&gt;&lt;/ns3:EnviarLoteRpsResposta&gt;</outputXML></ns2:RecepcionarLoteRpsResponse></soap:Body></soap:Envelope>");
            string resposta = "";

            plugin.BeltaroEnviarLoteRps(Apoio.Pedido<nfsetipos.BeltaroEnviarLoteRpsEnvio>("enviar-lote-rps.xml"), url, null, ref resposta);
            // The plug-in hands back the message under the ABRASF namespace, with the ns2 and ns3
            // prefixes and the XML declaration gone, and adds no Correcao when none came.
            Assert.Equal("<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E160</Codigo>" +
                "<Mensagem>Arquivo em desacordo com o XML Schema.</Mensagem></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>", resposta);
        }

        [Fact]
        public void ConsultarLoteRps_recusado_pelo_schema_antes_do_envio()
        {
            nfsetipos.BeltaroConsultarLoteRpsEnvio envio = Apoio.Pedido<nfsetipos.BeltaroConsultarLoteRpsEnvio>("consultar-lote-rps.xml");
            // Thirteen digits where the sample has fourteen.
            envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item = "1122233300018";
            string resposta = "";

            // A schema exception rather than a WebException shows the check runs before any
            // connection; the message names the schema file and the offending value.
            XmlSchemaValidationException erro = Assert.Throws<XmlSchemaValidationException>(
                () => plugin.BeltaroConsultarLoteRps(envio, semServidor, null, ref resposta));
            Assert.Contains("consultar-lote-rps-envio-v2_04.xsd", erro.Message);
            Assert.Contains("1122233300018", erro.Message);
        }
    }
}
