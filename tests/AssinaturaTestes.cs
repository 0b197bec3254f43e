/*
 * Checks that the RPS signature verifies over the fixed-width text built from its fields; the text
 * order differs from the argument order, with T before N.
 */
using System;
using Xunit;

namespace tests
{
    public class AssinaturaTestes
    {
        [Fact]
        public void AssinaturaDoRpsCobreOTextoDeLarguraFixa()
        {
            byte[] assinatura = Assinatura_sao_paulo_RTC.Assinatura_sao_paulo_RTC.GeraChaveAssinatura(Certificado.Teste,
                "1234567", "A", "101", new DateTime(2026, 12, 1), "N", "T", 1000m, 50.505m, "7498", "S", "2", "12345678909");

            // Amounts go as cents in 15 digits, so 1000m is 100000 and 50.505m rounds to 5051.
            string texto = "01234567" + "A    " + "000000000101" + "20261201" + "T" + "N" + "S"
                + "000000000100000" + "000000000005051" + "07498" + "2" + "00012345678909";
            Assert.True(Certificado.Verifica(texto, assinatura));
        }
    }
}
