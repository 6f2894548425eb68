// Substituto do web service de NFS-e da prefeitura do Rio de Janeiro, para os testes e para o
// exemplo; não é o serviço da prefeitura. Responde às chamadas SOAP 1.1 do plug-in num endereço
// local e guarda em memória, enquanto roda, as notas que emitiu.
// Uso: dotnet run --project stubs -- http://127.0.0.1:8080/
namespace prefeitura_rio
{
    public class ServicoPrefeitura : System.IDisposable
    {
        private const string NS_SOAP = "http://schemas.xmlsoap.org/soap/envelope/";
        private const string NS_WS = "http://notacarioca.rio.gov.br/";
        private const string NS_NFSE = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd";
        private const string NS_DSIG = "http://www.w3.org/2000/09/xmldsig#";

        public class NotaEmitida
        {
            public string Protocolo;
            public nfse_tiplan_rio.tcInfNfse InfNfse;
            public bool Cancelada;
        }

        /// <summary>Notas emitidas, na ordem dos números.</summary>
        public readonly System.Collections.Generic.List<NotaEmitida> Notas = new System.Collections.Generic.List<NotaEmitida>();
        private readonly System.Net.HttpListener ouvinte = new System.Net.HttpListener();
        private int ultimoProtocolo;

        public static void Main(string[] args)
        {
            new ServicoPrefeitura(args[0]);
            System.Console.WriteLine("Substituto do web service da prefeitura ouvindo em " + args[0] + " (Ctrl+C encerra)");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        /// <summary>Começa a atender em endereco (por exemplo http://127.0.0.1:8080/), em qualquer caminho.</summary>
        public ServicoPrefeitura(string endereco)
        {
            ouvinte.Prefixes.Add(endereco.EndsWith("/") ? endereco : endereco + "/");
            ouvinte.Start();
            new System.Threading.Thread(Atende) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            ouvinte.Close();
        }

        private void Atende()
        {
            while (true)
            {
                System.Net.HttpListenerContext contexto;
                try
                {
                    contexto = ouvinte.GetContext();
                }
                catch (System.Exception)
                {
                    return;
                }
                Responde(contexto);
            }
        }

        /// <summary>
        /// Tira a operação do elemento do Body e a mensagem de inputXML; um erro vira falha SOAP.
        /// </summary>
        private void Responde(System.Net.HttpListenerContext contexto)
        {
            string corpo;
            try
            {
                var envelope = new System.Xml.XmlDocument();
                envelope.Load(contexto.Request.InputStream);
                var pedido = (System.Xml.XmlElement)envelope.GetElementsByTagName("Body", NS_SOAP)[0].SelectSingleNode("*");
                var operacao = pedido.LocalName.Replace("Request", "");
                var saida = Executa(operacao, pedido["inputXML", NS_WS].InnerText);
                corpo = "<" + operacao + "Response xmlns=\"" + NS_WS + "\"><outputXML>" + System.Security.SecurityElement.Escape(saida) + "</outputXML></" + operacao + "Response>";
            }
            catch (System.Exception ex)
            {
                contexto.Response.StatusCode = 500;
                corpo = "<soap:Fault><faultcode>soap:Client</faultcode><faultstring>" + System.Security.SecurityElement.Escape(ex.Message) + "</faultstring></soap:Fault>";
            }
            var bytes = System.Text.Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"" + NS_SOAP + "\"><soap:Body>" + corpo + "</soap:Body></soap:Envelope>");
            contexto.Response.ContentType = "text/xml; charset=utf-8";
            contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
            contexto.Response.Close();
        }

