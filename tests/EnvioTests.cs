/*
 * Covers lot sending through the shared Ambiente fixture: the version and URL handshake, a lot
 * accepted and turned into notes, a refused lot answered with a local protocol, a lot stopped by
 * schema validation, and the synchronous send. Tests that count notes read
 * ambiente.Prefeitura.Notas.Count first and compare against it, since the fixture instance and its
 * notes are shared by every test in the class.
 */
using System.Linq;
using nfsecomum;
using Xunit;

namespace plugin_tiplan_rio.tests
{
    public class EnvioTests : IClassFixture<Ambiente>
    {
        private readonly Ambiente ambiente;

        public EnvioTests(Ambiente ambiente)
        {
            this.ambiente = ambiente;
        }

        [Fact]
        public void HandshakeDaVersaoEDasUrls()
        {
            // Versao and RetornaURLs answer through ref parameters, so the strings start as null
            // and are filled by the calls.
            IPluginSolucao plugin = new plugins.plugin_tiplan_rio();
            string versao = null, producao = null, homologacao = null;
            plugin.Versao(ref versao);
            plugin.RetornaURLs(ref producao, ref homologacao);
            Assert.Equal("5", versao);
            Assert.Equal("https://notacarioca.rio.gov.br/WSNacional/nfse.asmx", producao);
            Assert.Equal("https://homologacao.notacarioca.rio.gov.br/WSNacional/nfse.asmx", homologacao);
        }

        [Fact]
        public void LoteAceitoChegaAssinadoEConvertido()
        {
            var emitidas = ambiente.Prefeitura.Notas.Count;
            var resposta = Ambiente.Resposta(ambiente.Envia(Ambiente.Lote("A")));

            // Skip drops the notes left by earlier tests, so only this lot's notes are checked,
            // and the lot must yield exactly two.
            var notas = ambiente.Prefeitura.Notas.Skip(emitidas).ToList();
            Assert.Equal(2, notas.Count);
            Assert.Equal(notas[0].Protocolo, (string)resposta.Element(Ambiente.Nacional + "Protocolo"));
            Assert.Equal("1", (string)resposta.Element(Ambiente.Nacional + "NumeroLote"));
            // The first note keeps its ISS: a base of 1000 at 0.05 gives ValorIss 50 with nothing
            // withheld, so ValorLiquidoNfse stays 1000; the second has 50 withheld, ValorIss 0, a
            // base of 880 and a liquid value of 893.50.
            var isento = notas[0].InfNfse;
            Assert.Equal(3, isento.NaturezaOperacao);
            Assert.Equal(0.05m, isento.Servico.Valores.Aliquota);
            Assert.Equal(1000m, isento.Servico.Valores.BaseCalculo);
            Assert.Equal(0m, isento.Servico.Valores.ValorIssRetido);
            Assert.Equal(50m, isento.Servico.Valores.ValorIss);
            Assert.Equal(1000m, isento.Servico.Valores.ValorLiquidoNfse);
            var foraDoMunicipio = notas[1].InfNfse;
            Assert.Equal(2, foraDoMunicipio.NaturezaOperacao);
            Assert.Equal(880m, foraDoMunicipio.Servico.Valores.BaseCalculo);
            Assert.Equal(50m, foraDoMunicipio.Servico.Valores.ValorIssRetido);
            Assert.Equal(0m, foraDoMunicipio.Servico.Valores.ValorIss);
            Assert.Equal(893.50m, foraDoMunicipio.Servico.Valores.ValorLiquidoNfse);
            Assert.Equal(20040002, foraDoMunicipio.TomadorServico.Endereco.Cep);
        }

        [Fact]
        public void LoteRecusadoTemProtocoloLocalEMensagensGuardadas()
        {
            // Removing the lotes folder left by earlier runs is what lets the refused lot's local
            // protocol be asserted as exactly B.1.
            if (System.IO.Directory.Exists("lotes"))
                System.IO.Directory.Delete("lotes", true);
            ambiente.Envia(Ambiente.Lote("B"));
            var emitidas = ambiente.Prefeitura.Notas.Count;

            // Sending series B a second time is expected to be refused, so no new note appears and
            // the reply carries the local protocol B.1.
            var resposta = Ambiente.Resposta(ambiente.Envia(Ambiente.Lote("B")));

            Assert.Equal(emitidas, ambiente.Prefeitura.Notas.Count);
            Assert.Equal("B.1", (string)resposta.Element(Ambiente.Nacional + "Protocolo"));
            // Querying the local protocol reads back the stored messages: Situacao 3 with code E10
            // twice.
            var consulta = Ambiente.Resposta(ambiente.ConsultaLote("B.1"));
            Assert.Equal("3", (string)consulta.Element(Ambiente.Nacional + "Situacao"));
            var codigos = consulta.Descendants(Ambiente.Nacional + "Codigo").Select(c => (string)c).ToList();
            Assert.Equal(new[] { "E10", "E10" }, codigos);

            // An unknown local protocol is answered with a Codigo element outside the Nacional
            // namespace whose value is 99.
            var semArquivo = Ambiente.Resposta(ambiente.ConsultaLote("Z.99"));
            Assert.Equal("99", (string)semArquivo.Descendants("Codigo").Single());
        }

        [Fact]
        public void LoteForaDoSchemaNaoEEnviado()
        {
            var lote = Ambiente.Lote("C");
            // Nulling Discriminacao on the second RPS must make Envia throw a schema validation
            // error naming that field, and the unchanged note count shows that nothing was sent.
            lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico.Servico.Discriminacao = null;
            var emitidas = ambiente.Prefeitura.Notas.Count;

            var erro = Assert.Throws<System.Xml.Schema.XmlSchemaValidationException>(() => ambiente.Envia(lote));

            Assert.Contains("Discriminacao", erro.Message);
            Assert.Equal(emitidas, ambiente.Prefeitura.Notas.Count);
        }

        [Fact]
        public void EnvioSincronoDevolveARespostaNacional()
        {
            IPluginSolucao plugin = new plugins.plugin_tiplan_rio();
            string resposta = null;

            // The synchronous call gets its arguments directly, and its ref reply must hold a
            // protocol under which exactly two notes were recorded.
            plugin.BeltaroEnviarLoteRpsSincrono(Ambiente.Lote("D"), ambiente.Url, ambiente.Certificado, 1, 0, ref resposta);

            var protocolo = (string)Ambiente.Resposta(resposta).Element(Ambiente.Nacional + "Protocolo");
            Assert.Equal(2, ambiente.Prefeitura.Notas.Count(n => n.Protocolo == protocolo));
        }
    }
}
