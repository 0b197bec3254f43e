/*
 * Serialization classes for the batch query. The request is only a header holding the sender's CPF
 * or CNPJ, the batch number and the Versao attribute.
 */
using System.Xml.Serialization;

namespace PedidoConsultaLote_v02
{
    // Tipos do pedido de consulta de lote da Prefeitura de São Paulo (leiaute v2).

    [XmlRoot(Namespace = "http://www.prefeitura.sp.gov.br/nfe")]
    [XmlType(Namespace = "")]
    public class PedidoConsultaLote
    {
        public PedidoConsultaLoteCabecalho Cabecalho;
    }

    public class PedidoConsultaLoteCabecalho
    {
        public tpCPFCNPJ CPFCNPJRemetente;
        public long NumeroLote;
        [XmlAttribute]
        public long Versao;
    }

    public class tpCPFCNPJ
    {
        /// <summary>
        /// The element name comes from ItemElementName, whose default is CPF, so a CNPJ sender must
        /// set it to CNPJ explicitly.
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
