/*
 * Runs each plug-in operation through Exemplo, which passes an input XML file and the test
 * certificate to the example program, and checks the returned text or request XML. Signatures are
 * checked with Certificado.Verifica against the expected fixed-width text. Variations are made by
 * string replacement on the input before the run. The consultation and cancellation tests first
 * write a key file under lotes/11222333000181, and the request must carry that file's content.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace tests
{
    // Um teste por operação do plug-in, pelo caminho do exemplo.
    public class JobsTestes
    {
        /// <summary>
        /// Only the root name is qualified with this namespace, because child elements are looked
        /// up by unqualified names.
        /// </summary>
        private static readonly XNamespace Sp = "http://www.prefeitura.sp.gov.br/nfe";

        [Fact]
        public void Versao()
        {
            Assert.Equal("6", Exemplo.Executa("versao"));
        }

        [Fact]
        public void Urls()
        {
            string url = "https://nfews.prefeitura.sp.gov.br/lotenfe.asmx?WSDL";
            // Production and homologation share one URL and are joined by the platform newline.
            Assert.Equal("producao: " + url + Environment.NewLine + "homologacao: " + url, Exemplo.Executa("urls"));
        }

        [Fact]
        public void EnviarLote()
        {
            XDocument pedido = Exemplo.Pedido("enviarlote");
            Assert.Equal(Sp + "PedidoEnvioLoteRPS", pedido.Root.Name);
            Assert.Equal("2", (string)pedido.Root.Element("Cabecalho").Element("QtdRPS"));
            XElement[] rps = pedido.Root.Elements("RPS").ToArray();
            Assert.Equal(new[] { "101", "102" }, rps.Select(r => (string)r.Element("ChaveRPS").Element("NumeroRPS")));
            // Cada RPS leva a inscrição estadual do seu ComplementoRps e é assinado sobre o seu tomador.
            Assert.Equal("2233445566", (string)rps[1].Element("InscricaoEstadualTomador"));
            // The expected text for the second RPS has number 102, date 20261202, 25000 cents of
            // services, no deductions and the tomador's document padded to 14 digits.
            Assert.True(Certificado.Verifica("12345678A    00000000010220261202TNS00000000002500000000000000000007498200012345678909",
                Convert.FromBase64String((string)rps[1].Element("Assinatura"))));
            // Descendants finds every vlrReeRepRes under the first RPS in document order, so the
            // order of the two values is checked as well.
            Assert.Equal(new[] { "120.00", "80.00" }, rps[0].Descendants("vlrReeRepRes").Select(v => (string)v));
            // As deduções assinadas vão também no pedido.
            Assert.Equal("50.00", (string)rps[0].Element("ValorDeducoes"));
            // Sem assinatura, não sai pedido.
            Assert.ThrowsAny<Exception>(() => Exemplo.Executa("enviarlote", null, Certificado.SemChave));
        }

        [Fact]
        public void EnviarRps()
        {
            XElement rps = Exemplo.Pedido("enviarrps").Root.Element("RPS");
            Assert.Equal("7498", (string)rps.Element("CodigoServico"));
            Assert.Equal("50.00", (string)rps.Element("ValorDeducoes"));
            // The deductions of 50.00 appear in the signed text as 5000 cents, right after 100000
            // cents of services.
            Assert.True(Certificado.Verifica("12345678A    00000000010120261201TNN00000000010000000000000000500007498144555666000199",
                Convert.FromBase64String((string)rps.Element("Assinatura"))));
            // Each documentos group is identified by its first child element, so the order of the
            // groups is checked too.
            Assert.Equal(new[] { "dFeNacional", "docOutro" },
                rps.Descendants("documentos").Select(d => d.Elements().First().Name.LocalName));
            // ISS retido vai como retido, e a assinatura cobre o CodigoServico enviado.
            XElement retido = Exemplo.Pedido("enviarrps", e => e.Replace("<IssRetido>2<", "<IssRetido>1<").Replace("<ItemListaServico>07498<", "<ItemListaServico>1401<")).Root.Element("RPS");
            Assert.Equal("true", (string)retido.Element("ISSRetido"));
            // Compared with the text above, only the third flag changes, from N to S.
            Assert.True(Certificado.Verifica("12345678A    00000000010120261201TNS00000000010000000000000000500007498144555666000199",
                Convert.FromBase64String((string)retido.Element("Assinatura"))));
            // A certificate without a private key makes the operation throw instead of returning a
            // request.
            Assert.ThrowsAny<Exception>(() => Exemplo.Executa("enviarrps", null, Certificado.SemChave));
        }

        [Fact]
        public void ConsultarLote()
        {
            XElement cabecalho = Exemplo.Pedido("consultarlote").Root.Element("Cabecalho");
            Assert.Equal("4567", (string)cabecalho.Element("NumeroLote"));
            Assert.Equal("11222333000181", (string)cabecalho.Element("CPFCNPJRemetente").Element("CNPJ"));
        }

        [Fact]
        public void ConsultarNfsePorRps()
        {
            XElement chave = Exemplo.Pedido("consultarnfserps").Root.Element("Detalhe").Element("ChaveRPS");
            // The three ChaveRPS children are compared in document order.
            Assert.Equal(new[] { "12345678", "A", "101" }, chave.Elements().Select(e => (string)e));
        }

        [Fact]
        public void ConsultarNfsePorNumero()
        {
            // The file must exist before the run, because its content becomes ChaveNotaNacional in
            // the request.
            GravaChaveDaNota("CHAVE-CONSULTA");
            XElement chave = Exemplo.Pedido("consultarnfse").Root.Element("Detalhe").Element("ChaveNFe");
            Assert.Equal("56", (string)chave.Element("NumeroNFe"));
            Assert.Equal("CHAVE-CONSULTA", (string)chave.Element("ChaveNotaNacional"));
        }

        [Fact]
        public void Cancelar()
        {
            GravaChaveDaNota("CHAVE-CANCELAMENTO");
            XElement detalhe = Exemplo.Pedido("cancelar").Root.Element("Detalhe");
            Assert.Equal("CHAVE-CANCELAMENTO", (string)detalhe.Element("ChaveNFe").Element("ChaveNotaNacional"));
            // The cancellation text is the inscription 12345678 followed by note number 56 padded
            // to 12 digits.
            Assert.True(Certificado.Verifica("12345678000000000056", Convert.FromBase64String((string)detalhe.Element("AssinaturaCancelamento"))));
        }

        [Fact]
        public void TpRetPisCofinsVazioDevolveErroE99()
        {
            // An empty tpRetPisCofins makes the operation return the plug-in's E99 error text
            // instead of a request.
            string resposta = Exemplo.Executa("enviarlote", e => e.Replace("<tpRetPisCofins>1</tpRetPisCofins>", "<tpRetPisCofins></tpRetPisCofins>"));
            Assert.Equal(plugins.plugin_saopaulo_rtc.RetornoErrotpRetPisCofins(), resposta);
            // Basta faltar no segundo RPS.
            resposta = Exemplo.Executa("enviarlote", e => new Regex("<tpRetPisCofins>1<").Replace(e, "<tpRetPisCofins><", 1, e.LastIndexOf("<tpRetPisCofins>")));
            Assert.Equal(plugins.plugin_saopaulo_rtc.RetornoErrotpRetPisCofins(), resposta);
        }

        private static void GravaChaveDaNota(string chave)
        {
            // The path is relative to the working directory, and the file is overwritten on each
            // call, so each test writes its own key first.
            Directory.CreateDirectory(Path.Combine("lotes", "11222333000181"));
            File.WriteAllText(Path.Combine("lotes", "11222333000181", "NFSE-56.txt"), chave);
        }
    }
}
