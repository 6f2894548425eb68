/*
 * Converts the program's national-layout NFS-e requests (nfsetipos) into the city schema
 * (nfse_tiplan_rio), sends them through the SOAP proxy proxy_tiplan_rio.Nfse, and converts the
 * replies back. Each public Beltaro method follows the same path: a Converte...Envio method builds
 * the city object, XmlSerializer writes it to text, AssinadorXml signs it where the operation
 * needs a signature, the proxy sends it, and a Converte...Resposta method maps the deserialized
 * reply before it is serialized again into the ref resposta string. The fields gsXmlPrefeitura and
 * gsNumeroNota carry the raw reply and the invoice number from the conversion step to
 * GravaXmlPrefeitura, so within one call they must be set in that order, and concurrent calls on
 * one instance would share them. A refused batch send is stored as a file in the lotes folder,
 * keyed by provider CNPJ and the first RPS's series and number. BeltaroConsultarLoteRps reads that
 * file back when its protocol contains a dot.
 */
using System;
using nfsecomum;
using nfsetipos;

namespace plugins
{
    /// <summary>
    /// Keeps only a few string fields between calls. Each Beltaro method builds its own streams,
    /// serializers and proxy, while the conversion helpers write their results into objects passed
    /// in and, in ConverteNfse and ConverteEnviarLoteRpsResposta, into fields.
    /// </summary>
    public class plugin_tiplan_rio : IPluginSolucao
    {
        /// <summary>
        /// Returned by Versao. VERSAO below is only written to the log at the start of each
        /// operation.
        /// </summary>
        private const string VERSAONOVA = "5";
        private const string VERSAO = "v5 14/12/2021";
        /// <summary>
        /// Target namespace passed to ValidadorXml.ValidaXML together with the nfse_tiplan_rio.xsd
        /// schema name. The replies built by hand in this class use a different namespace string,
        /// so the two must not be swapped.
        /// </summary>
        private const string NAMESPACE = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd";
        private const string CABECALHO = "";
        /// <summary>
        /// Set by ConverteEnviarLoteRpsResposta to the text of the Protocolo item of the last
        /// accepted batch reply.
        /// </summary>
        private string protocolo;

        /// <summary>
        /// Raw city XML of the last query or cancellation reply. It is saved before conversion so
        /// the untouched text can be passed to GravaXmlPrefeitura once the invoice number is known.
        /// </summary>
        private string gsXmlPrefeitura = "";
        /// <summary>
        /// Invoice number taken from the last converted invoice or cancellation. When it is empty,
        /// the city XML is not stored. The batch and RPS queries clear it before converting their
        /// reply, so a reply without an invoice is not stored under an earlier number.
        /// </summary>
        private string gsNumeroNota = "";

        /// <summary>
        /// Reports the plugin version through the ref parameter, here the single digit held in
        /// VERSAONOVA.
        /// </summary>
        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }

