/*
 * Maps incoming request objects for batch or single RPS submission, batch status and invoice
 * queries, and invoice cancellation into the PedidoXxx_v02 request types, and puts Versao 2 in
 * every header it builds. The submission converters copy provider, taker, amounts and the optional
 * IBSCBS group field by field. They decide where PIS, COFINS and CSLL go through
 * DeveReterPisCofins, then attach a per-RPS signature from Assinatura_sao_paulo_RTC made with the
 * caller's certificate. The invoice-number query and the cancellation both read the national
 * invoice key from a text file under a 'lotes' folder, after FormataNumero shapes the number and
 * VerificaCaminhoLotes confirms the path stays inside that folder. The class holds only constants,
 * so each converter depends only on its arguments and the process working directory.
 */
using System;
using nfsetipos;
using nfsecomum;
using Assinatura_sao_paulo_RTC;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using System.IO;
using System.Security.Cryptography;

namespace plugins
{
    public class plugin_saopaulo_rtc : IPluginSolucao
    {
        private const string VERSAONOVA = "6";
        private const string VERSAO = "v6 09/06/2026";
        private const string URL_HOMOLOGACAO = "https://nfews.prefeitura.sp.gov.br/lotenfe.asmx?WSDL";
        private const string URL_PRODUCAO = "https://nfews.prefeitura.sp.gov.br/lotenfe.asmx?WSDL";
        private const string NAMESPACE = "";
        private const string CABECALHO = "<cabecalho versao=\"\"><versaoDados></versaoDados></cabecalho>";

        /// <summary>
        /// Writes the plugin version constant into the ref parameter and overwrites whatever the
        /// caller passed in.
        /// </summary>
        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }

