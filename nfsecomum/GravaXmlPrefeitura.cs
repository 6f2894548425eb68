/*
 * Writes an answer text to a file named from the note number plus -consulta.xml or
 * -cancelamento.xml. For cnpj 123 and note 45, a query goes to XmlPrefeitura/123/45-consulta.xml.
 */
namespace nfsecomum
{
    /// <summary>
    /// Guarda o XML devolvido pela prefeitura em XmlPrefeitura/&lt;cnpj&gt;/ na pasta corrente.
    /// </summary>
    public static class GravaXmlPrefeitura
    {
        public static void GravaXmlPrefeituraConsulta(string cnpj, string numeroNota, string xml)
        {
            Grava(cnpj, numeroNota + "-consulta.xml", xml);
        }

        public static void GravaXmlPrefeituraCancelamento(string cnpj, string numeroNota, string xml)
        {
            Grava(cnpj, numeroNota + "-cancelamento.xml", xml);
        }

        private static void Grava(string cnpj, string arquivo, string xml)
        {
            var pasta = System.IO.Path.Combine("XmlPrefeitura", cnpj);
            // CreateDirectory does nothing when the folder exists. WriteAllText replaces any
            // earlier file of the same name.
            System.IO.Directory.CreateDirectory(pasta);
            System.IO.File.WriteAllText(System.IO.Path.Combine(pasta, arquivo), xml);
        }
    }
}
