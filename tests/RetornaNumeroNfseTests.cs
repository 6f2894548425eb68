/*
 * Checks that retornaNumeroNfse turns the 12-digit 202600000123 into 123, strips leading zeros
 * from shorter input and maps an empty string to 0.
 */
using Xunit;

namespace plugin_tiplan_rio.tests
{
    public class RetornaNumeroNfseTests
    {
        [Theory]
        [InlineData("202600000123", "123")]
        [InlineData("000045", "45")]
        [InlineData("", "0")]
        public void NumeroNacionalViraNumeroDaPrefeitura(string numeroNacional, string esperado)
        {
            Assert.Equal(esperado, new plugins.plugin_tiplan_rio().retornaNumeroNfse(numeroNacional));
        }
    }
}