        private string Executa(string operacao, string mensagem)
        {
            var doc = new System.Xml.XmlDocument();
            doc.PreserveWhitespace = true;
            doc.LoadXml(mensagem);
            switch (operacao)
            {
                case "RecepcionarLoteRps":
                    return RecepcionarLoteRps(doc);
                case "ConsultarLoteRps":
                    return ConsultarLoteRps(Le<nfse_tiplan_rio.ConsultarLoteRpsEnvio>(doc));
                case "ConsultarNfsePorRps":
                    return ConsultarNfsePorRps(Le<nfse_tiplan_rio.ConsultarNfseRpsEnvio>(doc));
                case "ConsultarNfse":
                    return ConsultarNfse(Le<nfse_tiplan_rio.ConsultarNfseEnvio>(doc));
                case "CancelarNfse":
                    return CancelarNfse(doc);
                default:
                    throw new System.InvalidOperationException("Operação desconhecida: " + operacao);
            }
        }

        /// <summary>
        /// Lote assíncrono (EnviarLoteRpsEnvio) ou síncrono (EnviarLoteRpsSincronoEnvio). Um lote com
        /// qualquer falha é recusado inteiro; senão recebe um protocolo e cada RPS vira uma nota.
        /// </summary>
        private string RecepcionarLoteRps(System.Xml.XmlDocument doc)
        {
            var envio = Le<nfse_tiplan_rio.EnviarLoteRpsEnvio>(doc);
            var erros = new System.Collections.Generic.List<nfse_tiplan_rio.tcMensagemRetorno>();
            ConfereAssinatura((System.Xml.XmlElement)doc.GetElementsByTagName("LoteRps", NS_NFSE)[0], erros);
            foreach (System.Xml.XmlElement infRps in doc.GetElementsByTagName("InfRps", NS_NFSE))
                ConfereAssinatura(infRps, erros);
            foreach (var rps in envio.LoteRps.ListaRps)
            {
                if (NotaDoRps(rps.InfRps.Prestador.Cnpj, rps.InfRps.IdentificacaoRps) != null)
                    erros.Add(Mensagem("E10", "RPS " + rps.InfRps.IdentificacaoRps.Serie + "/" + rps.InfRps.IdentificacaoRps.Numero + " já foi recebido", "Envie o RPS com outro número"));
            }

            var resposta = new nfse_tiplan_rio.EnviarLoteRpsResposta();
            if (erros.Count > 0)
            {
                resposta.Items = new object[] { Lista(erros.ToArray()) };
                resposta.ItemsElementName = new[] { nfse_tiplan_rio.ItemsChoiceType3.ListaMensagemRetorno };
                return Escreve(resposta);
            }

            var protocolo = (++ultimoProtocolo).ToString();
            foreach (var rps in envio.LoteRps.ListaRps)
                Notas.Add(new NotaEmitida { Protocolo = protocolo, InfNfse = Emite(rps.InfRps) });
            resposta.Items = new object[] { envio.LoteRps.NumeroLote, System.DateTime.Now, protocolo };
            resposta.ItemsElementName = new[] { nfse_tiplan_rio.ItemsChoiceType3.NumeroLote, nfse_tiplan_rio.ItemsChoiceType3.DataRecebimento, nfse_tiplan_rio.ItemsChoiceType3.Protocolo };
            return Escreve(resposta);
        }

        private string ConsultarLoteRps(nfse_tiplan_rio.ConsultarLoteRpsEnvio envio)
        {
            var doLote = Notas.FindAll(n => n.Protocolo == envio.Protocolo && Cnpj(n) == envio.Prestador.Cnpj);
            var resposta = new nfse_tiplan_rio.ConsultarLoteRpsResposta();
            if (doLote.Count == 0)
                resposta.Item = Lista(Mensagem("E86", "Não há lote com o protocolo " + envio.Protocolo + " para o prestador", "Confira o protocolo recebido no envio"));
            else
                resposta.Item = new nfse_tiplan_rio.ConsultarLoteRpsRespostaListaNfse { CompNfse = doLote.ConvertAll(Comp).ToArray() };
            return Escreve(resposta);
        }

        private string ConsultarNfsePorRps(nfse_tiplan_rio.ConsultarNfseRpsEnvio envio)
        {
            var nota = NotaDoRps(envio.Prestador.Cnpj, envio.IdentificacaoRps);
            var resposta = new nfse_tiplan_rio.ConsultarNfseRpsResposta();
            if (nota == null)
                resposta.Item = Lista(Mensagem("E92", "Não há nota para o RPS " + envio.IdentificacaoRps.Serie + "/" + envio.IdentificacaoRps.Numero, "Confira a identificação do RPS"));
            else
                resposta.Item = Comp(nota);
            return Escreve(resposta);
        }

