namespace nfsecomum
{
    public static class ValidadorXml
    {
        /// <summary>
        /// Valida doc contra o schema arquivoXsd (namespace ns) da pasta do programa. Qualquer
        /// erro lança uma exceção com a lista de todos os erros encontrados.
        /// </summary>
        public static void ValidaXML(string ns, string arquivoXsd, System.Xml.XmlDocument doc)
        {
            doc.Schemas = new System.Xml.Schema.XmlSchemaSet();
            doc.Schemas.Add(ns, System.IO.Path.Combine(System.AppContext.BaseDirectory, arquivoXsd));
            var erros = new System.Text.StringBuilder();
            doc.Validate((sender, e) => erros.AppendLine(e.Message));
            if (erros.Length > 0)
                throw new System.Xml.Schema.XmlSchemaValidationException("XML inválido pelo schema " + arquivoXsd + ":" + System.Environment.NewLine + erros);
        }
    }
}
