using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Assinatura_sao_paulo_RTC
{
    /// <summary>
    /// Assinaturas que a Prefeitura de São Paulo pede no RPS e no cancelamento: um texto ASCII de
    /// campos de largura fixa, assinado em RSA-SHA1 (PKCS#1 v1.5) com a chave privada do
    /// certificado da empresa.
    /// </summary>
    public static class Assinatura_sao_paulo_RTC
    {
        /// <summary>
        /// Texto do RPS: inscrição (8), série (5), número (12), data (yyyyMMdd), tributação (1),
        /// situação (1), ISS retido (1), valor dos serviços e das deduções (15 cada, em
        /// centavos), código do serviço (5), indicador do tomador (1) e CPF/CNPJ do tomador (14).
        /// </summary>
        public static byte[] GeraChaveAssinatura(X509Certificate2 certificado, string inscricaoPrestador, string serie,
            string numero, DateTime dataEmissao, string situacao, string tributacao, decimal valorServicos,
            decimal valorDeducoes, string codigoServico, string issRetido, string indicadorCpfCnpjTomador,
            string cpfCnpjTomador)
        {
            string texto = inscricaoPrestador.PadLeft(8, '0')
                + serie.PadRight(5, ' ')
                + numero.PadLeft(12, '0')
                + dataEmissao.ToString("yyyyMMdd", CultureInfo.InvariantCulture)
                + tributacao
                + situacao
                + issRetido
                + Centavos(valorServicos)
                + Centavos(valorDeducoes)
                + codigoServico.PadLeft(5, '0')
                + indicadorCpfCnpjTomador
                + cpfCnpjTomador.PadLeft(14, '0');
            return Assina(certificado, texto);
        }

        /// <summary>
        /// Texto do cancelamento: inscrição do prestador (8) e número da NFS-e (12).
        /// </summary>
        public static byte[] GeraChaveAssinaturaCancelamento(X509Certificate2 certificado, string inscricaoPrestador, string numeroNfse)
        {
            return Assina(certificado, inscricaoPrestador.PadLeft(8, '0') + numeroNfse.PadLeft(12, '0'));
        }

        private static string Centavos(decimal valor)
        {
            return ((long)Math.Round(valor * 100, MidpointRounding.AwayFromZero)).ToString("D15", CultureInfo.InvariantCulture);
        }

        private static byte[] Assina(X509Certificate2 certificado, string texto)
        {
            using (RSA chave = certificado.GetRSAPrivateKey())
            {
                return chave.SignData(Encoding.ASCII.GetBytes(texto), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
            }
        }
    }
}
