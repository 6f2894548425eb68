// Tipos do layout nacional (ABRASF 2, http://www.abrasf.org.br/nfse.xsd) que os plug-ins
// convertem, e os envelopes Beltaro...Envio com que o programa emissor chama cada operação.
// Cada tipo traz só os membros que os plug-ins usam.
namespace nfsetipos
{
    /// <summary>
    /// NS is a const so that every XmlType and XmlRoot attribute here can name it. It differs from
    /// the NS in nfse_tiplan_rio, so classes with the same names there are distinct XML types.
    /// </summary>
    internal static class Layout
    {
        internal const string NS = "http://www.abrasf.org.br/nfse.xsd";
    }

    /// <summary>
    /// Tells XmlSerializer which element name tcCpfCnpj.Item takes, and IncludeInSchema = false
    /// keeps the enum out of generated schemas. Cnpj has value 0, so a new tcCpfCnpj writes its
    /// Item as Cnpj unless ItemElementName is set to Cpf.
    /// </summary>
    [System.Xml.Serialization.XmlType(Namespace = Layout.NS, IncludeInSchema = false)]
    public enum ItemChoiceType
    {
        Cnpj,
        Cpf,
    }

    /// <summary>
    /// One entry for each element of EnviarLoteRpsResposta.Items, at the same index, naming that
    /// element.
    /// </summary>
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
        /// Cnpj and Cpf are both strings, so the type alone cannot pick the element.
        /// XmlChoiceIdentifier makes the serializer use ItemElementName when writing Item, and set
        /// ItemElementName from the element it finds when reading.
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
        /// CodigoMunicipioSpecified decides whether this int is written: when false the element is
        /// left out, and reading sets it true only when CodigoMunicipio is present. Every
        /// XSpecified field marked XmlIgnore, in both layouts, governs the value member before it
        /// in the same way.
        /// </summary>
        public int CodigoMunicipio;
        [System.Xml.Serialization.XmlIgnore]
        public bool CodigoMunicipioSpecified;
        public string Uf;
        public string CodigoPais;
        [System.Xml.Serialization.XmlIgnore]
        public bool CodigoPaisSpecified;
        /// <summary>
        /// Cep is a string here. The Rio tcEndereco holds it as an int with CepSpecified and has no
        /// CodigoPais, so a value copied between the two has to change type.
        /// </summary>
        public string Cep;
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
        /// <summary>
        /// Tipo is an sbyte with no Specified flag, so it is always written, and an unset value
        /// goes out as 0.
        /// </summary>
        public sbyte Tipo;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    public class tcIdentificacaoPrestador
    {
        /// <summary>
        /// Here the prestador is identified by a Cpf/Cnpj choice. The Rio layout has a plain Cnpj
        /// string in its place.
        /// </summary>
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    public class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    public class tcIdentificacaoIntermediario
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
    public class tcDadosIntermediario
    {
        public tcIdentificacaoIntermediario IdentificacaoIntermediario;
        public string RazaoSocial;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    public class tcDadosConstrucaoCivil
    {
        public string CodigoObra;
        public string Art;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    public class tcValoresDeclaracaoServico
    {
        /// <summary>
        /// ValorServicos has no flag and is always written. Every other value below is written only
        /// when its flag is true, so setting a value without setting its flag drops it from the
        /// XML.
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
        public decimal OutrasRetencoes;
        [System.Xml.Serialization.XmlIgnore]
        public bool OutrasRetencoesSpecified;
        public decimal ValorIss;
        [System.Xml.Serialization.XmlIgnore]
        public bool ValorIssSpecified;
        public decimal Aliquota;
        [System.Xml.Serialization.XmlIgnore]
        public bool AliquotaSpecified;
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
        public tcValoresDeclaracaoServico Valores;
        /// <summary>
        /// IssRetido sits in the service data in this layout. The Rio layout carries it inside
        /// tcValores.
        /// </summary>
        public sbyte IssRetido;
        public sbyte ResponsavelRetencao;
        [System.Xml.Serialization.XmlIgnore]
        public bool ResponsavelRetencaoSpecified;
        public string ItemListaServico;
        public int CodigoCnae;
        [System.Xml.Serialization.XmlIgnore]
        public bool CodigoCnaeSpecified;
        public string CodigoTributacaoMunicipio;
        public string Discriminacao;
        /// <summary>
        /// CodigoMunicipio, CodigoPais and ExigibilidadeISS have no flag. The int and the sbyte are
        /// always written, and CodigoPais, being a reference, is left out only when null.
        /// </summary>
        public int CodigoMunicipio;
        public string CodigoPais;
        public sbyte ExigibilidadeISS;
        public int MunicipioIncidencia;
        [System.Xml.Serialization.XmlIgnore]
        public bool MunicipioIncidenciaSpecified;
        public string NumeroProcesso;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    public class tcInfRps
    {
        [System.Xml.Serialization.XmlAttribute]
        public string Id;
        public tcIdentificacaoRps IdentificacaoRps;
        /// <summary>
        /// DataType = "date" writes only the calendar part, as yyyy-MM-dd, and drops any time of
        /// day. tcInfNfse.DataEmissao lacks it and is written with the time.
        /// </summary>
        [System.Xml.Serialization.XmlElement(DataType = "date")]
        public System.DateTime DataEmissao;
        public sbyte Status;
        public tcIdentificacaoRps RpsSubstituido;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    public class tcInfDeclaracaoPrestacaoServico
    {
        /// <summary>
        /// In this layout the RPS identification is nested in a declaration that also holds the
        /// service, prestador and tomador. The Rio layout puts those inside its tcInfRps instead.
        /// </summary>
        public tcInfRps Rps;
        [System.Xml.Serialization.XmlElement(DataType = "date")]
        public System.DateTime Competencia;
        public tcDadosServico Servico;
        public tcIdentificacaoPrestador Prestador;
        public tcDadosTomador Tomador;
        public tcDadosIntermediario Intermediario;
        public tcDadosConstrucaoCivil ConstrucaoCivil;
        public sbyte RegimeEspecialTributacao;
        [System.Xml.Serialization.XmlIgnore]
        public bool RegimeEspecialTributacaoSpecified;
        public sbyte OptanteSimplesNacional;
        public sbyte IncentivoFiscal;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    public class tcDeclaracaoPrestacaoServico
    {
        public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    public class tcLoteRps
    {
        [System.Xml.Serialization.XmlAttribute]
        public string Id;
        public string NumeroLote;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        public int QuantidadeRps;
        /// <summary>
        /// XmlArrayItem makes ListaRps a wrapper element with one Rps child per entry, and a null
        /// array leaves ListaRps out. QuantidadeRps is a separate int and is not derived from the
        /// array length.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItem("Rps")]
        public tcDeclaracaoPrestacaoServico[] ListaRps;
    }

    /// <summary>
    /// Without an ElementName, XmlRoot names the root after the class, so this type reads and
    /// writes an EnviarLoteRpsEnvio element in NS.
    /// </summary>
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
        /// XmlElement on an array writes repeated MensagemRetorno elements directly under
        /// ListaMensagemRetorno, with no extra wrapper.
        /// </summary>
        [System.Xml.Serialization.XmlElement("MensagemRetorno")]
        public tcMensagemRetorno[] MensagemRetorno;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    [System.Xml.Serialization.XmlRoot(Namespace = Layout.NS)]
    public class EnviarLoteRpsResposta
    {
        /// <summary>
        /// Items and ItemsElementName are parallel arrays. NumeroLote and Protocolo are both
        /// strings, so Items[i] is written under the name in ItemsElementName[i]. For Items {"10",
        /// "ABC"} with names {NumeroLote, Protocolo}, the output is a NumeroLote of 10 followed by
        /// a Protocolo of ABC.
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

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    public class tcValoresNfse
    {
        public decimal BaseCalculo;
        [System.Xml.Serialization.XmlIgnore]
        public bool BaseCalculoSpecified;
        public decimal Aliquota;
        [System.Xml.Serialization.XmlIgnore]
        public bool AliquotaSpecified;
        public decimal ValorIss;
        [System.Xml.Serialization.XmlIgnore]
        public bool ValorIssSpecified;
        public decimal ValorLiquidoNfse;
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
        public string NfseSubstituida;
        public string OutrasInformacoes;
        public tcValoresNfse ValoresNfse;
        /// <summary>
        /// ValorCredito is written only when ValorCreditoSpecified is true. ValorLiquidoNfse in
        /// tcValoresNfse has no flag and is always written.
        /// </summary>
        public decimal ValorCredito;
        [System.Xml.Serialization.XmlIgnore]
        public bool ValorCreditoSpecified;
        public tcEndereco EnderecoPrestadorServico;
        public tcIdentificacaoOrgaoGerador OrgaoGerador;
        public tcDeclaracaoPrestacaoServico DeclaracaoPrestacaoServico;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    public class tcNfse
    {
        [System.Xml.Serialization.XmlAttribute]
        public string versao;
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
        /// Situacao has no flag, so it is always written. The Rio ConsultarLoteRpsResposta has no
        /// Situacao at all.
        /// </summary>
        public sbyte Situacao;
        /// <summary>
        /// Item holds either a ListaNfse or a ListaMensagemRetorno, and its runtime type picks the
        /// element name.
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
        /// No choice identifier is needed, because tcCompNfse and ListaMensagemRetorno are
        /// different types. After reading, Item holds whichever one was present, to be tested by
        /// type.
        /// </summary>
        [System.Xml.Serialization.XmlElement("CompNfse", typeof(tcCompNfse))]
        [System.Xml.Serialization.XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    public class ConsultarNfseFaixaEnvioFaixa
    {
        /// <summary>
        /// The range holds only NumeroNfseInicial. The Rio ConsultarNfseEnvio asks for a single
        /// NumeroNfse instead.
        /// </summary>
        public string NumeroNfseInicial;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    [System.Xml.Serialization.XmlRoot(Namespace = Layout.NS)]
    public class ConsultarNfseFaixaEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public ConsultarNfseFaixaEnvioFaixa Faixa;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    public class ConsultarNfseFaixaRespostaListaNfse
    {
        [System.Xml.Serialization.XmlElement("CompNfse")]
        public tcCompNfse[] CompNfse;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    [System.Xml.Serialization.XmlRoot(Namespace = Layout.NS)]
    public class ConsultarNfseFaixaResposta
    {
        [System.Xml.Serialization.XmlElement("ListaNfse", typeof(ConsultarNfseFaixaRespostaListaNfse))]
        [System.Xml.Serialization.XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    public class tcIdentificacaoNfse
    {
        public string Numero;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        /// <summary>
        /// CodigoMunicipio is always written, and an unset value is sent as 0.
        /// </summary>
        public int CodigoMunicipio;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    public class tcInfPedidoCancelamento
    {
        [System.Xml.Serialization.XmlAttribute]
        public string Id;
        public tcIdentificacaoNfse IdentificacaoNfse;
        /// <summary>
        /// CodigoCancelamento is an sbyte here and a string in the Rio layout.
        /// </summary>
        public sbyte CodigoCancelamento;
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
    public class tcCancelamentoNfse
    {
        /// <summary>
        /// tcCancelamentoNfse carries only the versao attribute here, so an answer read into it
        /// keeps nothing but versao.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute]
        public string versao;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    [System.Xml.Serialization.XmlRoot(Namespace = Layout.NS)]
    public class CancelarNfseResposta
    {
        [System.Xml.Serialization.XmlElement("RetCancelamento", typeof(tcCancelamentoNfse[]))]
        [System.Xml.Serialization.XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }

    // Envelopes do programa emissor: a mensagem nacional e os dados que ela não carrega.

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    public class tcDadosPrestador
    {
        /// <summary>
        /// The prestador address travels in the envelope because tcLoteRps has no address field.
        /// The Rio tcDadosPrestador also holds the prestador identification.
        /// </summary>
        public tcEndereco Endereco;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    public class tcComplementoLote
    {
        public tcDadosPrestador DadosPrestador;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    public class tcComplementoRps
    {
        /// <summary>
        /// Each complement carries an RPS identification, the same shape as
        /// tcInfRps.IdentificacaoRps.
        /// </summary>
        public tcIdentificacaoRps IdentificacaoRps;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    [System.Xml.Serialization.XmlRoot(Namespace = Layout.NS)]
    public class BeltaroEnviarLoteRpsEnvio
    {
        /// <summary>
        /// The root is a BeltaroEnviarLoteRpsEnvio element in NS. It wraps one EnviarLoteRpsEnvio
        /// child and one ComplementoLote, with any number of ComplementoRps elements repeated
        /// directly beneath it and no list element around them.
        /// </summary>
        public EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
        public tcComplementoLote ComplementoLote;
        [System.Xml.Serialization.XmlElement("ComplementoRps")]
        public tcComplementoRps[] ComplementoRps;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    [System.Xml.Serialization.XmlRoot(Namespace = Layout.NS)]
    public class BeltaroConsultarLoteRpsEnvio
    {
        public ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    [System.Xml.Serialization.XmlRoot(Namespace = Layout.NS)]
    public class BeltaroConsultarNfseRpsEnvio
    {
        public ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    [System.Xml.Serialization.XmlRoot(Namespace = Layout.NS)]
    public class BeltaroConsultarNfseEnvio
    {
        /// <summary>
        /// The query by note wraps the range request ConsultarNfseFaixaEnvio, not a query for a
        /// single number.
        /// </summary>
        public ConsultarNfseFaixaEnvio ConsultarNfseFaixaEnvio;
    }

    [System.Xml.Serialization.XmlType(Namespace = Layout.NS)]
    [System.Xml.Serialization.XmlRoot(Namespace = Layout.NS)]
    public class BeltaroCancelarNfseEnvio
    {
        public CancelarNfseEnvio CancelarNfseEnvio;
    }
}
