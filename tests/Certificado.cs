using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace tests
{
    // Certificado RSA autoassinado que os testes fazem para si, e a verificação de uma assinatura
    // com a chave pública dele.
    static class Certificado
    {
        public static readonly X509Certificate2 Teste = new CertificateRequest("CN=teste", RSA.Create(2048),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));

        // O mesmo certificado sem a chave privada: não assina.
        public static readonly X509Certificate2 SemChave = X509CertificateLoader.LoadCertificate(Teste.RawData);

        public static bool Verifica(string texto, byte[] assinatura)
        {
            return Teste.GetRSAPublicKey().VerifyData(Encoding.ASCII.GetBytes(texto), assinatura, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
        }
    }
}
