// The host's common request types (ABRASF 2.01 shape), which the host reads from XML files and
// hands to the plug-ins; only the members that plugin_giss uses.
using System;
using System.Xml.Serialization;

namespace nfsetipos
{
    /// <summary>
    /// Has the same value as nfse_giss.Abrasf.Ns, so request files and the GISS types share one
    /// namespace.
    /// </summary>
    internal static class Abrasf
    {
        public const string Ns = "http://www.abrasf.org.br/nfse.xsd";
    }

    /// <summary>
    /// Le&lt;T&gt; in exemplo reads this as the document root. It wraps one EnviarLoteRpsEnvio
    /// element and, beside it, any number of ComplementoServicos elements, written flat with no
    /// wrapper.
    /// </summary>
    [XmlType(Namespace = Abrasf.Ns)]
    [XmlRoot(Namespace = Abrasf.Ns, IsNullable = false)]
    public class BeltaroEnviarLoteRpsEnvio
    {
        public EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
        /// <summary>
        /// One entry per RPS of the lot, at the same index.
        /// </summary>
        [XmlElement("ComplementoServicos")]
        public tcComplementoServico[] ComplementoServicos;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcComplementoServico
    {
        /// <summary>
        /// Only a Servico block is held. Nothing in this type links it to an RPS except its
        /// position in the array.
        /// </summary>
        public tcDadosServico Servico;
    }

