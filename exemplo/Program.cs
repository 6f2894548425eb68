// Exemplo de programa emissor: faz só a parte do programa que carrega o plug-in. Cria o plug-in
// como IPluginSolucao, lê um pedido no layout nacional, chama uma operação e mostra a resposta.
// Uso: dotnet run --project exemplo -- <operacao> <pedido.xml> <url> [certificado.pfx senha]
using nfsetipos;

namespace exemplo
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                nfsecomum.IPluginSolucao plugin = new plugins.plugin_tiplan_rio();
                string versao = null, producao = null, homologacao = null;
                // Versao and RetornaURLs fill the null locals through ref. They run before the
                // argument check, so a call with no arguments still prints the version and both
                // URLs before it fails.
                plugin.Versao(ref versao);
                plugin.RetornaURLs(ref producao, ref homologacao);
                System.Console.WriteLine("Versão do plug-in: " + versao);
                System.Console.WriteLine("URL de produção: " + producao);
                System.Console.WriteLine("URL de homologação: " + homologacao);
                if (args.Length < 3)
                    throw new System.ArgumentException("uso: dotnet run --project exemplo -- <enviar|enviar-sincrono|consultar-lote|consultar-rps|consultar-nfse|cancelar> <pedido.xml> <url> [certificado.pfx senha]");

                // The certificate is optional. With three arguments the plug-in gets null. With
                // four, args[3] is loaded with a null password. A fifth argument, when present, is
                // used as the password.
                var certificado = args.Length > 3 ? System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12FromFile(args[3], args.Length > 4 ? args[4] : null) : null;
                string resposta = null;
                // Each case reads args[1] as the envelope type of its operation and sends it to
                // the URL in args[2]. An unknown operation name throws and lands in the catch
                // below.
                switch (args[0])
                {
                    case "enviar":
                        plugin.BeltaroEnviarLoteRps(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), args[2], certificado, ref resposta);
                        break;
                    case "enviar-sincrono":
                        // Passes 1 for tentativas and 0 for intervalo, the two ints that the
                        // synchronous send adds to the ordinary one.
                        plugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), args[2], certificado, 1, 0, ref resposta);
                        break;
                    case "consultar-lote":
                        plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>(args[1]), args[2], certificado, ref resposta);
                        break;
                    case "consultar-rps":
                        plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>(args[1]), args[2], certificado, ref resposta);
                        break;
                    case "consultar-nfse":
                        plugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>(args[1]), args[2], certificado, ref resposta);
                        break;
                    case "cancelar":
                        plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>(args[1]), args[2], certificado, ref resposta);
                        break;
                    default:
                        throw new System.ArgumentException("operação desconhecida: " + args[0]);
                }
                System.Console.WriteLine(resposta);
                return 0;
            }
            catch (System.Exception ex)
            {
                // Any failure ends as one message on standard error with exit code 1, including
                // the usage error, a bad file or an exception from the plug-in. Success prints the
                // answer and returns 0.
                System.Console.Error.WriteLine("Erro: " + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// XmlSerializer expects a root element named after T in the nfsetipos namespace, because
        /// XmlRoot gives no ElementName. Any other root, or a missing file, throws, and Main
        /// reports it. The file stream is closed once reading ends.
        /// </summary>
        private static T Le<T>(string arquivo)
        {
            using (var leitor = System.IO.File.OpenRead(arquivo))
            {
                return (T)new System.Xml.Serialization.XmlSerializer(typeof(T)).Deserialize(leitor);
            }
        }
    }
}
