using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;

namespace tests
{
    // Roda uma operação como o exemplo a roda: entrada de exemplo/entrada (alterada, quando o teste
    // pede) lida com XmlSerializer, chamada ao plug-in e o pedido escrito em XML.
    static class Exemplo
    {
        public static string Executa(string operacao, Func<string, string> altera = null, X509Certificate2 certificado = null)
        {
            certificado = certificado ?? Certificado.Teste;
            string entrada = Path.Combine(AppContext.BaseDirectory, "entrada", operacao + ".xml");
            if (altera == null)
                return exemplo.Programa.Executa(operacao, entrada, certificado);
            string alterada = Path.GetTempFileName();
            try
            {
                File.WriteAllText(alterada, altera(File.ReadAllText(entrada)));
                return exemplo.Programa.Executa(operacao, alterada, certificado);
            }
            finally
            {
                File.Delete(alterada);
            }
        }

        public static XDocument Pedido(string operacao, Func<string, string> altera = null)
        {
            return XDocument.Parse(Executa(operacao, altera));
        }
    }
}