    /// <summary>
    /// Has XmlType but no XmlRoot. In request files it appears as the EnviarLoteRpsEnvio child of
    /// BeltaroEnviarLoteRpsEnvio.
    /// </summary>
    [XmlType(Namespace = Abrasf.Ns)]
    public class EnviarLoteRpsEnvio
    {
        public tcLoteRps LoteRps;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcLoteRps
    {
        public string NumeroLote;
        /// <summary>
        /// Here the lot carries CpfCnpj and InscricaoMunicipal directly, while the nfse_giss lot
        /// nests them under Prestador.
        /// </summary>
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        public int QuantidadeRps;
        [XmlArrayItem("Rps", IsNullable = false)]
        public tcDeclaracaoPrestacaoServico[] ListaRps;
        [XmlAttribute]
        public string Id;
        [XmlAttribute]
        public string versao;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcIdentificacaoPessoaEmpresa
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    /// <summary>
    /// Uses the same choice layout as nfse_giss.tcCpfCnpj: ItemElementName selects whether Item is
    /// read or written as Cpf or Cnpj.
    /// </summary>
    [XmlType(Namespace = Abrasf.Ns)]
    public class tcCpfCnpj
    {
        [XmlElement("Cpf", typeof(string))]
        [XmlElement("Cnpj", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore]
        public ItemChoiceType ItemElementName;
    }

    /// <summary>
    /// plugin_giss casts this to nfse_giss.ItemChoiceType, so the members keep its order.
    /// </summary>
    [XmlType(Namespace = Abrasf.Ns, IncludeInSchema = false)]
    public enum ItemChoiceType
    {
        /// <summary>
        /// Cpf = 0 and Cnpj = 1. Inserting a member before Cnpj would move Cnpj to 2, and the cast
        /// would no longer yield nfse_giss Cnpj.
        /// </summary>
        Cpf,
        Cnpj,
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcDeclaracaoPrestacaoServico
    {
        public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcInfDeclaracaoPrestacaoServico
    {
        public tcInfRps Rps;
        /// <summary>
        /// Written and read as a date only, yyyy-MM-dd, as on the GISS side.
        /// </summary>
        [XmlElement(DataType = "date")]
        public DateTime Competencia;
        public tcDadosServico Servico;
        public tcIdentificacaoPessoaEmpresa Prestador;
        /// <summary>
        /// Named Tomador here and TomadorServico in nfse_giss. This type also has no Intermediario.
        /// </summary>
        public tcDadosTomador Tomador;
        public sbyte RegimeEspecialTributacao;
        [XmlIgnore]
        public bool RegimeEspecialTributacaoSpecified;
        public sbyte OptanteSimplesNacional;
        public sbyte IncentivoFiscal;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcInfRps
    {
        public tcIdentificacaoRps IdentificacaoRps;
        [XmlElement(DataType = "date")]
        public DateTime DataEmissao;
        public sbyte Status;
        [XmlAttribute]
        public string Id;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcIdentificacaoRps
    {
        public string Numero;
        public string Serie;
        public sbyte Tipo;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcDadosServico
    {
        public tcValoresDeclaracaoServico Valores;
        public sbyte IssRetido;
        public sbyte ResponsavelRetencao;
        /// <summary>
        /// ItemListaServico is free text here, while the GISS type accepts only the codes listed in
        /// nfse_giss.tsItemListaServico.
        /// </summary>
        public string ItemListaServico;
        public int CodigoCnae;
        [XmlIgnore]
        public bool CodigoCnaeSpecified;
        public string CodigoTributacaoMunicipio;
        public string Discriminacao;
        public int CodigoMunicipio;
        public string CodigoPais;
        public sbyte ExigibilidadeISS;
        /// <summary>
        /// Has no MunicipioIncidencia, unlike nfse_giss.tcDadosServico.
        /// </summary>
        public string NumeroProcesso;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcValoresDeclaracaoServico
    {
        /// <summary>
        /// Uses the same Specified pairing as the GISS values. Only ValorServicos is always
        /// written, and each other value appears only when its flag is true.
        /// </summary>
        public decimal ValorServicos;
        public decimal ValorDeducoes;
        [XmlIgnore]
        public bool ValorDeducoesSpecified;
        public decimal ValorPis;
        [XmlIgnore]
        public bool ValorPisSpecified;
        public decimal ValorCofins;
        [XmlIgnore]
        public bool ValorCofinsSpecified;
        public decimal ValorInss;
        [XmlIgnore]
        public bool ValorInssSpecified;
        public decimal ValorIr;
        [XmlIgnore]
        public bool ValorIrSpecified;
        public decimal ValorCsll;
        [XmlIgnore]
        public bool ValorCsllSpecified;
        public decimal OutrasRetencoes;
        [XmlIgnore]
        public bool OutrasRetencoesSpecified;
        public decimal ValorIss;
        [XmlIgnore]
        public bool ValorIssSpecified;
        public decimal Aliquota;
        [XmlIgnore]
        public bool AliquotaSpecified;
        public decimal DescontoIncondicionado;
        [XmlIgnore]
        public bool DescontoIncondicionadoSpecified;
        public decimal DescontoCondicionado;
        [XmlIgnore]
        public bool DescontoCondicionadoSpecified;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcDadosTomador
    {
        public tcIdentificacaoPessoaEmpresa IdentificacaoTomador;
        public string RazaoSocial;
        /// <summary>
        /// Endereco is typed as tcEndereco directly, while nfse_giss holds it in an object field
        /// with an XmlElement mapping.
        /// </summary>
        public tcEndereco Endereco;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcEndereco
    {
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        public int CodigoMunicipio;
        /// <summary>
        /// Uf is free text here, while the GISS side requires a tsUf member name.
        /// </summary>
        public string Uf;
        public string Cep;
    }

    /// <summary>
    /// This root wraps a single ConsultarLoteRpsEnvio element. The roots below follow the same
    /// pattern, each around its own request.
    /// </summary>
    [XmlType(Namespace = Abrasf.Ns)]
    [XmlRoot(Namespace = Abrasf.Ns, IsNullable = false)]
    public class BeltaroConsultarLoteRpsEnvio
    {
        public ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class ConsultarLoteRpsEnvio
    {
        public tcIdentificacaoPessoaEmpresa Prestador;
        public string Protocolo;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    [XmlRoot(Namespace = Abrasf.Ns, IsNullable = false)]
    public class BeltaroConsultarNfseRpsEnvio
    {
        public ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class ConsultarNfseRpsEnvio
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public tcIdentificacaoPessoaEmpresa Prestador;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    [XmlRoot(Namespace = Abrasf.Ns, IsNullable = false)]
    public class BeltaroConsultarNfseEnvio
    {
        /// <summary>
        /// The request element is ConsultarNfseFaixaEnvio, so this root carries a query by a range
        /// of NFS-e numbers.
        /// </summary>
        public ConsultarNfseFaixaEnvio ConsultarNfseFaixaEnvio;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class ConsultarNfseFaixaEnvio
    {
        public tcIdentificacaoPessoaEmpresa Prestador;
        public ConsultarNfseFaixaEnvioFaixa Faixa;
        /// <summary>
        /// Pagina is kept as text, as on the GISS side.
        /// </summary>
        public string Pagina;
    }

    [XmlType(AnonymousType = true, Namespace = Abrasf.Ns)]
    public class ConsultarNfseFaixaEnvioFaixa
    {
        public string NumeroNfseInicial;
        public string NumeroNfseFinal;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    [XmlRoot(Namespace = Abrasf.Ns, IsNullable = false)]
    public class BeltaroCancelarNfseEnvio
    {
        public CancelarNfseEnvio CancelarNfseEnvio;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class CancelarNfseEnvio
    {
        public tcPedidoCancelamento Pedido;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcPedidoCancelamento
    {
        public tcInfPedidoCancelamento InfPedidoCancelamento;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcInfPedidoCancelamento
    {
        public tcIdentificacaoNfse IdentificacaoNfse;
        public sbyte CodigoCancelamento;
        [XmlAttribute]
        public string Id;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcIdentificacaoNfse
    {
        public string Numero;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        public int CodigoMunicipio;
    }

    /// <summary>
    /// Unlike nfse_giss.ListaMensagemRetorno, this declaration has no XmlRoot.
    /// </summary>
    [XmlType(Namespace = Abrasf.Ns)]
    public class ListaMensagemRetorno
    {
        [XmlElement("MensagemRetorno")]
        public tcMensagemRetorno[] MensagemRetorno;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcMensagemRetorno
    {
        public string Codigo;
        public string Mensagem;
        public string Correcao;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class ListaMensagemRetornoLote
    {
        /// <summary>
        /// Entries are written flat, one MensagemRetorno element each with no wrapper. When none is
        /// present on read, the array stays null.
        /// </summary>
        [XmlElement("MensagemRetorno")]
        public tcMensagemRetornoLote[] MensagemRetorno;
    }

    [XmlType(Namespace = Abrasf.Ns)]
    public class tcMensagemRetornoLote
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public string Codigo;
        public string Mensagem;
    }

    /// <summary>
    /// Has no members, as in nfse_giss, so an instance serializes to an empty element.
    /// </summary>
    [XmlType(Namespace = Abrasf.Ns)]
    public class tcInfNfse
    {
    }
}
