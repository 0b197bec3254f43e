/*
 * Classes that XmlSerializer fills from the input file. Each root type ending in Envio is what
 * Le<T> in the example program is given, and its single member is the inner message; the batch
 * wrapper also carries ComplementoRps elements beside that message. Choice members are read by
 * element name, and the serializer records which name it met in the paired ItemElementName.
 * Several fields are typed differently from their São Paulo counterparts, as strings here and ints
 * or dates there, so values need converting rather than copying.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace nfsetipos
{
    // Leiaute comum (base ABRASF) que o sistema da concessionária envia, sem namespace XML.
    // Os elementos têm os nomes dos membros.

    public class BeltaroEnviarLoteRpsEnvio
    {
        /// <summary>
        /// The inner batch message is read from an EnviarLoteRpsEnvio element under the root.
        /// </summary>
        public EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
        /// <summary>
        /// ComplementoRps entries are repeated directly under the root, outside the RPS list.
        /// </summary>
        [XmlElement("ComplementoRps")]
        public tcComplementoRps[] ComplementoRps;
    }

    public class tcComplementoRps
    {
        public string InscricaoEstadualTomador;
    }

    public class EnviarLoteRpsEnvio
    {
        public tcLoteRps LoteRps;
    }

    public class tcLoteRps
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        /// <summary>
        /// ListaRps is a wrapper element whose Rps children fill this array.
        /// </summary>
        [XmlArrayItem("Rps", IsNullable = false)]
        public tcDeclaracaoPrestacaoServico[] ListaRps;
    }

    public class tcCpfCnpj
    {
        /// <summary>
        /// Here the enum lists CNPJ first, while the São Paulo types list CPF first. The names
        /// match but the numeric values do not, so a cast between the two enums would swap them.
        /// </summary>
        [XmlElement("CNPJ")]
        [XmlElement("CPF")]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore]
        public ItemChoiceType ItemElementName;
    }

    public enum ItemChoiceType
    {
        CNPJ,
        CPF,
    }

    public class tcDeclaracaoPrestacaoServico
    {
        public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
    }

    public class tcInfDeclaracaoPrestacaoServico
    {
        public tcInfRps Rps;
        public tcDadosServico Servico;
        public tcIdentificacaoPrestador Prestador;
        public tcDadosTomador Tomador;
        public tcIBSCBS IBSCBS;
    }

    public class tcInfRps
    {
        public tcIdentificacaoRps IdentificacaoRps;
        /// <summary>
        /// DataEmissao is read as a date, with no time part expected in the input.
        /// </summary>
        [XmlElement(DataType = "date")]
        public DateTime DataEmissao;
    }

    public class tcIdentificacaoRps
    {
        public string Numero;
        public string Serie;
    }

    public class tcDadosServico
    {
        public tcValoresDeclaracaoServico Valores;
        /// <summary>
        /// IssRetido is read as a signed byte, and a missing element leaves it 0.
        /// </summary>
        public sbyte IssRetido;
        public string ItemListaServico;
        public string CodigoAtividade;
        public string CodigoNbs;
        public string Discriminacao;
        public int CodigoMunicipio;
        /// <summary>
        /// ValorFinalCobrado is a plain decimal here, while the output carries it through a choice
        /// element.
        /// </summary>
        public decimal ValorFinalCobrado;
        /// <summary>
        /// The example program checks this field with ValidaCampotpRetPisCofins before either send
        /// conversion. If the element is absent, the field stays null.
        /// </summary>
        public string tpRetPisCofins;
    }

    public class tcValoresDeclaracaoServico
    {
        public decimal ValorServicos;
        public decimal ValorDeducoes;
        public decimal ValorPis;
        public decimal ValorCofins;
        public decimal ValorInss;
        public decimal ValorIr;
        public decimal ValorCsll;
        public decimal Aliquota;
    }

    public class tcIdentificacaoPrestador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    public class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public class tcEndereco
    {
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        public int CodigoMunicipio;
        public string Uf;
        /// <summary>
        /// Cep is parsed as an int, so a postal code with leading zeros loses them.
        /// </summary>
        public int Cep;
    }

    public class tcContato
    {
        public string Email;
    }

    // Grupo IBSCBS (reforma tributária)

    public class tcIBSCBS
    {
        /// <summary>
        /// finNFSe and indFinal are strings here, while the output types hold them as ints.
        /// </summary>
        public string finNFSe;
        public string indFinal;
        public string cIndOp;
        /// <summary>
        /// indDest and tpOper read as 0 when their elements are absent.
        /// </summary>
        public int indDest;
        public int tpOper;
        public tcGRefNFSe gRefNFSe;
        public tcInformacoesPessoa dest;
        public tcValoresIBSCBS valores;
    }

    public class tcGRefNFSe
    {
        /// <summary>
        /// The refNFSe elements repeat directly inside gRefNFSe and are collected into this list.
        /// </summary>
        [XmlElement("refNFSe")]
        public List<string> refNFSe;
    }

    // Destinatário do grupo IBSCBS e fornecedor de um documento de gReeRepRes.
    public class tcInformacoesPessoa
    {
        /// <summary>
        /// Exactly one of CNPJ, CPF, NIF or NaoNIF is expected, and ItemElementName records which
        /// one was read. The output uses four separate fields instead of this choice.
        /// </summary>
        [XmlElement("CNPJ")]
        [XmlElement("CPF")]
        [XmlElement("NIF")]
        [XmlElement("NaoNIF")]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore]
        public tcTipoDocumentoIdentificacao ItemElementName;
        public string xNome;
        public tcEnd end;
        public string email;
    }

    public enum tcTipoDocumentoIdentificacao
    {
        CNPJ,
        CPF,
        NIF,
        NaoNIF,
    }

    public class tcEnd
    {
        /// <summary>
        /// The input names are Nac and Ext, while the output uses endNac and endExt and chooses by
        /// runtime type.
        /// </summary>
        [XmlElement("Nac", typeof(tcEndNac))]
        [XmlElement("Ext", typeof(tcEndExt))]
        [XmlChoiceIdentifier("ItemElementName")]
        public object Item;
        [XmlIgnore]
        public tcEndChoice ItemElementName;
        public string xLgr;
        public string nro;
        public string xCpl;
        public string xBairro;
    }

    public enum tcEndChoice
    {
        Nac,
        Ext,
    }

    public class tcEndNac
    {
        /// <summary>
        /// cMun is a string here and an int in the output.
        /// </summary>
        public string cMun;
        public string CEP;
    }

    public class tcEndExt
    {
        public string cPais;
        public string cEndPost;
        public string xCidade;
        public string xEstProvReg;
    }

    public class tcValoresIBSCBS
    {
        public tcGReeRepRes gReeRepRes;
        public tcTrib trib;
    }

    public class tcTrib
    {
        public tcGIBSCBS gIBSCBS;
    }

    public class tcGIBSCBS
    {
        public string cClassTrib;
        public tcGTribRegular gTribRegular;
    }

    public class tcGTribRegular
    {
        public string cClassTribReg;
    }

    public class tcGReeRepRes
    {
        /// <summary>
        /// The documentos entries repeat directly inside gReeRepRes with no extra wrapper.
        /// </summary>
        [XmlElement("documentos")]
        public tcDocumentos[] documentos;
    }

    public class tcDocumentos
    {
        /// <summary>
        /// The input names are DFeNac, DocFiscal and DocOutro, which differ from the output names
        /// dFeNacional, docFiscalOutro and docOutro.
        /// </summary>
        [XmlElement("DFeNac", typeof(tcDFeNacional))]
        [XmlElement("DocFiscal", typeof(tcDocFiscalOutro))]
        [XmlElement("DocOutro", typeof(tcDocOutro))]
        [XmlChoiceIdentifier("ItemElementName")]
        public object Item;
        [XmlIgnore]
        public tcDocumentosChoiceType ItemElementName;
        public tcInformacoesPessoa fornec;
        /// <summary>
        /// Document dates arrive as strings, while the output holds them as DateTime, so they must
        /// be parsed.
        /// </summary>
        public string dtEmiDoc;
        public string dtCompDoc;
        public string tpReeRepRes;
        public string xTpReeRepRes;
        public decimal vlrReeRepRes;
    }

    public enum tcDocumentosChoiceType
    {
        DFeNac,
        DocFiscal,
        DocOutro,
    }

    public class tcDFeNacional
    {
        public string tipoChaveDFe;
        public string xTipoChaveDFe;
        public string chaveDFe;
    }

    public class tcDocFiscalOutro
    {
        public string cMunDocFiscal;
        public string nDocFiscal;
        public string xDocFiscal;
    }

    public class tcDocOutro
    {
        public string nDoc;
        public string xDoc;
    }

    // Consultas e cancelamento

    public class BeltaroConsultarLoteRpsEnvio
    {
        public ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio;
    }

    public class ConsultarLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        /// <summary>
        /// Protocolo is read as a long, and a missing element reads as 0.
        /// </summary>
        public long Protocolo;
    }

    public class BeltaroConsultarNfseRpsEnvio
    {
        public ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio;
    }

    public class ConsultarNfseRpsEnvio
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public tcIdentificacaoPrestador Prestador;
    }

    public class BeltaroConsultarNfseEnvio
    {
        public ConsultarNfseFaixaEnvio ConsultarNfseFaixaEnvio;
    }

    public class ConsultarNfseFaixaEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public ConsultarNfseFaixaEnvioFaixa Faixa;
    }

    public class ConsultarNfseFaixaEnvioFaixa
    {
        /// <summary>
        /// Only the first number of the range is read; no end of the range is captured.
        /// </summary>
        public string NumeroNfseInicial;
    }

    public class BeltaroCancelarNfseEnvio
    {
        public CancelarNfseEnvio CancelarNfseEnvio;
    }

    public class CancelarNfseEnvio
    {
        public tcPedidoCancelamento Pedido;
    }

    public class tcPedidoCancelamento
    {
        public tcInfPedidoCancelamento InfPedidoCancelamento;
    }

    public class tcInfPedidoCancelamento
    {
        public tcIdentificacaoNfse IdentificacaoNfse;
    }

    public class tcIdentificacaoNfse
    {
        public string Numero;
        /// <summary>
        /// The cancellation input carries the note number together with the provider's CPF or CNPJ
        /// and its municipal registration.
        /// </summary>
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }
}
