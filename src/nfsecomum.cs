// The host's side of the plug-in contract: the interface every solution plug-in implements, and
// the helpers the host lends them (log, XML signing and schema validation, common replies).
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Schema;

namespace nfsecomum
{
    public interface IPluginSolucao
    {
        void Versao(ref string versao);

        void RetornaURLs(ref string producao, ref string homologacao);

        void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio,
            string url,
            X509Certificate2 certificado,
            ref string resposta);

        void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio,
            string url,
            X509Certificate2 certificado,
            int tentativas,
            int intervalo,
            ref string resposta);

        void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio,
            string url,
            X509Certificate2 certificado,
            ref string resposta);

        void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio,
            string url,
            X509Certificate2 certificado,
            ref string resposta);

        void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio,
            string url,
            X509Certificate2 certificado,
            ref string resposta);

        void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio,
            string url,
            X509Certificate2 certificado,
            ref string resposta);
    }

    public static class Log
    {
        /// <summary>
        /// The integrator's log file, in the working directory.
        /// </summary>
        public const string Arquivo = "integrador.log";
        private static readonly object trava = new object();

        public static void WriteLine(string linha)
        {
            lock (trava)
                File.AppendAllText(Arquivo, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + linha + Environment.NewLine);
        }
    }

    public static class AssinadorXml
    {
        /// <summary>
        /// Enveloped XML-DSig (C14N, RSA-SHA1, SHA1 digest, the certificate in KeyInfo) of the
        /// first element named tag, referenced as "#" + its atributoId attribute. The Signature
        /// becomes the last child of the first element named tagPaiAssinatura or, when that is
        /// null, goes right after the signed element in its parent.
        /// </summary>
        public static void AssinaXML(X509Certificate2 certificado, string tag, string atributoId, string tagPaiAssinatura, ref XmlDocument doc)
        {
            XmlElement elemento = (XmlElement)doc.GetElementsByTagName(tag, "*")[0];
            SignedXml assinado = new SignedXml(doc);
            assinado.SigningKey = certificado.GetRSAPrivateKey();
            assinado.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
            Reference referencia = new Reference("#" + elemento.GetAttribute(atributoId));
            referencia.DigestMethod = SignedXml.XmlDsigSHA1Url;
            referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            referencia.AddTransform(new XmlDsigC14NTransform());
            assinado.AddReference(referencia);
            assinado.KeyInfo = new KeyInfo();
            assinado.KeyInfo.AddClause(new KeyInfoX509Data(certificado));
            assinado.ComputeSignature();

            XmlNode assinatura = doc.ImportNode(assinado.GetXml(), true);
            if (tagPaiAssinatura == null)
                elemento.ParentNode.InsertAfter(assinatura, elemento);
            else
                doc.GetElementsByTagName(tagPaiAssinatura, "*")[0].AppendChild(assinatura);
        }
    }

    public static class ValidadorXml
    {
        /// <summary>
        /// Validates doc against the schema fileName, read from the schemas folder beside this
        /// assembly. The first error or warning is logged and thrown.
        /// </summary>
        public static void ValidaXML(string targetNamespace, string fileName, XmlDocument doc)
        {
            string pasta = Path.Combine(Path.GetDirectoryName(typeof(ValidadorXml).Assembly.Location), "schemas");
            doc.Schemas.Add(targetNamespace, Path.Combine(pasta, fileName));
            doc.Validate((sender, e) =>
            {
                string erro = "XML inválido para " + fileName + ": " + e.Message;
                Log.WriteLine(erro);
                throw new XmlSchemaValidationException(erro, e.Exception);
            });
        }
    }

    public static class Rotinas
    {
        public static string OperacaoNaoImplementada(string operacao)
        {
            return "<" + operacao + "Resposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo>" +
                "<Mensagem>Operação " + operacao + " não implementada para esta solução.</Mensagem>" +
                "<Correcao>Utilize as operações que esta solução disponibiliza.</Correcao></MensagemRetorno></ListaMensagemRetorno></" + operacao + "Resposta>";
        }
    }
}