        /// <summary>
        /// Returns the production and homologation endpoint constants through the two ref
        /// parameters.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = URL_PRODUCAO;
            homologacao = URL_HOMOLOGACAO;
        }

        /// <summary>
        /// Matches the RemoteCertificateValidationCallback signature. It logs the server
        /// certificate's name and accepts the TLS connection only when the framework reports no
        /// policy errors, so a name mismatch or an untrusted chain is refused.
        /// </summary>
        private static bool ValidaCertificado(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Builds one tpRPS per ListaRps entry, in the same order. ListaRps must hold at least one
        /// element and ComplementoRps one entry per RPS, because both are indexed without a check. A
        /// parse failure in any RPS aborts the whole batch.
        /// </summary>
        public PedidoEnvioLoteRPS_v02.PedidoEnvioLoteRPS ConverteEnviarLoteRpsEnvio(BeltaroEnviarLoteRpsEnvio orig, X509Certificate2 certificado)
        {
            // Declared once for the whole loop. TryParse writes it on every call, and it is read
            // only after a call succeeds.
            long iInscrEstadualTomador;

            // The header remitter is the lote's own CPF/CNPJ, not any prestador found inside the
            // RPS list.
            tcCpfCnpj cpfCnpjOrig = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj;
            PedidoEnvioLoteRPS_v02.PedidoEnvioLoteRPS retorno = new PedidoEnvioLoteRPS_v02.PedidoEnvioLoteRPS();
            retorno.Cabecalho = new PedidoEnvioLoteRPS_v02.PedidoEnvioLoteRPSCabecalho();
            PedidoEnvioLoteRPS_v02.PedidoEnvioLoteRPSCabecalho cab = retorno.Cabecalho;
            PedidoEnvioLoteRPS_v02.tpCPFCNPJ cpfCnpj = new PedidoEnvioLoteRPS_v02.tpCPFCNPJ();
            cpfCnpj.Item = cpfCnpjOrig.Item;
            // Every choice other than CPF maps to CNPJ, so the two enums only need to agree on
            // these two values.
            cpfCnpj.ItemElementName = cpfCnpjOrig.ItemElementName == ItemChoiceType.CPF ? PedidoEnvioLoteRPS_v02.ItemChoiceType.CPF : PedidoEnvioLoteRPS_v02.ItemChoiceType.CNPJ;
            cab.CPFCNPJRemetente = cpfCnpj;
            // The header period starts at the first RPS's emission date, not the earliest one, so
            // a later entry with an earlier date does not move dtInicio.
            DateTime data = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao;
            // Left false here, while ConverteCancelarNfseEnvio sets its own header flag to true.
            retorno.Cabecalho.transacao = false;
            retorno.Cabecalho.dtInicio = data;
            // dtFim is the local date at conversion time, so converting the same lote on a
            // different day gives a different header.
            retorno.Cabecalho.dtFim = DateTime.Today;
            // QtdRPS also sizes the RPS array below, so the header count and the array length
            // always match.
            retorno.Cabecalho.QtdRPS = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps.Length;
            retorno.Cabecalho.Versao = 2;
            retorno.RPS = new PedidoEnvioLoteRPS_v02.tpRPS[retorno.Cabecalho.QtdRPS];
            for (Int32 i = 0; i < retorno.RPS.Length; i++)
            {
                tcDeclaracaoPrestacaoServico ps = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i];
                tcInfDeclaracaoPrestacaoServico declaracaoOrig = ps.InfDeclaracaoPrestacaoServico;
                tcDadosTomador tomadorServicoOrig = declaracaoOrig.Tomador;
                ItemChoiceType cpfCNPJTomadorOriginalType = tomadorServicoOrig.IdentificacaoTomador.CpfCnpj.ItemElementName;
                PedidoEnvioLoteRPS_v02.tpRPS rps = new PedidoEnvioLoteRPS_v02.tpRPS();
                // The key combines the lote-level municipal registration with each RPS's series
                // and number. Both numeric strings go through Int64.Parse, which throws
                // FormatException on blank or non-digit text and stops the whole batch.
                rps.ChaveRPS = new PedidoEnvioLoteRPS_v02.tpChaveRPS()
                {
                    InscricaoPrestador = Int64.Parse(orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal),
                    SerieRPS = ps.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie,
                    NumeroRPS = Int64.Parse(ps.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero)
                };
                rps.TipoRPS = PedidoEnvioLoteRPS_v02.tpTipoRPS.RPS;
                rps.DataEmissao = ps.InfDeclaracaoPrestacaoServico.Rps.DataEmissao;
                rps.StatusRPS = PedidoEnvioLoteRPS_v02.tpStatusNFe.N;
                // Fixed taxation code. Its first character is also passed to the signature, so
                // changing this value changes both the field and the signed data.
                rps.TributacaoRPS = "T";
                // Decided per RPS from that RPS's own tpRetPisCofins value.
                bool isreterpiscofens = DeveReterPisCofins(declaracaoOrig);

                tcValoresDeclaracaoServico valoresServicao = ps.InfDeclaracaoPrestacaoServico.Servico.Valores;
                rps.ValorDeducoes = valoresServicao.ValorDeducoes;
                // With retention, the three contribution amounts travel together in ValorCSLL and
                // PIS/COFINS are sent as zero. Example: PIS 6.50, COFINS 30.00 and CSLL 10.00 give
                // ValorCSLL 46.50, ValorPIS 0 and ValorCOFINS 0.
                if(isreterpiscofens)
                {
                    rps.ValorCSLL = valoresServicao.ValorPis + valoresServicao.ValorCofins + valoresServicao.ValorCsll;
                    rps.ValorPIS = 0;
                    rps.ValorCOFINS = 0;
                }
                else
                {
                    rps.ValorPIS = valoresServicao.ValorPis;
                    rps.ValorCOFINS = valoresServicao.ValorCofins;
                    rps.ValorCSLL = valoresServicao.ValorCsll;
                }

                // INSS and IR pass through unchanged whatever the retention decision is.
                rps.ValorINSS = valoresServicao.ValorInss;
                rps.ValorIR = valoresServicao.ValorIr;
                // These Specified flags are false, so the XML serializer leaves the optional
                // elements out whatever their values.
                rps.ValorCargaTributariaSpecified = false;
                rps.PercentualCargaTributariaSpecified = false;
                rps.NumeroEncapsulamentoSpecified = false;

                // The service code comes from ItemListaServico and must be numeric. Int32.Parse
                // drops leading zeros here, while the signature below receives the raw string.
                rps.CodigoServico = Int32.Parse(declaracaoOrig.Servico.ItemListaServico);
                // Divides the percentage rate by 100, so an Aliquota of 5 is sent as 0.05 when the
                // value is a decimal.
                rps.AliquotaServicos = valoresServicao.Aliquota / 100;
                rps.CPFCNPJTomador = new PedidoEnvioLoteRPS_v02.tpCPFCNPJNIF()
                {
                    ItemElementName = cpfCNPJTomadorOriginalType == ItemChoiceType.CPF ? PedidoEnvioLoteRPS_v02.ItemChoiceType1.CPF : PedidoEnvioLoteRPS_v02.ItemChoiceType1.CNPJ,
                    Item = ps.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.Item
                };
                rps.RazaoSocialTomador = tomadorServicoOrig.RazaoSocial;
                // The municipal registration is sent only when present. Convert.ToInt64 throws on
                // non-numeric text and fails the batch, unlike the state registration below.
                if (!String.IsNullOrEmpty(tomadorServicoOrig.IdentificacaoTomador.InscricaoMunicipal))
                {
                    rps.InscricaoMunicipalTomadorSpecified = true;
                    rps.InscricaoMunicipalTomador = Convert.ToInt64(tomadorServicoOrig.IdentificacaoTomador.InscricaoMunicipal.Trim());
                }

                // The state registration comes from ComplementoRps[i]. TryParse drops a
                // non-numeric value silently instead of failing the batch.
                String inscricaoEstadualPreenchida = orig.ComplementoRps[i].InscricaoEstadualTomador;
                // Whitespace-only text becomes empty after Trim, fails TryParse, and is treated
                // the same as an absent value.
                if (!String.IsNullOrEmpty(inscricaoEstadualPreenchida) && Int64.TryParse(inscricaoEstadualPreenchida.Trim(), out iInscrEstadualTomador))
                {
                    rps.InscricaoEstadualTomadorSpecified = true;
                    rps.InscricaoEstadualTomador = iInscrEstadualTomador;
                }

                // TipoLogradouro stays null here, so the full street text goes only into
                // Logradouro. The single-RPS converter instead splits off the first word.
                tcEndereco enderecoTomadorOrigem = tomadorServicoOrig.Endereco;
                rps.EnderecoTomador = new PedidoEnvioLoteRPS_v02.tpEndereco()
                {
                    TipoLogradouro = null,
                    Logradouro = enderecoTomadorOrigem.Endereco,
                    NumeroEndereco = enderecoTomadorOrigem.Numero,
                    ComplementoEndereco = enderecoTomadorOrigem.Complemento,
                    Bairro = enderecoTomadorOrigem.Bairro,
                    Cidade = enderecoTomadorOrigem.CodigoMunicipio,
                    UF = enderecoTomadorOrigem.Uf,
                    CEP = enderecoTomadorOrigem.Cep,
                    CEPSpecified = true,
                    CidadeSpecified = true

                };
                // Contato must be non-null, because a taker without contact data throws
                // NullReferenceException here.
                rps.EmailTomador = tomadorServicoOrig.Contato.Email;
                rps.Discriminacao = ps.InfDeclaracaoPrestacaoServico.Servico.Discriminacao;
                // Uses ValorFinalCobrado when it is nonzero and ValorServicos otherwise. Example:
                // ValorFinalCobrado 0 and ValorServicos 1500.00 send 1500.00.
                rps.Item = ps.InfDeclaracaoPrestacaoServico.Servico.ValorFinalCobrado == 0 ?
                    ps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorServicos : ps.InfDeclaracaoPrestacaoServico.Servico.ValorFinalCobrado;
                // The element name is ValorFinalCobrado in both cases, so the chosen amount is
                // always serialized under that tag.
                rps.ItemElementName = PedidoEnvioLoteRPS_v02.ItemChoiceType2.ValorFinalCobrado;
                rps.ValorIPI = 0;
                rps.ExigibilidadeSuspensa = 0;
                // NBS and the place-of-service code are copied as text with no parsing or check.
                rps.NBS = declaracaoOrig.Servico.CodigoNbs;
                rps.cLocPrestacao = declaracaoOrig.Servico.CodigoMunicipio;

                // Consome campos IBSCBS (RTC)
                if (declaracaoOrig.IBSCBS != null)
                {
                    var ibscbsOrig = declaracaoOrig.IBSCBS;
                    // finNFSe, indFinal e cIndOp são obrigatórios no grupo IBSCBS
                    bool okFin = int.TryParse(ibscbsOrig.finNFSe, out int finVal);
                    // Serves only as a presence and format check. The parsed values are thrown
                    // away, and Int32.Parse repeats the conversion in the initializer below.
                    if (!okFin)
                        throw new ArgumentException("O campo 'finNFSe' do grupo IBSCBS é obrigatório e não foi informado no XML.");
                    bool okInd = int.TryParse(ibscbsOrig.indFinal, out int indVal);
                    if (!okInd)
                        throw new ArgumentException("O campo 'indFinal' do grupo IBSCBS é obrigatório e não foi informado no XML.");
                    // cIndOp stays text, so only emptiness is checked.
                    if (String.IsNullOrEmpty(ibscbsOrig.cIndOp))
                        throw new ArgumentException("O campo 'cIndOp' do grupo IBSCBS é obrigatório e não foi informado no XML.");
                    // indDest and tpOper are copied as given. tpOperSpecified is always true, so
                    // tpOper is serialized even when the source never set it.
                    rps.IBSCBS = new PedidoEnvioLoteRPS_v02.tpIBSCBS()
                    {
                        finNFSe = Int32.Parse(ibscbsOrig.finNFSe),
                        indFinal = Int32.Parse(ibscbsOrig.indFinal),
                        cIndOp = ibscbsOrig.cIndOp,
                        indDest = ibscbsOrig.indDest,
                        tpOper = ibscbsOrig.tpOper,
                        tpOperSpecified = true
                    };
                    // References are copied in order into a new array. An absent or empty list
                    // leaves gRefNFSe null, and the serializer then omits the element.
                    if (ibscbsOrig.gRefNFSe != null && ibscbsOrig.gRefNFSe.refNFSe.Count > 0)
                    {
                        rps.IBSCBS.gRefNFSe = new string[ibscbsOrig.gRefNFSe.refNFSe.Count];
                        for (int q = 0; q < ibscbsOrig.gRefNFSe.refNFSe.Count; q++)
                            rps.IBSCBS.gRefNFSe[q] = ibscbsOrig.gRefNFSe.refNFSe[q];
                    }
                    // destinatário opcional
                    if (ibscbsOrig.dest != null)
                    {
                        // Exactly one identity field is filled, chosen by the source choice. A
                        // choice outside the four cases leaves all four empty while the name and
                        // email are still copied.
                        rps.IBSCBS.dest = new PedidoEnvioLoteRPS_v02.tpInformacoesPessoa();
                        switch (ibscbsOrig.dest.ItemElementName)
                        {
                            case tcTipoDocumentoIdentificacao.CNPJ: rps.IBSCBS.dest.CNPJ = ibscbsOrig.dest.Item; break;
                            case tcTipoDocumentoIdentificacao.CPF: rps.IBSCBS.dest.CPF = ibscbsOrig.dest.Item; break;
                            case tcTipoDocumentoIdentificacao.NIF: rps.IBSCBS.dest.NIF = ibscbsOrig.dest.Item; break;
                            case tcTipoDocumentoIdentificacao.NaoNIF: rps.IBSCBS.dest.NaoNIF = ibscbsOrig.dest.Item; break;
                        }
                        rps.IBSCBS.dest.xNome = ibscbsOrig.dest.xNome;
                        rps.IBSCBS.dest.email = ibscbsOrig.dest.email;
                        if (ibscbsOrig.dest.end != null)
                        {
                            // Ext copies the four foreign-address fields. Nac parses the city code
                            // with Int32.Parse, which throws on non-numeric text, and copies the
                            // CEP. Any other choice leaves Item null.
                            rps.IBSCBS.dest.end = new PedidoEnvioLoteRPS_v02.tpEnderecoIBSCBS();
                            if (ibscbsOrig.dest.end.ItemElementName == tcEndChoice.Ext)
                            {
                                // The cast assumes Item matches ItemElementName. A mismatched pair
                                // throws InvalidCastException.
                                var ext = (tcEndExt)ibscbsOrig.dest.end.Item;
                                var extDest = new PedidoEnvioLoteRPS_v02.tpEnderecoExterior();
                                extDest.cPais = ext.cPais;
                                extDest.cEndPost = ext.cEndPost;
                                extDest.xCidade = ext.xCidade;
                                extDest.xEstProvReg = ext.xEstProvReg;
                                rps.IBSCBS.dest.end.Item = extDest;
                            }
                            else if (ibscbsOrig.dest.end.ItemElementName == tcEndChoice.Nac)
                            {
                                var nac = (tcEndNac)ibscbsOrig.dest.end.Item;
                                var natDest = new PedidoEnvioLoteRPS_v02.tpEnderecoNacional();
                                natDest.cMun = Int32.Parse(nac.cMun);
                                natDest.CEP = nac.CEP;
                                rps.IBSCBS.dest.end.Item = natDest;
                            }
                            // Street, number, complement and district are copied for every address
                            // choice.
                            rps.IBSCBS.dest.end.xLgr = ibscbsOrig.dest.end.xLgr;
                            rps.IBSCBS.dest.end.nro = ibscbsOrig.dest.end.nro;
                            rps.IBSCBS.dest.end.xCpl = ibscbsOrig.dest.end.xCpl;
                            rps.IBSCBS.dest.end.xBairro = ibscbsOrig.dest.end.xBairro;
                        }
                    }
                    // valores is created whenever the source has it, even when trib and gReeRepRes
                    // are both absent, which gives an empty group.
                    if (declaracaoOrig.IBSCBS.valores != null)
                    {
                        rps.IBSCBS.valores = new PedidoEnvioLoteRPS_v02.tpValores();
                        // trib is copied only when both trib and gIBSCBS exist. gTribRegular keeps
                        // the null or non-null state it has in the source.
                        if (declaracaoOrig.IBSCBS.valores.trib != null && declaracaoOrig.IBSCBS.valores.trib.gIBSCBS != null)
                        {
                            var tribOrig = declaracaoOrig.IBSCBS.valores.trib;
                            rps.IBSCBS.valores.trib = new PedidoEnvioLoteRPS_v02.tpTrib()
                            {
                                gIBSCBS = new PedidoEnvioLoteRPS_v02.tpGIBSCBS()
                                {
                                    cClassTrib = tribOrig.gIBSCBS.cClassTrib,
                                    gTribRegular = tribOrig.gIBSCBS.gTribRegular == null ? null : new PedidoEnvioLoteRPS_v02.tpGTribRegular()
                                    {
                                        cClassTribReg = tribOrig.gIBSCBS.gTribRegular.cClassTribReg
                                    }
                                }
                            };
                        }
                        if (declaracaoOrig.IBSCBS.valores.gReeRepRes != null)
                        {
                            // documentos must be non-null once gReeRepRes is present. The output
                            // array takes its length, and d fills it in source order.
                            var reps = declaracaoOrig.IBSCBS.valores.gReeRepRes.documentos;
                            rps.IBSCBS.valores.gReeRepRes = new PedidoEnvioLoteRPS_v02.tpDocumento[reps.Length];
                            int d = 0;
                            foreach (var r in reps)
                            {
                                var tpDoc = new PedidoEnvioLoteRPS_v02.tpDocumento();
                                var forn = new PedidoEnvioLoteRPS_v02.tpFornecedor();
                                // DFeNac and DocFiscal each get their own type. Every other
                                // ItemElementName value is cast to tcDocOutro.
                                if (r.ItemElementName == tcDocumentosChoiceType.DFeNac)
                                {
                                    var dfe = (tcDFeNacional)r.Item;
                                    var tpDFe = new PedidoEnvioLoteRPS_v02.tpDFeNacional();
                                    // tipoChaveDFe, and cMunDocFiscal below, are numeric strings
                                    // parsed with Int32.Parse, so bad text aborts the batch.
                                    tpDFe.tipoChaveDFe = Int32.Parse(dfe.tipoChaveDFe);
                                    tpDFe.xTipoChaveDFe = dfe.xTipoChaveDFe;
                                    tpDFe.chaveDFe = dfe.chaveDFe;
                                    tpDoc.Item = tpDFe;
                                }
                                else if (r.ItemElementName == tcDocumentosChoiceType.DocFiscal)
                                {
                                    var df = (tcDocFiscalOutro)r.Item;
                                    var tpDF = new PedidoEnvioLoteRPS_v02.tpDocFiscalOutro();
                                    tpDF.cMunDocFiscal = Int32.Parse(df.cMunDocFiscal);
                                    tpDF.nDocFiscal = df.nDocFiscal;
                                    tpDF.xDocFiscal = df.xDocFiscal;
                                    tpDoc.Item = tpDF;
                                }
                                else
                                {
                                    var od = (tcDocOutro)r.Item;
                                    var tpOD = new PedidoEnvioLoteRPS_v02.tpDocOutro();
                                    tpOD.nDoc = od.nDoc;
                                    tpOD.xDoc = od.xDoc;
                                    tpDoc.Item = tpOD;
                                }

                                // Without a source supplier, fornec is still an empty tpFornecedor
                                // rather than null.
                                if (r.fornec != null)
                                {
                                    switch (r.fornec.ItemElementName)
                                    {
                                        case tcTipoDocumentoIdentificacao.CNPJ: forn.CNPJ = r.fornec.Item; break;
                                        case tcTipoDocumentoIdentificacao.CPF: forn.CPF = r.fornec.Item; break;
                                        case tcTipoDocumentoIdentificacao.NIF: forn.NIF = r.fornec.Item; break;
                                        case tcTipoDocumentoIdentificacao.NaoNIF: forn.NaoNIF = r.fornec.Item; break;
                                    }
                                    forn.xNome = r.fornec.xNome;
                                }
                                // Assigned in every case, so every document carries a fornec
                                // element.
                                tpDoc.fornec = forn;
                                // DateTime.Parse follows the current culture, so the machine's
                                // regional settings decide the day/month order in these strings.
                                // tpReeRepRes below must parse as Int32.
                                tpDoc.dtEmiDoc = DateTime.Parse(r.dtEmiDoc);
                                tpDoc.dtCompDoc = DateTime.Parse(r.dtCompDoc);
                                tpDoc.tpReeRepRes = Int32.Parse(r.tpReeRepRes);
                                tpDoc.vlrReeRepRes = r.vlrReeRepRes;
                                tpDoc.xTpReeRepRes = r.xTpReeRepRes;

                                rps.IBSCBS.valores.gReeRepRes[d++] = tpDoc;
                            }
                        }
                    }
                }
                // Gera chave de assinatura
                try
                {
                    // The prestador registration in every RPS's signature comes from the first RPS
                    // in the list, while the taker comes from the current index i.
                    var dPS = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Prestador;
                    var tomadorOrig = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Tomador;
                    string inscricaoMunicipal = dPS.InscricaoMunicipal;
                    string cpfCnpjTomador = tomadorOrig.IdentificacaoTomador.CpfCnpj.Item;
                    string isCpfCnpjTom = "3"; // 3 - Sem CNPJ/CPF, 2 - CPF , 1 - CNPJ
                    if (tomadorOrig != null && tomadorOrig.IdentificacaoTomador != null)
                    {
                        // Every non-CPF choice is signed as CNPJ ('1').
                        isCpfCnpjTom = (tomadorOrig.IdentificacaoTomador.CpfCnpj.ItemElementName == ItemChoiceType.CPF) ? "2" : "1";
                    }
                    // ISSRetido is true only when IssRetido equals 1, and the signature receives
                    // the matching 'S' or 'N' flag.
                    rps.ISSRetido = declaracaoOrig.Servico.IssRetido == 1;
                    var issRetido = (declaracaoOrig.Servico.IssRetido == 1) ? "S" : "N";
                    // The retention flag passed to the signature is fixed at 'N' and does not
                    // depend on isreterpiscofens above.
                    string tpRetPisCofindAssinatura = "N";
                    // The signed values are read from the source declaration: series, the raw
                    // number string, emission date, service and deduction amounts, and raw
                    // ItemListaServico. They are not read from the converted rps, so rps.Item and
                    // rps.CodigoServico can differ from what is signed.
                    byte[] assinatura = Assinatura_sao_paulo_RTC.Assinatura_sao_paulo_RTC.GeraChaveAssinatura(
                        certificado,
                        inscricaoMunicipal,
                        declaracaoOrig.Rps.IdentificacaoRps.Serie,
                        declaracaoOrig.Rps.IdentificacaoRps.Numero,
                        declaracaoOrig.Rps.DataEmissao,
                        tpRetPisCofindAssinatura,
                        rps.TributacaoRPS[0].ToString(),
                        declaracaoOrig.Servico.Valores.ValorServicos,
                        declaracaoOrig.Servico.Valores.ValorDeducoes,
                        declaracaoOrig.Servico.ItemListaServico,
                        issRetido,
                        isCpfCnpjTom,
                        cpfCnpjTomador
                    );
                    rps.Assinatura = assinatura;
                }
                catch (Exception ex)
                {
                    // Logs the message, then rethrows with a bare throw, which keeps the original
                    // exception type and stack trace.
                    Log.WriteLine("Erro ao gerar chave de assinatura: " + ex.Message);
                    throw;
                }
                // Stored only after signing succeeds. Any earlier exception leaves the method
                // before this slot is filled.
                retorno.RPS[i] = rps;
            }
            return retorno;
        }

        /// <summary>
        /// Builds a single-RPS request from the first entries of ListaRps and ComplementoRps and
        /// ignores any further entries. Its header carries only the remitter and the version, with
        /// no period or count.
        /// </summary>
        public PedidoEnvioRPS_v02.PedidoEnvioRPS ConverteEnviarRpsEnvio(BeltaroEnviarLoteRpsEnvio orig, X509Certificate2 certificado)
        {
            tcCpfCnpj cpfCnpjOrig = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj;
            PedidoEnvioRPS_v02.PedidoEnvioRPS retorno = new PedidoEnvioRPS_v02.PedidoEnvioRPS();
            retorno.Cabecalho = new PedidoEnvioRPS_v02.PedidoEnvioRPSCabecalho();
            PedidoEnvioRPS_v02.PedidoEnvioRPSCabecalho cab = retorno.Cabecalho;
            PedidoEnvioRPS_v02.tpCPFCNPJ cpfCnpj = new PedidoEnvioRPS_v02.tpCPFCNPJ();
            cpfCnpj.Item = cpfCnpjOrig.Item;
            cpfCnpj.ItemElementName = cpfCnpjOrig.ItemElementName == ItemChoiceType.CPF ? PedidoEnvioRPS_v02.ItemChoiceType.CPF : PedidoEnvioRPS_v02.ItemChoiceType.CNPJ;
            cab.CPFCNPJRemetente = cpfCnpj;
            retorno.Cabecalho.Versao = 2;

            tcDeclaracaoPrestacaoServico ps = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0];
            tcInfDeclaracaoPrestacaoServico declaracaoOrig = ps.InfDeclaracaoPrestacaoServico;
            tcDadosTomador tomadorServicoOrig = declaracaoOrig.Tomador;
            ItemChoiceType cpfCNPJTomadorOriginalType = tomadorServicoOrig.IdentificacaoTomador.CpfCnpj.ItemElementName;
            PedidoEnvioRPS_v02.tpRPS rps = new PedidoEnvioRPS_v02.tpRPS();
            rps.ChaveRPS = new PedidoEnvioRPS_v02.tpChaveRPS()
            {
                InscricaoPrestador = Int64.Parse(orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal),
                SerieRPS = ps.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie,
                NumeroRPS = Int64.Parse(ps.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero)
            };
            rps.TipoRPS = PedidoEnvioRPS_v02.tpTipoRPS.RPS;
            rps.DataEmissao = ps.InfDeclaracaoPrestacaoServico.Rps.DataEmissao;
            rps.StatusRPS = PedidoEnvioRPS_v02.tpStatusNFe.N;
            rps.TributacaoRPS = "T";

            // RetornaPrestacaoServico returns the same first-RPS declaration already held in
            // declaracaoOrig.
            bool isreterpiscofens = DeveReterPisCofins(RetornaPrestacaoServico(orig));
            tcValoresDeclaracaoServico valoresServicao = ps.InfDeclaracaoPrestacaoServico.Servico.Valores;
            rps.ValorDeducoes = valoresServicao.ValorDeducoes;
            if (isreterpiscofens)
            {
                rps.ValorCSLL = valoresServicao.ValorPis + valoresServicao.ValorCofins + valoresServicao.ValorCsll;
                rps.ValorPIS = 0;
                rps.ValorCOFINS = 0;
            }
            else
            {
                rps.ValorPIS = valoresServicao.ValorPis;
                rps.ValorCOFINS = valoresServicao.ValorCofins;
                rps.ValorCSLL = valoresServicao.ValorCsll;
            }

            rps.ValorINSS = valoresServicao.ValorInss;
            rps.ValorIR = valoresServicao.ValorIr;
            rps.ValorCargaTributariaSpecified = false;
            rps.PercentualCargaTributariaSpecified = false;
            rps.NumeroEncapsulamentoSpecified = false;

            // Unlike the batch path, the service code comes from CodigoAtividade. The signature
            // later receives this parsed number's ToString, so any leading zeros are gone there
            // too.
            rps.CodigoServico = Int32.Parse(declaracaoOrig.Servico.CodigoAtividade);
            rps.AliquotaServicos = valoresServicao.Aliquota / 100;
            // Set before signing here, while the batch converter sets it inside the signing try
            // block.
            rps.ISSRetido = declaracaoOrig.Servico.IssRetido == 1;
            rps.CPFCNPJTomador = new PedidoEnvioRPS_v02.tpCPFCNPJNIF()
            {
                ItemElementName = cpfCNPJTomadorOriginalType == ItemChoiceType.CPF ? PedidoEnvioRPS_v02.ItemChoiceType1.CPF : PedidoEnvioRPS_v02.ItemChoiceType1.CNPJ,
                Item = ps.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.Item
            };
            rps.RazaoSocialTomador = tomadorServicoOrig.RazaoSocial;
            if (!String.IsNullOrEmpty(tomadorServicoOrig.IdentificacaoTomador.InscricaoMunicipal))
            {
                rps.InscricaoMunicipalTomadorSpecified = true;
                rps.InscricaoMunicipalTomador = Convert.ToInt64(tomadorServicoOrig.IdentificacaoTomador.InscricaoMunicipal.Trim());
            }
            // Convert.ToInt64 throws on a non-numeric state registration, so here a bad value
            // fails the request instead of being skipped.
            if (!String.IsNullOrEmpty(orig.ComplementoRps[0].InscricaoEstadualTomador))
            {
                rps.InscricaoEstadualTomadorSpecified = true;
                rps.InscricaoEstadualTomador = Convert.ToInt64(orig.ComplementoRps[0].InscricaoEstadualTomador.Trim());
            }

            tcEndereco enderecoTomadorOrigem = tomadorServicoOrig.Endereco;
            // TipoLogradouro takes the text before the first space, so 'Rua Augusta' gives 'Rua'
            // while Logradouro keeps 'Rua Augusta'. Text with no space yields the whole string,
            // and a null Endereco throws.
            rps.EnderecoTomador = new PedidoEnvioRPS_v02.tpEndereco()
            {
                TipoLogradouro = enderecoTomadorOrigem.Endereco.Split(' ')[0],
                Logradouro = enderecoTomadorOrigem.Endereco,
                NumeroEndereco = enderecoTomadorOrigem.Numero,
                ComplementoEndereco = enderecoTomadorOrigem.Complemento,
                Bairro = enderecoTomadorOrigem.Bairro,
                Cidade = enderecoTomadorOrigem.CodigoMunicipio,
                UF = enderecoTomadorOrigem.Uf,
                CEP = enderecoTomadorOrigem.Cep,
                CEPSpecified = true,
                CidadeSpecified = true
            };
            // Contato must be non-null, as in the batch path.
            rps.EmailTomador = tomadorServicoOrig.Contato.Email;
            rps.Discriminacao = ps.InfDeclaracaoPrestacaoServico.Servico.Discriminacao;
            // Sends ValorFinalCobrado when it is nonzero and ValorServicos otherwise.
            rps.Item = ps.InfDeclaracaoPrestacaoServico.Servico.ValorFinalCobrado == 0 ?
                ps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorServicos : ps.InfDeclaracaoPrestacaoServico.Servico.ValorFinalCobrado;
            rps.ItemElementName = PedidoEnvioRPS_v02.ItemChoiceType2.ValorFinalCobrado;
            rps.ValorIPI = 0;
            rps.ExigibilidadeSuspensa = 0;
            rps.NBS = declaracaoOrig.Servico.CodigoNbs;
            rps.cLocPrestacao = declaracaoOrig.Servico.CodigoMunicipio;

            // Follows the batch mapping without its presence checks. A missing or non-numeric
            // finNFSe or indFinal surfaces as the exception from Int32.Parse, not as the
            // descriptive ArgumentException.
            if (declaracaoOrig.IBSCBS != null)
            {
                var ibscbsOrig = declaracaoOrig.IBSCBS;
                rps.IBSCBS = new PedidoEnvioRPS_v02.tpIBSCBS()
                {
                    finNFSe = Int32.Parse(ibscbsOrig.finNFSe),
                    indFinal = Int32.Parse(ibscbsOrig.indFinal),
                    cIndOp = ibscbsOrig.cIndOp,
                    indDest = ibscbsOrig.indDest,
                    tpOper = ibscbsOrig.tpOper,
                    tpOperSpecified = true
                };
                if (ibscbsOrig.gRefNFSe != null && ibscbsOrig.gRefNFSe.refNFSe.Count > 0)
                {
                    rps.IBSCBS.gRefNFSe = new string[ibscbsOrig.gRefNFSe.refNFSe.Count];
                    for (int q = 0; q < ibscbsOrig.gRefNFSe.refNFSe.Count; q++)
                        rps.IBSCBS.gRefNFSe[q] = ibscbsOrig.gRefNFSe.refNFSe[q];
                }
                if (ibscbsOrig.dest != null)
                {
                    rps.IBSCBS.dest = new PedidoEnvioRPS_v02.tpInformacoesPessoa();
                    switch (ibscbsOrig.dest.ItemElementName)
                    {
                        case tcTipoDocumentoIdentificacao.CNPJ: rps.IBSCBS.dest.CNPJ = ibscbsOrig.dest.Item; break;
                        case tcTipoDocumentoIdentificacao.CPF: rps.IBSCBS.dest.CPF = ibscbsOrig.dest.Item; break;
                        case tcTipoDocumentoIdentificacao.NIF: rps.IBSCBS.dest.NIF = ibscbsOrig.dest.Item; break;
                        case tcTipoDocumentoIdentificacao.NaoNIF: rps.IBSCBS.dest.NaoNIF = ibscbsOrig.dest.Item; break;
                    }
                    rps.IBSCBS.dest.xNome = ibscbsOrig.dest.xNome;
                    rps.IBSCBS.dest.email = ibscbsOrig.dest.email;
                    // The address choice works as in the batch path: Ext and Nac fill Item, and
                    // any other value leaves it null.
                    if (ibscbsOrig.dest.end != null)
                    {
                        rps.IBSCBS.dest.end = new PedidoEnvioRPS_v02.tpEnderecoIBSCBS();
                        if (ibscbsOrig.dest.end.ItemElementName == tcEndChoice.Ext)
                        {
                            var ext = (tcEndExt)ibscbsOrig.dest.end.Item;
                            var extDest = new PedidoEnvioRPS_v02.tpEnderecoExterior();
                            extDest.cPais = ext.cPais;
                            extDest.cEndPost = ext.cEndPost;
                            extDest.xCidade = ext.xCidade;
                            extDest.xEstProvReg = ext.xEstProvReg;
                            rps.IBSCBS.dest.end.Item = extDest;
                        }
                        else if (ibscbsOrig.dest.end.ItemElementName == tcEndChoice.Nac)
                        {
                            var nac = (tcEndNac)ibscbsOrig.dest.end.Item;
                            var natDest = new PedidoEnvioRPS_v02.tpEnderecoNacional();
                            natDest.cMun = Int32.Parse(nac.cMun);
                            natDest.CEP = nac.CEP;
                            rps.IBSCBS.dest.end.Item = natDest;
                        }
                        rps.IBSCBS.dest.end.xLgr = ibscbsOrig.dest.end.xLgr;
                        rps.IBSCBS.dest.end.nro = ibscbsOrig.dest.end.nro;
                        rps.IBSCBS.dest.end.xCpl = ibscbsOrig.dest.end.xCpl;
                        rps.IBSCBS.dest.end.xBairro = ibscbsOrig.dest.end.xBairro;
                    }
                }
                if (declaracaoOrig.IBSCBS.valores != null)
                {
                    rps.IBSCBS.valores = new PedidoEnvioRPS_v02.tpValores();
                    if (declaracaoOrig.IBSCBS.valores.trib != null && declaracaoOrig.IBSCBS.valores.trib.gIBSCBS != null)
                    {
                        var tribOrig = declaracaoOrig.IBSCBS.valores.trib;
                        rps.IBSCBS.valores.trib = new PedidoEnvioRPS_v02.tpTrib()
                        {
                            gIBSCBS = new PedidoEnvioRPS_v02.tpGIBSCBS()
                            {
                                cClassTrib = tribOrig.gIBSCBS.cClassTrib,
                                gTribRegular = tribOrig.gIBSCBS.gTribRegular == null ? null : new PedidoEnvioRPS_v02.tpGTribRegular()
                                {
                                    cClassTribReg = tribOrig.gIBSCBS.gTribRegular.cClassTribReg
                                }
                            }
                        };
                    }
                    // Each document needs parseable dtEmiDoc, dtCompDoc and tpReeRepRes text, or
                    // the whole request fails.
                    if (declaracaoOrig.IBSCBS.valores.gReeRepRes != null)
                    {
                        var reps = declaracaoOrig.IBSCBS.valores.gReeRepRes.documentos;
                        rps.IBSCBS.valores.gReeRepRes = new PedidoEnvioRPS_v02.tpDocumento[reps.Length];
                        int d = 0;
                        foreach (var r in reps)
                        {
                            var tpDoc = new PedidoEnvioRPS_v02.tpDocumento();
                            var forn = new PedidoEnvioRPS_v02.tpFornecedor();
                            if (r.ItemElementName == tcDocumentosChoiceType.DFeNac)
                            {
                                var dfe = (tcDFeNacional)r.Item;
                                var tpDFe = new PedidoEnvioRPS_v02.tpDFeNacional();
                                tpDFe.tipoChaveDFe = Int32.Parse(dfe.tipoChaveDFe);
                                tpDFe.xTipoChaveDFe = dfe.xTipoChaveDFe;
                                tpDFe.chaveDFe = dfe.chaveDFe;
                                tpDoc.Item = tpDFe;
                            }
                            else if (r.ItemElementName == tcDocumentosChoiceType.DocFiscal)
                            {
                                var df = (tcDocFiscalOutro)r.Item;
                                var tpDF = new PedidoEnvioRPS_v02.tpDocFiscalOutro();
                                tpDF.cMunDocFiscal = Int32.Parse(df.cMunDocFiscal);
                                tpDF.nDocFiscal = df.nDocFiscal;
                                tpDF.xDocFiscal = df.xDocFiscal;
                                tpDoc.Item = tpDF;
                            }
                            else
                            {
                                var od = (tcDocOutro)r.Item;
                                var tpOD = new PedidoEnvioRPS_v02.tpDocOutro();
                                tpOD.nDoc = od.nDoc;
                                tpOD.xDoc = od.xDoc;
                                tpDoc.Item = tpOD;
                            }

                            if (r.fornec != null)
                            {
                                switch (r.fornec.ItemElementName)
                                {
                                    case tcTipoDocumentoIdentificacao.CNPJ: forn.CNPJ = r.fornec.Item; break;
                                    case tcTipoDocumentoIdentificacao.CPF: forn.CPF = r.fornec.Item; break;
                                    case tcTipoDocumentoIdentificacao.NIF: forn.NIF = r.fornec.Item; break;
                                    case tcTipoDocumentoIdentificacao.NaoNIF: forn.NaoNIF = r.fornec.Item; break;
                                }
                                forn.xNome = r.fornec.xNome;
                            }
                            tpDoc.fornec = forn;
                            tpDoc.dtEmiDoc = DateTime.Parse(r.dtEmiDoc);
                            tpDoc.dtCompDoc = DateTime.Parse(r.dtCompDoc);
                            tpDoc.tpReeRepRes = Int32.Parse(r.tpReeRepRes);
                            tpDoc.vlrReeRepRes = r.vlrReeRepRes;
                            tpDoc.xTpReeRepRes = r.xTpReeRepRes;

                            rps.IBSCBS.valores.gReeRepRes[d++] = tpDoc;
                        }
                    }
                }
            }

            // Gera chave de assinatura
            try
            {
                // Both the prestador and the taker come from the first RPS, which is the same
                // entry converted above.
                var dPS = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Prestador;
                var tomadorOrig = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Tomador;
                string inscricaoMunicipal = dPS.InscricaoMunicipal;
                string cpfCnpjTomador = tomadorOrig.IdentificacaoTomador.CpfCnpj.Item;
                string isCpfCnpjTom = "3"; // 3 - Sem CNPJ/CPF, 2 - CPF , 1 - CNPJ
                if (tomadorOrig != null && tomadorOrig.IdentificacaoTomador != null)
                {
                    isCpfCnpjTom = (tomadorOrig.IdentificacaoTomador.CpfCnpj.ItemElementName == ItemChoiceType.CPF) ? "2" : "1";
                }
                var issRetido = (declaracaoOrig.Servico.IssRetido == 1) ? "S" : "N";
                string tpRetPisCofindAssinatura = "N";
                // The service code argument is rps.CodigoServico.ToString(), the parsed
                // CodigoAtividade, not the raw ItemListaServico string that the batch path signs.
                byte[] assinatura = Assinatura_sao_paulo_RTC.Assinatura_sao_paulo_RTC.GeraChaveAssinatura(
                    certificado,
                    inscricaoMunicipal,
                    declaracaoOrig.Rps.IdentificacaoRps.Serie,
                    declaracaoOrig.Rps.IdentificacaoRps.Numero,
                    declaracaoOrig.Rps.DataEmissao,
                    tpRetPisCofindAssinatura,
                    rps.TributacaoRPS[0].ToString(),
                    declaracaoOrig.Servico.Valores.ValorServicos,
                    declaracaoOrig.Servico.Valores.ValorDeducoes,
                    rps.CodigoServico.ToString(),
                    issRetido,
                    isCpfCnpjTom,
                    cpfCnpjTomador
                );
                rps.Assinatura = assinatura;
            }
            catch (Exception ex)
            {
                Log.WriteLine("Erro ao gerar chave de assinatura: " + ex.Message);
                throw;
            }

            // RPS is a single object in this request type, not an array.
            retorno.RPS = rps;
            return retorno;
        }

        /// <summary>
        /// Builds a lote status query. The protocol becomes NumeroLote and the prestador's CPF/CNPJ
        /// becomes the remitter. No certificate or signature is involved.
        /// </summary>
        public PedidoConsultaLote_v02.PedidoConsultaLote ConverteConsultarLoteRpsEnvio(BeltaroConsultarLoteRpsEnvio orig)
        {
            PedidoConsultaLote_v02.PedidoConsultaLote retorno = new PedidoConsultaLote_v02.PedidoConsultaLote();
            retorno.Cabecalho = new PedidoConsultaLote_v02.PedidoConsultaLoteCabecalho();
            retorno.Cabecalho.Versao = 2;
            retorno.Cabecalho.NumeroLote = orig.ConsultarLoteRpsEnvio.Protocolo;
            PedidoConsultaLote_v02.PedidoConsultaLoteCabecalho cab = retorno.Cabecalho;
            PedidoConsultaLote_v02.tpCPFCNPJ cpfCnpj = new PedidoConsultaLote_v02.tpCPFCNPJ();
            cpfCnpj.Item = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
            cpfCnpj.ItemElementName = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName == ItemChoiceType.CPF ? PedidoConsultaLote_v02.ItemChoiceType.CPF : PedidoConsultaLote_v02.ItemChoiceType.CNPJ;
            cab.CPFCNPJRemetente = cpfCnpj;
            return retorno;
        }

        /// <summary>
        /// Looks up an invoice by its RPS key. The remitter type follows the prestador's CPF/CNPJ
        /// choice.
        /// </summary>
        public PedidoConsultaNFe_v02.PedidoConsultaNFe ConverteConsultarNfseRpsEnvio(BeltaroConsultarNfseRpsEnvio orig)
        {
            string cpfCnpjPrestador = orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item;
            string icmPrestador = orig.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal;
            tcIdentificacaoRps rpsOrig = orig.ConsultarNfseRpsEnvio.IdentificacaoRps;
            return new PedidoConsultaNFe_v02.PedidoConsultaNFe()
            {
                Cabecalho = new PedidoConsultaNFe_v02.PedidoConsultaNFeCabecalho()
                {
                    CPFCNPJRemetente = new PedidoConsultaNFe_v02.tpCPFCNPJ()
                    {
                        Item = cpfCnpjPrestador,
                        ItemElementName = orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.ItemElementName == ItemChoiceType.CPF ? PedidoConsultaNFe_v02.ItemChoiceType.CPF : PedidoConsultaNFe_v02.ItemChoiceType.CNPJ
                    },
                    Versao = 2
                },
                Detalhe = new PedidoConsultaNFe_v02.PedidoConsultaNFeDetalhe[]{ new PedidoConsultaNFe_v02.PedidoConsultaNFeDetalhe(){
                    // The key uses the prestador's municipal registration. Both it and the RPS
                    // number must parse as Int64, or FormatException is thrown.
                    Item = new PedidoConsultaNFe_v02.tpChaveRPS()
                    {
                        InscricaoPrestador = Int64.Parse(icmPrestador),
                        SerieRPS = rpsOrig.Serie,
                        NumeroRPS = Int64.Parse(rpsOrig.Numero)
                    }
                }}
            };
        }

        /// <summary>
        /// Queries by invoice number using only NumeroNfseInicial from the range. The final number
        /// is never read, so one request covers one invoice.
        /// </summary>
        public PedidoConsultaNFe_v02.PedidoConsultaNFe ConverteConsultarNfseEnvio(BeltaroConsultarNfseEnvio orig)
        {
            string cpfCnpjPrestador = orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item;
            string icmPrestador = orig.ConsultarNfseFaixaEnvio.Prestador.InscricaoMunicipal;
            string npsNumeroNotaInicial = orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial;
            // Lê a chave da nota gravada no arquivo da NFSe
            String chaveNota = "";
            // The normalized number is used both in the file name and as NumeroNFe, so the key
            // file must be named after the normalized form.
            npsNumeroNotaInicial = FormataNumero(npsNumeroNotaInicial);
            
            // The path is relative and resolves against the process working directory. Example:
            // invoice number 57 gives NFSE-57.txt inside lotes/<prestador CPF/CNPJ>.
            string m_strArquivo = Path.Combine("lotes", cpfCnpjPrestador, $"NFSE-{npsNumeroNotaInicial}.txt");
            // Checked before the file is opened, so a CPF/CNPJ containing '..' or separators
            // cannot move the read outside the lotes folder.
            VerificaCaminhoLotes(m_strArquivo);
            // StreamReader throws FileNotFoundException or DirectoryNotFoundException when no file
            // exists for this prestador and number.
            using (var sr = new StreamReader(m_strArquivo))
            {
                Log.WriteLine($"Lendo arquivo de NFSe para consulta por NFSE: {m_strArquivo}");
                // The whole file content, including any trailing newline, becomes
                // ChaveNotaNacional unchanged.
                chaveNota = sr.ReadToEnd();
            }
            return new PedidoConsultaNFe_v02.PedidoConsultaNFe()
            {
                Cabecalho = new PedidoConsultaNFe_v02.PedidoConsultaNFeCabecalho()
                {
                    CPFCNPJRemetente = new PedidoConsultaNFe_v02.tpCPFCNPJ()
                    {
                        Item = cpfCnpjPrestador,
                        ItemElementName = orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.ItemElementName == ItemChoiceType.CPF ? PedidoConsultaNFe_v02.ItemChoiceType.CPF : PedidoConsultaNFe_v02.ItemChoiceType.CNPJ
                    },
                    Versao = 2
                },
                Detalhe = new PedidoConsultaNFe_v02.PedidoConsultaNFeDetalhe[]{ new PedidoConsultaNFe_v02.PedidoConsultaNFeDetalhe(){
                    // The normalized number and the municipal registration both go through
                    // Int64.Parse. An empty normalized number, where only zeros follow the prefix,
                    // throws FormatException.
                    Item = new PedidoConsultaNFe_v02.tpChaveNFe()
                    {
                        ChaveNotaNacional = chaveNota,
                        NumeroNFe = Int64.Parse(npsNumeroNotaInicial),
                        InscricaoPrestador = Int64.Parse(icmPrestador),
                    }
                }}
            };
        }

        /// <summary>
        /// Reads the stored national key as the number query does, signs the municipal registration
        /// plus the normalized number with the certificate, and returns a one-item request with
        /// transacao true.
        /// </summary>
        public PedidoCancelamentoNFe_v02.PedidoCancelamentoNFe ConverteCancelarNfseEnvio(BeltaroCancelarNfseEnvio orig, X509Certificate2 certificado)
        {
            try
            {
                string inscricaoMunicipal = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
                string cpfCnpjPrestador = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
                string numeroNota = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
                // Lê a chave da nota gravada no arquivo da NFSe
                String chaveNota = "";
                // The normalized number feeds the file name, the cancellation signature and
                // NumeroNFe alike, so all three agree.
                numeroNota = FormataNumero(numeroNota);
                string m_strArquivo = Path.Combine("lotes", cpfCnpjPrestador, $"NFSE-{numeroNota}.txt");
                VerificaCaminhoLotes(m_strArquivo);
                using (var sr = new StreamReader(m_strArquivo))
                {
                    Log.WriteLine($"Lendo arquivo de NFSe para cancelamento: {m_strArquivo}");
                    chaveNota = sr.ReadToEnd();
                }
                // Runs after the file read, so a missing key file fails before the certificate is
                // used.
                byte[] assinatura = Assinatura_sao_paulo_RTC.Assinatura_sao_paulo_RTC.GeraChaveAssinaturaCancelamento(certificado, inscricaoMunicipal, numeroNota);
                return new PedidoCancelamentoNFe_v02.PedidoCancelamentoNFe()
                {
                    Cabecalho = new PedidoCancelamentoNFe_v02.PedidoCancelamentoNFeCabecalho()
                    {
                        Versao = 2,
                        CPFCNPJRemetente = new PedidoCancelamentoNFe_v02.tpCPFCNPJ()
                        {
                            Item = cpfCnpjPrestador,
                            ItemElementName = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName == ItemChoiceType.CPF ? PedidoCancelamentoNFe_v02.ItemChoiceType.CPF : PedidoCancelamentoNFe_v02.ItemChoiceType.CNPJ
                        },
                        transacao = true
                    },
                    Detalhe = new PedidoCancelamentoNFe_v02.PedidoCancelamentoNFeDetalhe[]{ new PedidoCancelamentoNFe_v02.PedidoCancelamentoNFeDetalhe(){
                        ChaveNFe = new PedidoCancelamentoNFe_v02.tpChaveNFe()
                        {
                            ChaveNotaNacional = chaveNota,
                            NumeroNFe = Int64.Parse(numeroNota),
                            InscricaoPrestador = Int64.Parse(inscricaoMunicipal),
                        },
                        AssinaturaCancelamento = assinatura
                    }}
                };
            }
            catch (Exception ex)
            {
                // Any failure, whether the path check, file read, signing or parsing, is logged by
                // its message and rethrown to the caller.
                Log.WriteLine(ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Resolves the 'lotes' base and the candidate to absolute paths and requires the candidate
        /// to start with the base plus a separator, ignoring case. Example: a CPF/CNPJ of '..'
        /// resolves the file directly in the working directory, which lacks the lotes prefix, so
        /// ArgumentException is thrown.
        /// </summary>
        private static void VerificaCaminhoLotes(string caminho)
        {
            // Trimming and then re-adding one separator gives a single trailing separator, so a
            // sibling folder such as 'lotes2' cannot match the prefix.
            string pastaBase = Path.GetFullPath("lotes").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string caminhoCompleto = Path.GetFullPath(caminho);
            if (!caminhoCompleto.StartsWith(pastaBase, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("O caminho do arquivo de NFSe está fora da pasta 'lotes'.");
        }

        /// <summary>
        /// Input longer than 9 characters loses its first 4 characters and then any leading zeros,
        /// while shorter input returns unchanged. Example: '1234000056789' becomes '000056789' and
        /// then '56789'. '000000123' has 9 characters and stays as is. A null input throws
        /// NullReferenceException.
        /// </summary>
        private string FormataNumero(string psnumero)
        {
            if (psnumero.Length > 9)
            {
                return psnumero.Substring(4).TrimStart('0');
            }
            else
                return psnumero;

        }

        /// <summary>
        /// Checks every RPS of the lote. A null or empty tpRetPisCofins sets resposta to the E99
        /// error XML and returns false.
        /// </summary>
        public static bool ValidaCampotpRetPisCofins(BeltaroEnviarLoteRpsEnvio envio, ref String resposta)
        {
            // Array.Exists below stops at the first RPS whose tpRetPisCofins is null or empty.
            // resposta is left untouched when every entry has a value.
            EnviarLoteRpsEnvio enviarLote = envio.EnviarLoteRpsEnvio;
            tcInfRps inf = enviarLote.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps;
            tcInfDeclaracaoPrestacaoServico declaracaoPrestacao = enviarLote.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;
            // Validação do campo tpRetPisCofins
            if (Array.Exists(enviarLote.LoteRps.ListaRps, rps => String.IsNullOrEmpty(rps.InfDeclaracaoPrestacaoServico.Servico.tpRetPisCofins)))
            {
                resposta = RetornoErrotpRetPisCofins();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns a fixed EnviarLoteRpsResposta with one MensagemRetorno of code E99 for the
        /// missing tpRetPisCofins field, with lines joined by \n.
        /// </summary>
        public static string RetornoErrotpRetPisCofins()
        {
            return "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n" +
                "<ListaMensagemRetorno>\n" +
                "<MensagemRetorno>\n" +
                "<Codigo>E99</Codigo>\n" +
                "<Mensagem>O campo obrigatório [ tpRetPisCofins ] não foi informado no XML enviado pelo BeltaroDMS ou está vazio!</Mensagem>\n" +
                "<Correcao>Verifique os dados de envio, realize acerto ou atualização no BeltaroDMS para que seja enviado o campo obrigatório [ tpRetPisCofins ]</Correcao>\n" +
                "</MensagemRetorno>\n" +
                "</ListaMensagemRetorno>\n" +
                "</EnviarLoteRpsResposta>";
        }

        /// <summary>
        /// Retention applies to any tpRetPisCofins other than '2' or '0', so '1' returns true and
        /// '0' returns false. Equals is an exact ordinal comparison, so ' 0' with a space counts as
        /// retention. A null value throws NullReferenceException, which ValidaCampotpRetPisCofins
        /// screens out when it runs first.
        /// </summary>
        private static bool DeveReterPisCofins(tcInfDeclaracaoPrestacaoServico declaracaoOrig)
        {
            if (!declaracaoOrig.Servico.tpRetPisCofins.Equals("2")  && !declaracaoOrig.Servico.tpRetPisCofins.Equals("0"))
                return true;
                else 
                return false;
        }
        
        /// <summary>
        /// Unwraps the request and returns the first RPS's declaration. An empty ListaRps throws
        /// IndexOutOfRangeException.
        /// </summary>
        private static tcInfDeclaracaoPrestacaoServico RetornaPrestacaoServico(BeltaroEnviarLoteRpsEnvio envio)
        {
            EnviarLoteRpsEnvio enviarLote = envio.EnviarLoteRpsEnvio;
            tcInfDeclaracaoPrestacaoServico declaracaoPrestacao = enviarLote.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;
            return declaracaoPrestacao;
        }

        /// <summary>
        /// Does the same first-RPS lookup for an already unwrapped EnviarLoteRpsEnvio.
        /// </summary>
        private static tcInfDeclaracaoPrestacaoServico RetornaPrestacaoServico(EnviarLoteRpsEnvio envio)
        {
            tcInfDeclaracaoPrestacaoServico declaracaoPrestacao = envio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;
            return declaracaoPrestacao;
        }
    }
}
