using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;

namespace plugin_tiplan_rio.tests
{
    /// <summary>
    /// O substituto da prefeitura numa porta livre de 127.0.0.1 e um certificado feito aqui.
    /// </summary>
    public class Ambiente : IDisposable
    {
        public static readonly XNamespace Nacional = "http://www.abrasf.org.br/nfse.xsd";
        public const string Cnpj = "11222333000181";
        public const string Prestador = "<Prestador><CpfCnpj><Cnpj>" + Cnpj + "</Cnpj></CpfCnpj><InscricaoMunicipal>1234567</InscricaoMunicipal></Prestador>";
        public readonly prefeitura_rio.ServicoPrefeitura Prefeitura;
        public readonly string Url;
        public readonly X509Certificate2 Certificado;

        public Ambiente()
        {
            var porta = new TcpListener(IPAddress.Loopback, 0);
            porta.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)porta.LocalEndpoint).Port + "/";
            porta.Stop();
            Prefeitura = new prefeitura_rio.ServicoPrefeitura(Url);
            // The path is added only after the service starts, because the service answers any
            // path under the prefix; only the plugin sees the path.
            Url += "WSNacional/nfse.asmx";
            using var rsa = RSA.Create(2048);
            // Validity starts one day back, so the certificate is already valid when the tests
            // run.
            Certificado = new CertificateRequest("CN=Prestador de teste", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        }

        public void Dispose()
        {
            Prefeitura.Dispose();
        }

        public static T Le<T>(string xml)
        {
            // No root override is given, so the root name and namespace of the XML must match the
            // mapping of T.
            return (T)new XmlSerializer(typeof(T)).Deserialize(new System.IO.StringReader(xml));
        }

        public static XElement Resposta(string resposta)
        {
            // Removes a leading byte order mark character before parsing.
            return XElement.Parse(resposta.TrimStart('\uFEFF'));
        }

        /// <summary>
        /// Lote de dois RPS da série dada: o primeiro isento no município do prestador; o segundo
        /// exigível, prestado em São Paulo, com ISS retido, deduções, PIS, COFINS e desconto.
        /// </summary>
        public static BeltaroEnviarLoteRpsEnvio Lote(string serie)
        {
            var rps = "";
            // Builds RPS R1 and R2. R1 has IssRetido 2, the Rio code 3304557 and ExigibilidadeISS
            // 3. R2 has IssRetido 1, code 3550308, ExigibilidadeISS 1, deductions of 100.00 and a
            // discount of 20.00. Tomador CPFs become 52907360001 and 52907360002.
            foreach (var n in new[] { 1, 2 })
            {
                var outro = n == 2;
                rps += "<Rps><InfDeclaracaoPrestacaoServico><Rps Id=\"R" + n + "\"><IdentificacaoRps><Numero>" + n + "</Numero><Serie>" + serie + "</Serie><Tipo>1</Tipo></IdentificacaoRps>"
                    + "<DataEmissao>2026-12-10</DataEmissao><Status>1</Status></Rps><Competencia>2026-12-10</Competencia><Servico><Valores><ValorServicos>1000.00</ValorServicos>"
                    + (outro ? "<ValorDeducoes>100.00</ValorDeducoes><ValorPis>6.50</ValorPis><ValorCofins>30.00</ValorCofins>" : "")
                    + "<ValorIss>50.00</ValorIss><Aliquota>5</Aliquota>" + (outro ? "<DescontoIncondicionado>20.00</DescontoIncondicionado>" : "")
                    + "</Valores><IssRetido>" + (outro ? 1 : 2) + "</IssRetido><ItemListaServico>0107</ItemListaServico><Discriminacao>Suporte " + n + "</Discriminacao>"
                    + "<CodigoMunicipio>" + (outro ? 3550308 : 3304557) + "</CodigoMunicipio><ExigibilidadeISS>" + (outro ? 1 : 3) + "</ExigibilidadeISS></Servico>"
                    + Prestador
                    + "<Tomador><IdentificacaoTomador><CpfCnpj><Cpf>5290736000" + n + "</Cpf></CpfCnpj></IdentificacaoTomador><RazaoSocial>Tomador " + n + "</RazaoSocial>"
                    + "<Endereco><Endereco>Rua A</Endereco><CodigoMunicipio>3304557</CodigoMunicipio><Uf>RJ</Uf><Cep>20040002</Cep></Endereco></Tomador>"
                    + "<OptanteSimplesNacional>2</OptanteSimplesNacional><IncentivoFiscal>2</IncentivoFiscal></InfDeclaracaoPrestacaoServico></Rps>";
            }
            // One complement for each RPS; the Replace gives the second complement Numero 2 so
            // that it matches R2.
            var complemento = "<ComplementoRps><IdentificacaoRps><Numero>1</Numero><Serie>" + serie + "</Serie><Tipo>1</Tipo></IdentificacaoRps></ComplementoRps>";
            return Le<BeltaroEnviarLoteRpsEnvio>("<BeltaroEnviarLoteRpsEnvio xmlns=\"" + Nacional + "\"><EnviarLoteRpsEnvio><LoteRps Id=\"L1\"><NumeroLote>1</NumeroLote>"
                + "<CpfCnpj><Cnpj>" + Cnpj + "</Cnpj></CpfCnpj><InscricaoMunicipal>1234567</InscricaoMunicipal><QuantidadeRps>2</QuantidadeRps><ListaRps>" + rps
                + "</ListaRps></LoteRps></EnviarLoteRpsEnvio><ComplementoLote><DadosPrestador><Endereco><CodigoMunicipio>3304557</CodigoMunicipio></Endereco></DadosPrestador>"
                + "</ComplementoLote>" + complemento + complemento.Replace(">1<", ">2<") + "</BeltaroEnviarLoteRpsEnvio>");
        }

        public string Envia(BeltaroEnviarLoteRpsEnvio lote)
        {
            // A new plugin for each call; resposta stays null if the plugin does not set it.
            IPluginSolucao plugin = new plugins.plugin_tiplan_rio();
            string resposta = null;
            plugin.BeltaroEnviarLoteRps(lote, Url, Certificado, ref resposta);
            return resposta;
        }

        public string ConsultaLote(string protocolo)
        {
            IPluginSolucao plugin = new plugins.plugin_tiplan_rio();
            string resposta = null;
            // Reuses the Prestador fragment, so the consultation carries the CNPJ of the lot.
            plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>("<BeltaroConsultarLoteRpsEnvio xmlns=\"" + Nacional + "\"><ConsultarLoteRpsEnvio>" + Prestador
                + "<Protocolo>" + protocolo + "</Protocolo></ConsultarLoteRpsEnvio></BeltaroConsultarLoteRpsEnvio>"), Url, Certificado, ref resposta);
            return resposta;
        }
    }
}
