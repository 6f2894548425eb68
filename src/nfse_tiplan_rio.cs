// Tipos do layout da prefeitura do Rio de Janeiro (ABRASF 1,
// http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd), na ordem do schema. Cada tipo traz só os
// membros que o plug-in usa.
namespace nfse_tiplan_rio
{
    /// <summary>
    /// Same class name as the national Layout but a different namespace. Every type here is
    /// therefore a distinct XML type from its national twin, even where the fields match.
    /// </summary>
    internal static class Layout
    {
        internal const string NS = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd";
    }

    /// <summary>
    /// A separate copy of the national enum, typed in this NS. Cnpj has value 0, so an unset
    /// ItemElementName writes Item as Cnpj.
    /// </summary>
    [System.Xml.Serialization.XmlType(Namespace = Layout.NS, IncludeInSchema = false)]
    public enum ItemChoiceType
    {
        Cnpj,
        Cpf,
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS, IncludeInSchema = false)]
    public enum ItemsChoiceType3
    {
        NumeroLote,
        DataRecebimento,
        Protocolo,
        ListaMensagemRetorno,
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    public class tcCpfCnpj
    {
        /// <summary>
        /// As in the national layout, ItemElementName selects Cnpj or Cpf as the element name for
        /// the single string Item.
        /// </summary>
        [System.Xml.Serialization.XmlElement("Cnpj", typeof(string))]
        [System.Xml.Serialization.XmlElement("Cpf", typeof(string))]
        [System.Xml.Serialization.XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [System.Xml.Serialization.XmlIgnore]
        public ItemChoiceType ItemElementName;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    public class tcEndereco
    {
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        /// <summary>
        /// CodigoMunicipio goes out only when CodigoMunicipioSpecified is set. This layout has no
        /// CodigoPais.
        /// </summary>
        public int CodigoMunicipio;
        [System.Xml.Serialization.XmlIgnore]
        public bool CodigoMunicipioSpecified;
        public string Uf;
        /// <summary>
        /// Cep is an int here and is written only when CepSpecified is true. Written as a number it
        /// loses leading zeros, so a Cep taken from the national string must be parsed first.
        /// </summary>
        public int Cep;
        [System.Xml.Serialization.XmlIgnore]
        public bool CepSpecified;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    public class tcContato
    {
        public string Telefone;
        public string Email;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    public class tcIdentificacaoRps
    {
        public string Numero;
        public string Serie;
        public sbyte Tipo;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    public class tcIdentificacaoPrestador
    {
        /// <summary>
        /// The prestador is a bare Cnpj string with no Cpf choice.
        /// </summary>
        public string Cnpj;
        public string InscricaoMunicipal;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    public class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    public class tcIdentificacaoIntermediarioServico
    {
        /// <summary>
        /// RazaoSocial comes before CpfCnpj, and the identification is not nested, unlike in the
        /// national tcDadosIntermediario.
        /// </summary>
        public string RazaoSocial;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    public class tcValores
    {
        /// <summary>
        /// ValorServicos and IssRetido have no flag and are always written. The remaining values,
        /// including BaseCalculo and ValorLiquidoNfse, need their Specified flag set or they are
        /// left out.
        /// </summary>
        public decimal ValorServicos;
        public decimal ValorDeducoes;
        [System.Xml.Serialization.XmlIgnore]
        public bool ValorDeducoesSpecified;
        public decimal ValorPis;
        [System.Xml.Serialization.XmlIgnore]
        public bool ValorPisSpecified;
        public decimal ValorCofins;
        [System.Xml.Serialization.XmlIgnore]
        public bool ValorCofinsSpecified;
        public decimal ValorInss;
        [System.Xml.Serialization.XmlIgnore]
        public bool ValorInssSpecified;
        public decimal ValorIr;
        [System.Xml.Serialization.XmlIgnore]
        public bool ValorIrSpecified;
        public decimal ValorCsll;
        [System.Xml.Serialization.XmlIgnore]
        public bool ValorCsllSpecified;
        /// <summary>
        /// IssRetido sits among the values, between ValorCsll and ValorIss. The serializer writes
        /// elements in field order, so this position matters.
        /// </summary>
        public sbyte IssRetido;
        public decimal ValorIss;
        [System.Xml.Serialization.XmlIgnore]
        public bool ValorIssSpecified;
        public decimal ValorIssRetido;
        [System.Xml.Serialization.XmlIgnore]
        public bool ValorIssRetidoSpecified;
        public decimal OutrasRetencoes;
        [System.Xml.Serialization.XmlIgnore]
        public bool OutrasRetencoesSpecified;
        public decimal BaseCalculo;
        [System.Xml.Serialization.XmlIgnore]
        public bool BaseCalculoSpecified;
        public decimal Aliquota;
        [System.Xml.Serialization.XmlIgnore]
        public bool AliquotaSpecified;
        public decimal ValorLiquidoNfse;
        [System.Xml.Serialization.XmlIgnore]
        public bool ValorLiquidoNfseSpecified;
        public decimal DescontoIncondicionado;
        [System.Xml.Serialization.XmlIgnore]
        public bool DescontoIncondicionadoSpecified;
        public decimal DescontoCondicionado;
        [System.Xml.Serialization.XmlIgnore]
        public bool DescontoCondicionadoSpecified;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    public class tcDadosServico
    {
        public tcValores Valores;
        public string ItemListaServico;
        /// <summary>
        /// CodigoCnae is written only when CodigoCnaeSpecified is set, while CodigoMunicipio is
        /// always written.
        /// </summary>
        public int CodigoCnae;
        [System.Xml.Serialization.XmlIgnore]
        public bool CodigoCnaeSpecified;
        public string CodigoTributacaoMunicipio;
        public string Discriminacao;
        public int CodigoMunicipio;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    public class tcInfRps
    {
        [System.Xml.Serialization.XmlAttribute]
        public string Id;
        public tcIdentificacaoRps IdentificacaoRps;
        /// <summary>
        /// DataEmissao has no date DataType here, so the RPS emission goes out as a dateTime with
        /// time of day, while the national tcInfRps writes a date only.
        /// </summary>
        public System.DateTime DataEmissao;
        /// <summary>
        /// NaturezaOperacao, OptanteSimplesNacional, IncentivadorCultural and Status are always
        /// written. RegimeEspecialTributacao is written only with its flag.
        /// </summary>
        public sbyte NaturezaOperacao;
        public sbyte RegimeEspecialTributacao;
        [System.Xml.Serialization.XmlIgnore]
        public bool RegimeEspecialTributacaoSpecified;
        public sbyte OptanteSimplesNacional;
        public sbyte IncentivadorCultural;
        public sbyte Status;
        public tcIdentificacaoRps RpsSubstituido;
        /// <summary>
        /// The service, prestador, tomador and intermediary sit directly in InfRps, after
        /// RpsSubstituido, rather than in a separate declaration.
        /// </summary>
        public tcDadosServico Servico;
        public tcIdentificacaoPrestador Prestador;
        public tcDadosTomador Tomador;
        public tcIdentificacaoIntermediarioServico IntermediarioServico;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    public class tcRps
    {
        public tcInfRps InfRps;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    public class tcLoteRps
    {
        [System.Xml.Serialization.XmlAttribute]
        public string Id;
        public string NumeroLote;
        /// <summary>
        /// The lote identifies its sender by a Cnpj string, where the national tcLoteRps has a
        /// CpfCnpj choice. ListaRps holds tcRps items under Rps elements.
        /// </summary>
        public string Cnpj;
        public string InscricaoMunicipal;
        public int QuantidadeRps;
        [System.Xml.Serialization.XmlArrayItem("Rps")]
        public tcRps[] ListaRps;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    [System.Xml.Serialization.XmlRoot(Namespace = Layout.NS)]
    public class EnviarLoteRpsEnvio
    {
        public tcLoteRps LoteRps;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    public class tcMensagemRetorno
    {
        public string Codigo;
        public string Mensagem;
        public string Correcao;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    public class ListaMensagemRetorno
    {
        /// <summary>
        /// Messages repeat directly inside ListaMensagemRetorno, with no wrapper per item.
        /// </summary>
        [System.Xml.Serialization.XmlElement("MensagemRetorno")]
        public tcMensagemRetorno[] MensagemRetorno;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    [System.Xml.Serialization.XmlRoot(Namespace = Layout.NS)]
    public class EnviarLoteRpsResposta
    {
        /// <summary>
        /// Same parallel-array scheme as the national response. ItemsElementName[i] gives the
        /// element name of Items[i], which is needed because NumeroLote and Protocolo are both
        /// strings.
        /// </summary>
        [System.Xml.Serialization.XmlElement("NumeroLote", typeof(string))]
        [System.Xml.Serialization.XmlElement("DataRecebimento", typeof(System.DateTime))]
        [System.Xml.Serialization.XmlElement("Protocolo", typeof(string))]
        [System.Xml.Serialization.XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [System.Xml.Serialization.XmlChoiceIdentifier("ItemsElementName")]
        public object[] Items;
        [System.Xml.Serialization.XmlIgnore]
        public ItemsChoiceType3[] ItemsElementName;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    [System.Xml.Serialization.XmlRoot(Namespace = Layout.NS)]
    public class ConsultarLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public string Protocolo;
    }

    /// <summary>
    /// Same fields as ConsultarLoteRpsEnvio. Only the root element name, taken from the class name,
    /// differs.
    /// </summary>
    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    [System.Xml.Serialization.XmlRoot(Namespace = Layout.NS)]
    public class ConsultarSituacaoLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public string Protocolo;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    public class tcDadosPrestador
    {
        /// <summary>
        /// Unlike the national tcDadosPrestador, which has only Endereco, this type also carries
        /// the prestador identification.
        /// </summary>
        public tcIdentificacaoPrestador IdentificacaoPrestador;
        public tcEndereco Endereco;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    public class tcIdentificacaoOrgaoGerador
    {
        public int CodigoMunicipio;
        public string Uf;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    public class tcInfNfse
    {
        [System.Xml.Serialization.XmlAttribute]
        public string Id;
        public string Numero;
        public string CodigoVerificacao;
        public System.DateTime DataEmissao;
        public tcIdentificacaoRps IdentificacaoRps;
        /// <summary>
        /// DataEmissaoRps and Competencia are date-only, while DataEmissao above is a full
        /// dateTime.
        /// </summary>
        [System.Xml.Serialization.XmlElement(DataType = "date")]
        public System.DateTime DataEmissaoRps;
        public sbyte NaturezaOperacao;
        public sbyte OptanteSimplesNacional;
        public sbyte IncentivadorCultural;
        [System.Xml.Serialization.XmlElement(DataType = "date")]
        public System.DateTime Competencia;
        public tcDadosServico Servico;
        /// <summary>
        /// The note names the parties PrestadorServico and TomadorServico, where the RPS uses
        /// Prestador and Tomador.
        /// </summary>
        public tcDadosPrestador PrestadorServico;
        public tcDadosTomador TomadorServico;
        public tcIdentificacaoIntermediarioServico IntermediarioServico;
        public tcIdentificacaoOrgaoGerador OrgaoGerador;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    public class tcNfse
    {
        public tcInfNfse InfNfse;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    public class tcCompNfse
    {
        public tcNfse Nfse;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    public class ConsultarLoteRpsRespostaListaNfse
    {
        [System.Xml.Serialization.XmlElement("CompNfse")]
        public tcCompNfse[] CompNfse;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    [System.Xml.Serialization.XmlRoot(Namespace = Layout.NS)]
    public class ConsultarLoteRpsResposta
    {
        /// <summary>
        /// Unlike the national response, there is no Situacao here. Item is a ListaNfse or a
        /// ListaMensagemRetorno, chosen by its runtime type.
        /// </summary>
        [System.Xml.Serialization.XmlElement("ListaNfse", typeof(ConsultarLoteRpsRespostaListaNfse))]
        [System.Xml.Serialization.XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    [System.Xml.Serialization.XmlRoot(Namespace = Layout.NS)]
    public class ConsultarNfseRpsEnvio
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public tcIdentificacaoPrestador Prestador;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    [System.Xml.Serialization.XmlRoot(Namespace = Layout.NS)]
    public class ConsultarNfseRpsResposta
    {
        /// <summary>
        /// Item is either one tcCompNfse or a ListaMensagemRetorno, and after reading its runtime
        /// type tells which one arrived.
        /// </summary>
        [System.Xml.Serialization.XmlElement("CompNfse", typeof(tcCompNfse))]
        [System.Xml.Serialization.XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    [System.Xml.Serialization.XmlRoot(Namespace = Layout.NS)]
    public class ConsultarNfseEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        /// <summary>
        /// The query asks for one NumeroNfse, not a range as in the national
        /// ConsultarNfseFaixaEnvio.
        /// </summary>
        public string NumeroNfse;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    public class ConsultarNfseRespostaListaNfse
    {
        [System.Xml.Serialization.XmlElement("CompNfse")]
        public tcCompNfse[] CompNfse;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    [System.Xml.Serialization.XmlRoot(Namespace = Layout.NS)]
    public class ConsultarNfseResposta
    {
        [System.Xml.Serialization.XmlElement("ListaNfse", typeof(ConsultarNfseRespostaListaNfse))]
        [System.Xml.Serialization.XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    public class tcIdentificacaoNfse
    {
        public string Numero;
        /// <summary>
        /// Cnpj is a plain string here. CodigoMunicipio is always written, as 0 when unset.
        /// </summary>
        public string Cnpj;
        public string InscricaoMunicipal;
        public int CodigoMunicipio;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    public class tcInfPedidoCancelamento
    {
        [System.Xml.Serialization.XmlAttribute]
        public string Id;
        public tcIdentificacaoNfse IdentificacaoNfse;
        /// <summary>
        /// CodigoCancelamento is a string, while the national pedido holds it as an sbyte.
        /// </summary>
        public string CodigoCancelamento;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    public class tcPedidoCancelamento
    {
        public tcInfPedidoCancelamento InfPedidoCancelamento;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    [System.Xml.Serialization.XmlRoot(Namespace = Layout.NS)]
    public class CancelarNfseEnvio
    {
        public tcPedidoCancelamento Pedido;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    public class tcConfirmacaoCancelamento
    {
        /// <summary>
        /// The confirmation echoes the Pedido and adds DataHoraCancelamento, written as a full
        /// dateTime.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute]
        public string Id;
        public tcPedidoCancelamento Pedido;
        public System.DateTime DataHoraCancelamento;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    public class tcCancelamentoNfse
    {
        public tcConfirmacaoCancelamento Confirmacao;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    [System.Xml.Serialization.XmlRoot(Namespace = Layout.NS)]
    public class CancelarNfseResposta
    {
        /// <summary>
        /// A successful answer is a single Cancelamento element. The national answer names it
        /// RetCancelamento and types it as an array.
        /// </summary>
        [System.Xml.Serialization.XmlElement("Cancelamento", typeof(tcCancelamentoNfse))]
        [System.Xml.Serialization.XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }
}
