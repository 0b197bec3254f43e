/*
 * Serialization classes for the batch send request. The header carries the sender, the transaction
 * flag, the date range, the RPS count and the version, and it is followed by the RPS elements.
 * Each RPS carries its signature, key, values, taker data and the IBSCBS group. Optional
 * value-type members are paired with an XmlIgnore bool ending in Specified, and XmlSerializer
 * consults it before writing that element. While the flag is false, the element is left out
 * whatever its value.
 */
using System;
using System.Xml.Serialization;

namespace PedidoEnvioLoteRPS_v02
{
    // Tipos do pedido de envio de lote de RPS da Prefeitura de São Paulo (leiaute v2), só com os
    // membros que o plug-in preenche. O elemento raiz fica no namespace da prefeitura e os filhos
    // sem namespace (XmlType vazio na raiz).

    [XmlRoot(Namespace = "http://www.prefeitura.sp.gov.br/nfe")]
    [XmlType(Namespace = "")]
    public class PedidoEnvioLoteRPS
    {
        public PedidoEnvioLoteRPSCabecalho Cabecalho;
        /// <summary>
        /// RPS entries are repeated directly under the root with no wrapper element.
        /// </summary>
        [XmlElement("RPS")]
        public tpRPS[] RPS;
    }

    public class PedidoEnvioLoteRPSCabecalho
    {
        public tpCPFCNPJ CPFCNPJRemetente;
        public bool transacao;
        /// <summary>
        /// DataType date writes only the calendar date, so the time of day in dtInicio and dtFim is
        /// dropped.
        /// </summary>
        [XmlElement(DataType = "date")]
        public DateTime dtInicio;
        [XmlElement(DataType = "date")]
        public DateTime dtFim;
        /// <summary>
        /// QtdRPS is a plain field set separately from the RPS array, and nothing in these classes
        /// keeps the two in step.
        /// </summary>
        public long QtdRPS;
        [XmlAttribute]
        public long Versao;
    }

    public class tpCPFCNPJ
    {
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

    /// <summary>
    /// XmlSerializer writes members in declaration order, so moving a field here changes the
    /// element order in the output.
    /// </summary>
    public class tpRPS
    {
        /// <summary>
        /// The signature bytes are written as base64 text.
        /// </summary>
        [XmlElement(DataType = "base64Binary")]
        public byte[] Assinatura;
        public tpChaveRPS ChaveRPS;
        public tpTipoRPS TipoRPS;
        [XmlElement(DataType = "date")]
        public DateTime DataEmissao;
        /// <summary>
        /// tpStatusNFe and tpTipoRPS each have one member, so StatusRPS is always written as N and
        /// TipoRPS as RPS.
        /// </summary>
        public tpStatusNFe StatusRPS;
        public string TributacaoRPS;
        public decimal ValorDeducoes;
        public decimal ValorPIS;
        public decimal ValorCOFINS;
        public decimal ValorINSS;
        public decimal ValorIR;
        public decimal ValorCSLL;
        public int CodigoServico;
        public decimal AliquotaServicos;
        public bool ISSRetido;
        public tpCPFCNPJNIF CPFCNPJTomador;
        public long InscricaoMunicipalTomador;
        /// <summary>
        /// When this flag is false, InscricaoMunicipalTomador is omitted even if it holds a nonzero
        /// number. The same rule applies to each later Specified pair.
        /// </summary>
        [XmlIgnore]
        public bool InscricaoMunicipalTomadorSpecified;
        public long InscricaoEstadualTomador;
        [XmlIgnore]
        public bool InscricaoEstadualTomadorSpecified;
        public string RazaoSocialTomador;
        public tpEndereco EnderecoTomador;
        public string EmailTomador;
        public string Discriminacao;
        public decimal ValorCargaTributaria;
        [XmlIgnore]
        public bool ValorCargaTributariaSpecified;
        public decimal PercentualCargaTributaria;
        [XmlIgnore]
        public bool PercentualCargaTributariaSpecified;
        public long NumeroEncapsulamento;
        [XmlIgnore]
        public bool NumeroEncapsulamentoSpecified;
        /// <summary>
        /// The single decimal in Item is written under the name held in ItemElementName. Unset, the
        /// name is ValorFinalCobrado; for example, Item = 150.00 with the default writes a
        /// ValorFinalCobrado element with that value.
        /// </summary>
        [XmlElement("ValorFinalCobrado", typeof(decimal))]
        [XmlElement("ValorInicialCobrado", typeof(decimal))]
        [XmlChoiceIdentifier("ItemElementName")]
        public decimal Item;
        [XmlIgnore]
        public ItemChoiceType2 ItemElementName;
        public decimal ValorIPI;
        /// <summary>
        /// Members without a Specified partner, such as this one, cLocPrestacao and the IBSCBS
        /// integers, are always written, as 0 when never assigned.
        /// </summary>
        public int ExigibilidadeSuspensa;
        public string NBS;
        public int cLocPrestacao;
        public tpIBSCBS IBSCBS;
    }

