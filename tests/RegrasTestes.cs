/*
 * Checks the rules that the enviarlote and consultarnfse operations apply, by running them through
 * Exemplo with the input changed by string replacement. The rules cover PIS/COFINS retention, the
 * fallback for a zero final value, a required IBSCBS field and a CNPJ that must keep paths inside
 * lotes.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace tests
{
    // As regras e os caminhos de erro em que as operações se apoiam.
    public class RegrasTestes
    {
        [Fact]
        public void RetencaoDePisCofinsVaiSomadaNaCsll()
        {
            XElement retido = Exemplo.Pedido("enviarlote").Root.Element("RPS");
            XElement naoRetido = Exemplo.Pedido("enviarlote", e => e.Replace("<tpRetPisCofins>1<", "<tpRetPisCofins>2<")).Root.Element("RPS");
            string[] campos = { "ValorPIS", "ValorCOFINS", "ValorCSLL" };
            // With retention 1, PIS and COFINS go as 0 and their sum is added to CSLL: 6.50 +
            // 30.00 + 10.00 = 46.50.
            Assert.Equal(new[] { "0", "0", "46.50" }, campos.Select(c => (string)retido.Element(c)));
            Assert.Equal(new[] { "6.50", "30.00", "10.00" }, campos.Select(c => (string)naoRetido.Element(c)));
            // Cada RPS do lote segue o seu próprio tpRetPisCofins.
            XElement[] misto = Exemplo.Pedido("enviarlote", e => new Regex("<tpRetPisCofins>1<").Replace(e, "<tpRetPisCofins>2<", 1, e.LastIndexOf("<tpRetPisCofins>"))).Root.Elements("RPS").ToArray();
            Assert.Equal(new[] { "0", "0", "46.50" }, campos.Select(c => (string)misto[0].Element(c)));
            // The second RPS keeps its own three values separate.
            Assert.Equal(new[] { "1.63", "7.50", "2.50" }, campos.Select(c => (string)misto[1].Element(c)));
        }

        [Fact]
        public void ValorFinalCobradoZeroUsaValorServicos()
        {
            XElement[] rps = Exemplo.Pedido("enviarlote").Root.Elements("RPS").ToArray();
            Assert.Equal("980.00", (string)rps[0].Element("ValorFinalCobrado"));
            // The 250.00 here matches the 25000 cents of services in the second RPS signed text.
            Assert.Equal("250.00", (string)rps[1].Element("ValorFinalCobrado"));
        }

        [Fact]
        public void GrupoIbsCbsSemFinNFSeERecusado()
        {
            ArgumentException erro = Assert.Throws<ArgumentException>(() => Exemplo.Executa("enviarlote", e => e.Replace("<finNFSe>0</finNFSe>", "")));
            Assert.Equal("O campo 'finNFSe' do grupo IBSCBS é obrigatório e não foi informado no XML.", erro.Message);
        }

        [Fact]
        public void CpfCnpjComCaminhoRelativoNaoSaiDeLotes()
        {
            // A CNPJ of ../fora would resolve to a path outside lotes, so the operation throws
            // ArgumentException.
            ArgumentException erro = Assert.Throws<ArgumentException>(() => Exemplo.Executa("consultarnfse", e => e.Replace("<CNPJ>11222333000181", "<CNPJ>../fora")));
            Assert.Contains("fora da pasta 'lotes'", erro.Message);
        }
    }
}