        /// <summary>Sem nota, a resposta não tem nenhum elemento Numero.</summary>
        private string ConsultarNfse(nfse_tiplan_rio.ConsultarNfseEnvio envio)
        {
            var nota = NotaDoNumero(envio.Prestador.Cnpj, envio.NumeroNfse);
            var resposta = new nfse_tiplan_rio.ConsultarNfseResposta();
            if (nota == null)
                resposta.Item = Lista(Mensagem("E78", "Nota " + envio.NumeroNfse + " não encontrada", "Confira o número da nota"));
            else
                resposta.Item = new nfse_tiplan_rio.ConsultarNfseRespostaListaNfse { CompNfse = new[] { Comp(nota) } };
            return Escreve(resposta);
        }

        /// <summary>
        /// O pedido deve estar assinado; a confirmação devolve o Pedido recebido.
        /// </summary>
        private string CancelarNfse(System.Xml.XmlDocument doc)
        {
            var envio = Le<nfse_tiplan_rio.CancelarNfseEnvio>(doc);
            var erros = new System.Collections.Generic.List<nfse_tiplan_rio.tcMensagemRetorno>();
            ConfereAssinatura((System.Xml.XmlElement)doc.GetElementsByTagName("InfPedidoCancelamento", NS_NFSE)[0], erros);
            var identificacao = envio.Pedido.InfPedidoCancelamento.IdentificacaoNfse;
            var nota = NotaDoNumero(identificacao.Cnpj, identificacao.Numero);
            if (nota == null)
                erros.Add(Mensagem("E79", "Nota " + identificacao.Numero + " não encontrada", "Confira o número da nota"));
            else if (nota.Cancelada)
                erros.Add(Mensagem("E80", "Nota " + identificacao.Numero + " já está cancelada", "Nenhuma"));

            var resposta = new nfse_tiplan_rio.CancelarNfseResposta();
            if (erros.Count > 0)
            {
                resposta.Item = Lista(erros.ToArray());
                return Escreve(resposta);
            }

            nota.Cancelada = true;
            resposta.Item = new nfse_tiplan_rio.tcCancelamentoNfse
            {
                Confirmacao = new nfse_tiplan_rio.tcConfirmacaoCancelamento { Id = "Cancelamento_" + nota.InfNfse.Numero, Pedido = envio.Pedido, DataHoraCancelamento = System.DateTime.Now },
            };
            return Escreve(resposta);
        }

        private nfse_tiplan_rio.tcInfNfse Emite(nfse_tiplan_rio.tcInfRps rps)
        {
            var numero = (Notas.Count + 1).ToString();
            return new nfse_tiplan_rio.tcInfNfse
            {
                Id = "Nfse_" + numero,
                Numero = numero,
                CodigoVerificacao = System.Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant(),
                DataEmissao = System.DateTime.Now,
                IdentificacaoRps = rps.IdentificacaoRps,
                DataEmissaoRps = rps.DataEmissao.Date,
                NaturezaOperacao = rps.NaturezaOperacao,
                OptanteSimplesNacional = rps.OptanteSimplesNacional,
                IncentivadorCultural = rps.IncentivadorCultural,
                Competencia = rps.DataEmissao.Date,
                Servico = rps.Servico,
                PrestadorServico = new nfse_tiplan_rio.tcDadosPrestador { IdentificacaoPrestador = rps.Prestador },
                TomadorServico = rps.Tomador ?? new nfse_tiplan_rio.tcDadosTomador(),
                IntermediarioServico = rps.IntermediarioServico,
                OrgaoGerador = new nfse_tiplan_rio.tcIdentificacaoOrgaoGerador { CodigoMunicipio = 3304557, Uf = "RJ" },
            };
        }

