/*
 * Serialization classes for the note query. The header holds the sender and the Versao attribute,
 * followed by any number of Detalhe entries; each entry is keyed either by the note number or by
 * the RPS series and number.
 */
using System.Xml.Serialization;

namespace PedidoConsultaNFe_v02
{
    // Tipos do pedido de consulta de NFS-e da Prefeitura de São Paulo (leiaute v2), por chave do
    // RPS ou da nota.

    [XmlRoot(Namespace = "http://www.prefeitura.sp.gov.br/nfe")]
    [XmlType(Namespace = "")]
    public class PedidoConsultaNFe
    {
        public PedidoConsultaNFeCabecalho Cabecalho;
        [XmlElement("Detalhe")]
        public PedidoConsultaNFeDetalhe[] Detalhe;
    }

    public class PedidoConsultaNFeCabecalho
    {
        public tpCPFCNPJ CPFCNPJRemetente;
        [XmlAttribute]
        public long Versao;
    }

    public class PedidoConsultaNFeDetalhe
    {
        /// <summary>
        /// There is no choice identifier here, so the serializer picks ChaveNFe or ChaveRPS from
        /// the runtime type of Item. Item must therefore hold a tpChaveNFe or a tpChaveRPS, or be
        /// null to omit the key.
        /// </summary>
        [XmlElement("ChaveNFe", typeof(tpChaveNFe))]
        [XmlElement("ChaveRPS", typeof(tpChaveRPS))]
        public object Item;
    }

    public class tpChaveNFe
    {
        public long InscricaoPrestador;
        public long NumeroNFe;
        public string ChaveNotaNacional;
    }

    public class tpChaveRPS
    {
        public long InscricaoPrestador;
        public string SerieRPS;
        public long NumeroRPS;
    }

    public class tpCPFCNPJ
    {
        /// <summary>
        /// As in the other requests, ItemElementName chooses between CPF and CNPJ and defaults to
        /// CPF.
        /// </summary>
        [XmlElement("CPF")]
        [XmlElement("CNPJ")]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore]
        public ItemChoiceType ItemElementName;
    }

    public enum ItemChoiceType
    {
        CPF,
        CNPJ,
    }
}
