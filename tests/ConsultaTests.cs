/*
 * Exercises the query and cancel paths of the plugin against the shared Ambiente fixture. Each
 * test first sends a lot with its own series letter through EnviaLote. It then finds its note in
 * ambiente.Prefeitura.Notas by the returned protocol, because xUnit gives every test in the class
 * the same fixture instance, so notes from other tests stay in that list. Requests are hand-built
 * XML strings in namespace N, parsed with Ambiente.Le and passed to the plugin with the fixture's
 * Url and Certificado. The reply comes back in a ref string, which Ambiente.Resposta turns into an
 * element.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using nfsecomum;
using nfsetipos;
using Xunit;

namespace plugin_tiplan_rio.tests
{
    public class ConsultaTests : IClassFixture<Ambiente>
    {
        private static readonly XNamespace N = Ambiente.Nacional;
        private readonly Ambiente ambiente;
        private readonly IPluginSolucao plugin = new plugins.plugin_tiplan_rio();

        public ConsultaTests(Ambiente ambiente)
        {
            this.ambiente = ambiente;
        }

        /// <summary>
        /// Returns the Protocolo text of the lot reply, or null when the reply has no such element,
        /// in which case the later lookups by protocol in Prefeitura.Notas find no note.
        /// </summary>
        private string EnviaLote(string serie)
        {
            return (string)Ambiente.Resposta(ambiente.Envia(Ambiente.Lote(serie))).Element(N + "Protocolo");
        }

        /// <summary>
        /// Deletes any file left at the expected path before the call under test, so the later
        /// File.ReadAllText only succeeds if that call wrote the file again.
        /// </summary>
        private static string ArquivoPrefeitura(string numero, string tipo)
        {
            var arquivo = Path.Combine("XmlPrefeitura", Ambiente.Cnpj, numero + "-" + tipo + ".xml");
            File.Delete(arquivo);
            return arquivo;
        }

        /// <summary>
        /// Sends a range query carrying only NumeroNfseInicial, with the number exactly as given,
        /// and parses the reply that the plugin writes into the ref string.
        /// </summary>
        private XElement ConsultaNfse(string numero)
        {
            string resposta = null;
            plugin.BeltaroConsultarNfse(Ambiente.Le<BeltaroConsultarNfseEnvio>("<BeltaroConsultarNfseEnvio xmlns=\"" + N + "\"><ConsultarNfseFaixaEnvio>" + Ambiente.Prestador
                + "<Faixa><NumeroNfseInicial>" + numero + "</NumeroNfseInicial></Faixa></ConsultarNfseFaixaEnvio></BeltaroConsultarNfseEnvio>"), ambiente.Url, ambiente.Certificado, ref resposta);
            return Ambiente.Resposta(resposta);
        }

        /// <summary>
        /// Builds the cancel request with fixed InscricaoMunicipal, CodigoMunicipio and
        /// CodigoCancelamento values and an Id made of C plus the number, so note 15 gives C15.
        /// </summary>
        private XElement Cancela(string numero)
        {
            string resposta = null;
            plugin.BeltaroCancelarNfse(Ambiente.Le<BeltaroCancelarNfseEnvio>("<BeltaroCancelarNfseEnvio xmlns=\"" + N + "\"><CancelarNfseEnvio><Pedido><InfPedidoCancelamento Id=\"C" + numero
                + "\"><IdentificacaoNfse><Numero>" + numero + "</Numero><CpfCnpj><Cnpj>" + Ambiente.Cnpj + "</Cnpj></CpfCnpj><InscricaoMunicipal>1234567</InscricaoMunicipal>"
                + "<CodigoMunicipio>3304557</CodigoMunicipio></IdentificacaoNfse><CodigoCancelamento>1</CodigoCancelamento></InfPedidoCancelamento></Pedido></CancelarNfseEnvio></BeltaroCancelarNfseEnvio>"),
                ambiente.Url, ambiente.Certificado, ref resposta);
            return Ambiente.Resposta(resposta);
        }

        [Fact]
        public void ConsultaDoLoteDevolveANotaConvertidaEGuardaOXmlDaPrefeitura()
        {
            var protocolo = EnviaLote("E");
            var emitida = ambiente.Prefeitura.Notas.First(n => n.Protocolo == protocolo).InfNfse;
            var arquivo = ArquivoPrefeitura(emitida.Numero, "consulta");

            var resposta = Ambiente.Resposta(ambiente.ConsultaLote(protocolo));

            // An accepted lot is expected to report Situacao 4 and exactly one InfNfse whose
            // number and verification code match the note the fixture recorded, with value 1000.00
            // and the tomador data built by Ambiente.Lote.
            Assert.Equal("4", (string)resposta.Element(N + "Situacao"));
            var inf = resposta.Descendants(N + "InfNfse").Single();
            Assert.Equal(emitida.Numero, (string)inf.Element(N + "Numero"));
            Assert.Equal(emitida.CodigoVerificacao, (string)inf.Element(N + "CodigoVerificacao"));
            Assert.Equal("1000.00", (string)inf.Element(N + "ValoresNfse").Element(N + "ValorLiquidoNfse"));
            Assert.Equal("3", (string)inf.Descendants(N + "ExigibilidadeISS").Single());
            Assert.Equal("52907360001", (string)inf.Descendants(N + "Cpf").Single());
            Assert.Equal("Tomador 1", (string)inf.Descendants(N + "RazaoSocial").Single());
            Assert.Contains("<CodigoVerificacao>" + emitida.CodigoVerificacao, File.ReadAllText(arquivo));

            // A protocol that was never issued must come back as Situacao 3 with the single
            // message code E86 instead of a note.
            var desconhecido = Ambiente.Resposta(ambiente.ConsultaLote("999999"));
            Assert.Equal("3", (string)desconhecido.Element(N + "Situacao"));
            Assert.Equal("E86", (string)desconhecido.Descendants(N + "Codigo").Single());
        }

        [Fact]
        public void ConsultaPorRpsDevolveANotaComOsImpostosDescontados()
        {
            // Only the second RPS of series F is queried, and its expected ExigibilidadeISS 1 and
            // liquid value 963.50 differ from the 3 and 1000.00 checked for the first note in the
            // lot test.
            EnviaLote("F");
            string resposta = null;

            plugin.BeltaroConsultarNfseRps(Ambiente.Le<BeltaroConsultarNfseRpsEnvio>("<BeltaroConsultarNfseRpsEnvio xmlns=\"" + N + "\"><ConsultarNfseRpsEnvio><IdentificacaoRps>"
                + "<Numero>2</Numero><Serie>F</Serie><Tipo>1</Tipo></IdentificacaoRps>" + Ambiente.Prestador + "</ConsultarNfseRpsEnvio></BeltaroConsultarNfseRpsEnvio>"),
                ambiente.Url, ambiente.Certificado, ref resposta);

            var inf = Ambiente.Resposta(resposta).Descendants(N + "InfNfse").Single();
            Assert.Equal("F", (string)inf.Descendants(N + "Serie").Single());
            Assert.Equal("1", (string)inf.Descendants(N + "ExigibilidadeISS").Single());
            Assert.Equal("963.50", (string)inf.Element(N + "ValoresNfse").Element(N + "ValorLiquidoNfse"));
        }

        [Fact]
        public void ConsultaPorNumeroAceitaONumeroNacionalLongo()
        {
            var protocolo = EnviaLote("G");
            var numero = ambiente.Prefeitura.Notas.First(n => n.Protocolo == protocolo).InfNfse.Numero;

            // The long form is 2026 followed by the note number left-padded to eight digits, so
            // note 7 becomes 202600000007.
            var encontrada = ConsultaNfse("2026" + numero.PadLeft(8, '0'));
            // A long number with no matching note must come back with message code E999 rather
            // than an InfNfse.
            var nuncaEmitida = ConsultaNfse("202699999999");

            Assert.Equal(numero, (string)encontrada.Descendants(N + "InfNfse").Single().Element(N + "Numero"));
            Assert.Equal("E999", (string)nuncaEmitida.Descendants(N + "Codigo").Single());
        }

        [Fact]
        public void CancelamentoConfirmaEDepoisDevolveAsMensagensDaPrefeitura()
        {
            var protocolo = EnviaLote("H");
            var numero = ambiente.Prefeitura.Notas.First(n => n.Protocolo == protocolo).InfNfse.Numero;
            var arquivo = ArquivoPrefeitura(numero, "cancelamento");

            // The first cancel must return a confirmation with the number, the Cnpj and a
            // non-empty DataHora, and must write the cancel file; the second cancel of the same
            // number must return code E80.
            var confirmacao = Cancela(numero);
            var denovo = Cancela(numero);

            Assert.Equal(numero, (string)confirmacao.Descendants(N + "Numero").Single());
            Assert.Equal(Ambiente.Cnpj, (string)confirmacao.Descendants(N + "Cnpj").Single());
            Assert.NotEmpty((string)confirmacao.Descendants(N + "DataHora").Single());
            Assert.Contains("<Cancelamento>", File.ReadAllText(arquivo));
            Assert.Equal("E80", (string)denovo.Descendants(N + "Codigo").Single());
        }
    }
}