        /// <summary>
        /// Fills both ref parameters with fixed production and test endpoints. The Beltaro methods
        /// receive whichever address was chosen as their url argument and assign it to the proxy.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = "https://notacarioca.rio.gov.br/WSNacional/nfse.asmx";
            homologacao = "https://homologacao.notacarioca.rio.gov.br/WSNacional/nfse.asmx";
        }
        /// <summary>
        /// Normalizes an invoice or RPS number to the plain integer text the city expects. A value
        /// longer than 11 characters after trimming loses its first four characters and is parsed
        /// as long. For example, "201900000123" becomes "00000123", then 123, then "123". A shorter
        /// value such as "000045" goes straight to int.Parse and becomes "45". An empty string
        /// gives "0". After the first step, a value above int.MaxValue makes int.Parse throw
        /// OverflowException, and any non-digit text throws FormatException.
        /// </summary>
        public string retornaNumeroNfse(string numeroNfse)
        {
            int numeroNfseInt = 0;

            if (numeroNfse.Trim().Length > 11)
                numeroNfse = long.Parse(numeroNfse.Substring(4)).ToString();

            if (numeroNfse != null && numeroNfse != "")
                numeroNfseInt = int.Parse(numeroNfse);

            return numeroNfseInt.ToString();
        }

        /// <summary>
        /// Server certificate callback. It logs the certificate name and accepts only when
        /// SslPolicyErrors is None. BeltaroConsultarLoteRps assigns it to the static
        /// ServicePointManager.ServerCertificateValidationCallback, so after that call it applies
        /// to every later HTTPS request in the process.
        /// </summary>
        private static bool ValidaCertificado(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Sends an RPS batch to the city. The city XML is built from the batch and its complement,
        /// signed, checked against the schema and sent. If the reply holds any MensagemRetorno,
        /// resposta becomes a hand-built acceptance whose Protocolo is "Serie.Numero", and the
        /// refusal is stored in the lotes folder for a later BeltaroConsultarLoteRps. Otherwise the
        /// city reply is converted to the national EnviarLoteRpsResposta.
        /// </summary>
        public void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_tiplan_rio BeltaroEnviarLoteRps " + VERSAO);

            // The whole envio is passed along because ConverteEnviarLoteRpsEnvio reads the
            // provider's municipality from ComplementoLote to decide NaturezaOperacao.
            nfse_tiplan_rio.EnviarLoteRpsEnvio envioNovo = ConverteEnviarLoteRpsEnvio(envio.EnviarLoteRpsEnvio, envio);
            // 512000 is only the initial capacity; MemoryStream grows past it. After Serialize the
            // position sits at the end, so the Seek back to the start is what lets Read copy the
            // content.
            System.IO.Stream s = new System.IO.MemoryStream(512000);
            System.Xml.Serialization.XmlSerializer xmlNovo = new System.Xml.Serialization.XmlSerializer(typeof(nfse_tiplan_rio.EnviarLoteRpsEnvio));
            xmlNovo.Serialize(s, envioNovo);
            s.Seek(0, System.IO.SeekOrigin.Begin);
            var bytes = new byte[s.Length];
            s.Read(bytes, 0, (int)s.Length);
            var enviointerno = System.Text.Encoding.UTF8.GetString(bytes);
            Log.WriteLine("ENVIO convertido\r\n" + enviointerno);
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            // The text is loaded into an XmlDocument because AssinaXML works on the document by
            // reference and inserts its signature elements there.
            doc.LoadXml(enviointerno);

            //Assina o XML usando o certificado digital informado
            if (certificado != null)
            {
                Log.WriteLine("certificado versao:" + certificado.Version);
                Log.WriteLine("certificado expira:" + certificado.GetExpirationDateString());

                // The tag names and the attribute name "Id" must match the serialized city schema.
                // The Id values carry the "Rps_" and "Lote_" prefixes set in
                // ConverteEnviarLoteRpsEnvio, and the RPS elements are signed before the batch
                // element.
                nfsecomum.AssinadorXml.AssinaXML(certificado, "InfRps", "Id", null, ref doc);
                nfsecomum.AssinadorXml.AssinaXML(certificado, "LoteRps", "Id", null, ref doc);
            }

            // Taken from the document again so the signatures become part of the text that is
            // sent. Without a certificate this is the same XML, unsigned.
            enviointerno = doc.OuterXml;
            Log.WriteLine("ENVIO assinado\r\n" + enviointerno);

            // Validation runs after signing, so the schema check sees the XML exactly as it will
            // be transmitted, signatures included.
            ValidadorXml.ValidaXML(NAMESPACE, "nfse_tiplan_rio.xsd", doc);
            
            proxy_tiplan_rio.Nfse wss = new proxy_tiplan_rio.Nfse();
            wss.Url = url;

            // configurações de segurança
            System.Net.ServicePointManager.Expect100Continue = false;
            // ServicePointManager settings are process-wide. Forcing Tls12 here also affects any
            // other HTTP connection the host opens afterwards.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            // The client certificate is attached only for https addresses; a plain http URL sends
            // no certificate.
            if (url.StartsWith("https"))
            {
                wss.ClientCertificates.Add(certificado);
            }
            // The proxy takes and returns XML as strings, so the reply has to be parsed here.
            var respostainterna = wss.RecepcionarLoteRps(enviointerno);

      
            Log.WriteLine("RESPOSTA\r\n" + respostainterna);
            doc = new System.Xml.XmlDocument();
            doc.LoadXml(respostainterna);

            string Erros = "";
            // The "*" namespace matches MensagemRetorno in any namespace, with or without a
            // prefix.
            System.Xml.XmlNodeList list = doc.GetElementsByTagName("MensagemRetorno", "*");
            // The presence of even one message sends the reply down the refused path. The reply is
            // then never deserialized, and no NFS-e data from it is used.
            if (list is object && list.Count > 0)
            {
                Log.WriteLine("MensagemRetorno:" + list.Count + "|" + list[0].InnerText);
                for (int i = 0; i < list.Count; i++)
                {
                    var node = list[i];
                    Log.WriteLine("erro:" + node.InnerText);
                    string Codigo = "";
                    string Mensagem = "";
                    // Children are matched by LocalName, so a namespace prefix does not matter. A
                    // message lacking Codigo or Mensagem keeps an empty string for that part.
                    foreach (System.Xml.XmlNode item in node.ChildNodes)
                    {
                        if (item.LocalName.Equals("Codigo"))
                            Codigo = item.InnerText;
                        else if (item.LocalName.Equals("Mensagem"))
                            Mensagem = item.InnerText;
                    }

                    // Codigo and Mensagem are escaped, so a '<' or '&' in the city's text keeps
                    // the stored reply well formed.
                    Erros += "<MensagemRetorno><Codigo>" + System.Security.SecurityElement.Escape(Codigo) + "</Codigo><Mensagem>" + System.Security.SecurityElement.Escape(Mensagem) + "</Mensagem><Correcao>Verificar erro retornado da Prefeitura</Correcao></MensagemRetorno>";
                }

                // "Serie.Numero" of the first RPS serves as the protocol. Its dot is what later
                // sends BeltaroConsultarLoteRps to the local file instead of the web service.
                string Nota = envio.ComplementoRps[0].IdentificacaoRps.Serie + "." + envio.ComplementoRps[0].IdentificacaoRps.Numero;
                // The fake acceptance echoes the batch number, uses the first RPS's DataEmissao
                // formatted as yyyy-MM-ddTHH:mm:ss as the receipt date, and puts the dotted
                // protocol in Protocolo. For example, Serie "A" and Numero "15" give the protocol
                // "A.15".
                resposta = @"<EnviarLoteRpsResposta xmlns=""http://www.abrasf.org.br/nfse.xsd""><NumeroLote>" + envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote + "</NumeroLote><DataRecebimento>" + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataRecebimento><Protocolo>" + Nota + "</Protocolo></EnviarLoteRpsResposta>";
                // Situacao 3 together with the collected messages is exactly what a later lot
                // query will return to the caller.
                string Resposta = @"<ConsultarLoteRpsResposta xmlns=""http://www.abrasf.org.br/nfse.xsd""><Situacao>3</Situacao><ListaMensagemRetorno>" + Erros + "</ListaMensagemRetorno></ConsultarLoteRpsResposta>";
                // The key joins the batch CNPJ and the protocol, for example "cnpj.A.15".
                // LeArquivoConsultarloteRpsResposta rebuilds the same key from the query's
                // provider CNPJ and protocol, so both sides must use the same CNPJ.
                string chave = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + Nota;
                GravaRetornoConsultarLote(Resposta, chave);
            }
            else
            {
                // Trata retorno
                s = new System.IO.MemoryStream(512000);
                // On the accepted path the reply text is turned back into UTF-8 bytes, so the
                // XmlSerializer can read it from a stream.
                bytes = System.Text.Encoding.UTF8.GetBytes(respostainterna);
                s.Write(bytes, 0, bytes.Length);
                s.Seek(0, System.IO.SeekOrigin.Begin);
                var xmlNovoResposta = new System.Xml.Serialization.XmlSerializer(typeof(nfse_tiplan_rio.EnviarLoteRpsResposta));
                var respostaNova = (nfse_tiplan_rio.EnviarLoteRpsResposta)xmlNovoResposta.Deserialize(s);
                // Maps the city's NumeroLote, DataRecebimento, Protocolo and message choices onto
                // the national choice arrays.
                var respostaABRASF = ConverteEnviarLoteRpsResposta(respostaNova);
                s = new System.IO.MemoryStream(512000);
                xmlNovo = new System.Xml.Serialization.XmlSerializer(typeof(nfsetipos.EnviarLoteRpsResposta));
                xmlNovo.Serialize(s, respostaABRASF);
                s.Seek(0, System.IO.SeekOrigin.Begin);
                bytes = new byte[s.Length];
                s.Read(bytes, 0, (int)s.Length);
                // resposta is the national EnviarLoteRpsResposta serialized to text, carrying the
                // city's real protocol, which has no dot.
                resposta = System.Text.Encoding.UTF8.GetString(bytes);
            }


        }

        /// <summary>
        /// Same send as BeltaroEnviarLoteRps, but with the root element renamed for the synchronous
        /// message. The city's reply, accepted or refused, goes back converted to the national
        /// layout.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            Log.WriteLine("plugin_tiplan_rio BeltaroEnviarLoteRpsSincrono " + VERSAO);

            nfse_tiplan_rio.EnviarLoteRpsEnvio envioNovo = ConverteEnviarLoteRpsEnvio(envio.EnviarLoteRpsEnvio, envio);
            System.IO.Stream s = new System.IO.MemoryStream(512000);
            System.Xml.Serialization.XmlSerializer xmlNovo = new System.Xml.Serialization.XmlSerializer(typeof(nfse_tiplan_rio.EnviarLoteRpsEnvio));
            xmlNovo.Serialize(s, envioNovo);
            s.Seek(0, System.IO.SeekOrigin.Begin);
            var bytes = new byte[s.Length];
            s.Read(bytes, 0, (int)s.Length);
            var enviointerno = System.Text.Encoding.UTF8.GetString(bytes);
            // Replace changes every occurrence of the text, which renames both the opening and the
            // closing root tag for the synchronous message.
            enviointerno = enviointerno.Replace("EnviarLoteRpsEnvio", "EnviarLoteRpsSincronoEnvio");
            Log.WriteLine("ENVIO convertido\r\n" + enviointerno);
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.LoadXml(enviointerno);

            //Assina o XML usando o certificado digital informado
            if (certificado != null)
            {
                // Same signing order as the asynchronous send. Unlike that method, the XML is not
                // schema-validated here, and the reply is not scanned for MensagemRetorno before
                // it is deserialized.
                nfsecomum.AssinadorXml.AssinaXML(certificado, "InfRps", "Id", null, ref doc);
                nfsecomum.AssinadorXml.AssinaXML(certificado, "LoteRps", "Id", null, ref doc);
            }

            enviointerno = doc.OuterXml;
            Log.WriteLine("ENVIO assinado\r\n" + enviointerno);

            //TRANSMITE XML
            proxy_tiplan_rio.Nfse wss = new proxy_tiplan_rio.Nfse();
            wss.Url = url;

            // configurações de segurança
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            if (url.StartsWith("https"))
            {
                wss.ClientCertificates.Add(certificado);
            }

            // The same proxy operation as the asynchronous send is used; only the root element
            // name of the request differs.
            var respostainterna = wss.RecepcionarLoteRps(enviointerno);
            Log.WriteLine("RESPOSTA\r\n" + respostainterna);

            // The reply must have the EnviarLoteRpsResposta root of the city schema; any other
            // root makes Deserialize throw InvalidOperationException.
            var respostaNova = (nfse_tiplan_rio.EnviarLoteRpsResposta)new System.Xml.Serialization.XmlSerializer(typeof(nfse_tiplan_rio.EnviarLoteRpsResposta)).Deserialize(new System.IO.StringReader(respostainterna));
            s = new System.IO.MemoryStream(512000);
            new System.Xml.Serialization.XmlSerializer(typeof(nfsetipos.EnviarLoteRpsResposta)).Serialize(s, ConverteEnviarLoteRpsResposta(respostaNova));
            // ToArray returns the whole buffer whatever the stream position is, so no Seek is
            // needed before it.
            resposta = System.Text.Encoding.UTF8.GetString(((System.IO.MemoryStream)s).ToArray());
        }

        /// <summary>
        /// Queries the outcome of a batch, using the protocol to choose between the city web
        /// service and a locally stored refusal. On the web service path the reply is converted to
        /// the national layout, and the city XML is stored when an invoice comes back. On the local
        /// path the stored text is returned unchanged.
        /// </summary>
        public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_tiplan_rio BeltaroConsultarLoteRps " + VERSAO);

            // Protocolo sem ponto consulta o web service; com ponto le o arquivo local gravado em um envio anterior
            if (!envio.ConsultarLoteRpsEnvio.Protocolo.Contains("."))
            {
                // Only the provider CNPJ, municipal registration and protocol are sent; this query
                // is not signed.
                nfse_tiplan_rio.ConsultarLoteRpsEnvio envioNovo = ConverteConsultarLoteRpsEnvio(envio.ConsultarLoteRpsEnvio);
                System.IO.Stream s = new System.IO.MemoryStream(512000);
                System.Xml.Serialization.XmlSerializer xmlNovo = new System.Xml.Serialization.XmlSerializer(typeof(nfse_tiplan_rio.ConsultarLoteRpsEnvio));
                xmlNovo.Serialize(s, envioNovo);
                s.Seek(0, System.IO.SeekOrigin.Begin);
                var bytes = new byte[s.Length];
                s.Read(bytes, 0, (int)s.Length);
                var enviointerno = System.Text.Encoding.UTF8.GetString(bytes);
                Log.WriteLine("ENVIO convertido\r\n" + enviointerno);

                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                doc.LoadXml(enviointerno);

                proxy_tiplan_rio.Nfse wss = new proxy_tiplan_rio.Nfse();
                wss.Url = url;

                // configurações de segurança
                System.Net.ServicePointManager.Expect100Continue = false;
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;


                if (url.StartsWith("https"))
                {
                    // This query alone installs ValidaCertificado. Because the property is static,
                    // the callback stays in force for every later call in the process.
                    System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
                    wss.ClientCertificates.Add(certificado);
                }
                var respostainterna = wss.ConsultarLoteRps(enviointerno);

                Log.WriteLine("RESPOSTA\r\n" + respostainterna);
                // Kept before conversion so the raw city text, not the converted one, is what
                // GravaXmlPrefeitura stores.
                gsXmlPrefeitura = respostainterna;

                // Trata retorno
                s = new System.IO.MemoryStream(512000);
                bytes = System.Text.Encoding.UTF8.GetBytes(respostainterna);
                s.Write(bytes, 0, bytes.Length);
                s.Seek(0, System.IO.SeekOrigin.Begin);
                var xmlNovoResposta = new System.Xml.Serialization.XmlSerializer(typeof(nfse_tiplan_rio.ConsultarLoteRpsResposta));
                var respostaNova = (nfse_tiplan_rio.ConsultarLoteRpsResposta)xmlNovoResposta.Deserialize(s);
                gsNumeroNota = "";
                // ConverteConsultarLoteRpsResposta reaches ConverteNfse only when the reply holds
                // an NFS-e list, and only the first CompNfse of that list is converted.
                var respostaABRASF = ConverteConsultarLoteRpsResposta(respostaNova);
                s = new System.IO.MemoryStream(512000);
                xmlNovo = new System.Xml.Serialization.XmlSerializer(typeof(nfsetipos.ConsultarLoteRpsResposta));
                xmlNovo.Serialize(s, respostaABRASF);
                s.Seek(0, System.IO.SeekOrigin.Begin);
                bytes = new byte[s.Length];
                s.Read(bytes, 0, (int)s.Length);
                resposta = System.Text.Encoding.UTF8.GetString(bytes);

                // Skipped when the reply held only messages.
                if (!string.IsNullOrEmpty(gsNumeroNota))
                {
                    // Stored under the provider CNPJ and the invoice number that ConverteNfse
                    // copied into gsNumeroNota.
                    GravaXmlPrefeitura.GravaXmlPrefeituraConsulta(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
                }
            }
            else
            {
                // A dotted protocol comes from the hand-built acceptance in BeltaroEnviarLoteRps,
                // so the answer is the Situacao 3 reply saved at that time, or a code 99 reply if
                // no file is found.
                resposta = LeArquivoConsultarloteRpsResposta(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, envio.ConsultarLoteRpsEnvio.Protocolo);
            }
        }

        /// <summary>
        /// Looks up the invoice issued for one RPS. The RPS number is normalized first, the
        /// unsigned query is sent, and the city reply is converted to the national layout. The raw
        /// reply is stored when the conversion yields an invoice number.
        /// </summary>
        public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_tiplan_rio BeltaroConsultarNfseRps " + VERSAO);

            // The RPS number passes through retornaNumeroNfse, so leading zeros and a
            // four-character prefix on long values are removed before sending.
            nfse_tiplan_rio.ConsultarNfseRpsEnvio envioNovo = ConverteConsultarNfseRpsEnvio(envio.ConsultarNfseRpsEnvio);
            System.IO.Stream s = new System.IO.MemoryStream(512000);
            System.Xml.Serialization.XmlSerializer xmlNovo = new System.Xml.Serialization.XmlSerializer(typeof(nfse_tiplan_rio.ConsultarNfseRpsEnvio));
            xmlNovo.Serialize(s, envioNovo);
            s.Seek(0, System.IO.SeekOrigin.Begin);
            var bytes = new byte[s.Length];
            s.Read(bytes, 0, (int)s.Length);
            var enviointerno = System.Text.Encoding.UTF8.GetString(bytes);
            Log.WriteLine("ENVIO convertido\r\n" + enviointerno);
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.LoadXml(enviointerno);

            proxy_tiplan_rio.Nfse wss = new proxy_tiplan_rio.Nfse();
            wss.Url = url;

            // configurações de segurança
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;


            if (url.StartsWith("https"))
            {
                wss.ClientCertificates.Add(certificado);
            }
            var respostainterna = wss.ConsultarNfsePorRps(enviointerno);

            Log.WriteLine("RESPOSTA\r\n" + respostainterna);
            // Saved before conversion so the raw text is available for storage once the number is
            // known.
            gsXmlPrefeitura = respostainterna;

            // Trata retorno
            s = new System.IO.MemoryStream(512000);
            bytes = System.Text.Encoding.UTF8.GetBytes(respostainterna);
            s.Write(bytes, 0, bytes.Length);
            s.Seek(0, System.IO.SeekOrigin.Begin);
            var xmlNovoResposta = new System.Xml.Serialization.XmlSerializer(typeof(nfse_tiplan_rio.ConsultarNfseRpsResposta));
            var respostaNova = (nfse_tiplan_rio.ConsultarNfseRpsResposta)xmlNovoResposta.Deserialize(s);
            // Cleared so that only an NFS-e found in this reply can trigger storage.
            gsNumeroNota = "";
            var respostaABRASF = ConverteConsultarNfseRpsResposta(respostaNova);
            s = new System.IO.MemoryStream(512000);
            xmlNovo = new System.Xml.Serialization.XmlSerializer(typeof(nfsetipos.ConsultarNfseRpsResposta));
            xmlNovo.Serialize(s, respostaABRASF);
            s.Seek(0, System.IO.SeekOrigin.Begin);
            bytes = new byte[s.Length];
            s.Read(bytes, 0, (int)s.Length);
            resposta = System.Text.Encoding.UTF8.GetString(bytes);
            Log.WriteLine("RESPOSTA convertida\r\n" + respostainterna);

            // Storage is skipped when the reply held only messages, because ConverteNfse never
            // ran.
            if (!string.IsNullOrEmpty(gsNumeroNota))
            {
                GravaXmlPrefeitura.GravaXmlPrefeituraConsulta(envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
            }
        }

        /// <summary>
        /// Looks up one invoice by number. Only the start number of the requested range is sent. A
        /// reply without any Numero element is answered with a fixed E999 "not found" reply instead
        /// of being converted.
        /// </summary>
        public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_tiplan_rio BeltaroConsultarNfse " + VERSAO);
            // The national range request becomes a single-number city request, so NumeroNfseFinal
            // plays no part.
            nfse_tiplan_rio.ConsultarNfseEnvio envioNovo = ConverteConsultarNfseEnvio(envio.ConsultarNfseFaixaEnvio);
            System.IO.Stream s = new System.IO.MemoryStream(512000);
            System.Xml.Serialization.XmlSerializer xmlNovo = new System.Xml.Serialization.XmlSerializer(typeof(nfse_tiplan_rio.ConsultarNfseEnvio));
            xmlNovo.Serialize(s, envioNovo);
            s.Seek(0, System.IO.SeekOrigin.Begin);
            var bytes = new byte[s.Length];
            s.Read(bytes, 0, (int)s.Length);
            var enviointerno = System.Text.Encoding.UTF8.GetString(bytes);
            Log.WriteLine("ENVIO convertido\r\n" + enviointerno);
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.LoadXml(enviointerno);

            proxy_tiplan_rio.Nfse wss = new proxy_tiplan_rio.Nfse();
            wss.Url = url;

            // configurações de segurança
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            if (url.StartsWith("https"))
            {
                wss.ClientCertificates.Add(certificado);
            }
            var respostainterna = wss.ConsultarNfse(enviointerno);
            
            Log.WriteLine("RESPOSTA\r\n" + respostainterna);
            gsXmlPrefeitura = respostainterna;

            System.Xml.XmlDocument docResposta = new System.Xml.XmlDocument();
            docResposta.LoadXml(respostainterna);

            // GetElementsByTagName with a single argument matches the qualified name, so a
            // prefixed Numero element would not count as a hit.
            System.Xml.XmlNodeList list = docResposta.GetElementsByTagName("Numero");
            // Any Numero element anywhere in the reply counts as a found invoice.
            if (list is object && list.Count > 0)
            {
                //TRATRA RESPOSTA
                s = new System.IO.MemoryStream(512000);
                bytes = System.Text.Encoding.UTF8.GetBytes(respostainterna);
                s.Write(bytes, 0, bytes.Length);
                s.Seek(0, System.IO.SeekOrigin.Begin);
                var xmlNovoResposta = new System.Xml.Serialization.XmlSerializer(typeof(nfse_tiplan_rio.ConsultarNfseResposta));
                var respostaNova = (nfse_tiplan_rio.ConsultarNfseResposta)xmlNovoResposta.Deserialize(s);
                var respostaABRASF = ConverteConsultarNfseResposta(respostaNova);
                s = new System.IO.MemoryStream(512000);
                xmlNovo = new System.Xml.Serialization.XmlSerializer(typeof(nfsetipos.ConsultarNfseFaixaResposta));
                xmlNovo.Serialize(s, respostaABRASF);
                s.Seek(0, System.IO.SeekOrigin.Begin);
                bytes = new byte[s.Length];
                s.Read(bytes, 0, (int)s.Length);
                resposta = System.Text.Encoding.UTF8.GetString(bytes);
                Log.WriteLine("RESPOSTA convertida\r\n" + respostainterna);

                // Stores the raw reply when ConverteNfse copied an invoice number during the
                // conversion above.
                if (!string.IsNullOrEmpty(gsNumeroNota))
                {
                    GravaXmlPrefeitura.GravaXmlPrefeituraConsulta(envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
                }
            }
            else
            {
                // A fixed ConsultarNfseFaixaResposta with code E999 is returned. Any messages sent
                // by the city in a reply without Numero are replaced by this one.
                resposta = "<?xml version=\"1.0\"?><ConsultarNfseFaixaResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E999</Codigo><Mensagem>Nota não se encontra na base de dados da Prefeitura</Mensagem><Correcao>Realize nova pesquisa com outro número de nota!</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
                Log.WriteLine("RESPOSTA convertida\r\n" + resposta);
            }

        }

        /// <summary>
        /// Cancels one invoice. The request is converted and signed on InfPedidoCancelamento, then
        /// sent. On refusal the converted national reply with the city's messages is returned. On
        /// success an ABRASF cancellation confirmation is built from fields of the raw reply, and
        /// the raw XML is stored.
        /// </summary>
        public void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_tiplan_rio BeltaroCancelarNfse " + VERSAO);

            // The invoice number is normalized by retornaNumeroNfse inside the conversion.
            nfse_tiplan_rio.CancelarNfseEnvio envioNovo = ConverteCancelarNfseEnvio(envio.CancelarNfseEnvio);
            System.IO.Stream s = new System.IO.MemoryStream(512000);
            System.Xml.Serialization.XmlSerializer xmlNovo = new System.Xml.Serialization.XmlSerializer(typeof(nfse_tiplan_rio.CancelarNfseEnvio));
            xmlNovo.Serialize(s, envioNovo);
            s.Seek(0, System.IO.SeekOrigin.Begin);
            var bytes = new byte[s.Length];
            s.Read(bytes, 0, (int)s.Length);
            var enviointerno = System.Text.Encoding.UTF8.GetString(bytes);
            Log.WriteLine("ENVIO convertido\r\n" + enviointerno);
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.LoadXml(enviointerno);



            //Assina o XML usando o certificado digital informado
            if (certificado != null)
            {
                // Only the InfPedidoCancelamento element is signed.
                nfsecomum.AssinadorXml.AssinaXML(certificado, "InfPedidoCancelamento", "Id", null, ref doc);
                // enviointerno is refreshed only when a signature was added; without a certificate
                // the serialized text is sent as it was.
                enviointerno = doc.OuterXml;
            }
            
            Log.WriteLine("ENVIO assinado\r\n" + enviointerno);

            //TRANSMITE XML
            proxy_tiplan_rio.Nfse wss = new proxy_tiplan_rio.Nfse();
            wss.Url = url;

            // configurações de segurança
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            if (url.StartsWith("https"))
            {
                // As in the other calls, the client certificate goes only to https addresses.
                wss.ClientCertificates.Add(certificado);
            }

            var respostainterna = wss.CancelarNfse(enviointerno);

            Log.WriteLine("RESPOSTA\r\n" + respostainterna);
            // Kept for GravaXmlPrefeituraCancelamento on the success path.
            gsXmlPrefeitura = respostainterna;

            // Set by ConverteCancelarNfseResposta: true for a message list, false for a
            // cancellation.
            bool Erros = false;

            // Trata retorno
            s = new System.IO.MemoryStream(512000);
            bytes = System.Text.Encoding.UTF8.GetBytes(respostainterna);
            s.Write(bytes, 0, bytes.Length);
            s.Seek(0, System.IO.SeekOrigin.Begin);
            var xmlNovoResposta = new System.Xml.Serialization.XmlSerializer(typeof(nfse_tiplan_rio.CancelarNfseResposta));
            // The reply must deserialize as the city's CancelarNfseResposta; other roots throw
            // before either branch below runs.
            var respostaNova = (nfse_tiplan_rio.CancelarNfseResposta)xmlNovoResposta.Deserialize(s);
            var respostaABRASF = ConverteCancelarNfseResposta(respostaNova, respostainterna, ref Erros);

            // A refusal returns the national reply holding the converted messages; no file is
            // stored.
            if (Erros)
            {
                Log.WriteLine("erros:");
                s = new System.IO.MemoryStream(512000);
                xmlNovo = new System.Xml.Serialization.XmlSerializer(typeof(nfsetipos.CancelarNfseResposta));
                xmlNovo.Serialize(s, respostaABRASF);
                s.Seek(0, System.IO.SeekOrigin.Begin);
                bytes = new byte[s.Length];
                s.Read(bytes, 0, (int)s.Length);
                resposta = System.Text.Encoding.UTF8.GetString(bytes);
                Log.WriteLine("RESPOSTA convertida\r\n" + respostainterna);
            } 
            else
            {
                Log.WriteLine("Nota Cancelada:");
                //Como o retorno foi positvo ele so retonar o XML do cancelamento abrasf
                System.Xml.XmlDocument doccanc = new System.Xml.XmlDocument();
                doccanc.LoadXml(respostainterna);
                // The first element with each name is used. Each name must appear at least once in
                // the reply: an out-of-range XmlNodeList index gives null, and reading InnerText
                // would then throw.
                System.Xml.XmlNodeList nodeListNumeroNota = doccanc.GetElementsByTagName("Numero");
                System.Xml.XmlNodeList nodeListCnpj = doccanc.GetElementsByTagName("Cnpj");
                System.Xml.XmlNodeList nodeListInscricaoMunicipal = doccanc.GetElementsByTagName("InscricaoMunicipal");
                System.Xml.XmlNodeList nodeListCodigoMunicipio = doccanc.GetElementsByTagName("CodigoMunicipio");
                System.Xml.XmlNodeList nodeListDataHoraCancelamento = doccanc.GetElementsByTagName("DataHoraCancelamento");

                // The reply has empty Id attributes, versao 2.00 and CodigoCancelamento fixed at
                // 2. It is built this way whatever code the request carried. Its values are the
                // invoice number, CNPJ, municipal registration, municipality and cancellation time
                // read from the city reply.
                resposta= @"<?xml version=""1.0"" encoding=""UTF-8""?><CancelarNfseResposta xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns=""http://www.abrasf.org.br/nfse.xsd""><RetCancelamento><NfseCancelamento versao=""2.00""><Confirmacao Id=""""><Pedido><InfPedidoCancelamento Id=""""><IdentificacaoNfse><Numero>" +
                nodeListNumeroNota[0].InnerText + "</Numero><CpfCnpj><Cnpj>" +
                nodeListCnpj[0].InnerText + "</Cnpj></CpfCnpj><InscricaoMunicipal>" +
                nodeListInscricaoMunicipal[0].InnerText + "</InscricaoMunicipal><CodigoMunicipio>" + 
                nodeListCodigoMunicipio[0].InnerText + @"</CodigoMunicipio></IdentificacaoNfse><CodigoCancelamento>2</CodigoCancelamento></InfPedidoCancelamento></Pedido><DataHora>" +
                nodeListDataHoraCancelamento[0].InnerText + @"</DataHora></Confirmacao></NfseCancelamento></RetCancelamento></CancelarNfseResposta>";

                //Preenche gsNumeroNota
                gsNumeroNota = nodeListNumeroNota[0].InnerText;

                //Sobe resposta modificada manualmente
                Log.WriteLine("RESPOSTA convertida\r\n" + resposta);
                // The check holds when the city reply carried a non-empty Numero, which was just
                // copied into gsNumeroNota.
                if (!string.IsNullOrEmpty(gsNumeroNota))
                {
                    // Stored under the CNPJ from the original request, not the one read from the
                    // reply.
                    GravaXmlPrefeitura.GravaXmlPrefeituraCancelamento(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
                }

            }
        }

        // **********************************************************************
        // METODOS EXTRAS
        // **********************************************************************

        private string ConsultarSituacaoLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado)
        {

            // Builds a lot status query from the lot query's provider and protocol, sends it
            // unsigned, and returns the city's raw reply without converting it. The Prestador
            // CpfCnpj.Item goes into the Cnpj field whatever kind of document it holds.
            nfse_tiplan_rio.ConsultarSituacaoLoteRpsEnvio SituacaoEnvio = new nfse_tiplan_rio.ConsultarSituacaoLoteRpsEnvio();

            SituacaoEnvio.Prestador = new nfse_tiplan_rio.tcIdentificacaoPrestador();
            SituacaoEnvio.Prestador.Cnpj = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
            SituacaoEnvio.Prestador.InscricaoMunicipal = envio.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;
            SituacaoEnvio.Protocolo = envio.ConsultarLoteRpsEnvio.Protocolo;

            System.IO.Stream s = new System.IO.MemoryStream(512000);
            System.Xml.Serialization.XmlSerializer xmlNovo = new System.Xml.Serialization.XmlSerializer(typeof(nfse_tiplan_rio.ConsultarSituacaoLoteRpsEnvio));
            xmlNovo.Serialize(s, SituacaoEnvio);
            s.Seek(0, System.IO.SeekOrigin.Begin);
            var bytes = new byte[s.Length];
            s.Read(bytes, 0, (int)s.Length);
            var enviointerno = System.Text.Encoding.UTF8.GetString(bytes);
            Log.WriteLine("ENVIO CONSULTA SITUACAO\r\n" + enviointerno);

            proxy_tiplan_rio.Nfse wss = new proxy_tiplan_rio.Nfse();

            // configurações de segurança
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            if (url.StartsWith("https"))
            {
                wss.ClientCertificates.Add(certificado);
            }
            var respostainterna = wss.ConsultarSituacaoLoteRps(enviointerno);

            Log.WriteLine("RESPOSTA CONSULTA SITUACAO\r\n" + respostainterna);

            return respostainterna;
        }


        // **********************************************************************
        // CONVERTE OS XML'S
        // **********************************************************************

        private nfse_tiplan_rio.EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(EnviarLoteRpsEnvio orig, BeltaroEnviarLoteRpsEnvio envio)
        {
            // Builds the city batch from the national one. Each RPS gets prefixed Ids, its
            // identification and dates, a NaturezaOperacao derived from the ISS exigibility and
            // the municipalities, recomputed base and net values, and the taker data. The
            // intermediary is left out. The complement supplies only the provider's municipality.
            nfse_tiplan_rio.EnviarLoteRpsEnvio newEnvio = new nfse_tiplan_rio.EnviarLoteRpsEnvio();

            newEnvio.LoteRps = new nfse_tiplan_rio.tcLoteRps();
            // The "Lote_" prefix turns, for example, Id "1" into "Lote_1", the value AssinaXML
            // later signs by.
            newEnvio.LoteRps.Id = "Lote_" + orig.LoteRps.Id;
            newEnvio.LoteRps.NumeroLote = orig.LoteRps.NumeroLote;
            newEnvio.LoteRps.Cnpj = orig.LoteRps.CpfCnpj.Item;
            newEnvio.LoteRps.InscricaoMunicipal = orig.LoteRps.InscricaoMunicipal;
            newEnvio.LoteRps.QuantidadeRps = orig.LoteRps.QuantidadeRps;
            // The array size and the loop count both come from QuantidadeRps, so ListaRps must
            // hold at least that many entries or the loop throws IndexOutOfRangeException.
            newEnvio.LoteRps.ListaRps = new nfse_tiplan_rio.tcRps[newEnvio.LoteRps.QuantidadeRps];

            for (int i = 0; i < newEnvio.LoteRps.QuantidadeRps; i++)
            {
                newEnvio.LoteRps.ListaRps[i] = new nfse_tiplan_rio.tcRps();
                newEnvio.LoteRps.ListaRps[i].InfRps = new nfse_tiplan_rio.tcInfRps();
                var target = newEnvio.LoteRps.ListaRps[i].InfRps;
                var RpsOrig = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps;
                var DeclaracaoOrig = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                target.Servico = new nfse_tiplan_rio.tcDadosServico();
                var ServicoNovo = target.Servico;
                var Servicoantigo = DeclaracaoOrig.Servico;
                // Cada Rps
                target.Id = "Rps_" + RpsOrig.Id;
                target.IdentificacaoRps = new nfse_tiplan_rio.tcIdentificacaoRps();
                target.IdentificacaoRps.Numero = RpsOrig.IdentificacaoRps.Numero;
                target.IdentificacaoRps.Serie = RpsOrig.IdentificacaoRps.Serie;
                target.IdentificacaoRps.Tipo = RpsOrig.IdentificacaoRps.Tipo;
                target.DataEmissao = RpsOrig.DataEmissao;
                // Maps national ISS exigibility to the city's NaturezaOperacao: 1 or 4 become 1, 2
                // or 3 become 3, 5 becomes 4, 6 becomes 5 and 7 becomes 6. Any other value leaves
                // NaturezaOperacao unset.
                switch (Servicoantigo.ExigibilidadeISS)
                {
                    case 1: // Exigivel
                    case 4: // Exportacao
                        {
                            target.NaturezaOperacao = 1;
                            break;
                        }
                    case 2: // Nao incidencia
                    case 3: // Isencao
                        {
                            target.NaturezaOperacao = 3;
                            break;
                        }
                    case 5: // Imunidade
                        {
                            target.NaturezaOperacao = 4;
                            break;
                        }
                    case 6: // Suspenso por decisao judicial
                        {
                            target.NaturezaOperacao = 5;
                            break;
                        }
                    case 7: // suspenso por processo administrativo
                        {
                            target.NaturezaOperacao = 6;
                            break;
                        }

                }



                // The provider's municipality comes from the lot complement and the service
                // municipality from the declaration.
                var codMunPrestador = envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio;
                var codMunTomador = DeclaracaoOrig.Servico.CodigoMunicipio;
                // This check runs after the switch, so it wins. For example, exigibility 3
                // (exempt) with a service municipality different from the provider's is sent as
                // NaturezaOperacao 2, not 3.
                if (codMunTomador != codMunPrestador)
                {
                    // Servico prestado fora do municipio do prestador:
                    target.NaturezaOperacao = 2;
                }

                target.RegimeEspecialTributacaoSpecified = DeclaracaoOrig.RegimeEspecialTributacaoSpecified;
                target.RegimeEspecialTributacao = DeclaracaoOrig.RegimeEspecialTributacao;
                target.OptanteSimplesNacional = DeclaracaoOrig.OptanteSimplesNacional;
                // The national IncentivoFiscal is sent as the city's IncentivadorCultural.
                target.IncentivadorCultural = DeclaracaoOrig.IncentivoFiscal;
                target.Status = RpsOrig.Status;
                if (RpsOrig.RpsSubstituido is object)
                {
                    target.RpsSubstituido = new nfse_tiplan_rio.tcIdentificacaoRps();
                    target.RpsSubstituido.Numero = RpsOrig.RpsSubstituido.Numero;
                    target.RpsSubstituido.Serie = RpsOrig.RpsSubstituido.Serie;
                    target.RpsSubstituido.Tipo = RpsOrig.RpsSubstituido.Tipo;
                }
                // SERVICO

                ServicoNovo.Valores = new nfse_tiplan_rio.tcValores();
                var ValoresNovos = ServicoNovo.Valores;
                var ValoresOrig = Servicoantigo.Valores;
                ValoresNovos.ValorServicos = ValoresOrig.ValorServicos;

                ValoresNovos.ValorDeducoes = ValoresOrig.ValorDeducoes;
                ValoresNovos.ValorDeducoesSpecified = ValoresOrig.ValorDeducoesSpecified;
                ValoresNovos.ValorPis = ValoresOrig.ValorPis;
                ValoresNovos.ValorPisSpecified = ValoresOrig.ValorPisSpecified;
                ValoresNovos.ValorCofins = ValoresOrig.ValorCofins;
                ValoresNovos.ValorCofinsSpecified = ValoresOrig.ValorCofinsSpecified;
                ValoresNovos.ValorInss = ValoresOrig.ValorInss;
                ValoresNovos.ValorInssSpecified = ValoresOrig.ValorInssSpecified;
                ValoresNovos.ValorIr = ValoresOrig.ValorIr;
                ValoresNovos.ValorIrSpecified = ValoresOrig.ValorIrSpecified;
                ValoresNovos.ValorCsll = ValoresOrig.ValorCsll;
                ValoresNovos.ValorCsllSpecified = ValoresOrig.ValorCsllSpecified;
                // The city schema carries IssRetido inside Valores, while the national one carries
                // it on the service.
                ServicoNovo.Valores.IssRetido = Servicoantigo.IssRetido;
                ValoresNovos.ValorIss = ValoresOrig.ValorIss;
                ValoresNovos.ValorIssSpecified = ValoresOrig.ValorIssSpecified;
                ValoresNovos.OutrasRetencoes = ValoresOrig.OutrasRetencoes;
                ValoresNovos.OutrasRetencoesSpecified = ValoresOrig.OutrasRetencoesSpecified;
                // The base is always sent. It equals ValorServicos minus deductions and
                // unconditional discount, each only when specified. For example, 1000 with
                // deductions 100 and discount 50 gives 850.
                ValoresNovos.BaseCalculoSpecified = true;
                ValoresNovos.BaseCalculo = ValoresOrig.ValorServicos;
                if (ValoresOrig.ValorDeducoesSpecified)
                    ValoresNovos.BaseCalculo -= ValoresOrig.ValorDeducoes;
                if (ValoresOrig.DescontoIncondicionadoSpecified)
                    ValoresNovos.BaseCalculo -= ValoresOrig.DescontoIncondicionado;
                // The national rate is a percentage and the city expects a fraction; for example,
                // 5 becomes 0.05.
                ValoresNovos.Aliquota = decimal.Divide(ValoresOrig.Aliquota, 100);
                ValoresNovos.AliquotaSpecified = ValoresOrig.AliquotaSpecified;
                // Both ISS fields are always emitted, even when the national ValorIss was not
                // specified.
                ValoresNovos.ValorIssRetidoSpecified = true;
                ValoresNovos.ValorIssSpecified = true;
                // When IssRetido is 1, the ISS moves to the retained field. For example, ValorIss
                // 50 gives ValorIssRetido 50 and ValorIss 0. Otherwise ValorIss keeps its value
                // and the retained amount is 0.
                if (Servicoantigo.IssRetido == 1)
                {
                    ValoresNovos.ValorIssRetido = ValoresNovos.ValorIss;
                    ValoresNovos.ValorIss = 0;
                }
                else
                {
                    ValoresNovos.ValorIss = ValoresNovos.ValorIss;
                    ValoresNovos.ValorIssRetido = 0;
                }

                ValoresNovos.ValorLiquidoNfseSpecified = true;
                // Net starts as ValorServicos minus retained ISS, then each specified PIS, COFINS,
                // INSS, IR, CSLL, other retentions and both discounts is taken off. Deductions are
                // not. For example, 1000 with retained ISS 50 and PIS 6.5 gives 943.5.
                ValoresNovos.ValorLiquidoNfse = ValoresOrig.ValorServicos - ValoresNovos.ValorIssRetido;
                if (ValoresOrig.ValorPisSpecified)
                    ValoresNovos.ValorLiquidoNfse -= ValoresOrig.ValorPis;
                if (ValoresOrig.ValorCofinsSpecified)
                    ValoresNovos.ValorLiquidoNfse -= ValoresOrig.ValorCofins;
                if (ValoresOrig.ValorInssSpecified)
                    ValoresNovos.ValorLiquidoNfse -= ValoresOrig.ValorInss;
                if (ValoresOrig.ValorIrSpecified)
                    ValoresNovos.ValorLiquidoNfse -= ValoresOrig.ValorIr;
                if (ValoresOrig.ValorCsllSpecified)
                    ValoresNovos.ValorLiquidoNfse -= ValoresOrig.ValorCsll;
                if (ValoresOrig.OutrasRetencoesSpecified)
                    ValoresNovos.ValorLiquidoNfse -= ValoresOrig.OutrasRetencoes;
                if (ValoresOrig.DescontoIncondicionadoSpecified)
                    ValoresNovos.ValorLiquidoNfse -= ValoresOrig.DescontoIncondicionado;
                if (ValoresOrig.DescontoCondicionadoSpecified)
                    ValoresNovos.ValorLiquidoNfse -= ValoresOrig.DescontoCondicionado;
                ValoresNovos.DescontoCondicionado = ValoresOrig.DescontoCondicionado;
                ValoresNovos.DescontoCondicionadoSpecified = ValoresOrig.DescontoCondicionadoSpecified;
                ValoresNovos.DescontoIncondicionado = ValoresOrig.DescontoIncondicionado;
                ValoresNovos.DescontoIncondicionadoSpecified = ValoresOrig.DescontoIncondicionadoSpecified;
                // Campos obrigatorios
                ServicoNovo.ItemListaServico = Servicoantigo.ItemListaServico;
                ServicoNovo.CodigoCnaeSpecified = Servicoantigo.CodigoCnaeSpecified;
                ServicoNovo.CodigoCnae = Servicoantigo.CodigoCnae;
                // The copied CNAE code is marked not specified, so XmlSerializer leaves it out of
                // the city XML.
                ServicoNovo.CodigoCnaeSpecified = false;
                ServicoNovo.CodigoTributacaoMunicipio = Servicoantigo.CodigoTributacaoMunicipio;
                ServicoNovo.Discriminacao = Servicoantigo.Discriminacao;

                ServicoNovo.CodigoMunicipio = Servicoantigo.CodigoMunicipio;
                // FIM SERVICO
                target.Prestador = new nfse_tiplan_rio.tcIdentificacaoPrestador();
                // The provider's CpfCnpj.Item is placed in Cnpj without checking which kind of
                // document it holds.
                target.Prestador.Cnpj = DeclaracaoOrig.Prestador.CpfCnpj.Item;
                target.Prestador.InscricaoMunicipal = DeclaracaoOrig.Prestador.InscricaoMunicipal;
                // Created even when the declaration has no taker, so the city XML always carries a
                // Tomador element, empty in that case.
                target.Tomador = new nfse_tiplan_rio.tcDadosTomador();
                if (DeclaracaoOrig.Tomador is object)
                {
                    var TomadorNovo = target.Tomador;
                    var TomadorOrig = DeclaracaoOrig.Tomador;
                    if (TomadorOrig.IdentificacaoTomador is object)
                    {
                        TomadorNovo.IdentificacaoTomador = new nfse_tiplan_rio.tcIdentificacaoTomador();
                        if (TomadorOrig.IdentificacaoTomador.CpfCnpj is object)
                        {
                            TomadorNovo.IdentificacaoTomador.CpfCnpj = new nfse_tiplan_rio.tcCpfCnpj();
                            // Any choice other than Cnpj is sent as Cpf.
                            TomadorNovo.IdentificacaoTomador.CpfCnpj.ItemElementName = TomadorOrig.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj ? nfse_tiplan_rio.ItemChoiceType.Cnpj : nfse_tiplan_rio.ItemChoiceType.Cpf;
                            TomadorNovo.IdentificacaoTomador.CpfCnpj.Item = TomadorOrig.IdentificacaoTomador.CpfCnpj.Item;
                        }

                        TomadorNovo.IdentificacaoTomador.InscricaoMunicipal = TomadorOrig.IdentificacaoTomador.InscricaoMunicipal;
                    }

                    TomadorNovo.RazaoSocial = TomadorOrig.RazaoSocial;
                    if (TomadorOrig.Endereco is object)
                    {
                        TomadorNovo.Endereco = new nfse_tiplan_rio.tcEndereco();
                        TomadorNovo.Endereco.Endereco = TomadorOrig.Endereco.Endereco;
                        TomadorNovo.Endereco.Numero = TomadorOrig.Endereco.Numero;
                        TomadorNovo.Endereco.Complemento = TomadorOrig.Endereco.Complemento;
                        TomadorNovo.Endereco.Bairro = TomadorOrig.Endereco.Bairro;
                        TomadorNovo.Endereco.CodigoMunicipioSpecified = TomadorOrig.Endereco.CodigoMunicipioSpecified;
                        TomadorNovo.Endereco.CodigoMunicipio = TomadorOrig.Endereco.CodigoMunicipio;
                        TomadorNovo.Endereco.Uf = TomadorOrig.Endereco.Uf;
                        // CepSpecified is set before parsing. A CEP with separators such as
                        // "12345-678" fails int.Parse, is logged, and Cep keeps its previous value
                        // while still being marked specified.
                        TomadorNovo.Endereco.CepSpecified = true;
                        try
                        {
                            TomadorNovo.Endereco.Cep = int.Parse(TomadorOrig.Endereco.Cep);
                        }
                        catch
                        {
                            Log.WriteLine("ERRO: Conversão do CEP do Tomador.");
                        }
                    }

                    if (TomadorOrig.Contato is object)
                    {
                        TomadorNovo.Contato = new nfse_tiplan_rio.tcContato();
                        TomadorNovo.Contato.Telefone = TomadorOrig.Contato.Telefone;
                        TomadorNovo.Contato.Email = TomadorOrig.Contato.Email;
                    }
                }

                // Não informa intermediario
                target.IntermediarioServico = null; // null no tag
            }

            return newEnvio;
        }

        /// <summary>
        /// Copies each Items entry with its matching ItemsElementName, keeping positions. An entry
        /// whose choice is none of the four handled kinds stays null in the national arrays.
        /// </summary>
        private nfsetipos.EnviarLoteRpsResposta ConverteEnviarLoteRpsResposta(nfse_tiplan_rio.EnviarLoteRpsResposta orig)
        {
            nfsetipos.EnviarLoteRpsResposta target = new nfsetipos.EnviarLoteRpsResposta();

            target.Items = new object[orig.Items.Length];
            target.ItemsElementName = new nfsetipos.ItemsChoiceType3[orig.Items.Length];

            for (int i = 0; i < orig.Items.Length; i++)
            {
                if (orig.ItemsElementName[i] == nfse_tiplan_rio.ItemsChoiceType3.NumeroLote)
                {
                    target.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.NumeroLote;
                    target.Items[i] = orig.Items[i];
                }
                else if (orig.ItemsElementName[i] == nfse_tiplan_rio.ItemsChoiceType3.DataRecebimento)
                {
                    target.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.DataRecebimento;
                    target.Items[i] = orig.Items[i];
                }
                else if (orig.ItemsElementName[i] == nfse_tiplan_rio.ItemsChoiceType3.Protocolo)
                {
                    target.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.Protocolo;
                    target.Items[i] = orig.Items[i];
                    // Remembers the city's protocol text in the protocolo field as well.
                    protocolo = orig.Items[i].ToString();
                }
                else if (orig.ItemsElementName[i] == nfse_tiplan_rio.ItemsChoiceType3.ListaMensagemRetorno)
                {
                    target.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.ListaMensagemRetorno;
                    target.Items[i] = new nfsetipos.ListaMensagemRetorno();
                    // Messages are copied into a new national list by
                    // ConverteListaMensagemRetorno.
                    ConverteListaMensagemRetorno((nfse_tiplan_rio.ListaMensagemRetorno)orig.Items[i], (nfsetipos.ListaMensagemRetorno)target.Items[i]);
                }
            }

            return target;
        }

        /// <summary>
        /// Copies the provider and the protocol unchanged; the national CpfCnpj.Item goes into the
        /// city's Cnpj field.
        /// </summary>
        public nfse_tiplan_rio.ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(nfsetipos.ConsultarLoteRpsEnvio orig)
        {
            nfse_tiplan_rio.ConsultarLoteRpsEnvio target = new nfse_tiplan_rio.ConsultarLoteRpsEnvio();

            target.Prestador = new nfse_tiplan_rio.tcIdentificacaoPrestador();
            target.Prestador.Cnpj = orig.Prestador.CpfCnpj.Item;
            target.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            target.Protocolo = orig.Protocolo;

            return target;
        }

        /// <summary>
        /// Situacao becomes 3 for a message list and 4 for an NFS-e list. In the list case, only
        /// the first CompNfse is converted, into a one-element national array with versao "2.00".
        /// Any other Item type leaves Situacao and Item unset.
        /// </summary>
        public nfsetipos.ConsultarLoteRpsResposta ConverteConsultarLoteRpsResposta(nfse_tiplan_rio.ConsultarLoteRpsResposta orig)
        {
            nfsetipos.ConsultarLoteRpsResposta target = new nfsetipos.ConsultarLoteRpsResposta();
            if (orig.Item.GetType() == typeof(nfse_tiplan_rio.ListaMensagemRetorno))
            {
                target.Situacao = 3;
                target.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_tiplan_rio.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)target.Item);
            }

            if (orig.Item.GetType() == typeof(nfse_tiplan_rio.ConsultarLoteRpsRespostaListaNfse))
            {
                target.Situacao = 4;
                target.Item = new nfsetipos.ConsultarLoteRpsRespostaListaNfse();
                var destTCcompNfse = new nfsetipos.tcCompNfse[1];
                destTCcompNfse[0] = new nfsetipos.tcCompNfse();
                var fonte = (nfse_tiplan_rio.ConsultarLoteRpsRespostaListaNfse)orig.Item;
                destTCcompNfse[0].Nfse = new nfsetipos.tcNfse();
                destTCcompNfse[0].Nfse.versao = "2.00";
                destTCcompNfse[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();
                var fonteInf = fonte.CompNfse[0].Nfse.InfNfse;
                var destInf = destTCcompNfse[0].Nfse.InfNfse;

                ConverteNfse(fonteInf, destInf);
                ((nfsetipos.ConsultarLoteRpsRespostaListaNfse)target.Item).CompNfse = destTCcompNfse;
            }

            return target;
        }

        /// <summary>
        /// Same provider mapping as the lot query. The RPS number is normalized by
        /// retornaNumeroNfse, while series and type are copied.
        /// </summary>
        public nfse_tiplan_rio.ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(nfsetipos.ConsultarNfseRpsEnvio orig)
        {
            nfse_tiplan_rio.ConsultarNfseRpsEnvio target = new nfse_tiplan_rio.ConsultarNfseRpsEnvio();

            target.Prestador = new nfse_tiplan_rio.tcIdentificacaoPrestador();
            target.Prestador.Cnpj = orig.Prestador.CpfCnpj.Item;
            target.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            target.IdentificacaoRps = new nfse_tiplan_rio.tcIdentificacaoRps();
            target.IdentificacaoRps.Numero = retornaNumeroNfse(orig.IdentificacaoRps.Numero);
            target.IdentificacaoRps.Serie = orig.IdentificacaoRps.Serie;
            target.IdentificacaoRps.Tipo = orig.IdentificacaoRps.Tipo;

            return target;
        }

        /// <summary>
        /// Converts either a message list or a single CompNfse. In the second case ConverteNfse
        /// also sets gsNumeroNota, which the caller uses to decide storage.
        /// </summary>
        public nfsetipos.ConsultarNfseRpsResposta ConverteConsultarNfseRpsResposta(nfse_tiplan_rio.ConsultarNfseRpsResposta orig)
        {
            nfsetipos.ConsultarNfseRpsResposta target = new nfsetipos.ConsultarNfseRpsResposta();

            if (orig.Item.GetType() == typeof(nfse_tiplan_rio.ListaMensagemRetorno))
            {
                target.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_tiplan_rio.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)target.Item);
            }

            if (orig.Item.GetType() == typeof(nfse_tiplan_rio.tcCompNfse))
            {
                var targetComp = new nfsetipos.tcCompNfse();
                targetComp.Nfse = new nfsetipos.tcNfse();
                targetComp.Nfse.InfNfse = new nfsetipos.tcInfNfse();

                var origInf = ((nfse_tiplan_rio.tcCompNfse)orig.Item).Nfse.InfNfse;
                var destInf = targetComp.Nfse.InfNfse;
                ConverteNfse(origInf, destInf);

                target.Item = targetComp;
            }

            return target;
        }

        /// <summary>
        /// Only NumeroNfseInicial is read and normalized; the range end is not sent.
        /// </summary>
        public nfse_tiplan_rio.ConsultarNfseEnvio ConverteConsultarNfseEnvio(nfsetipos.ConsultarNfseFaixaEnvio orig)
        {
            nfse_tiplan_rio.ConsultarNfseEnvio target = new nfse_tiplan_rio.ConsultarNfseEnvio();

            target.Prestador = new nfse_tiplan_rio.tcIdentificacaoPrestador();
            target.Prestador.Cnpj = orig.Prestador.CpfCnpj.Item;
            target.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;

            target.NumeroNfse = retornaNumeroNfse(orig.Faixa.NumeroNfseInicial);

            return target;
        }

        /// <summary>
        /// Mirrors ConverteConsultarLoteRpsResposta without a Situacao. An NFS-e list yields a
        /// one-element CompNfse array from the city list's first entry.
        /// </summary>
        public nfsetipos.ConsultarNfseFaixaResposta ConverteConsultarNfseResposta(nfse_tiplan_rio.ConsultarNfseResposta orig)
        {

            nfsetipos.ConsultarNfseFaixaResposta target = new nfsetipos.ConsultarNfseFaixaResposta();

            if (orig.Item.GetType() == typeof(nfse_tiplan_rio.ListaMensagemRetorno))
            {
                target.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_tiplan_rio.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)target.Item);
            }

            if (orig.Item.GetType() == typeof(nfse_tiplan_rio.ConsultarNfseRespostaListaNfse))
            {
                target.Item = new nfsetipos.ConsultarNfseFaixaRespostaListaNfse();
                var destTCcompNfse = new nfsetipos.tcCompNfse[1];
                destTCcompNfse[0] = new nfsetipos.tcCompNfse();
                var fonte = (nfse_tiplan_rio.ConsultarNfseRespostaListaNfse)orig.Item;
                destTCcompNfse[0].Nfse = new nfsetipos.tcNfse();
                destTCcompNfse[0].Nfse.versao = "2.00";
                destTCcompNfse[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();
                var fonteInf = fonte.CompNfse[0].Nfse.InfNfse;
                var destInf = destTCcompNfse[0].Nfse.InfNfse;

                ConverteNfse(fonteInf, destInf);
                ((nfsetipos.ConsultarNfseFaixaRespostaListaNfse)target.Item).CompNfse = destTCcompNfse;
            }

            return target;
        }

        /// <summary>
        /// The Id and identification are copied, and the invoice number is normalized. The numeric
        /// CodigoCancelamento is sent as text.
        /// </summary>
        public nfse_tiplan_rio.CancelarNfseEnvio ConverteCancelarNfseEnvio(nfsetipos.CancelarNfseEnvio orig)
        {
            nfse_tiplan_rio.CancelarNfseEnvio target = new nfse_tiplan_rio.CancelarNfseEnvio();

            target.Pedido = new nfse_tiplan_rio.tcPedidoCancelamento();
            target.Pedido.InfPedidoCancelamento = new nfse_tiplan_rio.tcInfPedidoCancelamento();
            target.Pedido.InfPedidoCancelamento.Id = orig.Pedido.InfPedidoCancelamento.Id;
            target.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfse_tiplan_rio.tcIdentificacaoNfse();
            target.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            target.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
            var numeroNota = retornaNumeroNfse(orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
            target.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numeroNota;
            target.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
            target.Pedido.InfPedidoCancelamento.CodigoCancelamento = orig.Pedido.InfPedidoCancelamento.CodigoCancelamento.ToString();

            return target;
        }

        /// <summary>
        /// erros tells the caller which branch matched. On success only an empty cancellation with
        /// versao "2.00" is returned, and BeltaroCancelarNfse does not serialize it on that path.
        /// If neither type matches, erros keeps its incoming value.
        /// </summary>
        public nfsetipos.CancelarNfseResposta ConverteCancelarNfseResposta(nfse_tiplan_rio.CancelarNfseResposta orig, string xmlresp, ref bool erros)
        {
            nfsetipos.CancelarNfseResposta target = new nfsetipos.CancelarNfseResposta();
            if (orig.Item.GetType() == typeof(nfse_tiplan_rio.ListaMensagemRetorno))
            {
                erros = true;
                target.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_tiplan_rio.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)target.Item);
            }

            if (orig.Item.GetType() == typeof(nfse_tiplan_rio.tcCancelamentoNfse))
            {
                erros = false;
                nfsetipos.tcCancelamentoNfse[] cancNfse = new nfsetipos.tcCancelamentoNfse[1];
                cancNfse[0] = new nfsetipos.tcCancelamentoNfse();
                cancNfse[0].versao = "2.00";
                target.Item = cancNfse;
            }

            return target;
        }

        /// <summary>
        /// Copies Codigo, Mensagem and Correcao per message. A null or empty source list leaves
        /// dest.MensagemRetorno null, so the serialized list has no entries.
        /// </summary>
        private void ConverteListaMensagemRetorno(nfse_tiplan_rio.ListaMensagemRetorno orig, nfsetipos.ListaMensagemRetorno dest)
        {
            if (orig.MensagemRetorno is null || orig.MensagemRetorno.Length == 0)
                return;
            dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[orig.MensagemRetorno.Length];
            for (int i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetorno();
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
                dest.MensagemRetorno[i].Correcao = orig.MensagemRetorno[i].Correcao;
            }
        }

        /// <summary>
        /// Maps one city invoice into a national InfNfse and, as a side effect, writes its number
        /// into gsNumeroNota. Only ValorServicos and the net value survive from the amounts; most
        /// other optional values are marked not specified. The ISS exigibility is rebuilt from
        /// NaturezaOperacao.
        /// </summary>
        private void ConverteNfse(nfse_tiplan_rio.tcInfNfse nfseOrig, nfsetipos.tcInfNfse nfseDest)
        {

            nfseDest.Id = nfseOrig.Id;
            nfseDest.Numero = nfseOrig.Numero;
            // This assignment is what lets the Beltaro query methods know an invoice was found and
            // store the raw XML under its number.
            gsNumeroNota = nfseDest.Numero;
            nfseDest.CodigoVerificacao = nfseOrig.CodigoVerificacao;
            nfseDest.DataEmissao = nfseOrig.DataEmissao;
            nfseDest.NfseSubstituida = null;
            nfseDest.OutrasInformacoes = null;


            if (nfseOrig.Servico is object && nfseOrig.Servico.Valores is object)
            {
                nfseDest.ValoresNfse = new nfsetipos.tcValoresNfse();
                nfseDest.ValoresNfse.BaseCalculoSpecified = false;
                nfseDest.ValoresNfse.AliquotaSpecified = false;
                nfseDest.ValoresNfse.ValorIssSpecified = false;
                // Each tax is subtracted only when its Specified flag is true, as in the send-side
                // net calculation. Unspecified taxes count as 0.
                nfseDest.ValoresNfse.ValorLiquidoNfse = nfseOrig.Servico.Valores.ValorServicos - ((nfseOrig.Servico.Valores.ValorPisSpecified ? nfseOrig.Servico.Valores.ValorPis : 0) + ((nfseOrig.Servico.Valores.ValorCofinsSpecified ? nfseOrig.Servico.Valores.ValorCofins : 0) + ((nfseOrig.Servico.Valores.ValorInssSpecified ? nfseOrig.Servico.Valores.ValorInss : 0) + ((nfseOrig.Servico.Valores.ValorIrSpecified ? nfseOrig.Servico.Valores.ValorIr : 0) + (nfseOrig.Servico.Valores.ValorCsllSpecified ? nfseOrig.Servico.Valores.ValorCsll : 0)))));
            }

            nfseDest.ValorCreditoSpecified = false;

            // Endereco
            if (nfseOrig.PrestadorServico is object && nfseOrig.PrestadorServico.Endereco is object)
            {
                nfseDest.EnderecoPrestadorServico = new nfsetipos.tcEndereco();
                nfseDest.EnderecoPrestadorServico.Endereco = nfseOrig.PrestadorServico.Endereco.Endereco;
                nfseDest.EnderecoPrestadorServico.Numero = nfseOrig.PrestadorServico.Endereco.Numero;
                nfseDest.EnderecoPrestadorServico.Complemento = nfseOrig.PrestadorServico.Endereco.Complemento;
                nfseDest.EnderecoPrestadorServico.Bairro = nfseOrig.PrestadorServico.Endereco.Bairro;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipioSpecified = nfseOrig.PrestadorServico.Endereco.CodigoMunicipioSpecified;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipio = nfseOrig.PrestadorServico.Endereco.CodigoMunicipio;
                nfseDest.EnderecoPrestadorServico.Uf = nfseOrig.PrestadorServico.Endereco.Uf;
                nfseDest.EnderecoPrestadorServico.CodigoPaisSpecified = false;

                // The city CEP is numeric and becomes text without padding, so leading zeros are
                // lost.
                nfseDest.EnderecoPrestadorServico.Cep = nfseOrig.PrestadorServico.Endereco.Cep.ToString();
            }

            if (nfseOrig.OrgaoGerador is object)
            {
                nfseDest.OrgaoGerador = new nfsetipos.tcIdentificacaoOrgaoGerador();
                nfseDest.OrgaoGerador.CodigoMunicipio = nfseOrig.OrgaoGerador.CodigoMunicipio;
                nfseDest.OrgaoGerador.Uf = nfseOrig.OrgaoGerador.Uf;
            }


            nfseDest.DeclaracaoPrestacaoServico = new nfsetipos.tcDeclaracaoPrestacaoServico();
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new nfsetipos.tcInfDeclaracaoPrestacaoServico();
            var declaracaoDest = nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;

            declaracaoDest.Rps = new nfsetipos.tcInfRps();

            if (nfseOrig.IdentificacaoRps is object)
            {
                declaracaoDest.Rps.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                declaracaoDest.Rps.IdentificacaoRps.Numero = nfseOrig.IdentificacaoRps.Numero;
                declaracaoDest.Rps.IdentificacaoRps.Serie = nfseOrig.IdentificacaoRps.Serie;
                declaracaoDest.Rps.IdentificacaoRps.Tipo = nfseOrig.IdentificacaoRps.Tipo;
            }

            declaracaoDest.Rps.DataEmissao = nfseOrig.DataEmissaoRps;
            // Status is always reported as 1, and no replaced RPS is carried over.
            declaracaoDest.Rps.Status = 1;
            declaracaoDest.Rps.RpsSubstituido = null;

            declaracaoDest.Competencia = nfseOrig.Competencia;
            declaracaoDest.Servico = new nfsetipos.tcDadosServico();
            var ServicoOrig = nfseOrig.Servico;
            var ServicoDest = declaracaoDest.Servico;

            // Only ValorServicos and IssRetido come across; every other declared value is marked
            // not specified.
            if (ServicoOrig.Valores is object)
            {
                declaracaoDest.Servico.Valores = new nfsetipos.tcValoresDeclaracaoServico();
                var ValoresOrig = ServicoOrig.Valores;
                var ValoresDest = ServicoDest.Valores;
                ValoresDest.ValorServicos = ValoresOrig.ValorServicos;
                ValoresDest.ValorDeducoesSpecified = false;
                ValoresDest.ValorPisSpecified = false;
                ValoresDest.ValorCofinsSpecified = false;
                ValoresDest.ValorInssSpecified = false;
                ValoresDest.ValorIrSpecified = false;
                ValoresDest.ValorCsllSpecified = false;
                ValoresDest.OutrasRetencoesSpecified = false;
                ValoresDest.ValorIssSpecified = false;
                ValoresDest.AliquotaSpecified = false;
                ValoresDest.DescontoIncondicionadoSpecified = false;
                ValoresDest.DescontoCondicionadoSpecified = false;
                declaracaoDest.Servico.IssRetido = nfseOrig.Servico.Valores.IssRetido;
            }

            ServicoDest.ResponsavelRetencaoSpecified = false;
            ServicoDest.ItemListaServico = nfseOrig.Servico.ItemListaServico;

            ServicoDest.CodigoCnaeSpecified = nfseOrig.Servico.CodigoCnaeSpecified;
            ServicoDest.CodigoCnae = nfseOrig.Servico.CodigoCnae;
            ServicoDest.CodigoTributacaoMunicipio = nfseOrig.Servico.CodigoTributacaoMunicipio;
            ServicoDest.Discriminacao = nfseOrig.Servico.Discriminacao;
            ServicoDest.CodigoMunicipio = nfseOrig.Servico.CodigoMunicipio;
            // The country code is always written with this fixed value.
            ServicoDest.CodigoPais = "1058";


            // Reverse of the send-side table: 1 and 2 become 1, 3 becomes 3, 4 becomes 5, 5
            // becomes 6 and 6 becomes 7. An RPS sent with exigibility 4 or 2 therefore comes back
            // as 1 or 3, and any other NaturezaOperacao leaves ExigibilidadeISS unset.
            switch (nfseOrig.NaturezaOperacao)
            {
                case 1: // tributacao no municipio 
                case 2: // tributacao fora do municipio
                    {
                        ServicoDest.ExigibilidadeISS = 1; // exigivel
                        break;
                    }
                case 3: // servico isento de ISS
                    {
                        ServicoDest.ExigibilidadeISS = 3; // isencao
                        break;
                    }
                case 4: // imune
                    {
                        ServicoDest.ExigibilidadeISS = 5; // imunidade
                        break;
                    }
                case 5: // suspensao judicial
                    {
                        ServicoDest.ExigibilidadeISS = 6; // suspensa por decisao judicial
                        break;
                    }
                case 6: // Suspensao Administrativa
                    {
                        ServicoDest.ExigibilidadeISS = 7; // suspensa por processo administrativo
                        break;
                    }
            }

            ServicoDest.MunicipioIncidenciaSpecified = false;
            ServicoDest.NumeroProcesso = null;

            // Prestador
            if (nfseOrig.PrestadorServico is object)
            {
                // The provider document is always labelled as a CNPJ.
                declaracaoDest.Prestador = new nfsetipos.tcIdentificacaoPrestador();
                declaracaoDest.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                declaracaoDest.Prestador.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                declaracaoDest.Prestador.CpfCnpj.Item = nfseOrig.PrestadorServico.IdentificacaoPrestador.Cnpj;
                declaracaoDest.Prestador.InscricaoMunicipal = nfseOrig.PrestadorServico.IdentificacaoPrestador.InscricaoMunicipal;
            }
            // The "3" and "4" log lines mark how far the conversion got before a failure.
            Log.WriteLine("3");
            // Tomador
            if (nfseOrig.TomadorServico.IdentificacaoTomador is object && nfseOrig.TomadorServico.IdentificacaoTomador.CpfCnpj is object)
            {
                Log.WriteLine("3.1");
                declaracaoDest.Tomador = new nfsetipos.tcDadosTomador();
                declaracaoDest.Tomador.IdentificacaoTomador = new nfsetipos.tcIdentificacaoTomador();
                declaracaoDest.Tomador.IdentificacaoTomador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                declaracaoDest.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = nfseOrig.TomadorServico.IdentificacaoTomador.CpfCnpj.ItemElementName == nfse_tiplan_rio.ItemChoiceType.Cnpj ? nfsetipos.ItemChoiceType.Cnpj : nfsetipos.ItemChoiceType.Cpf;
                declaracaoDest.Tomador.IdentificacaoTomador.CpfCnpj.Item = nfseOrig.TomadorServico.IdentificacaoTomador.CpfCnpj.Item;
                declaracaoDest.Tomador.IdentificacaoTomador.InscricaoMunicipal = nfseOrig.TomadorServico.IdentificacaoTomador.InscricaoMunicipal;
                declaracaoDest.Tomador.RazaoSocial = nfseOrig.TomadorServico.RazaoSocial;
                if (nfseOrig.TomadorServico.Endereco is object)
                {
                    declaracaoDest.Tomador.Endereco = new nfsetipos.tcEndereco();
                    declaracaoDest.Tomador.Endereco.Endereco = nfseOrig.TomadorServico.Endereco.Endereco;
                    declaracaoDest.Tomador.Endereco.Numero = nfseOrig.TomadorServico.Endereco.Numero;
                    declaracaoDest.Tomador.Endereco.Complemento = nfseOrig.TomadorServico.Endereco.Complemento;
                    declaracaoDest.Tomador.Endereco.Bairro = nfseOrig.TomadorServico.Endereco.Bairro;
                    declaracaoDest.Tomador.Endereco.CodigoMunicipioSpecified = nfseOrig.TomadorServico.Endereco.CodigoMunicipioSpecified;
                    declaracaoDest.Tomador.Endereco.CodigoMunicipio = nfseOrig.TomadorServico.Endereco.CodigoMunicipio;
                    declaracaoDest.Tomador.Endereco.Uf = nfseOrig.TomadorServico.Endereco.Uf;
                    declaracaoDest.Tomador.Endereco.CodigoPaisSpecified = false;

                    // As for the provider, the numeric CEP becomes text, and leading zeros are
                    // lost.
                    declaracaoDest.Tomador.Endereco.Cep = nfseOrig.TomadorServico.Endereco.Cep.ToString();
                }

                if (nfseOrig.TomadorServico.Contato is object)
                {
                    declaracaoDest.Tomador.Contato = new nfsetipos.tcContato();
                    declaracaoDest.Tomador.Contato.Email = nfseOrig.TomadorServico.Contato.Email;
                    declaracaoDest.Tomador.Contato.Telefone = nfseOrig.TomadorServico.Contato.Telefone;
                }
            }
            Log.WriteLine("4");
            // Intermediario
            if (nfseOrig.IntermediarioServico is object)
            {
                declaracaoDest.Intermediario = new nfsetipos.tcDadosIntermediario();
                declaracaoDest.Intermediario.IdentificacaoIntermediario = new nfsetipos.tcIdentificacaoIntermediario();
                declaracaoDest.Intermediario.IdentificacaoIntermediario.CpfCnpj = new nfsetipos.tcCpfCnpj();
                // Any intermediary choice other than Cnpj is reported as Cpf.
                declaracaoDest.Intermediario.IdentificacaoIntermediario.CpfCnpj.ItemElementName = nfseOrig.IntermediarioServico.CpfCnpj.ItemElementName == nfse_tiplan_rio.ItemChoiceType.Cnpj ? nfsetipos.ItemChoiceType.Cnpj : nfsetipos.ItemChoiceType.Cpf;
                declaracaoDest.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item = nfseOrig.IntermediarioServico.CpfCnpj.Item;
                declaracaoDest.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = nfseOrig.IntermediarioServico.InscricaoMunicipal;
                declaracaoDest.Intermediario.RazaoSocial = nfseOrig.IntermediarioServico.RazaoSocial;
            }

            declaracaoDest.ConstrucaoCivil = null;
            // The special regime is not returned even when it was sent.
            declaracaoDest.RegimeEspecialTributacaoSpecified = false;
            declaracaoDest.OptanteSimplesNacional = nfseOrig.OptanteSimplesNacional;
            declaracaoDest.IncentivoFiscal = nfseOrig.IncentivadorCultural;
        }

        // **********************************************************************
        // CONVERTE OS XML'S *** FIM DE CONVERSAO ***
        // **********************************************************************

        private static string CaminhoArquivoLote(string chave)
        {
            // "lotes" is resolved against the process's current directory. The key is combined and
            // resolved to a full path, and the result must lie inside that folder, compared
            // without case. A key such as "cnpj.A.15" gives lotes/cnpj.A.15, while one whose ".."
            // segments resolve outside the folder throws IOException.
            var pasta = System.IO.Path.GetFullPath("lotes");
            var caminho = System.IO.Path.GetFullPath(System.IO.Path.Combine(pasta, chave));
            if (!caminho.StartsWith(pasta + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new System.IO.IOException("Nome de arquivo de lote inválido: " + chave);
            return caminho;
        }

        /// <summary>
        /// Overwrites any earlier file with the same key. The lotes folder is created when it does
        /// not exist yet.
        /// </summary>
        private void GravaRetornoConsultarLote(string resposta, string chave)
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetFullPath("lotes"));
            // StreamWriter with a path truncates any existing file and writes UTF-8.
            System.IO.StreamWriter s = new System.IO.StreamWriter(CaminhoArquivoLote(chave));
            // LeArquivoConsultarloteRpsResposta reads back only the first line, so the stored
            // reply has to fit on one line.
            s.WriteLine(resposta);
            s.Close();
        }

        /// <summary>
        /// Returns the reply saved for a rejected batch. The key must match the one written in
        /// BeltaroEnviarLoteRps: "cnpj.Serie.Numero". A missing file, or any read error, gives a
        /// Situacao 3 reply with code 99 instead of throwing.
        /// </summary>
        private string LeArquivoConsultarloteRpsResposta( string cnpj, string protocolo)
        {
            // Rebuilds the key written by BeltaroEnviarLoteRps; the protocol already holds
            // "Serie.Numero".
            var chave = cnpj + "." + protocolo;
            var ArquivoEntrada = "";
            try
            {
                // A key rejected by CaminhoArquivoLote throws here and, like a missing file, is
                // turned into the code 99 reply by the catch below.
                var sr = new System.IO.StreamReader(CaminhoArquivoLote(chave));
                // Only the first line is returned, matching the single WriteLine on the writing
                // side.
                ArquivoEntrada= sr.ReadLine();
                sr.Close();
                return ArquivoEntrada;
            }
            catch
            {
                // The code 99 reply has no namespace, unlike the stored replies, and names the key
                // that was looked for.
                ArquivoEntrada = @"<ConsultarLoteRpsResposta><Situacao>3</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>99</Codigo><Mensagem>Arquivo " + chave + " não encontrado na pasta lotes!</Mensagem><Correcao>Verificar erro retornado da Prefeitura</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
                return ArquivoEntrada;
            }
        }
    }
}
