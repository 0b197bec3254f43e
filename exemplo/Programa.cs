// Exemplo: faz o papel do programa hospedeiro que carrega os plug-ins (que não está neste
// repositório), e só isso: lê a entrada no leiaute comum, chama o plug-in e escreve o pedido
// de São Paulo na saída padrão.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;
using plugins;

namespace exemplo
{
    public static class Programa
    {
        /// <summary>
        /// Exit codes are 2 when no operation is given, 1 when any step throws, and 0 after the
        /// result is printed. A throwing step can be loading the certificate, reading the input,
        /// converting or serializing.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("uso: OPERAÇÃO [ENTRADA.xml] [CERTIFICADO.pfx SENHA]");
                Console.Error.WriteLine("operações: versao, urls, enviarlote, enviarrps, consultarlote, consultarnfserps, consultarnfse, cancelar");
                return 2;
            }
            try
            {
                // The certificate is loaded only when both a path and a password are given, which
                // means four or more arguments. With three arguments the path is ignored and null
                // is passed on.
                X509Certificate2 certificado = args.Length > 3 ? X509CertificateLoader.LoadPkcs12FromFile(args[2], args[3]) : null;
                // versao and urls ignore the input path. Every other operation hands it to Le,
                // where a missing path throws and Main returns 1.
                Console.WriteLine(Executa(args[0], args.Length > 1 ? args[1] : null, certificado));
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("erro: " + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Executa uma operação do plug-in e devolve o texto que o hospedeiro enviaria: o pedido
        /// de São Paulo em XML ou, quando tpRetPisCofins falta, a resposta de erro.
        /// </summary>
        public static string Executa(string operacao, string entrada, X509Certificate2 certificado)
        {
            // A new plug-in is created on every call. Version and URLs go through the
            // IPluginSolucao contract, while the conversions are called on the concrete class.
            plugin_saopaulo_rtc plugin = new plugin_saopaulo_rtc();
            IPluginSolucao solucao = plugin;
            switch (operacao)
            {
                case "versao":
                    string versao = "";
                    solucao.Versao(ref versao);
                    return versao;
                case "urls":
                    string producao = "", homologacao = "";
                    solucao.RetornaURLs(ref producao, ref homologacao);
                    return "producao: " + producao + Environment.NewLine + "homologacao: " + homologacao;
                case "enviarlote":
                case "enviarrps":
                    BeltaroEnviarLoteRpsEnvio envio = Le<BeltaroEnviarLoteRpsEnvio>(entrada);
                    string resposta = "";
                    // The check runs before either conversion. When it returns false, the text it
                    // left in resposta is printed in place of a request and nothing is converted.
                    if (!plugin_saopaulo_rtc.ValidaCampotpRetPisCofins(envio, ref resposta))
                        return resposta;
                    return operacao == "enviarlote" ? Escreve(plugin.ConverteEnviarLoteRpsEnvio(envio, certificado))
                        : Escreve(plugin.ConverteEnviarRpsEnvio(envio, certificado));
                case "consultarlote":
                    return Escreve(plugin.ConverteConsultarLoteRpsEnvio(Le<BeltaroConsultarLoteRpsEnvio>(entrada)));
                case "consultarnfserps":
                    return Escreve(plugin.ConverteConsultarNfseRpsEnvio(Le<BeltaroConsultarNfseRpsEnvio>(entrada)));
                case "consultarnfse":
                    return Escreve(plugin.ConverteConsultarNfseEnvio(Le<BeltaroConsultarNfseEnvio>(entrada)));
                case "cancelar":
                    return Escreve(plugin.ConverteCancelarNfseEnvio(Le<BeltaroCancelarNfseEnvio>(entrada), certificado));
                default:
                    // The operation name must match exactly, case included, or this throws; Main
                    // then prints the message and returns 1.
                    throw new ArgumentException("operação desconhecida: " + operacao);
            }
        }

        /// <summary>
        /// Le reads the whole file into T; a root element that does not match T makes XmlSerializer
        /// throw InvalidOperationException.
        /// </summary>
        private static T Le<T>(string arquivo)
        {
            using (StreamReader leitor = new StreamReader(arquivo))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
            }
        }

        private static string Escreve(object pedido)
        {
            StringWriter texto = new StringWriter();
            XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
            // Mapping the empty prefix to the empty namespace keeps the serializer from adding its
            // default xsi and xsd declarations to the root.
            namespaces.Add("", "");
            using (XmlWriter escritor = XmlWriter.Create(texto, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true }))
            {
                // Serializing by the runtime type of pedido lets this one helper write every
                // request class.
                new XmlSerializer(pedido.GetType()).Serialize(escritor, pedido, namespaces);
            }
            // texto is read only after the using block disposes the XmlWriter, because disposing
            // flushes its buffered output.
            return texto.ToString();
        }
    }
}
