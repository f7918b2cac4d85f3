/*
 * Runs each plug-in operation against a ServidorGiss on a free local port and checks the reply
 * strings the plug-in returns and the files it writes under lotes/. The constructor starts the
 * server for every test, and Dispose closes it and deletes lotes/, so no counter, note or lot file
 * carries over between tests. Queries and cancels first send the sample lot, since they can find
 * only what that send created.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace testes
{
    /// <summary>
    /// Each test runs the jobs against a stand-in started afresh, where the sample lot gets
    /// protocol 1 and NFS-e 1 and 2, the numbers the sample queries and cancel name.
    /// </summary>
    public class OperacoesTests : IDisposable
    {
        private readonly nfsecomum.IPluginSolucao plugin = new plugins.plugin_giss();
        /// <summary>
        /// A new server per test means its protocol and note counters start from zero.
        /// </summary>
        private readonly giss.ServidorGiss servidor = new giss.ServidorGiss();
        /// <summary>
        /// Ends in a slash, as an HttpListener prefix must; the same string is the address the
        /// plug-in posts to.
        /// </summary>
        private readonly string url = "http://127.0.0.1:" + Apoio.PortaLivre() + "/nf/nfse-ws/";
        private readonly nfsetipos.BeltaroEnviarLoteRpsEnvio lote = Apoio.Pedido<nfsetipos.BeltaroEnviarLoteRpsEnvio>("enviar-lote-rps.xml");
        private string resposta = "";

        public OperacoesTests()
        {
            servidor.Inicia(url);
        }

        public void Dispose()
        {
            // Closing the listener makes GetContext fail while not listening, which ends the
            // server's serving thread.
            servidor.Para();
            // Otherwise lot files such as lotes/11222333000181.1 would still be there for the next
            // test.
            if (Directory.Exists("lotes"))
                Directory.Delete("lotes", true);
        }

        [Fact]
        public void Versao_e_RetornaURLs()
        {
            string versao = "", producao = "", homologacao = "";
            plugin.Versao(ref versao);
            plugin.RetornaURLs(ref producao, ref homologacao);
            Assert.Equal("2", versao);
            Assert.StartsWith("https://", producao);
            Assert.Equal("Não disponibilizado.", homologacao);
        }

        [Fact]
        public void EnviarLoteRps_assinado()
        {
            // The server verifies a signed lot and answers E515 with no Protocolo when the check
            // fails, so Protocolo 1 shows the signature was accepted.
            plugin.BeltaroEnviarLoteRps(lote, url, new X509Certificate2("certificado-teste.pfx", "1234"), ref resposta);

            Assert.Contains("<NumeroLote>1</NumeroLote>", resposta);
            Assert.Contains("<Protocolo>1</Protocolo>", resposta);
            // The send leaves two files named after the prestador CNPJ, ending in 1 and in 42,
            // each holding RPS number 42 and series A.
            Assert.Equal(new[] { "42", "A" }, File.ReadAllLines("lotes/11222333000181.1"));
            Assert.Equal(new[] { "42", "A" }, File.ReadAllLines("lotes/11222333000181.42"));
        }

        [Fact]
        public void ConsultarLoteRps()
        {
            plugin.BeltaroEnviarLoteRps(lote, url, null, ref resposta);
            plugin.BeltaroConsultarLoteRps(Apoio.Pedido<nfsetipos.BeltaroConsultarLoteRpsEnvio>("consultar-lote-rps.xml"), url, null, ref resposta);

            // The server issues the notes as it receives the lot, so a query right after the send
            // already finds situation 4 and NFS-e 1.
            Assert.Contains("<Situacao>4</Situacao>", resposta);
            Assert.Contains("<InfNfse><Numero>1</Numero>", resposta);
            Assert.Contains("<IdentificacaoRps><Numero>42</Numero><Serie>A</Serie>", resposta);
        }

        [Fact]
        public void ConsultarNfseRps_com_o_numero_do_rps_como_enviado()
        {
            plugin.BeltaroEnviarLoteRps(lote, url, null, ref resposta);
            plugin.BeltaroConsultarNfseRps(Apoio.Pedido<nfsetipos.BeltaroConsultarNfseRpsEnvio>("consultar-nfse-rps.xml"), url, null, ref resposta);

            // The reply comes back under the ABRASF namespace, holding the CompNfse of the note
            // issued for RPS 42 series A.
            Assert.StartsWith("<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><CompNfse><Nfse><InfNfse><Numero>1</Numero>", resposta);
            Assert.Contains("<IdentificacaoRps><Numero>42</Numero><Serie>A</Serie>", resposta);
        }

        [Fact]
        public void ConsultarNfse_nao_implementada()
        {
            // The server answers only four operations and this is not one of them; the
            // ConsultarNfseFaixaResposta with E99 comes from the plug-in.
            plugin.BeltaroConsultarNfse(Apoio.Pedido<nfsetipos.BeltaroConsultarNfseEnvio>("consultar-nfse.xml"), url, null, ref resposta);

            Assert.StartsWith("<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo>", resposta);
            Assert.Contains("não implementada", resposta);
        }

        [Fact]
        public void CancelarNfse()
        {
            plugin.BeltaroEnviarLoteRps(lote, url, null, ref resposta);
            plugin.BeltaroCancelarNfse(Apoio.Pedido<nfsetipos.BeltaroCancelarNfseEnvio>("cancelar-nfse.xml"), url, null, ref resposta);

            // The server writes NfseCancelamento with no attribute, so the versao 2.01 here is
            // added by the plug-in's conversion.
            Assert.Contains("<RetCancelamento><NfseCancelamento versao=\"2.01\"><Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>1</Numero>", resposta);
        }

        [Fact]
        public void EnviarLoteRpsSincrono_devolve_as_nfse_do_lote()
        {
            // Counts the log lines already present, so the check below sees only what this call
            // wrote.
            int linhasDoLog = File.Exists(nfsecomum.Log.Arquivo) ? File.ReadAllLines(nfsecomum.Log.Arquivo).Length : 0;
            plugin.BeltaroEnviarLoteRpsSincrono(lote, url, null, 5, 10, ref resposta);

            Assert.Contains("<Situacao>4</Situacao>", resposta);
            Assert.Contains("<InfNfse><Numero>1</Numero>", resposta);
            // The stand-in processes a lot as it receives it, so the first query is final.
            Assert.Single(File.ReadAllLines(nfsecomum.Log.Arquivo).Skip(linhasDoLog), linha => linha.EndsWith("plugin_giss BeltaroConsultarLoteRps v2 30/09/2019"));
        }

        [Fact]
        public void ConsultarLoteRps_lote_repetido_lote_sem_arquivo_e_resposta_vazia()
        {
            nfsetipos.BeltaroConsultarLoteRpsEnvio consulta = Apoio.Pedido<nfsetipos.BeltaroConsultarLoteRpsEnvio>("consultar-lote-rps.xml");
            plugin.BeltaroEnviarLoteRps(lote, url, null, ref resposta);
            plugin.BeltaroEnviarLoteRps(lote, url, null, ref resposta);
            // The second send gets protocol 2; its RPS 42 series A was already issued, so the
            // server records an error, and the query gives situation 3 with that message.
            consulta.ConsultarLoteRpsEnvio.Protocolo = "2";
            plugin.BeltaroConsultarLoteRps(consulta, url, null, ref resposta);
            Assert.Contains("<Situacao>3</Situacao>", resposta);
            Assert.Contains("<Mensagem>RPS 42 série A já enviado.</Mensagem>", resposta);

            // No send returned protocol 3; the expected reply is situation 1 with E99, not the E86
            // the server gives for an unknown protocol.
            consulta.ConsultarLoteRpsEnvio.Protocolo = "3";
            plugin.BeltaroConsultarLoteRps(consulta, url, null, ref resposta);
            Assert.Contains("<Situacao>1</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo>", resposta);

            consulta.ConsultarLoteRpsEnvio.Protocolo = "1";
            // A reply with an empty root, converted directly, becomes situation 2 with E999.
            resposta = ((plugins.plugin_giss)plugin).ConverteConsultarLoteRpsResposta("<ConsultarLoteRpsResposta/>", consulta);
            Assert.Contains("<Situacao>2</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E999</Codigo>", resposta);
        }

        [Fact]
        public void CancelarNfse_numero_longo_e_nfse_desconhecida()
        {
            nfsetipos.BeltaroCancelarNfseEnvio cancelamento = Apoio.Pedido<nfsetipos.BeltaroCancelarNfseEnvio>("cancelar-nfse.xml");
            nfsetipos.tcIdentificacaoNfse nfse = cancelamento.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse;
            plugin.BeltaroEnviarLoteRps(lote, url, null, ref resposta);
            // Longer than 11 characters: the first four go, and the rest is sent as the number 1.
            nfse.Numero = "202600000001";
            plugin.BeltaroCancelarNfse(cancelamento, url, null, ref resposta);
            Assert.Contains("<Confirmacao>", resposta);
            // The first request marked NFS-e 1 as cancelled, so repeating it is refused.
            plugin.BeltaroCancelarNfse(cancelamento, url, null, ref resposta);
            Assert.Contains("NFS-e 1 já cancelada.", resposta);

            // NFS-e 99 was never issued, so the server's not-found code E78 comes back.
            nfse.Numero = "99";
            plugin.BeltaroCancelarNfse(cancelamento, url, null, ref resposta);
            Assert.Contains("<ListaMensagemRetorno><MensagemRetorno><Codigo>E78</Codigo><Mensagem>NFS-e 99 não encontrada.</Mensagem>", resposta);
        }
    }
}
