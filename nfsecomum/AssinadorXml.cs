namespace nfsecomum
{
    public static class AssinadorXml
    {
        /// <summary>
        /// Assina cada elemento de nome local tag (XML-DSig RSA-SHA1, digest SHA1, transformações
        /// enveloped-signature e C14N, certificado no KeyInfo), referenciando o valor do seu
        /// atributo atributoId. A Signature fica logo depois do elemento assinado, no mesmo pai.
        /// reservado não é usado: todas as chamadas passam null.
        /// </summary>
        public static void AssinaXML(System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, string tag, string atributoId, object reservado, ref System.Xml.XmlDocument doc)
        {
            var elementos = new System.Collections.Generic.List<System.Xml.XmlElement>();
            foreach (System.Xml.XmlElement elemento in doc.GetElementsByTagName(tag, "*"))
                elementos.Add(elemento);

            foreach (var elemento in elementos)
            {
                var assinador = new System.Security.Cryptography.Xml.SignedXml(doc);
                assinador.SigningKey = System.Security.Cryptography.X509Certificates.RSACertificateExtensions.GetRSAPrivateKey(certificado);
                assinador.SignedInfo.SignatureMethod = System.Security.Cryptography.Xml.SignedXml.XmlDsigRSASHA1Url;
                var referencia = new System.Security.Cryptography.Xml.Reference("#" + elemento.GetAttribute(atributoId));
                referencia.DigestMethod = System.Security.Cryptography.Xml.SignedXml.XmlDsigSHA1Url;
                referencia.AddTransform(new System.Security.Cryptography.Xml.XmlDsigEnvelopedSignatureTransform());
                referencia.AddTransform(new System.Security.Cryptography.Xml.XmlDsigC14NTransform());
                assinador.AddReference(referencia);
                assinador.KeyInfo = new System.Security.Cryptography.Xml.KeyInfo();
                assinador.KeyInfo.AddClause(new System.Security.Cryptography.Xml.KeyInfoX509Data(certificado));
                assinador.ComputeSignature();
                elemento.ParentNode.InsertAfter(doc.ImportNode(assinador.GetXml(), true), elemento);
            }
        }
    }
}
