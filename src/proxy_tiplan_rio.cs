/*
 * Each public method passes its own operation name to Chama, which is the only place that talks to
 * the network. Chama escapes the message into a SOAP envelope and posts it to Url with
 * ClientCertificates. It then reads the response body, including the body of an HTTP error. A SOAP
 * fault, an HTTP error or a body that is not XML becomes a WebException; otherwise Chama returns
 * the text of outputXML. Set Url and ClientCertificates before the first call, because every call
 * reads them.
 */
namespace proxy_tiplan_rio
{
    /// <summary>
    /// Cliente SOAP 1.1 do web service da prefeitura (namespace http://notacarioca.rio.gov.br/).
    /// Cada operação envia a mensagem como texto em inputXML e devolve o texto de outputXML. Usa
    /// HttpWebRequest, de modo que o que o plug-in define em ServicePointManager vale aqui.
    /// </summary>
    public class Nfse
    {
        private const string NAMESPACE = "http://notacarioca.rio.gov.br/";

        /// <summary>
        /// Read again on each call, so changing it redirects later calls; it has no default value.
        /// </summary>
        public string Url;
        /// <summary>
        /// Each request gets this collection, so certificates added after construction still apply;
        /// it starts empty.
        /// </summary>
        public System.Security.Cryptography.X509Certificates.X509CertificateCollection ClientCertificates = new System.Security.Cryptography.X509Certificates.X509CertificateCollection();

        public string RecepcionarLoteRps(string inputXML)
        {
            return Chama("RecepcionarLoteRps", inputXML);
        }

        public string ConsultarSituacaoLoteRps(string inputXML)
        {
            return Chama("ConsultarSituacaoLoteRps", inputXML);
        }

        public string ConsultarLoteRps(string inputXML)
        {
            return Chama("ConsultarLoteRps", inputXML);
        }

        public string ConsultarNfsePorRps(string inputXML)
        {
            return Chama("ConsultarNfsePorRps", inputXML);
        }

        public string ConsultarNfse(string inputXML)
        {
            return Chama("ConsultarNfse", inputXML);
        }

        public string CancelarNfse(string inputXML)
        {
            return Chama("CancelarNfse", inputXML);
        }

        /// <summary>
        /// Uma falha SOAP ou um erro HTTP vira uma WebException com a mensagem do servidor.
        /// </summary>
        private string Chama(string operacao, string inputXML)
        {
            // SecurityElement.Escape turns the markup into entities (for example "<a>" becomes
            // "&lt;a&gt;"), so the message goes inside inputXML as text rather than as child
            // elements; the request element is the operation name plus "Request", as in
            // ConsultarNfseRequest.
            var envelope = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><" +
                operacao + "Request xmlns=\"" + NAMESPACE + "\"><inputXML>" + System.Security.SecurityElement.Escape(inputXML) + "</inputXML></" +
                operacao + "Request></soap:Body></soap:Envelope>";
            var requisicao = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(Url);
            requisicao.Method = "POST";
            requisicao.ContentType = "text/xml; charset=utf-8";
            requisicao.Headers.Add("SOAPAction", "\"" + NAMESPACE + operacao + "\"");
            requisicao.ClientCertificates = ClientCertificates;
            var bytes = System.Text.Encoding.UTF8.GetBytes(envelope);
            // Disposing the request stream finishes the body before GetResponse is called.
            using (var corpo = requisicao.GetRequestStream())
            {
                corpo.Write(bytes, 0, bytes.Length);
            }

            string texto;
            System.Net.WebException erro = null;
            // An HTTP error status makes GetResponse throw; when that exception carries a
            // response, its body is read because it may hold a SOAP fault. Failures with no
            // response, such as a refused connection, propagate unchanged.
            try
            {
                texto = Le(requisicao.GetResponse());
            }
            catch (System.Net.WebException ex) when (ex.Response != null)
            {
                erro = ex;
                texto = Le(ex.Response);
            }

            var doc = new System.Xml.XmlDocument();
            try
            {
                doc.LoadXml(texto);
            }
            catch (System.Xml.XmlException)
            {
                // The raw body is appended to the message, and any HTTP exception is kept as the
                // inner exception.
                throw new System.Net.WebException((erro == null ? "Resposta inválida" : erro.Message) + ": " + texto, erro);
            }
            // A faultstring anywhere in the body, in any namespace, takes precedence over the HTTP
            // error message, even on a 200 response.
            var falha = doc.GetElementsByTagName("faultstring");
            if (falha.Count > 0)
                throw new System.Net.WebException(falha[0].InnerText, erro);
            // An HTTP error whose body is XML but holds no fault is still reported as an error.
            if (erro != null)
                throw new System.Net.WebException(erro.Message + ": " + texto, erro);
            // InnerText gives back the unescaped text of the first outputXML in the service
            // namespace.
            return doc.GetElementsByTagName("outputXML", NAMESPACE)[0].InnerText;
        }

        private static string Le(System.Net.WebResponse resposta)
        {
            // Disposing the reader also closes the response stream.
            using (var leitor = new System.IO.StreamReader(resposta.GetResponseStream()))
            {
                return leitor.ReadToEnd();
            }
        }
    }
}