        private NotaEmitida NotaDoRps(string cnpj, nfse_tiplan_rio.tcIdentificacaoRps rps)
        {
            return Notas.Find(n => Cnpj(n) == cnpj && n.InfNfse.IdentificacaoRps.Numero == rps.Numero
                && n.InfNfse.IdentificacaoRps.Serie == rps.Serie && n.InfNfse.IdentificacaoRps.Tipo == rps.Tipo);
        }

        private NotaEmitida NotaDoNumero(string cnpj, string numero)
        {
            return Notas.Find(n => Cnpj(n) == cnpj && n.InfNfse.Numero == numero);
        }

        private static string Cnpj(NotaEmitida nota)
        {
            return nota.InfNfse.PrestadorServico.IdentificacaoPrestador.Cnpj;
        }

        private static nfse_tiplan_rio.tcCompNfse Comp(NotaEmitida nota)
        {
            return new nfse_tiplan_rio.tcCompNfse { Nfse = new nfse_tiplan_rio.tcNfse { InfNfse = nota.InfNfse } };
        }

        /// <summary>
        /// A Signature logo depois do elemento deve referenciar o seu Id e conferir com o
        /// certificado do seu KeyInfo.
        /// </summary>
        private static void ConfereAssinatura(System.Xml.XmlElement assinado, System.Collections.Generic.List<nfse_tiplan_rio.tcMensagemRetorno> erros)
        {
            var id = assinado.GetAttribute("Id");
            var assinatura = assinado.NextSibling as System.Xml.XmlElement;
            var valida = false;
            if (assinatura != null && assinatura.LocalName == "Signature" && assinatura.NamespaceURI == NS_DSIG)
            {
                try
                {
                    var verificador = new System.Security.Cryptography.Xml.SignedXml(assinado.OwnerDocument);
                    verificador.LoadXml(assinatura);
                    valida = verificador.SignedInfo.References.Count == 1
                        && ((System.Security.Cryptography.Xml.Reference)verificador.SignedInfo.References[0]).Uri == "#" + id
                        && verificador.CheckSignature();
                }
                catch (System.Security.Cryptography.CryptographicException)
                {
                    valida = false;
                }
            }
            if (!valida)
                erros.Add(Mensagem("E01", assinado.LocalName + " " + id + " sem assinatura válida", "Assine o elemento com o certificado do prestador"));
        }

        private static nfse_tiplan_rio.ListaMensagemRetorno Lista(params nfse_tiplan_rio.tcMensagemRetorno[] mensagens)
        {
            return new nfse_tiplan_rio.ListaMensagemRetorno { MensagemRetorno = mensagens };
        }

        private static nfse_tiplan_rio.tcMensagemRetorno Mensagem(string codigo, string mensagem, string correcao)
        {
            return new nfse_tiplan_rio.tcMensagemRetorno { Codigo = codigo, Mensagem = mensagem, Correcao = correcao };
        }

        /// <summary>Lê a mensagem no tipo da prefeitura, qualquer que seja o nome da raiz.</summary>
        private static T Le<T>(System.Xml.XmlDocument doc)
        {
            var raiz = new System.Xml.Serialization.XmlRootAttribute(doc.DocumentElement.LocalName) { Namespace = NS_NFSE };
            return (T)new System.Xml.Serialization.XmlSerializer(typeof(T), raiz).Deserialize(new System.Xml.XmlNodeReader(doc));
        }

        /// <summary>Resposta no namespace da prefeitura como namespace padrão, sem prefixos.</summary>
        private static string Escreve(object resposta)
        {
            var namespaces = new System.Xml.Serialization.XmlSerializerNamespaces();
            namespaces.Add("", NS_NFSE);
            var texto = new System.IO.StringWriter();
            using (var escritor = System.Xml.XmlWriter.Create(texto, new System.Xml.XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                new System.Xml.Serialization.XmlSerializer(resposta.GetType()).Serialize(escritor, resposta, namespaces);
            }
            return texto.ToString();
        }
    }
}
