/*
 * Classes that XmlSerializer writes as the cancellation request. The output is a header naming the
 * sender, followed by one Detalhe element per note, and each Detalhe holds the note key and the
 * cancellation signature bytes.
 */
using System.Xml.Serialization;

namespace PedidoCancelamentoNFe_v02
{
    // Tipos do pedido de cancelamento de NFS-e da Prefeitura de São Paulo (leiaute v2).

    [XmlRoot(Namespace = "http://www.prefeitura.sp.gov.br/nfe")]
    [XmlType(Namespace = "")]
    public class PedidoCancelamentoNFe
    {
        public PedidoCancelamentoNFeCabecalho Cabecalho;
        /// <summary>
        /// Each entry becomes its own Detalhe element directly under the root, with no wrapping
        /// list element. A null array writes no Detalhe at all.
        /// </summary>
        [XmlElement("Detalhe")]
        public PedidoCancelamentoNFeDetalhe[] Detalhe;
    }

    public class PedidoCancelamentoNFeCabecalho
    {
        public tpCPFCNPJ CPFCNPJRemetente;
        public bool transacao;
        [XmlAttribute]
        public long Versao;
    }

    public class PedidoCancelamentoNFeDetalhe
    {
        public tpChaveNFe ChaveNFe;
        /// <summary>
        /// The signature bytes are written as base64 text inside AssinaturaCancelamento.
        /// </summary>
        [XmlElement(DataType = "base64Binary")]
        public byte[] AssinaturaCancelamento;
    }

    public class tpChaveNFe
    {
        public long InscricaoPrestador;
        public long NumeroNFe;
        public string ChaveNotaNacional;
    }

    public class tpCPFCNPJ
    {
        /// <summary>
        /// ItemElementName decides whether Item is written as CPF or CNPJ; the digits in Item are
        /// never inspected. Left unset, it is CPF, the first enum member.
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