    public class tpChaveRPS
    {
        public long InscricaoPrestador;
        public string SerieRPS;
        public long NumeroRPS;
    }

    public enum tpTipoRPS
    {
        RPS,
    }

    public enum tpStatusNFe
    {
        N,
    }

    public class tpCPFCNPJNIF
    {
        [XmlElement("CPF")]
        [XmlElement("CNPJ")]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore]
        public ItemChoiceType1 ItemElementName;
    }

    public enum ItemChoiceType1
    {
        CPF,
        CNPJ,
    }

    public enum ItemChoiceType2
    {
        ValorFinalCobrado,
        ValorInicialCobrado,
    }

    public class tpEndereco
    {
        public string TipoLogradouro;
        public string Logradouro;
        public string NumeroEndereco;
        public string ComplementoEndereco;
        public string Bairro;
        /// <summary>
        /// Cidade and CEP are ints, so their elements appear only when CidadeSpecified and
        /// CEPSpecified are true.
        /// </summary>
        public int Cidade;
        [XmlIgnore]
        public bool CidadeSpecified;
        public string UF;
        public int CEP;
        [XmlIgnore]
        public bool CEPSpecified;
    }

    public class tpIBSCBS
    {
        public int finNFSe;
        public int indFinal;
        public string cIndOp;
        public int tpOper;
        /// <summary>
        /// tpOper is the only optional integer in the IBSCBS group; finNFSe, indFinal and indDest
        /// have no flag and are always emitted.
        /// </summary>
        [XmlIgnore]
        public bool tpOperSpecified;
        /// <summary>
        /// The strings go inside a gRefNFSe wrapper, one refNFSe element each, and a null array
        /// leaves out the wrapper too.
        /// </summary>
        [XmlArrayItem("refNFSe", IsNullable = false)]
        public string[] gRefNFSe;
        public int indDest;
        public tpInformacoesPessoa dest;
        public tpValores valores;
    }

    public class tpInformacoesPessoa
    {
        /// <summary>
        /// Identification here uses four separate string members rather than a choice.
        /// XmlSerializer skips null strings, so filling only one of them writes only that element.
        /// </summary>
        public string CPF;
        public string CNPJ;
        public string NIF;
        public string NaoNIF;
        public string xNome;
        public tpEnderecoIBSCBS end;
        public string email;
    }

    public class tpEnderecoIBSCBS
    {
        /// <summary>
        /// The element name, endExt or endNac, is chosen by the runtime type of Item, and it
        /// precedes the street fields in the output.
        /// </summary>
        [XmlElement("endExt", typeof(tpEnderecoExterior))]
        [XmlElement("endNac", typeof(tpEnderecoNacional))]
        public object Item;
        public string xLgr;
        public string nro;
        public string xCpl;
        public string xBairro;
    }

    public class tpEnderecoExterior
    {
        public string cPais;
        public string cEndPost;
        public string xCidade;
        public string xEstProvReg;
    }

    public class tpEnderecoNacional
    {
        public int cMun;
        public string CEP;
    }

    public class tpValores
    {
        /// <summary>
        /// gReeRepRes becomes a wrapper with one documentos element per entry.
        /// </summary>
        [XmlArrayItem("documentos", IsNullable = false)]
        public tpDocumento[] gReeRepRes;
        public tpTrib trib;
    }

    public class tpTrib
    {
        public tpGIBSCBS gIBSCBS;
    }

    public class tpGIBSCBS
    {
        public string cClassTrib;
        public tpGTribRegular gTribRegular;
    }

    public class tpGTribRegular
    {
        public string cClassTribReg;
    }

    public class tpDocumento
    {
        /// <summary>
        /// The document kind comes from the runtime type of Item, which must be one of the three
        /// listed classes.
        /// </summary>
        [XmlElement("dFeNacional", typeof(tpDFeNacional))]
        [XmlElement("docFiscalOutro", typeof(tpDocFiscalOutro))]
        [XmlElement("docOutro", typeof(tpDocOutro))]
        public object Item;
        public tpFornecedor fornec;
        /// <summary>
        /// Both document dates are written as dates only; a DateTime left unassigned still produces
        /// an element, holding DateTime.MinValue's date.
        /// </summary>
        [XmlElement(DataType = "date")]
        public DateTime dtEmiDoc;
        [XmlElement(DataType = "date")]
        public DateTime dtCompDoc;
        public int tpReeRepRes;
        public string xTpReeRepRes;
        public decimal vlrReeRepRes;
    }

    public class tpFornecedor
    {
        public string CPF;
        public string CNPJ;
        public string NIF;
        public string NaoNIF;
        public string xNome;
    }

    public class tpDFeNacional
    {
        public int tipoChaveDFe;
        public string xTipoChaveDFe;
        public string chaveDFe;
    }

    public class tpDocFiscalOutro
    {
        public int cMunDocFiscal;
        public string nDocFiscal;
        public string xDocFiscal;
    }

    public class tpDocOutro
    {
        public string nDoc;
        public string xDoc;
    }
}
