/*
 * Builds one electronic invoice (NF-e) XML document for a note number from Oracle stored-procedure
 * cursors, signs it with the company certificate, checks the signature and the schema, stores the
 * signed XML on the note row and returns it. enviaLote runs as a single pipeline. It validates the
 * note, reads the header row to build the ide, emit and dest tags and the access key, then loops
 * over the items to build det tags and running totals. After that it builds the transport, totals,
 * billing, payment, additional-info and delivery tags and wraps them in a root chosen by
 * ide_verProc. A failing step usually sets _flagErroNota, adds a row through
 * _formErroNF.dadosGradeResumo and returns an empty string; the purchase-cost lookup for
 * monophasic items instead shows a message box and goes on. The connection opened for the header
 * stays open through the key, item, import, fuel and title queries and is closed once the titles
 * have been read.
 */
using System;
using System.Data;
using System.Data.OracleClient;
using System.Windows.Forms;
using ClasseBelvebex;


namespace QuavoVex
{

    public partial class FormEnvioNF : Form
    {
        #region Metodos de criacao NFE

        /// <summary>
        /// Returns the signed NF-e XML for note pNotaFiscal in series _numeroSerie, or the empty
        /// string held in the local enviaLote when a checked step fails. Along the way it writes
        /// form state: _flagErroNota, _chaveNFE, the certificate, web-service, proxy and layout
        /// fields taken from the header row, and error rows in _formErroNF. The series text must
        /// parse as an integer, because it goes through Convert.ToInt32 for ide_serie, the item and
        /// title cursors and the complementary reference; a non-numeric series fails inside the
        /// header block.
        /// </summary>
        private string enviaLote(int pNotaFiscal)
        {

            #region Variaveis
            // Retornos da verificacao da assinatura
            string metodoAssinatura = default;
            string metodoDigest = default;
            string digestValue = default;
            string signatureValue = default;
            string certificado = default;
            string codigoErro = default;
            #endregion
            // Nothing assigns enviaLote after this line, so every early return gives the caller an
            // empty string. Together with _flagErroNota, that is how a caller tells a failed note
            // from a built one.
            string enviaLote = string.Empty;
            int modalidade = 0;
            // valorNota comes from the header row. When it is zero, each item's commercial unit
            // value and item total are forced to zero, and the same value becomes vPagoNF, against
            // which the payment tags are split.
            double valorNota = 0;

            // cChaveNFE and cDV receive the numeric code and check digit of the access key from
            // whichever key-generation path runs, and both are passed into the ide tag.
            int cChaveNFE = 0;
            int cDV = 0;

            string obsCont = "";
            string obsFisco_codigo = "";
            string obsFisco_texto = "";
            string enderecoEntrega = "";
            string bairroEntrega = "";
            string cidadeCodigoEntrega = "";
            string cidadeNomeEntrega = "";
            string estadoEntrega = "";
            string destCNPJ = "";
            string destCPF = "";
            string obsCont_resumo = "";
            // emi_CPF is filled only when the issuer document read from the cnpj column has fewer
            // than 14 characters; otherwise it stays empty and only emi_CNPJ is used.
            string emi_CPF = "";

            // Header-level CFOP defaults: an item whose own cfop column is empty gets cfopServico
            // when it is a service and cfopProdutos otherwise. cfopProdutos also decides idDest
            // for foreign delivery.
            int cfopProdutos = 0;
            int cfopServico = 0;
            string codigoibgeiss = "";
            double codigoServicoIss = 0;

            string tagEmit = "";
            string tagIde = "";
            string tagDest = "";
            string tagTransp = string.Empty;
            string tagTransporta = "";

            string transpCNPJ = "";
            string transpCPF = "";
            string transpNome = "";
            string transpIE = "";
            string transpEnder = "";
            string transpMun = "";
            string transpUF = "";
            string tagRetTransp = "";
            string tagVeic = "";
            string veicPlaca = "";
            string veicUF = "";
            string veicRNTRC = "";
            string tagVol = "";

            // Volume data from the header row; the vol tag is built only when trav_qVol is
            // non-zero after the header loop.
            double trav_qVol = 0;
            string trav_esp = "";
            string trav_marca = "";
            string trav_nVol = "";
            double trav_pesoL = 0;
            double trav_pesoB = 0;

            // The default "0" is replaced by the header's FRETE column and forced to "9" when the
            // note references a fiscal coupon.
            string modFrete = "0";
            string sitTribAux = "";
            double pRedBC = 0;
            double aliqICMS = 0;
            double valorIcms = 0;
            int modBCST = 0;
            double pMVAST = 0;
            double pRedBCST = 0;
            double vBCST = 0;
            double ItemAliqSubst = 0;
            double vICMSST = 0;

            // regimeApuracao goes into the emitter tag for the newer layouts. A value other than
            // "3" allows the scale fields for four CFOPs, and "1" lets a full tax code above 100
            // replace the two-character CST.
            string regimeApuracao = string.Empty;
            // Purpose of the note as read from FINALIDADE_NFE: 2 or 3 triggers the
            // complementary-note reference query, and 4 triggers the return-note reference query
            // when no coupon is linked.
            int finalidade = 1;
            string uFEmb = "";
            string cLocEmb = "";
            double valorII = 0;
            // benefFiscal first holds the header's value, but each item overwrites it with its own
            // benef_fiscal column before the cBenef and presumed-credit rules use it.
            string benefFiscal = "";

            // The session is set before any connection or command is created in this method. The
            // monophasic lookup further down switches it to a default session and does not switch
            // it back.
            Classe.Sessao = _sessaoAmbiente;
            OracleConnection conPEDV = Classe.ConexaoBanco();
            // First step: a stored procedure checks the note before anything is built. Its cursor
            // returns one row with retorno and mensagem.
            OracleCommand comPEDV = Classe.ConexaoComando("pkgnfe.nfe_valida_nota");
            comPEDV.Connection = conPEDV;
            comPEDV.CommandType = CommandType.StoredProcedure;
            comPEDV.Parameters.Add("p_empresa", OracleType.Number, 10).Value = _empresa;
            comPEDV.Parameters.Add("p_filial", OracleType.Number, 2).Value = _filial;
            comPEDV.Parameters.Add("p_nota_fiscal", OracleType.Number, 8).Value = pNotaFiscal;
            comPEDV.Parameters.Add("p_serie", OracleType.VarChar, 2).Value = _numeroSerie;

            comPEDV.Parameters.Add("cur_nfe_valida_nota", OracleType.Cursor).Direction = ParameterDirection.Output;

            try
            {
                conPEDV.Open();

                // The reader from DBReader is replaced at once by ExecuteReader. The result of
                // Read is not checked, so an empty cursor makes dados["retorno"] throw, and the
                // catch reports it as a validation failure.
                OracleDataReader dados = Classe.DBReader();
                dados = comPEDV.ExecuteReader();
                dados.Read();

                // Only -1 is treated as a rejected note, with the procedure's mensagem shown in
                // the error grid; any other return value lets processing continue.
                if (Convert.ToInt32(dados["retorno"].ToString()) == -1)
                {
                    _flagErroNota = true;
                    _formErroNF.dadosGradeResumo(pNotaFiscal, _numeroSerie, "Valida nota: Falha ao validar nota", dados["mensagem"].ToString(), string.Empty);
                    // Returning from inside the try still runs the finally block, which disposes
                    // the command and closes this first connection.
                    return enviaLote;
                }
            }
            catch (Exception ex)
            {
                // The catch releases the command and connection and reports the exception text
                // with the note and series. The finally block below runs after it as well.
                comPEDV.Dispose();
                conPEDV.Close();
                conPEDV.Dispose();
                _flagErroNota = true;
                _formErroNF.dadosGradeResumo(pNotaFiscal, _numeroSerie, "Valida nota: Não foi possível validar a Nota Fiscal " + pNotaFiscal + "/" + _numeroSerie + ".", ex.Message, string.Empty);
                return enviaLote;
            }
            finally
            {
                comPEDV.Dispose();
                conPEDV.Close();
                conPEDV.Dispose();
            }

            // A second connection and command fetch the header cursor. This connection is opened
            // below and is not closed by the header block's finally, because key generation, key
            // storage, items, import data, fuel data and titles all run on it afterwards.
            conPEDV = Classe.ConexaoBanco();
            comPEDV = Classe.ConexaoComando("pkgNFE.NFE");
            comPEDV.Connection = conPEDV;
            comPEDV.CommandType = CommandType.StoredProcedure;
            comPEDV.Parameters.Add("p_empresa", OracleType.Number, 5).Value = _empresa;
            comPEDV.Parameters.Add("p_filial", OracleType.Number, 5).Value = _filial;
            comPEDV.Parameters.Add("p_nota_fiscal", OracleType.Number, 10).Value = pNotaFiscal;
            comPEDV.Parameters.Add("p_serie", OracleType.VarChar, 5).Value = _numeroSerie;

            comPEDV.Parameters.Add("cur_nfe", OracleType.Cursor).Direction = ParameterDirection.Output;
            try
            {
                conPEDV.Open();


                OracleDataReader dados = Classe.DBReader();
                dados = comPEDV.ExecuteReader();
                // The body runs once for each header row. Each row overwrites every tag, key and
                // transport value set by the previous one, so with several rows the last one wins.
                // With no rows the tags stay empty and the later steps work from the initial
                // values.
                while (dados.Read())
                {
                    string chavenfe = dados["chave_nfe"].ToString();
                    string recibo = dados["recibo_nfe"].ToString();
                    // Replacing the text UTF-8 with ISO-8859-1 rewrites the encoding declaration
                    // inside the stored XML string; the protocol XML gets the same treatment.
                    string docxml = dados["xml_nfe"].ToString().Replace("UTF-8", "ISO-8859-1");
                    string protocolo = dados["protocolo_nfe"].ToString();
                    string protxml = dados["xml_protocolo_nfe"].ToString().Replace("UTF-8", "ISO-8859-1");
                    string situacao = dados["situacao"].ToString();
                    _motivoCancelamento = dados["motivo_canc"].ToString();

                    // _tipoAmbiente and _tipoLayout are copied further down into tipoAmbiente and
                    // tipoImpressao for the ide tag. Non-numeric text here throws, and the header
                    // catch reports it.
                    _tipoAmbiente = Convert.ToInt32(dados["nfe_tipo_ambiente"].ToString());
                    _tipoLayout = Convert.ToInt32(dados["nfe_tipo_layout"].ToString());

                    _nomeCertificadoEmpresa = dados["nfe_certificado"].ToString();
                    // _siglaWS equal to "PR" switches on the per-CST cBenef rules for items, and
                    // _siglaUF equal to "PR" picks the base-reduction formula that starts from the
                    // ICMS base instead of item value plus freight.
                    _siglaWS = dados["nfe_sigla_ws"].ToString();
                    _siglaUF = dados["nfe_estado"].ToString();

                    _proxy = dados["nfe_proxy"].ToString();
                    _usuario = dados["nfe_usuario_proxy"].ToString();
                    _senha = dados["nfe_senha_proxy"].ToString();

                    _licenca_biblioteca = dados["nfe_licenca_biblioteca"].ToString();

                    modalidade = Convert.ToInt32(dados["entrada_saida"].ToString());
                    // ide_cUF feeds the access key, the ide tag and the referenced-note tags of
                    // complementary and return notes.
                    ide_cUF = Convert.ToInt32(dados["CODIGO_IBGE_ESTADO"].ToString());
                    emi_CNPJ = dados["cnpj"].ToString();
                    obsemail = dados["obs_email"].ToString();

                    // ide_serie and ide_nNF are fields filled from the method's inputs, not from
                    // the row. A series that does not parse as an integer throws here.
                    ide_serie = Convert.ToInt32(_numeroSerie);
                    ide_nNF = pNotaFiscal;

                    benefFiscal = dados["benef_fiscal"].ToString();

                    if (emi_CNPJ.Length < 14)
                    {
                        emi_CPF = emi_CNPJ;
                    }
                    // The two export columns are read inside an empty catch, so a row without them
                    // does not stop the note. Whatever was not read keeps its empty initial value,
                    // and an empty uFEmb means no export tag later.
                    try
                    {
                        uFEmb = dados["uf_embarque"].ToString();
                        cLocEmb = dados["local_embarque"].ToString();
                    }
                    catch
                    {
                    }

                    // Free-text values that go straight into the concatenated XML have & turned
                    // into &amp;; the number, code and postal-code fields are passed as read.
                    string nomeEmpresa = dados["NOME_EMPRESA"].ToString().Replace("&", "&amp;");
                    string nomeFantasiaEmpresa = dados["FANTASIA"].ToString().Replace("&", "&amp;");
                    string enderecoEmpresa = dados["ENDERECO_EMPRESA"].ToString().Replace("&", "&amp;");
                    string numeroEmpresa = dados["NUMERO_EMPRESA"].ToString();
                    string complementoEmpresa = dados["COMPLEMENTO_EMPRESA"].ToString().Replace("&", "&amp;");
                    string bairroEmpresa = dados["BAIRRO_EMPRESA"].ToString().Replace("&", "&amp;");
                    string codigoMunicipioEmpresa = dados["CODIGO_IBGE_EMPRESA"].ToString();
                    string descricaoMunicipioEmpresa = dados["DESC_CIDADE_EMPRESA"].ToString();
                    string estadoEmpresa = dados["ESTADO_EMPRESA"].ToString();
                    string cepEmpresa = dados["CEP_EMPRESA"].ToString();
                    // The issuer's country code and name are fixed literals, not read from the
                    // row.
                    string codigoPaisEmpresa = "1058";
                    string nomePaisEmpresa = "Brasil";
                    string telefoneEmpresa = dados["FONE_EMPRESA"].ToString();
                    string ieEmpresa = dados["IE_EMPRESA"].ToString();
                    string ieStEmpresa = dados["IEST"].ToString();
                    string inscMunicipalEmpresa = dados["INSC_MUNICIPAL_EMPRESA"].ToString();
                    string CNAEEmpresa = dados["CNAE"].ToString();
                    // REGIME_APURACAO is kept for the item loop and the emitter tag.
                    regimeApuracao = dados["REGIME_APURACAO"].ToString();

                    obsCont = dados["OBS"].ToString();
                    obsFisco_codigo = dados["COD_OBS"].ToString();
                    obsFisco_texto = dados["DESC_COD_OBS"].ToString().Trim();
                    enderecoEntrega = dados["ENDERECO_ENT"].ToString();
                    bairroEntrega = dados["BAIRRO_ENT"].ToString();
                    cidadeCodigoEntrega = dados["CODIGO_IBGE_CIDADE_ENT"].ToString();
                    string cepEntrega = dados["CEP_ENT"].ToString();
                    cidadeNomeEntrega = dados["DESC_CIDADE_ENT"].ToString().Trim();
                    estadoEntrega = dados["SIGLA_ESTADO_ENTREGA"].ToString();
                    obsCont_resumo = dados["OBSSEMCORTES"].ToString();

                    // Both CFOP defaults go through Convert.ToInt32, so an empty column throws and
                    // the header catch reports it.
                    cfopProdutos = Convert.ToInt32(dados["cfop_produto"].ToString());
                    cfopServico = Convert.ToInt32(dados["cfop_servico"].ToString());
                    codigoibgeiss = dados["codigo_ibge_iss"].ToString();

                    // COD_ISSQN is kept as a double. A service item later stops the note when it
                    // is zero, and it is converted to int for the service-list code.
                    codigoServicoIss = Convert.ToDouble(dados["COD_ISSQN"].ToString());
                    valorNota = Convert.ToDouble(dados["valor_nota"].ToString());

                    // Layouts 2.00, 3.10 and 4.00 share the same emitter builder, which also takes
                    // regimeApuracao. Any other version string falls to the older builder, which
                    // does not.
                    if (ide_verProc == "2.00")
                    {
                        tagEmit = util2G.emitente2G(emi_CNPJ, emi_CPF, nomeEmpresa, nomeFantasiaEmpresa, enderecoEmpresa, numeroEmpresa, complementoEmpresa, bairroEmpresa, codigoMunicipioEmpresa, descricaoMunicipioEmpresa, estadoEmpresa, cepEmpresa, codigoPaisEmpresa, nomePaisEmpresa, telefoneEmpresa, ieEmpresa, ieStEmpresa, inscMunicipalEmpresa, CNAEEmpresa, regimeApuracao);
                    }
                    else if (ide_verProc == "3.10")
                    {
                        tagEmit = util2G.emitente2G(emi_CNPJ, emi_CPF, nomeEmpresa, nomeFantasiaEmpresa, enderecoEmpresa, numeroEmpresa, complementoEmpresa, bairroEmpresa, codigoMunicipioEmpresa, descricaoMunicipioEmpresa, estadoEmpresa, cepEmpresa, codigoPaisEmpresa, nomePaisEmpresa, telefoneEmpresa, ieEmpresa, ieStEmpresa, inscMunicipalEmpresa, CNAEEmpresa, regimeApuracao);
                    }
                    else if (ide_verProc == "4.00")
                    {
                        tagEmit = util2G.emitente2G(emi_CNPJ, emi_CPF, nomeEmpresa, nomeFantasiaEmpresa, enderecoEmpresa, numeroEmpresa, complementoEmpresa, bairroEmpresa, codigoMunicipioEmpresa, descricaoMunicipioEmpresa, estadoEmpresa, cepEmpresa, codigoPaisEmpresa, nomePaisEmpresa, telefoneEmpresa, ieEmpresa, ieStEmpresa, inscMunicipalEmpresa, CNAEEmpresa, regimeApuracao);
                    }
                    else
                    {
                        tagEmit = util2G.emitente(emi_CNPJ, emi_CPF, nomeEmpresa, nomeFantasiaEmpresa, enderecoEmpresa, numeroEmpresa, complementoEmpresa, bairroEmpresa, codigoMunicipioEmpresa, descricaoMunicipioEmpresa, estadoEmpresa, cepEmpresa, codigoPaisEmpresa, nomePaisEmpresa, telefoneEmpresa, ieEmpresa, ieStEmpresa, inscMunicipalEmpresa, CNAEEmpresa);
                    }

                    string naturezaOperacao = dados["DESC_NAT_OPERACAO"].ToString().Replace("&", "&amp;");
                    int indicacaoPagto = Convert.ToInt32(dados["indicacaoPagto"].ToString());

                    // Parsed DateTime values serve the 2.00 and older ide builders; 3.10 and 4.00
                    // use the preformatted text columns read just below.
                    DateTime dataEmissAux = Convert.ToDateTime(dados["EMISSAO"].ToString());
                    DateTime dataSaiAux = Convert.ToDateTime(dados["DATA_SAIDA_NFE"].ToString());

                    // ide_dEmi310 is a field. Besides the ide tag, its first ten characters become
                    // baseDate for the ISS total after the item loop.
                    ide_dEmi310 = dados["EMISSAO_310"].ToString();
                    string ide_dSaiEnt310 = dados["DATA_SAIDA_NFE_310"].ToString();

                    string cmunfg = dados["CODIGO_IBGE_EMPRESA"].ToString();
                    int tipoImpressao = _tipoLayout;
                    int tipoAmbiente = _tipoAmbiente;
                    finalidade = Convert.ToInt32(dados["FINALIDADE_NFE"].ToString());
                    // The emission type comes from the form's combo box: index 0 gives 1, index 1
                    // gives 2, and so on. It feeds the ide tag and the key generators.
                    int tipoEmissao = cbTpEmissao.SelectedIndex + 1;
                    int procEmi = 0;
                    string tagNFrefs = "";
                    string chaveNFEref = "";
                    // complemento_ref_nf must hold a number even when the note is not
                    // complementary, because it is always converted here; an empty value throws
                    // and the header catch reports it.
                    int nNFref = Convert.ToInt32(dados["complemento_ref_nf"].ToString());
                    string serieNFref = dados["COMPLEMENTO_REF_SERIE"].ToString();
                    int indFinal = Convert.ToInt32(dados["tipo_consumidor"].ToString());
                    int indPres = Convert.ToInt32(dados["consumidor_presente"].ToString());

                    string ecf = dados["cupom_fiscal"].ToString();

                    // When the header row carries no coupon number, it is looked up in coml_cupom
                    // by note, series, company and branch. A non-empty result makes the note refer
                    // to that coupon.
                    if (ecf.Length == 0)
                    {
                        ecf = Classe.DBRetornaValor("select to_char(numero_cupom) from coml_cupom " +
                            " where nota_fiscal = " + pNotaFiscal + " and serie = '" + _numeroSerie + "' " +
                            " and empresa = " + _empresa + " and filial = " + _filial);
                    }

                    // A found coupon adds an ECF reference tag first in tagNFrefs. Later it also
                    // forces idDest, indFinal and indPres to 1 and modFrete to "9", and it blocks
                    // the return-note references.
                    if (ecf.Length > 0)
                    {
                        tagNFrefs += util2G.ECFRef("2D", 1, Convert.ToInt32(ecf));

                    }

                    // tempx records how far the complementary lookup got, and the catch puts it
                    // into the error text. It is 2 after the command is prepared and rises to 9 as
                    // each column is read.
                    int tempx = 1;
                    // Finalidade 2 or 3 means the note refers to another note, numbered nNFref.
                    // Its details come from a separate procedure on its own connection.
                    if (finalidade == 2 | finalidade == 3)
                    {
                        OracleConnection conNFREF = Classe.ConexaoBanco();
                        OracleCommand comNFREF = Classe.ConexaoComando("pkgNFE.nfe_complemetar");
                        comNFREF.Connection = conNFREF;
                        comNFREF.CommandType = CommandType.StoredProcedure;
                        comNFREF.Parameters.Add("p_empresa", OracleType.Number, 5).Value = _empresa;
                        comNFREF.Parameters.Add("p_filial", OracleType.Number, 5).Value = _filial;
                        comNFREF.Parameters.Add("p_nota_fiscal", OracleType.Number, 10).Value = nNFref;
                        comNFREF.Parameters.Add("p_serie", OracleType.VarChar, 5).Value = _numeroSerie;

                        comNFREF.Parameters.Add("cur_nfe_complemetar", OracleType.Cursor).Direction = ParameterDirection.Output;
                        tempx = 2;
                        try
                        {
                            conNFREF.Open();

                            OracleDataReader dadosNFREF = Classe.DBReader();
                            dadosNFREF = comNFREF.ExecuteReader();
                            // Only the first row is read and the result of Read is not checked. A
                            // missing referenced note makes the first column access throw, and the
                            // catch reports it with tempx 3.
                            dadosNFREF.Read();
                            tempx = 3;
                            string dEmiNFref = dadosNFREF["emissao"].ToString();
                            tempx = 4;
                            string cpfCnpjNFref = dadosNFREF["cpf_cnpj"].ToString();
                            tempx = 5;
                            int modNFref = Convert.ToInt32(dadosNFREF["modelo"].ToString());
                            tempx = 6;
                            chaveNFEref = dadosNFREF["chave_nfe"].ToString();
                            tempx = 7;
                            // Both version branches build the reference the same way. With no
                            // access key on the referenced note, an NFRef tag is built from UF,
                            // emission date, document, model, the current series and the note
                            // number; with a key, only the key is used.
                            if (ide_verProc == "2.00")
                            {
                                tempx = 8;
                                if (chaveNFEref.Length < 1)
                                {
                                    tagNFrefs += util2G.NFRef(ide_cUF, dEmiNFref, cpfCnpjNFref, modNFref, Convert.ToInt32(_numeroSerie), nNFref);
                                }
                                else
                                {
                                    tagNFrefs += util2G.NFeRef(chaveNFEref);
                                }
                            }
                            else
                            {
                                tempx = 9;
                                if (chaveNFEref.Length < 1)
                                {
                                    tagNFrefs += util2G.NFRef(ide_cUF, dEmiNFref, cpfCnpjNFref, modNFref, Convert.ToInt32(_numeroSerie), nNFref);
                                }
                                else
                                {
                                    tagNFrefs += util2G.NFeRef(chaveNFEref);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // On failure the complementary connection is released and the error
                            // row carries tempx, the referenced note number and its series, so the
                            // failing column can be told apart.
                            conNFREF.Dispose();
                            conNFREF.Close();
                            comNFREF.Dispose();
                            _flagErroNota = true;
                            _formErroNF.dadosGradeResumo(pNotaFiscal, _numeroSerie, "Falha ao Buscar Dados NF Complementar." + tempx + " NF" + nNFref + " serie " + serieNFref, ex.Message, string.Empty);
                            return enviaLote;
                        }
                        finally
                        {
                            comNFREF.Dispose();
                            conNFREF.Close();
                            conNFREF.Dispose();
                        }
                    }
                    // tempDev plays the same role as tempx for the return-note lookup and ends in
                    // the error text.
                    int tempDev = 0;
                    // Return notes (finalidade 4) get their references from a procedure keyed by
                    // this note, and only when no coupon was found. With the non-short-circuit &,
                    // both conditions are evaluated every time.
                    if ((ecf.Length == 0) & (finalidade == 4))
                    {
                        OracleConnection conNFREF = Classe.ConexaoBanco();
                        OracleCommand comNFREF = Classe.ConexaoComando("pkgNFE.nfe_devolucao");
                        comNFREF.Connection = conNFREF;
                        comNFREF.CommandType = CommandType.StoredProcedure;
                        comNFREF.Parameters.Add("p_empresa", OracleType.Number, 5).Value = _empresa;
                        comNFREF.Parameters.Add("p_filial", OracleType.Number, 5).Value = _filial;
                        comNFREF.Parameters.Add("p_nota_fiscal", OracleType.Number, 10).Value = pNotaFiscal;
                        comNFREF.Parameters.Add("p_serie", OracleType.VarChar, 5).Value = _numeroSerie;

                        comNFREF.Parameters.Add("cur_nfe_devolucao", OracleType.Cursor).Direction = ParameterDirection.Output;

                        tempDev = 1;
                        try
                        {
                            conNFREF.Open();

                            OracleDataReader dadosNFREF = Classe.DBReader();
                            dadosNFREF = comNFREF.ExecuteReader();
                            // Each row describes one returned document and appends one reference
                            // tag, so a note that returns several documents gets several
                            // references.
                            while (dadosNFREF.Read())
                            {
                                tempDev = 2;
                                string dEmiNFref = dadosNFREF["emissao"].ToString();
                                tempDev = 3;
                                string cpfCnpjNFref = dadosNFREF["cpf_cnpj"].ToString();
                                tempDev = 4;
                                int modNFref = Convert.ToInt32(dadosNFREF["modelo"].ToString());
                                tempDev = 5;
                                // chave_nfe_devolucao is optional. A cursor without it leaves
                                // chaveNFEref empty, which makes the reference an NFRef built from
                                // the individual fields.
                                try
                                {
                                    chaveNFEref = dadosNFREF["chave_nfe_devolucao"].ToString();
                                }
                                catch
                                {
                                    chaveNFEref = "";
                                }
                                tempDev = 6;
                                if (ide_verProc == "2.00")
                                {
                                    if (chaveNFEref.Length == 0)
                                    {
                                        tempDev = 7;
                                        // Unlike the complementary case, return references use
                                        // serieNFref from COMPLEMENTO_REF_SERIE. An empty or
                                        // non-numeric value throws, and the catch reports it with
                                        // tempDev 7 or 9.
                                        tagNFrefs += util2G.NFRef(ide_cUF, dEmiNFref, cpfCnpjNFref, modNFref, Convert.ToInt32(serieNFref), nNFref);
                                    }
                                    else
                                    {
                                        tempDev = 8;
                                        tagNFrefs += util2G.NFeRef(chaveNFEref);
                                    }


                                }
                                else
                                {
                                    if (chaveNFEref.Length == 0)
                                    {
                                        tempDev = 9;
                                        tagNFrefs += util2G.NFRef(ide_cUF, dEmiNFref, cpfCnpjNFref, modNFref, Convert.ToInt32(serieNFref), nNFref);
                                    }
                                    else
                                    {
                                        tempDev = 10;
                                        tagNFrefs += util2G.NFeRef(chaveNFEref);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Failures in the return lookup are reported with tempDev placed
                            // before the text.
                            conNFREF.Dispose();
                            conNFREF.Close();
                            comNFREF.Dispose();
                            _flagErroNota = true;
                            _formErroNF.dadosGradeResumo(pNotaFiscal, _numeroSerie, tempDev.ToString() + " Falha ao Buscar Dados NF Devolução.", ex.Message, string.Empty);
                            return enviaLote;
                        }
                        finally
                        {
                            comNFREF.Dispose();
                            conNFREF.Close();
                            conNFREF.Dispose();
                        }
                    }

                    // These strings are the parts of the access key. ano keeps the last two digits
                    // of the emission year and mes is padded to two, so month 3 becomes "03".
                    string cUF = Convert.ToString(ide_cUF);
                    string ano = dataEmissAux.Year.ToString().PadLeft(4, '0').Substring(2, 2);
                    string mes = dataEmissAux.Month.ToString().PadLeft(2, '0');
                    string mod = Convert.ToString(ide_mode).Trim();
                    string serie = Convert.ToString(ide_serie).Trim();
                    string nNF = Convert.ToString(ide_nNF).Trim();
                    string cNF = "";
                    // A fixed literal is stored in _codigoseguranca and passed to both software
                    // key generators.
                    _codigoseguranca = "Belvebex";
                    string cNFGerado = "";
                    string dvGerado = "";

                    //CRIA CHAVE DE ACESSO DA NOTA FISCAL

                    if (emi_CNPJ.Length == 11)
                    {
                        // emitente pessoa fisica: a chave e gerada no banco

                        OracleCommand comNFEChave = Classe.ConexaoComando("pkgNFE.NFE_CHAVE_ACESSO");
                        // Issuers whose document has exactly 11 characters get their key from a
                        // database procedure that runs on the header connection, still open here.
                        comNFEChave.Connection = conPEDV;
                        comNFEChave.CommandType = CommandType.StoredProcedure;
                        try
                        {

                            comNFEChave.Parameters.Add("p_codigo_uf", OracleType.Number, 2).Value = ide_cUF;
                            comNFEChave.Parameters.Add("p_ano_mes_emissao", OracleType.VarChar, 4).Value = ano + mes;
                            comNFEChave.Parameters.Add("p_cnpj_cpf", OracleType.VarChar, 14).Value = emi_CNPJ;
                            comNFEChave.Parameters.Add("p_modelo", OracleType.VarChar, 2).Value = mod;
                            comNFEChave.Parameters.Add("p_serie", OracleType.VarChar, 3).Value = serie;
                            comNFEChave.Parameters.Add("p_nota_fiscal", OracleType.VarChar, 9).Value = nNF;

                            // The three output parameters return the key without its digit, the
                            // digit alone and the full key. Only the full key is kept as text; the
                            // other two are converted to int for the ide tag.
                            comNFEChave.Parameters.Add("chave_NFE", OracleType.VarChar, 44).Direction = ParameterDirection.Output;
                            comNFEChave.Parameters.Add("digito_chave", OracleType.VarChar, 44).Direction = ParameterDirection.Output;
                            comNFEChave.Parameters.Add("chave_digito_NFE", OracleType.VarChar, 44).Direction = ParameterDirection.Output;

                            comNFEChave.ExecuteNonQuery();
                            _chaveNFE = Convert.ToString(comNFEChave.Parameters["chave_digito_NFE"].Value);
                            cChaveNFE = Convert.ToInt32(comNFEChave.Parameters["chave_NFE"].Value);
                            cDV = Convert.ToInt32(comNFEChave.Parameters["digito_chave"].Value);
                        }
                        catch (Exception ex)
                        {
                            comNFEChave.Dispose();
                            conPEDV.Close();
                            conPEDV.Dispose();
                            _flagErroNota = true;
                            _formErroNF.dadosGradeResumo(pNotaFiscal, _numeroSerie, "Criando chave NFe: Não foi possível gerar a Chave NFe", ex.Message, string.Empty);
                            return enviaLote;
                        }
                        // A full key must be 44 characters. Anything shorter is reported together
                        // with its actual length, and the note stops.
                        if (_chaveNFE.Length < 44)
                        {
                            _flagErroNota = true;
                            _formErroNF.dadosGradeResumo(pNotaFiscal, _numeroSerie, "Criando chave NFe: A chave de acesso não foi gerada corretamente" + _chaveNFE + " Tamanho: " + _chaveNFE.Length, "", string.Empty);
                            conPEDV.Close();
                            conPEDV.Dispose();
                            return enviaLote;
                        }
                    }
                    else
                    {
                        // Other issuers get the key computed in code. The 2G generator used for
                        // 2.00, 3.10 and 4.00 also takes the emission type; the older one does
                        // not.
                        string tpEmis = Convert.ToString(tipoEmissao);


                        int verGerarChaveNFe = 0;


                        if (ide_verProc == "2.00")
                        {
                            verGerarChaveNFe = util2G.CriaChaveNFe2G(cUF, ano, mes, emi_CNPJ, mod, serie, nNF, tpEmis, _codigoseguranca, ref cNF, ref cNFGerado, ref dvGerado, ref _chaveNFE);
                        }
                        else if (ide_verProc == "3.10")
                        {
                            verGerarChaveNFe = util2G.CriaChaveNFe2G(cUF, ano, mes, emi_CNPJ, mod, serie, nNF, tpEmis, _codigoseguranca, ref cNF, ref cNFGerado, ref dvGerado, ref _chaveNFE);

                        }
                        else if (ide_verProc == "4.00")
                        {
                            verGerarChaveNFe = util2G.CriaChaveNFe2G(cUF, ano, mes, emi_CNPJ, mod, serie, nNF, tpEmis, _codigoseguranca, ref cNF, ref cNFGerado, ref dvGerado, ref _chaveNFE);
                        }
                        else
                        {
                            verGerarChaveNFe = util2G.CriaChaveNFe(cUF, ano, mes, emi_CNPJ, mod, serie, nNF, _codigoseguranca, ref cNF, ref cNFGerado, ref dvGerado, ref _chaveNFE);
                        }
                        // The generators signal success with 5601. Any other result stops the
                        // note, and cNF, which the generator filled by reference, is shown as the
                        // error detail.
                        if (verGerarChaveNFe != 5601)
                        {

                            comPEDV.Dispose();
                            conPEDV.Close();
                            conPEDV.Dispose();
                            _flagErroNota = true;
                            _formErroNF.dadosGradeResumo(pNotaFiscal, _numeroSerie, "Criando chave NFe: Não foi possível criar Chave NFe.", cNF, string.Empty);
                            return enviaLote;
                        }
                        // The generated numeric code and digit come back as text and are converted
                        // for the ide tag.
                        cChaveNFE = Convert.ToInt32(cNFGerado);
                        cDV = Convert.ToInt32(dvGerado);
                    }
                    // Whichever path produced it, the key is saved on the note through
                    // nfe_grava_chave before any more tags are built. The procedure answers with a
                    // retorno/mensagem row like the validation step.
                    OracleDataReader dadosGravaChave = Classe.DBReader();
                    OracleCommand comGravaChave = Classe.ConexaoComando("pkgnfe.nfe_grava_chave");
                    comGravaChave.Connection = conPEDV;
                    comGravaChave.CommandType = CommandType.StoredProcedure;
                    comGravaChave.Parameters.Add("p_empresa", OracleType.Number, 3).Value = _empresa;
                    comGravaChave.Parameters.Add("p_filial", OracleType.Number, 3).Value = _filial;
                    comGravaChave.Parameters.Add("p_nota_fiscal", OracleType.Number, 8).Value = pNotaFiscal;
                    comGravaChave.Parameters.Add("p_serie", OracleType.VarChar, 2).Value = _numeroSerie;
                    comGravaChave.Parameters.Add("p_chave_nfe", OracleType.VarChar, 44).Value = _chaveNFE;
                    comGravaChave.Parameters.Add("cur_nfe_grava_chave", OracleType.Cursor).Direction = ParameterDirection.Output;

                    try
                    {
                        dadosGravaChave = comGravaChave.ExecuteReader();

                        // The Read result is not checked, so an empty answer throws, and the catch
                        // reports it as a key-update failure.
                        dadosGravaChave.Read();

                        string mensagem = dadosGravaChave["mensagem"].ToString();
                        int retorno = Convert.ToInt32(dadosGravaChave["retorno"].ToString());


                        // -1 means the database refused the key; its message goes to the error
                        // grid and the connection is closed before returning.
                        if (retorno == -1)
                        {
                            _flagErroNota = true;
                            _formErroNF.dadosGradeResumo(pNotaFiscal, _numeroSerie, "Gravando chave NFe: ", mensagem, string.Empty);
                            conPEDV.Close();
                            conPEDV.Dispose();
                            return enviaLote;
                        }

                    }
                    catch (Exception ex)
                    {
                        comGravaChave.Dispose();
                        dadosGravaChave.Dispose();
                        conPEDV.Close();
                        conPEDV.Dispose();
                        _flagErroNota = true;
                        _formErroNF.dadosGradeResumo(pNotaFiscal, _numeroSerie, "Gravando chave NFe: Não foi possível atualizar a Chave NFe", ex.Message, string.Empty);
                        return enviaLote;
                    }
                    finally
                    {
                        // The finally block releases only the command and reader; the header
                        // connection stays open for the item loop.
                        comGravaChave.Dispose();
                        dadosGravaChave.Dispose();
                    }

                    //tagIde
                    string hSaiEnt = string.Empty;
                    // The contingency date, its 3.10 text form and the justification stay empty or
                    // at their minimum, so the ide tag is built without contingency data.
                    DateTime dhCont = DateTime.MinValue;
                    string dhCont310 = "";
                    string xJust = string.Empty;

                    // idDest starts at 1. A delivery state of "EX" raises it to 3 unless
                    // cfopProdutos lies strictly between 1000 and 2000 or between 5000 and 6000,
                    // so 7101 gives 3 and 5102 gives 1. Any other delivery state that differs from
                    // the issuer's state gives 2.
                    int idDest = 1;
                    if (estadoEntrega == "EX")
                    {
                        idDest = 3;
                        if ((cfopProdutos > 1000 & cfopProdutos < 2000) | (cfopProdutos > 5000 & cfopProdutos < 6000))
                        {
                            idDest = 1;
                        }
                    }
                    // The intermediary indicator is fixed at 0 and only the 4.00 ide builder
                    // receives it.
                    int ide_indIntermed = 0;
                    if (estadoEntrega != "EX" && estadoEntrega != estadoEmpresa)
                    {
                        idDest = 2;
                    }
                    // A linked coupon overrides the destination rules: idDest, indFinal and
                    // indPres all become 1, whatever was read or derived above.
                    if (ecf.Length > 0)
                    {
                        idDest = 1;
                        indFinal = 1;
                        indPres = 1;
                    }

                    //ide_tag (constroi a tag ide conforme a versao do xml)
                    if (ide_verProc == "2.00")
                    {
                        // The 2.00 and older ide builders take DateTime values, and 2.00 also
                        // takes an empty exit time and the contingency fields. 3.10 and 4.00 take
                        // the preformatted date text plus idDest, indFinal and indPres.
                        tagIde = util2G.identificador2G(ide_cUF, cChaveNFE, naturezaOperacao, indicacaoPagto, ide_mode, ide_serie, ide_nNF, dataEmissAux, dataSaiAux, hSaiEnt, modalidade, cmunfg, tagNFrefs, tipoImpressao, tipoEmissao, cDV, tipoAmbiente, finalidade, procEmi, ide_verProc, dhCont, xJust);
                    }
                    else if (ide_verProc == "3.10")
                    {
                        tagIde = util2G.identificador300(ide_cUF, cChaveNFE, naturezaOperacao, indicacaoPagto, ide_mode, ide_serie, ide_nNF, ide_dEmi310, ide_dSaiEnt310, modalidade, idDest, cmunfg, tagNFrefs, tipoImpressao, tipoEmissao, cDV, tipoAmbiente, finalidade, indFinal, indPres, procEmi, ide_verProc, dhCont310, xJust);
                    }
                    else if (ide_verProc == "4.00")
                    {
                        // The 4.00 ide builder is the only one without indicacaoPagto and the only
                        // one with the intermediary indicator.
                        tagIde = util2G.identificador202006(ide_cUF, cChaveNFE, naturezaOperacao, ide_mode, ide_serie, ide_nNF, ide_dEmi310, ide_dSaiEnt310, modalidade, idDest, cmunfg, tagNFrefs, tipoImpressao, tipoEmissao, cDV, tipoAmbiente, finalidade, indFinal, indPres, procEmi, ide_verProc, dhCont310, xJust, ide_indIntermed);
                    }
                    else
                    {
                        tagIde = util2G.identificador(ide_cUF, cChaveNFE, naturezaOperacao, indicacaoPagto, ide_mode, ide_serie, ide_nNF, dataEmissAux, dataSaiAux, modalidade, cmunfg, tagNFrefs, tipoImpressao, tipoEmissao, cDV, tipoAmbiente, finalidade, procEmi, ide_verProc);
                    }

                    // A recipient document shorter than 14 characters is treated as a CPF and
                    // anything else as a CNPJ, so exactly one of destCPF and destCNPJ is filled.
                    if (dados["CPF_CNPJ_DESTINATARIO"].ToString().Length < 14)
                    {
                        destCPF = dados["CPF_CNPJ_DESTINATARIO"].ToString();
                    }
                    else
                    {
                        destCNPJ = dados["CPF_CNPJ_DESTINATARIO"].ToString();
                    }

                    string destNome = dados["NOME_CLI"].ToString().Replace("&", "&amp;");
                    string destFantasia = dados["FANTASIA_CLI"].ToString().Replace("&", "&amp;");
                    string destEndereco = dados["ENDERECO_CLI"].ToString().Replace("&", "&amp;");
                    string destNumero = dados["NUMERO_CLI"].ToString();
                    string destComple = dados["COMPLEMENTO_CLI"].ToString().Replace("&", "&amp;");
                    string destBairro = dados["BAIRRO_CLI"].ToString().Replace("&", "&amp;");
                    string destCidCod = dados["CODIGO_IBGE_CLIENTE"].ToString();
                    string destCid = dados["CIDADE_CLI"].ToString().Replace("&", "&amp;");
                    string destUF = dados["UF_CLI"].ToString();
                    string destCEP = dados["CEP_CLI"].ToString();
                    string destPaisCod = dados["codigo_pais"].ToString();
                    string destPaisNome = dados["nome_pais"].ToString();
                    string destFone = dados["FONE_CLI"].ToString();
                    string destIE = dados["INSC_ESTADUAL_CLI"].ToString();

                    // The text ISENTO in the recipient's state registration is turned into an
                    // empty registration before indInsc is derived.
                    if (destIE == "ISENTO")
                    {
                        destIE = "";
                    }
                    string destISUF = "";
                    string destEmail = dados["E_MAIL"].ToString();
                    string documentoCliente = dados["rg_cliente"].ToString();
                    string tipoInsc = dados["TIPO_INSC_ESTADUAL"].ToString();
                    string indInsc = "";

                    // indInsc rules. A foreign destination (idDest 3) gives "9" and clears the
                    // registration. Otherwise, registration type "N" gives "9"; an empty
                    // registration gives "2" and a present one gives "1".
                    if (idDest == 3)
                    {
                        indInsc = "9";
                        destIE = "";
                    }
                    else if (destIE == "")
                    {
                        if (tipoInsc == "N")
                        {
                            indInsc = "9";
                        }
                        else
                        {
                            indInsc = "2";
                        }
                    }
                    else
                    {
                        if (tipoInsc == "N")
                        {
                            indInsc = "9";
                        }
                        else
                        {
                            indInsc = "1";
                        }
                    }
                    // No foreign-id value is read, so 3.10 and 4.00 always get an empty
                    // idEstrangeiro.
                    string idEstrangeiro = "";
                    if (ide_verProc == "2.00")
                    {
                        // 3.10 and 4.00 share one recipient builder that takes indInsc, the client
                        // document and the e-mail. 2.00 takes the e-mail but not indInsc, and
                        // older versions take neither.
                        tagDest = util2G.destinatario2G(destCNPJ, destCPF, destNome, destEndereco, destNumero, destComple, destBairro, destCidCod, destCid, destUF, destCEP, destPaisCod, destPaisNome, destFone, destIE, destISUF, destEmail);
                    }
                    else if (ide_verProc == "3.10")
                    {
                        tagDest = util2G.destinatario310(destCNPJ, destCPF, documentoCliente, destNome, destEndereco, destNumero, destComple, destBairro, destCidCod, destCid, destUF, destCEP, destPaisCod, destPaisNome, destFone, indInsc, destIE, destISUF, idEstrangeiro, destEmail);
                    }
                    else if (ide_verProc == "4.00")
                    {
                        tagDest = util2G.destinatario310(destCNPJ, destCPF, documentoCliente, destNome, destEndereco, destNumero,
                            destComple, destBairro, destCidCod, destCid, destUF, destCEP, destPaisCod, destPaisNome, destFone, indInsc, destIE, destISUF, idEstrangeiro, destEmail);
                    }
                    else
                    {
                        tagDest = util2G.destinatario(destCNPJ, destCPF, destNome, destEndereco, destNumero, destComple, destBairro, destCidCod, destCid, destUF, destCEP, destPaisCod, destPaisNome, destFone, destIE, destISUF);
                    }

                    // The freight mode comes from the FRETE column and is overridden to "9" when a
                    // coupon is linked.
                    modFrete = dados["FRETE"].ToString();

                    if (ecf.Length > 0)
                    {
                        modFrete = "9";
                    }

                    //transporte
                    transpCNPJ = "";
                    transpCPF = "";
                    // A transporter document longer than 11 characters is taken as a CNPJ and
                    // anything else as a CPF, so an empty document ends up in transpCPF.
                    if (dados["CPF_CNPJ_TRANSP"].ToString().Length > 11)
                    {
                        transpCNPJ = dados["CPF_CNPJ_TRANSP"].ToString();
                    }
                    else
                    {
                        transpCPF = dados["CPF_CNPJ_TRANSP"].ToString();
                    }
                    transpNome = dados["NOME_TRANSP"].ToString().Replace("&", "&amp;");
                    transpIE = dados["INSC_ESTADUAL_TRANSP"].ToString();
                    transpEnder = dados["ENDERECO_TRANSP"].ToString().Replace("&", "&amp;");
                    transpMun = dados["CIDADE_TRANSP"].ToString();
                    transpUF = dados["UF_TRANSP"].ToString();
                    veicPlaca = dados["PLACA"].ToString();
                    // The vehicle's UF is taken from the transporter's UF column, and the RNTRC is
                    // always empty.
                    veicUF = dados["UF_TRANSP"].ToString();
                    veicRNTRC = "";
                    trav_qVol = Convert.ToDouble(dados["QTDE_ESPECIE"].ToString());
                    trav_esp = dados["ESPECIE"].ToString();
                    trav_marca = dados["marca_transp"].ToString();
                    trav_nVol = dados["numeracao_transp"].ToString();
                    trav_pesoL = Convert.ToDouble(dados["PESO_LIQUIDO"].ToString());
                    trav_pesoB = Convert.ToDouble(dados["PESO_BRUTO"].ToString());
                    // VALOR_II is optional. A missing or non-numeric column leaves 0, which later
                    // becomes the total import duty.
                    try
                    {
                        valorII = Convert.ToDouble(dados["VALOR_II"].ToString());
                    }
                    catch
                    {
                        valorII = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception not handled inside the header loop, such as a bad number, date or
                // missing column, ends up here with the exception message.
                comPEDV.Dispose();
                conPEDV.Close();
                conPEDV.Dispose();
                _flagErroNota = true;
                _formErroNF.dadosGradeResumo(pNotaFiscal, _numeroSerie, "Gerando cabeçalho NFe : ", ex.Message, string.Empty);
                return enviaLote;
            }
            finally
            {
                // Only the command is disposed, because the item, import, fuel and title queries
                // still run on conPEDV.
                comPEDV.Dispose();
            }

            // Dados_Gerais_Detalhe

            double total_vBC = 0;
            // These totals grow as each item is processed and feed the ICMS and ISS total tags.
            // Service items add to the vServ, ISS and service PIS/COFINS totals only, while goods
            // add to the product and tax totals.
            double total_vICMS = 0;
            double total_vBCST = 0;
            double total_vST = 0;
            double total_vProd = 0;
            double total_frete = 0;
            double total_seguro = 0;
            double total_desconto = 0;
            double total_ipi = 0;
            double total_baseIPI = 0;
            double total_II = 0;
            double total_vIPI = 0;
            double total_PIS = 0;
            double total_COFINS = 0;
            double total_despesas = 0;
            double total_tributos = 0;
            double total_ICMSDeson = 0;
            double total_vServ = 0;
            double total_vBCISS = 0;
            double total_vISS = 0;
            double total_vPISServ = 0;
            double total_vCOFINSServ = 0;
            double total_vICMSUFDest = 0;
            double total_vICMSUFRemet = 0;
            double total_vFCPUFDest = 0;
            double total_vFCPST = 0;

            // The taxable-unit fields are overwritten for each item from the qtde_2, qtde and
            // preco_unitario_2 columns.
            string qtdeTrib = "0";
            double qtdeTribValor = 0;
            string valorUnitTrib = "0";
            double precoUnitTrib = 0;
            double valorFrete = 0;
            double valorSeguro = 0;
            double valorDesconto = 0;

            // notaItem numbers the det tags from 1, in the order the item cursor returns them.
            int notaItem = 0;
            string tagDetAux = "";
            string med_nLote = "";
            double med_qLote = 0;
            double med_vPMC = 0;
            string tagprodMed = "";
            string CEST_Opc = "";

            // Fields for the ICMS split with the destination UF, read for each item; the split tag
            // is built only when vBCUFDest is positive.
            double vBCUFDest = 0;
            double pFCPUFDest = 0;
            double pICMSUFDest = 0;
            double pICMSInter = 0;
            double pICMSInterPart = 0;
            double vFCPUFDest = 0;
            double vICMSUFDest = 0;
            double vICMSUFRemet = 0;
            // tempFor marks how far the current item got and ends in the item-loop error text.
            // Some values repeat (12, 16 and 17), so a reported number can point to more than one
            // step.
            int tempFor = 1;

            // The item cursor runs on the header connection, still open, and the import and fuel
            // cursors for each item use that connection too.
            OracleCommand ocNFeItens = Classe.ConexaoComando("pkgNFE.NFE_ITENS_VENDA");
            ocNFeItens.Connection = conPEDV;
            ocNFeItens.CommandType = CommandType.StoredProcedure;
            ocNFeItens.Parameters.Add("p_empresa", OracleType.Number, 5).Value = _empresa;
            ocNFeItens.Parameters.Add("p_filial", OracleType.Number, 5).Value = _filial;
            ocNFeItens.Parameters.Add("p_nota_fiscal", OracleType.Number, 10).Value = pNotaFiscal;
            // The series is sent as an integer even though the parameter is declared as VarChar.
            ocNFeItens.Parameters.Add("p_serie", OracleType.VarChar, 5).Value = Convert.ToInt32(_numeroSerie);

            ocNFeItens.Parameters.Add("cur_itens_venda", OracleType.Cursor).Direction = ParameterDirection.Output;
            try
            {
                OracleDataReader dadosItens = Classe.DBReader();
                dadosItens = ocNFeItens.ExecuteReader();
                while (dadosItens.Read())
                {
                    notaItem++;
                    tempFor = 2;
                    // The product type is compared after upper-casing; "S" marks a service, and a
                    // service item takes the ISSQN path instead of ICMS.
                    string ServicoItem = dadosItens["tipo_produto"].ToString().ToUpper();
                    string codigoItem = dadosItens["produto"].ToString();
                    string barraItem = dadosItens["codigo_barra"].ToString();
                    string descricaoItem = dadosItens["descricao"].ToString().Replace("&", "&amp;");
                    string fiscalItem = dadosItens["classif_fiscal"].ToString();

                    // pMVAST is set from PERC_ICMS_SN here, but the tax section resets it to 0
                    // before it is used.
                    pMVAST = Convert.ToDouble(dadosItens["PERC_ICMS_SN"].ToString());

                    string extipiItem = "";
                    if (dadosItens["extipi"].ToString().Length >= 1)
                    {
                        extipiItem = dadosItens["extipi"].ToString();
                    }

                    int generoItem = Convert.ToInt32(dadosItens["genero_produto_ncm"].ToString());
                    // An empty cfop becomes 0, which is replaced just below by the header's
                    // service or product default.
                    int cfopItem = dadosItens["cfop"].ToString().Length == 0 ? 0 : Convert.ToInt32(dadosItens["cfop"].ToString());
                    string unidadeItem = dadosItens["unidade_com"].ToString();
                    string qtdeItem = dadosItens["qtde_com"].ToString().Trim();
                    double qtdeItemValor = Convert.ToDouble(dadosItens["qtde_com"].ToString().Trim());
                    string valorUnitCom = dadosItens["preco_unitario_com"].ToString();
                    double preco_unitario = Convert.ToDouble(dadosItens["preco_unitario"].ToString());
                    double valorItem = Convert.ToDouble(dadosItens["valor_item"].ToString());

                    // A note with zero total value gets zero commercial unit price and zero item
                    // value on every item.
                    if (valorNota == 0)
                    {
                        valorUnitCom = "0";
                        valorItem = 0;
                    }
                    tempFor = 3;
                    if (cfopItem == 0)
                    {
                        if (ServicoItem == "S")
                        {
                            cfopItem = cfopServico;
                        }
                        else
                        {
                            cfopItem = cfopProdutos;
                        }
                    }
                    // Only goods read base_icms; services start with a zero ICMS base.
                    double baseCalcItem;
                    if (ServicoItem != "S")
                    {
                        baseCalcItem = Convert.ToDouble(dadosItens["base_icms"].ToString());
                    }
                    else
                    {
                        baseCalcItem = 0;
                    }
                    double baseCalcICMS = baseCalcItem;
                    tempFor = 4;

                    // Declaracao de importacao
                    string numeroDI = string.Empty;
                    // Import declaration data for the item. Each declaration row adds a DI tag
                    // with its additions nested inside, and drawbackAdicao keeps the value of the
                    // last addition read, which is later used for CFOP 7127.
                    string localDesembaraco = string.Empty;
                    string ufDesembaraco = string.Empty;
                    string codigoExportador = string.Empty;
                    string tagDI = string.Empty;
                    string dataRegistro310 = string.Empty;
                    string dataDesembaraco310 = string.Empty;
                    int viaTransporte = 0;
                    double valorAFRMM = 0;
                    int tipoIntermedio = 0;
                    string cnpjEncomendante = string.Empty;
                    string ufEncomendante = string.Empty;
                    string drawbackAdicao = string.Empty;

                    OracleDataReader dadosDI = Classe.DBReader();
                    OracleCommand comDI = Classe.ConexaoComando("pkgnfe.nfe_di");
                    comDI.Connection = conPEDV;
                    comDI.CommandType = CommandType.StoredProcedure;
                    comDI.Parameters.Add("p_empresa", OracleType.Number, 3).Value = _empresa;
                    comDI.Parameters.Add("p_filial", OracleType.Number, 3).Value = _filial;
                    comDI.Parameters.Add("p_nota_fiscal", OracleType.Number, 8).Value = pNotaFiscal;
                    comDI.Parameters.Add("p_serie", OracleType.VarChar, 2).Value = _numeroSerie;
                    comDI.Parameters.Add("p_produto", OracleType.VarChar, 20).Value = codigoItem;
                    comDI.Parameters.Add("cur_nfe_DI", OracleType.Cursor).Direction = ParameterDirection.Output;
                    dadosDI = comDI.ExecuteReader();
                    // Each declaration of this product on the note appends to tagDI. Both dates go
                    // through Convert.ToDateTime even for layouts that use the text dates, so an
                    // invalid date throws and fails the item loop.
                    while (dadosDI.Read())
                    {
                        tempFor = 5;
                        numeroDI = dadosDI["numero_di"].ToString();
                        DateTime dataRegistro = Convert.ToDateTime(dadosDI["data_registro"].ToString());
                        localDesembaraco = dadosDI["local_desembaraco"].ToString();
                        ufDesembaraco = dadosDI["uf_desembaraco"].ToString();
                        DateTime dataDesembaraco = Convert.ToDateTime(dadosDI["data_desembaraco"].ToString());
                        codigoExportador = dadosDI["codigo_exportador"].ToString();
                        // Each optional 3.10 column is read in its own empty catch, so a missing
                        // column keeps that field's initial value and the declaration is still
                        // built.
                        try
                        {
                            dataRegistro310 = dadosDI["data_registro310"].ToString();
                        }
                        catch { }
                        try
                        {
                            dataDesembaraco310 = dadosDI["data_desembaraco310"].ToString();
                        }
                        catch { }
                        try
                        {
                            viaTransporte = Convert.ToInt32(dadosDI["via_transporte"].ToString());
                        }
                        catch { }
                        try
                        {
                            valorAFRMM = Convert.ToDouble(dadosDI["VALOR_AFRMM"].ToString());
                        }
                        catch { }
                        try
                        {
                            tipoIntermedio = Convert.ToInt32(dadosDI["TIPO_INTERMEDIO"].ToString());
                        }
                        catch { }
                        try
                        {
                            cnpjEncomendante = dadosDI["CNPJ_ENCOMENDANTE"].ToString();
                        }
                        catch { }
                        try
                        {
                            ufEncomendante = dadosDI["SIGLA_UF_ENCOMENDANTE"].ToString();
                        }
                        catch { }

                        string tagAdi = string.Empty;
                        int numeroAdicao = 0;
                        int sequenciaAdicao = 0;
                        string codigoFabricante = string.Empty;
                        double valorDescontoDI = 0;
                        tempFor = 51;
                        OracleDataReader dadosAdicao = Classe.DBReader();
                        OracleCommand comAdicao = Classe.ConexaoComando("pkgnfe.nfe_di_adicao");
                        comAdicao.Connection = conPEDV;
                        comAdicao.CommandType = CommandType.StoredProcedure;
                        comAdicao.Parameters.Add("p_empresa", OracleType.Number, 3).Value = _empresa;
                        comAdicao.Parameters.Add("p_filial", OracleType.Number, 3).Value = _filial;
                        comAdicao.Parameters.Add("p_nota_fiscal", OracleType.Number, 8).Value = pNotaFiscal;
                        comAdicao.Parameters.Add("p_serie", OracleType.VarChar, 2).Value = _numeroSerie;
                        comAdicao.Parameters.Add("p_produto", OracleType.VarChar, 20).Value = codigoItem;
                        comAdicao.Parameters.Add("p_numero_di", OracleType.VarChar, 10).Value = numeroDI;
                        comAdicao.Parameters.Add("cur_nfe_di_adicao", OracleType.Cursor).Direction = ParameterDirection.Output;
                        dadosAdicao = comAdicao.ExecuteReader();
                        // Additions are fetched for each declaration number; each row becomes one
                        // adi tag. 3.10 and 4.00 include the drawback value, while older layouts
                        // do not.
                        while (dadosAdicao.Read())
                        {
                            tempFor = 6;
                            numeroAdicao = Convert.ToInt32(dadosAdicao["numero_adicao"].ToString());
                            sequenciaAdicao = Convert.ToInt32(dadosAdicao["sequencia"].ToString());
                            codigoFabricante = dadosAdicao["codigo_fabricante"].ToString();
                            valorDescontoDI = Convert.ToDouble(dadosAdicao["valor_desconto"].ToString());
                            drawbackAdicao = dadosAdicao["DRAWBACK"].ToString();
                            if (ide_verProc == "3.10")
                            {
                                tagAdi += util2G.adi310(numeroAdicao, sequenciaAdicao, codigoFabricante, valorDescontoDI, drawbackAdicao);
                            }
                            else if (ide_verProc == "4.00")
                            {
                                tagAdi += util2G.adi310(numeroAdicao, sequenciaAdicao, codigoFabricante, valorDescontoDI, drawbackAdicao);
                            }
                            else
                            {
                                tagAdi += util2G.adi(numeroAdicao, sequenciaAdicao, codigoFabricante, valorDescontoDI);
                            }
                        }
                        // The DI tag for 3.10 and 4.00 uses the text dates and the transport,
                        // AFRMM and intermediary fields; older layouts use the parsed DateTime
                        // values and leave those fields out.
                        if (ide_verProc == "3.10")
                        {
                            tagDI += util2G.DI310(numeroDI, dataRegistro310, localDesembaraco, ufDesembaraco, dataDesembaraco310, viaTransporte, valorAFRMM, tipoIntermedio, cnpjEncomendante, ufEncomendante, codigoExportador, tagAdi);
                        }
                        else if (ide_verProc == "4.00")
                        {
                            tagDI += util2G.DI310(numeroDI, dataRegistro310, localDesembaraco, ufDesembaraco, dataDesembaraco310, viaTransporte, valorAFRMM, tipoIntermedio, cnpjEncomendante, ufEncomendante, codigoExportador, tagAdi);
                        }
                        else
                        {
                            tagDI += util2G.DI(numeroDI, dataRegistro, localDesembaraco, ufDesembaraco, dataDesembaraco, codigoExportador, tagAdi);
                        }
                    }

                    //produto anp
                    tempFor = 7;
                    string tagComb = string.Empty;
                    // Fuel data for the item from nfe_Comb. Rows with an empty prod_anp are
                    // skipped, and each remaining row appends one comb tag.
                    OracleDataReader dadosComb = Classe.DBReader();
                    OracleCommand comComb = Classe.ConexaoComando("pkgnfe.nfe_Comb");
                    comComb.Connection = conPEDV;
                    comComb.CommandType = CommandType.StoredProcedure;
                    comComb.Parameters.Add("p_empresa", OracleType.Number, 3).Value = _empresa;
                    comComb.Parameters.Add("p_filial", OracleType.Number, 3).Value = _filial;
                    comComb.Parameters.Add("p_nota_fiscal", OracleType.Number, 8).Value = pNotaFiscal;
                    comComb.Parameters.Add("p_serie", OracleType.VarChar, 2).Value = _numeroSerie;
                    comComb.Parameters.Add("p_produto", OracleType.VarChar, 20).Value = codigoItem;
                    comComb.Parameters.Add("cur_nfe_Comb", OracleType.Cursor).Direction = ParameterDirection.Output;
                    dadosComb = comComb.ExecuteReader();
                    while (dadosComb.Read())
                    {
                        if (dadosComb["prod_anp"].ToString().Length > 0)
                        {
                            tempFor = 8;
                            string cProdANP = dadosComb["prod_anp"].ToString();
                            string CODIF_nota = dadosComb["reg_codif"].ToString();
                            double qTemp_nota = Convert.ToDouble(dadosComb["qtde_temp"].ToString());
                            string UFCons_nota = dadosComb["uf_consumo"].ToString();
                            double qBCProd_nota = Convert.ToDouble(dadosComb["base_cide"].ToString().Trim());
                            double vAliqProd_nota = Convert.ToDouble(dadosComb["perc_cide"].ToString().Trim());
                            double vCIDE_nota = Convert.ToDouble(dadosComb["valor_cide"].ToString().Trim());
                            string complementoComb = "";
                            string descANP_nota = descricaoItem;
                            double vPart = 0;
                            double pGLP = 0;
                            double pGNn = 0;
                            double pGNi = 0;
                            // For this one ANP product code, the gas percentage is set to 100 and
                            // the starting price comes from the item's preco_unitario_2. The other
                            // gas fields stay 0.
                            if (cProdANP == "210203001")
                            {
                                pGLP = 100;
                                vPart = Convert.ToDouble(dadosItens["preco_unitario_2"].ToString());
                            }
                            // The 4.00 fuel tag takes the description, the gas fields and a
                            // complement; 3.10 takes a fixed 0 in the second position; 2.00 and
                            // older take only the code, CODIF, temperature, UF and CIDE data.
                            if (ide_verProc == "3.10")
                            {
                                tagComb += util2G.comb310(cProdANP, 0, CODIF_nota, qTemp_nota, UFCons_nota, qBCProd_nota, vAliqProd_nota, vCIDE_nota);
                            }
                            else if (ide_verProc == "4.00")
                            {
                                tagComb += util2G.comb400(cProdANP, descANP_nota, pGLP, pGNn, pGNi, vPart, CODIF_nota, qTemp_nota, UFCons_nota, qBCProd_nota, vAliqProd_nota, vCIDE_nota, complementoComb);
                            }
                            else
                            {
                                tagComb += util2G.comb2G(cProdANP, CODIF_nota, qTemp_nota, UFCons_nota, qBCProd_nota, vAliqProd_nota, vCIDE_nota);
                            }
                        }
                    }
                    tempFor = 9;
                    // The taxable unit keeps the commercial barcode, while quantity and price come
                    // from separate columns: qtdeTrib is text from qtde_2, and qtdeTribValor is
                    // numeric from qtde.
                    string barraTrib = barraItem;
                    string unidadeTrib = dadosItens["unidade"].ToString();
                    qtdeTrib = dadosItens["qtde_2"].ToString().Trim();
                    qtdeTribValor = Convert.ToDouble(dadosItens["qtde"].ToString().Trim());
                    valorUnitTrib = dadosItens["preco_unitario_2"].ToString();
                    precoUnitTrib = Convert.ToDouble(dadosItens["preco_unitario"].ToString());
                    valorFrete = Convert.ToDouble(dadosItens["valor_frete"].ToString());
                    valorSeguro = Convert.ToDouble(dadosItens["valor_seguro"].ToString());
                    valorDesconto = Convert.ToDouble(dadosItens["valor_desconto"].ToString());
                    // The item's import tag is whatever the declaration loop built, empty when the
                    // product has no declaration.
                    string tagDIProduto = tagDI;
                    string tagEspecifico = "";
                    double valorAcessorias = Convert.ToDouble(dadosItens["valor_outras_despesas"].ToString());
                    tempFor = 10;
                    // indTot 1 makes the item count in the note total; it is set to 0 for services
                    // below.
                    int indTot = 1;
                    string xPed = dadosItens["ordem_compra"].ToString();
                    string nItemPed = dadosItens["item_ordem_compra"].ToString();
                    string NVE = "";
                    string nFCI = "";
                    string drawback = dadosItens["drawback"].ToString();
                    string regExportacao = dadosItens["reg_exportacao"].ToString();
                    string chaveExportacao = dadosItens["chave_exportacao"].ToString();
                    string qtdeExportacao = dadosItens["qtde_exportacao"].ToString();
                    string tagExportaItem = "";
                    // For CFOP 7127 with no drawback on the item, the drawback of the last import
                    // addition is used. An export detail tag is then built when a drawback exists
                    // or the CFOP is 7127.
                    if (cfopItem == 7127 && drawback.Length == 0)
                    {
                        drawback = drawbackAdicao;
                    }
                    if (drawback.Length > 0 || cfopItem == 7127)
                    {
                        tagExportaItem = util2G.detExport(drawback, regExportacao, chaveExportacao, qtdeExportacao);
                    }
                    CEST_Opc = dadosItens["CEST_Opc"].ToString();
                    tempFor = 11;

                    // Vehicle fields are optional columns. Each is read in its own empty catch, so
                    // a cursor without them leaves empty strings and tpOp 0.
                    int tpOp = 0;
                    string chassi = "";
                    string cCor = "";
                    string xCor = "";
                    string pot = "";
                    string cilin = "";
                    string pesoL = "";
                    string pesoB = "";
                    string nSerie = "";
                    string tpComb = "";
                    string nMotor = "";
                    string CMT = "";
                    string dist = "";
                    string anoMod = "";
                    string anoFab = "";
                    string tpPint = "";
                    string tpVeic = "";
                    string espVeic = "";
                    string VIN = "";
                    string condVeic = "";
                    string cModelo = "";
                    string cCorPint = "";
                    string lotacao = "";
                    string tpRestricao = "";

                    try
                    {
                        tpOp = Convert.ToInt16(dadosItens["tipo_operacao"].ToString());
                    }
                    catch { }
                    try
                    {
                        chassi = dadosItens["chassi"].ToString();
                    }
                    catch { }
                    try
                    {
                        cCor = dadosItens["cor_codigo"].ToString();
                    }
                    catch { }
                    try
                    {
                        xCor = dadosItens["cor_descricao"].ToString();
                    }
                    catch { }
                    try
                    {
                        pot = dadosItens["potencia"].ToString();
                    }
                    catch { }
                    try
                    {
                        cilin = dadosItens["cilindradas"].ToString();
                    }
                    catch { }
                    try
                    {
                        pesoL = dadosItens["peso_liquido"].ToString();
                    }
                    catch { }
                    try
                    {
                        pesoB = dadosItens["peso_bruto"].ToString();
                    }
                    catch { }
                    try
                    {
                        nSerie = dadosItens["serial"].ToString();
                    }
                    catch { }
                    try
                    {
                        tpComb = dadosItens["tipo_combustivel"].ToString();
                    }
                    catch { }
                    try
                    {
                        nMotor = dadosItens["numero_motor"].ToString();
                    }
                    catch { }
                    try
                    {
                        CMT = dadosItens["cmt"].ToString();
                    }
                    catch { }
                    try
                    {
                        dist = dadosItens["distancia_eixos"].ToString();
                    }
                    catch { }
                    try
                    {
                        anoMod = dadosItens["ano_modelo"].ToString();
                    }
                    catch { }
                    try
                    {
                        anoFab = dadosItens["ano_fabricacao"].ToString();
                    }
                    catch { }
                    try
                    {
                        tpPint = dadosItens["tipo_pintura"].ToString();
                    }
                    catch { }
                    try
                    {
                        tpVeic = dadosItens["tipo_veiculo"].ToString();
                    }
                    catch { }
                    try
                    {
                        espVeic = dadosItens["especie_veiculo"].ToString();
                    }
                    catch { }
                    try
                    {
                        VIN = dadosItens["vin"].ToString();
                    }
                    catch { }
                    try
                    {
                        condVeic = dadosItens["condicao_veiculo"].ToString();
                    }
                    catch { }
                    try
                    {
                        cModelo = dadosItens["codigo_modelo"].ToString();
                    }
                    catch { }
                    try
                    {
                        cCorPint = dadosItens["cor_denatran"].ToString();
                    }
                    catch { }
                    try
                    {
                        lotacao = dadosItens["lotacao"].ToString();
                    }
                    catch { }
                    try
                    {
                        tpRestricao = dadosItens["tipo_restricao"].ToString();
                    }
                    catch { }


                    // veicProd
                    if (chassi.Length > 0)
                    {
                        // A non-empty chassis makes the item a vehicle, and its tag becomes the
                        // item's specific tag.
                        tagEspecifico = util2G.veicProd2G(tpOp, chassi, cCor, xCor, pot, cilin, pesoL, pesoB, nSerie, tpComb, nMotor, CMT, dist, anoMod, anoFab, tpPint, tpVeic, espVeic, VIN, condVeic, cModelo, cCorPint, lotacao, tpRestricao);
                    }

                    string txtProduto = string.Empty;
                    string tagrastro = string.Empty;
                    string cAgreg = "";
                    // Service items skip the batch/medicine block. For goods, a non-empty
                    // lote_estoque builds a med tag (3.10) or a rastro tag (4.00).
                    if (ServicoItem == "S")
                    {
                        indTot = 0;
                    }
                    else
                    {
                        tempFor = 12;
                        try
                        {
                            med_nLote = dadosItens["lote_estoque"].ToString();
                            tempFor = 13;
                            if (med_nLote.Length > 0)
                            {
                                tempFor = 14;
                                med_nLote = dadosItens["lote_estoque"].ToString();
                                tempFor = 15;
                                // The expiry date must parse. If it does not, the catch below
                                // clears tagprodMed and the item continues without batch data.
                                DateTime med_dVal310 = Convert.ToDateTime(dadosItens["lote_validade"].ToString());
                                tempFor = 16;
                                DateTime med_fab310;

                                try
                                {
                                    tempFor = 17;
                                    // A missing or invalid manufacture date falls back to the
                                    // current date and time rather than failing the item.
                                    med_fab310 = Convert.ToDateTime(dadosItens["lote_fabricacao"].ToString());
                                }
                                catch
                                {
                                    tempFor = 18;
                                    med_fab310 = DateTime.Now;
                                }
                                tempFor = 19;
                                med_vPMC = Convert.ToDouble(dadosItens["preco_unitario"].ToString());
                                tempFor = 20;
                                // The batch quantity is the commercial quantity divided by 10000,
                                // so a qtde_com of 50000 gives 5.
                                med_qLote = qtdeItemValor / 10000;
                                tempFor = 16;
                                // In 3.10 the med tag replaces tagEspecifico, including any
                                // vehicle tag set above.
                                if (ide_verProc == "3.10")
                                {
                                    tagprodMed = util2G.med(med_nLote, med_qLote, med_fab310, med_dVal310, med_vPMC);
                                    tagEspecifico = tagprodMed;
                                }

                                tempFor = 17;
                                // In 4.00 batch data goes into a separate rastro tag passed to the
                                // product builder, and tagEspecifico keeps any vehicle tag.
                                if (ide_verProc == "4.00")
                                {
                                    tagrastro = util2G.rastro(med_nLote, med_qLote, med_fab310, med_dVal310, cAgreg);
                                }

                            }
                            else
                            {
                                tagprodMed = "";
                            }
                        }
                        catch
                        {
                            // Any failure in the batch block only clears tagprodMed; a rastro tag
                            // that was already built is kept.
                            tagprodMed = "";
                        }
                    }
                    // tempFor goes back to 12, so errors after this point report lower numbers
                    // than the batch block did.
                    tempFor = 12;

                    // indEscala, cnpjFabricante and cBenef stay empty unless the rules below fill
                    // them, and only the 4.00 product builder receives them.
                    string indEscala = "";
                    string cnpjFabricante = "";
                    string cBenef = "";

                    // codigo de beneficio fiscal

                    sitTribAux = dadosItens["SITUACAO_TRIBUTARIA"].ToString();
                    // From here on benefFiscal is the item's own benefit code; the header's value
                    // read earlier is overwritten.
                    benefFiscal = dadosItens["benef_fiscal"].ToString();
                    // When _siglaWS is "PR", the benefit code is sent only for CST 51, 41, 50 and
                    // 20, each in two- or three-digit form. For CST 20, an NCM in the listed set
                    // replaces it with a fixed code. Elsewhere, any non-empty benefit code is
                    // sent.
                    if ((_siglaWS == "PR"))
                    {
                        if ((sitTribAux == "051") | (sitTribAux == "51"))
                        {
                            cBenef = benefFiscal;
                        }
                        if ((sitTribAux == "041") | (sitTribAux == "41"))
                        {
                            cBenef = benefFiscal;
                        }
                        if ((sitTribAux == "050") | (sitTribAux == "50"))
                        {
                            cBenef = benefFiscal;
                        }
                        if ((sitTribAux == "020") | (sitTribAux == "20"))
                        {
                            cBenef = benefFiscal;
                            if ((fiscalItem == "72162100") | (fiscalItem == "72143000") | (fiscalItem == "72149100") | (fiscalItem == "72149910") | (fiscalItem == "72149990") | (fiscalItem == "72161000") | (fiscalItem == "72162100") | (fiscalItem == "72162200") | (fiscalItem == "72163100") | (fiscalItem == "72163200") | (fiscalItem == "72164010") | (fiscalItem == "72169100"))
                            {
                                cBenef = "PR820013";
                            }
                        }
                    }
                    else
                    {
                        if (benefFiscal.Length > 0)
                        {
                            cBenef = benefFiscal;
                        }
                    }

                    // Estorno de ICMS referente a ST
                    string indBemSped = "N";
                    // tagCredPresumido stays empty unless the company parameter read below is "S"
                    // and the item has a benefit code.
                    string tagCredPresumido = "";

                    // The system parameter is read through f_sist_valor_parametrodef for this
                    // company and branch, with "N" as the fallback argument.
                    string parametroSql = " select f_sist_valor_parametrodef(" + _empresa + "," + _filial + ", 1243, 'N') from dual";

                    indBemSped = (Classe.DBRetornaValor(parametroSql));

                    // Presumed credit applies only when the parameter is "S" and the item has a
                    // benefit code. Only ICMS rates of exactly 17, 12 or 7 produce a percentage;
                    // any other rate leaves it at 0 and no tag.
                    if (indBemSped == "S" && benefFiscal.Length > 0)
                    {
                        double percCredPresumido = 0;
                        double valorCredPresumido = 0;

                        aliqICMS = Convert.ToDouble(dadosItens["perc_icms"].ToString());
                        valorIcms = Convert.ToDouble(dadosItens["valor_icms"].ToString());

                        // Example: a rate of 17 with ICMS 200.00 gives 75 percent, 150.00. A rate
                        // of 12 with ICMS 120.00 gives 120 × 64.583 / 100 = 77.4996, rounded to
                        // 77.50.
                        if (aliqICMS == 17)
                        {
                            percCredPresumido = 75;
                            valorCredPresumido = (Math.Round(((valorIcms * percCredPresumido) / 100), 2));

                        }
                        if (aliqICMS == 12)
                        {
                            percCredPresumido = 64.583;
                            valorCredPresumido = (Math.Round(((valorIcms * percCredPresumido) / 100), 2));
                        }
                        if (aliqICMS == 7)
                        {
                            percCredPresumido = 39.285;
                            valorCredPresumido = (Math.Round(((valorIcms * percCredPresumido) / 100), 2));
                        }

                        if (percCredPresumido > 0)
                        {
                            tagCredPresumido = util2G.CredPresumido(benefFiscal, percCredPresumido, valorCredPresumido);
                        }
                    }

                    // Outside regime "3", items with CFOP 5101, 5401, 6101 or 6401 are flagged as
                    // not produced at scale ("N"), with _CNPJEmpresaPrestadora as the
                    // manufacturer.
                    if ((regimeApuracao != "3"))
                    {
                        if ((cfopItem == 5101))
                        {
                            indEscala = "N";
                            cnpjFabricante = _CNPJEmpresaPrestadora;

                        }
                        else if ((cfopItem == 5401))
                        {
                            indEscala = "N";
                            cnpjFabricante = _CNPJEmpresaPrestadora;


                        }
                        else if ((cfopItem == 6101))
                        {
                            indEscala = "N";
                            cnpjFabricante = _CNPJEmpresaPrestadora;

                        }
                        else if ((cfopItem == 6401))
                        {
                            indEscala = "N";
                            cnpjFabricante = _CNPJEmpresaPrestadora;

                        }
                    }

                    // In 2.00, 3.10 and 4.00, the fuel tags are appended to the specific tag
                    // before the product tag is built. Older layouts get neither fuel nor export
                    // data and take numeric quantities and prices instead of text.
                    if (ide_verProc == "2.00")
                    {
                        tagEspecifico += tagComb;
                        // nItemPed is converted to Int16 only for 2.00, so an empty or non-numeric
                        // purchase-order item fails the item loop there.
                        txtProduto = util2G.produto2G(codigoItem, barraItem, descricaoItem, fiscalItem, extipiItem, cfopItem, unidadeItem, qtdeItem, valorUnitCom, valorItem, barraTrib, unidadeTrib, qtdeTrib, valorUnitTrib, valorFrete, valorSeguro, valorDesconto, valorAcessorias, indTot, tagDIProduto, tagEspecifico, xPed, Convert.ToInt16(nItemPed));
                    }
                    else if (ide_verProc == "3.10")
                    {
                        tagEspecifico += tagComb;
                        txtProduto = util2G.produtoNT2015003(codigoItem, barraItem, descricaoItem, fiscalItem, NVE, CEST_Opc, extipiItem, cfopItem, unidadeItem, qtdeItem, valorUnitCom, valorItem, barraTrib, unidadeTrib, qtdeTrib, valorUnitTrib, valorFrete, valorSeguro, valorDesconto, valorAcessorias, indTot, tagDIProduto, tagExportaItem, tagEspecifico, xPed, nItemPed, nFCI);
                    }
                    else if (ide_verProc == "4.00")
                    {
                        tagEspecifico += tagComb;
                        txtProduto = util2G.produtoNT2019001(codigoItem, barraItem, descricaoItem, fiscalItem, NVE, CEST_Opc, indEscala, cnpjFabricante, cBenef, extipiItem, cfopItem, unidadeItem, qtdeItem, valorUnitCom, valorItem, barraTrib, unidadeTrib, qtdeTrib, valorUnitTrib, valorFrete, valorSeguro, valorDesconto, valorAcessorias, indTot, tagDIProduto, tagExportaItem, tagEspecifico, xPed, nItemPed, nFCI, tagrastro, tagCredPresumido);
                    }
                    else
                    {
                        txtProduto = util2G.produto(codigoItem, barraItem, descricaoItem, fiscalItem, extipiItem, generoItem, cfopItem, unidadeItem, qtdeItemValor, preco_unitario, valorItem, barraTrib, unidadeTrib, qtdeTribValor, precoUnitTrib, valorFrete, valorSeguro, valorDesconto, tagDIProduto, tagEspecifico);
                    }

                    // mudanca situacao tributaria
                    tempFor = 13;
                    // The first character of SITUACAO_TRIBUTARIA is the origin and the next two
                    // are the CST, so "040" gives origin "0" and CST "40". A value shorter than
                    // three characters throws, and the error is reported with tempFor 13.
                    sitTribAux = dadosItens["SITUACAO_TRIBUTARIA"].ToString();
                    string itemOrigem = sitTribAux.Substring(0, 1);
                    string itemCST = sitTribAux.Substring(1, 2);
                    // modBC starts at 3 and changes only when the item has ST ICMS.
                    int modBC = 3;
                    pRedBC = Convert.ToDouble(dadosItens["PERC_REDUCAO_BASE_ICMS"].ToString());
                    aliqICMS = Convert.ToDouble(dadosItens["perc_icms"].ToString());
                    valorIcms = Convert.ToDouble(dadosItens["valor_icms"].ToString());
                    modBCST = 0;
                    // The ST MVA and ST base reduction are fixed at 0 here, so the ST branches
                    // below always take the modBC 1 / modBCST 5 path when vICMSST is positive.
                    pMVAST = 0;
                    pRedBCST = 0;
                    vBCST = Convert.ToDouble(dadosItens["BASE_ICMS_SUB"].ToString());
                    ItemAliqSubst = Convert.ToDouble(dadosItens["PERC_ICMS_SUB"].ToString());
                    vICMSST = Convert.ToDouble(dadosItens["VALOR_ICMS_SUB"].ToString());
                    string retemST = dadosItens["RETEM_ST"].ToString();
                    double pCredSN = Convert.ToDouble(dadosItens["PERC_ICMS_SN"].ToString());
                    double vCredICMSSN = Convert.ToDouble(dadosItens["VALOR_ICMS_SN"].ToString());

                    double valorICMSDeson = Convert.ToDouble(dadosItens["valor_ICMSDeson"].ToString());
                    int motDesICMS = 0;
                    // Any positive desonerated ICMS is sent with motive 9; otherwise the motive
                    // stays 0.
                    if (valorICMSDeson > 0)
                    {
                        motDesICMS = 9;
                    }

                    double valorICMSOperacao = Convert.ToDouble(dadosItens["valor_ICMSOperacao"].ToString());

                    double percDiferimento = Convert.ToDouble(dadosItens["perc_Diferimento"].ToString());
                    double valorICMSDif = Convert.ToDouble(dadosItens["valor_ICMSDiferido"].ToString());

                    // For CST 51, the reduction percentage is reinterpreted as the deferral
                    // percentage. The operation ICMS becomes ICMS plus deferred ICMS, the
                    // reduction is cleared and desoneration is zeroed. Example: pRedBC 33.33, ICMS
                    // 66.67 and deferred 33.33 give percDiferimento 33.33 and valorICMSOperacao
                    // 100.00.
                    if ((itemCST == "051") || (itemCST == "51"))
                    {
                        percDiferimento = pRedBC;
                        valorICMSOperacao = valorIcms + valorICMSDif;
                        pRedBC = 0;
                        valorICMSDeson = 0;
                    }

                    double valorIpiItem = Convert.ToDouble(dadosItens["VALOR_IPI"].ToString());

                    // For CST 20 or 51, the base is recomputed. Under PR the base is baseCalcItem
                    // minus the rounded reduction (1000 with 33.33 percent gives 1000 − 333.30 =
                    // 666.70); elsewhere it starts from item value plus freight. For CST 51,
                    // pRedBC is already 0, so the base stays unreduced.
                    if ((itemCST == "020") || (itemCST == "20") || (itemCST == "051") || (itemCST == "51"))
                    {
                        if (_siglaUF == "PR")
                        {
                            baseCalcICMS = baseCalcItem - ((Math.Round(((baseCalcItem * pRedBC) / 100), 2)));
                        }
                        else
                        {
                            baseCalcICMS = valorItem + valorFrete - ((Math.Round((((valorItem + valorFrete) * pRedBC) / 100), 2)));
                        }
                    }
                    tempFor = 14;
                    double vBCSTRet = 0;
                    double vICMSSTRet = 0;
                    double vBCSTDest = 0;
                    double vICMSSTDest = 0;
                    double pBCOp = 0;
                    double valorTotalTributos = Convert.ToDouble(dadosItens["valor_total_tributos"].ToString());


                    // pBCOp is the kept share of the base: a 40 percent reduction gives 60, and no
                    // reduction leaves 0.
                    if (pRedBC > 0)
                    {
                        pBCOp = 100 - pRedBC;
                    }

                    // UFST and the destination ST values stay empty or zero and are passed as such
                    // to the ICMS builders.
                    string UFST = string.Empty;

                    vBCUFDest = Convert.ToDouble(dadosItens["vBCUFDest"].ToString());
                    pFCPUFDest = Convert.ToDouble(dadosItens["pFCPUFDest"].ToString());
                    pICMSUFDest = Convert.ToDouble(dadosItens["pICMSUFDest"].ToString());
                    pICMSInter = Convert.ToDouble(dadosItens["pICMSInter"].ToString());
                    pICMSInterPart = Convert.ToDouble(dadosItens["pICMSInterPart"].ToString());
                    vFCPUFDest = Convert.ToDouble(dadosItens["vFCPUFDest"].ToString());
                    vICMSUFDest = Convert.ToDouble(dadosItens["vICMSUFDest"].ToString());
                    vICMSUFRemet = Convert.ToDouble(dadosItens["vICMSUFRemet"].ToString());
                    tempFor = 15;

                    // For 2.00 (and likewise 3.10 and 4.00 below), a full tax code above 100 under
                    // regime "1" replaces the CST with the whole code, and the origin comes from
                    // ORIGEM_SITUACAO_TRIBUTARIA. Example: "101" gives CST "101" instead of "01".
                    // A non-numeric code throws.
                    if (ide_verProc == "2.00")
                    {
                        if ((Convert.ToInt32(sitTribAux) > 100) && (regimeApuracao == "1"))
                        {
                            itemOrigem = dadosItens["ORIGEM_SITUACAO_TRIBUTARIA"].ToString();
                            itemCST = sitTribAux;
                        }

                        if (vICMSST > 0)
                        {
                            if (pMVAST > 0)
                            {
                                modBC = 0;
                                modBCST = 4;
                            }
                            else
                            {
                                modBC = 1;
                                modBCST = 5;
                            }
                        }
                        // When the item is marked RETEM_ST "S", the ST base and value are also
                        // sent as the retained ST fields.
                        if (retemST == "S")
                        {
                            vBCSTRet = vBCST;
                            vICMSSTRet = vICMSST;
                        }
                    }
                    tempFor = 16;

                    if (ide_verProc == "3.10")
                    {
                        if ((Convert.ToInt32(sitTribAux) > 100) && (regimeApuracao == "1"))
                        {
                            itemOrigem = dadosItens["ORIGEM_SITUACAO_TRIBUTARIA"].ToString();
                            itemCST = sitTribAux;
                        }

                        if (vICMSST > 0)
                        {
                            if (pMVAST > 0)
                            {
                                modBC = 0;
                                modBCST = 4;
                            }
                            else
                            {
                                modBC = 1;
                                modBCST = 5;
                            }
                        }
                        if (retemST == "S")
                        {
                            vBCSTRet = vBCST;
                            vICMSSTRet = vICMSST;
                        }
                    }


                    // valor ICMS
                    if (ide_verProc == "4.00")
                    {
                        if ((Convert.ToInt32(sitTribAux) > 100) && (regimeApuracao == "1"))
                        {
                            itemOrigem = dadosItens["ORIGEM_SITUACAO_TRIBUTARIA"].ToString();
                            itemCST = sitTribAux;
                        }

                        if (vICMSST > 0)
                        {
                            if (pMVAST > 0)
                            {
                                modBC = 0;
                                modBCST = 4;
                            }
                            else
                            {
                                modBC = 1;
                                modBCST = 5;
                            }
                        }
                        if (retemST == "S")
                        {
                            vBCSTRet = vBCST;
                            vICMSSTRet = vICMSST;
                        }
                    }

                    // Services always end with a zero ICMS base, whatever the reduction rules
                    // computed.
                    if (ServicoItem == "S")
                    {
                        baseCalcICMS = 0;
                    }
                    tempFor = 17;

                    // ICMS de partilha para a UF de destino
                    string tagICMSUFDest = "";
                    // The FCP base for the destination UF is filled from vBCUFDest only when there
                    // is destination FCP.
                    double vBCFCPUFDest = 0;
                    if (vFCPUFDest > 0)
                    {
                        vBCFCPUFDest = vBCUFDest;
                    }
                    // The destination-UF split tag exists only for 3.10 and 4.00 and only when
                    // vBCUFDest is positive; the 4.00 form also carries the FCP base.
                    if (vBCUFDest > 0)
                    {
                        if (ide_verProc == "3.10")
                        {
                            tagICMSUFDest = util2G.ICMSUFDest(vBCUFDest, pFCPUFDest, pICMSUFDest, pICMSInter, pICMSInterPart, vFCPUFDest, vICMSUFDest, vICMSUFRemet);
                        }
                        if (ide_verProc == "4.00")
                        {
                            tagICMSUFDest = util2G.ICMSUFDest400(vBCUFDest, vBCFCPUFDest, pFCPUFDest, pICMSUFDest, pICMSInter, pICMSInterPart, vFCPUFDest, vICMSUFDest, vICMSUFRemet);
                        }
                    }
                    tempFor = 1701;

                    // Own-operation FCP and retained FCP stay 0, while ST FCP comes from the item
                    // columns. Only the 4.00 ICMS builder receives them.
                    double vBCFCP = 0;
                    double pFCP = 0;
                    double vFCP = 0;
                    double vBCFCPST = Convert.ToDouble(dadosItens["vBCFCPST"].ToString());
                    double pFCPST = Convert.ToDouble(dadosItens["pFCPST"].ToString());
                    double vFCPST = Convert.ToDouble(dadosItens["vFCPST"].ToString());
                    double vBCFCPSTRet = 0;
                    double pFCPSTRet = 0;
                    double vFCPSTRet = 0;
                    double pST = 0;

                    // ICMSxx
                    string txtICMS = string.Empty;
                    // Each layout has its own ICMS builder. 3.10 and 4.00 add desoneration,
                    // operation value and deferral, 4.00 adds the FCP fields, and the oldest takes
                    // only the basic ICMS and ST values.
                    if (ide_verProc == "2.00")
                    {
                        txtICMS = util2G.icms2G(itemOrigem, itemCST, modBC, pRedBC, baseCalcICMS, aliqICMS, valorIcms, modBCST, pMVAST, pRedBCST, vBCST, ItemAliqSubst, vICMSST, vBCSTRet, vICMSSTRet, vBCSTDest, vICMSSTDest, motDesICMS, pBCOp, UFST, pCredSN, vCredICMSSN);
                    }
                    else if (ide_verProc == "3.10")
                    {
                        txtICMS = util2G.icms310(itemOrigem, itemCST, modBC, pRedBC, baseCalcICMS, aliqICMS, valorIcms, modBCST, pMVAST, pRedBCST, vBCST, ItemAliqSubst, vICMSST, vBCSTRet, vICMSSTRet, vBCSTDest, vICMSSTDest, motDesICMS, pBCOp, UFST, pCredSN, vCredICMSSN, valorICMSDeson, valorICMSOperacao, percDiferimento, valorICMSDif);
                    }
                    else if (ide_verProc == "4.00")
                    {
                        txtICMS = util2G.icms400(itemOrigem, itemCST, modBC, pRedBC, baseCalcICMS, aliqICMS, valorIcms, modBCST, pMVAST, pRedBCST, vBCST, ItemAliqSubst, vICMSST, vBCSTRet, vICMSSTRet, vBCSTDest, vICMSSTDest, motDesICMS, pBCOp, UFST, pCredSN, vCredICMSSN, valorICMSDeson, valorICMSOperacao, percDiferimento, valorICMSDif,
                            vBCFCP, pFCP, vFCP, vBCFCPST, pFCPST, vFCPST, vBCFCPSTRet, pFCPSTRet, vFCPSTRet, pST);
                    }
                    else
                    {
                        txtICMS = util2G.icms(itemOrigem, itemCST, modBC, pRedBC, baseCalcICMS, aliqICMS, valorIcms, modBCST, pMVAST, pRedBCST, vBCST, ItemAliqSubst, vICMSST);
                    }


                    //monofasico

                    if ((itemCST == "060") || (itemCST == "60") || (itemCST == "500"))
                    {
                        // CST 60 or 500 items get their ICMS tag replaced by the
                        // effective/retained form, built from the product's purchase-cost data.
                        // "500" only arrives here through the full-code override under regime "1".
                        double vbcSTRet211 = 0;
                        double vICMSSubstituto211 = 0;
                        double pST211 = 0;
                        double vICMSSTRet211 = 0;
                        double pRedBCEfet211 = 0;
                        double pICMSEfet211 = 0;
                        double vBCFCPSTRet211 = 0;
                        double pFCPSTRetOp211 = 0;
                        double vFCPOp211 = 0;
                        double vFCPDif211 = 0;
                        double vFCPEfet211 = 0;
                        double vFCPSTRet211 = 0;
                        double pFCPSTRet211 = 0;


                        // The session is switched to the default connection session before this
                        // lookup's connection is created, and it stays switched for the rest of
                        // the method.
                        Classe.Sessao = Belvebex.BelvebexConecta.Default.Sessao;

                        string sql211 = "select to_char(nvl(base_icms_subst,0)), to_char(nvl(valor_icms,0)), to_char(nvl(perc_icms_subst,0)), " +
                                        "to_char(nvl(valor_icms_subst,0)) " +
                                        "from cust_produto_compra " +
                                        "where empresa = :empresa and filial = :filial and produto = :produto";

                        OracleConnection conCustoCompra = Classe.ConexaoBanco();

                        OracleCommand comCustoCompra = Classe.ConexaoComando(sql211);
                        comCustoCompra.Connection = conCustoCompra;
                        comCustoCompra.CommandType = CommandType.Text;
                        comCustoCompra.Parameters.AddWithValue(":empresa", _empresa);
                        comCustoCompra.Parameters.AddWithValue(":filial", _filial);
                        comCustoCompra.Parameters.AddWithValue(":produto", codigoItem);

                        try
                        {
                            conCustoCompra.Open();
                            OracleDataReader dadosCustoCompra = Classe.DBReader();
                            dadosCustoCompra = comCustoCompra.ExecuteReader();

                            // Each row replaces the previous values. The base, substitute ICMS and
                            // retained ICMS are unit values multiplied by the taxable quantity, so
                            // a unit base of 10 with quantity 3 gives 30.
                            while (dadosCustoCompra.Read())
                            {

                                vbcSTRet211 = Convert.ToDouble(dadosCustoCompra.GetString(0));
                                vICMSSubstituto211 = Convert.ToDouble(dadosCustoCompra.GetString(1));
                                pST211 = Convert.ToDouble(dadosCustoCompra.GetString(2));
                                vICMSSTRet211 = Convert.ToDouble(dadosCustoCompra.GetString(3));
                                vbcSTRet211 = vbcSTRet211 * qtdeTribValor;
                                vICMSSubstituto211 = vICMSSubstituto211 * qtdeTribValor;
                                vICMSSTRet211 = vICMSSTRet211 * qtdeTribValor;

                            }
                        }
                        catch (Exception ex)
                        {
                            // A lookup failure only shows a message box; the note goes on with the
                            // zero values, which the defaults below then replace.
                            comCustoCompra.Dispose();
                            conCustoCompra.Close();
                            conCustoCompra.Dispose();
                            MessageBox.Show(ex.ToString(), "ERRO: ", MessageBoxButtons.OK, MessageBoxIcon.Error);

                        }
                        finally
                        {
                            comCustoCompra.Dispose();
                            conCustoCompra.Close();
                            conCustoCompra.Dispose();
                        }
                        comCustoCompra.Dispose();
                        conCustoCompra.Close();
                        conCustoCompra.Dispose();

                        // Any value still zero gets a default. With item value 100, the retained
                        // base becomes 100, the rate 17, the substitute ICMS 17 (100 × 0.17), and
                        // the retained ICMS copies the substitute value, 17.
                        if (vbcSTRet211 == 0)
                        {
                            vbcSTRet211 = valorItem;
                        }
                        if (pST211 == 0)
                        {
                            pST211 = 17;
                        }
                        if (vICMSSubstituto211 == 0)
                        {
                            vICMSSubstituto211 = valorItem * 0.17;
                        }
                        if (vICMSSTRet211 == 0)
                        {
                            vICMSSTRet211 = vICMSSubstituto211;
                        }

                        // The effective and FCP fields beyond the four read values stay 0. This
                        // tag replaces whatever the layout's ICMS builder produced above.
                        txtICMS = util2G.icmsEfetNT201805(itemOrigem, itemCST, vbcSTRet211, pST211, vICMSSubstituto211, vICMSSTRet211, pRedBCEfet211, pICMSEfet211, vBCFCPSTRet211, pFCPSTRetOp211, vFCPOp211, vFCPDif211, vFCPEfet211, vFCPSTRet211, pFCPSTRet211);
                    }
                    tempFor = 18;

                    // PIS and COFINS tags are built for every item from the item columns, using
                    // percentage bases only; quantity-based bases and rates are always 0.
                    string cstPIS = dadosItens["COD_ST_PIS"].ToString();
                    double vbcPIS = Convert.ToDouble(dadosItens["BASE_PIS"].ToString());
                    double pPIS = Convert.ToDouble(dadosItens["PERC_PIS"].ToString());
                    double valorPIS = Convert.ToDouble(dadosItens["VALOR_PIS"].ToString());
                    double qBCProdPIS = 0;
                    double vAliqProdPIS = 0;

                    string txtPIS = util2G.PIS(cstPIS, vbcPIS, pPIS, valorPIS, qBCProdPIS, vAliqProdPIS);

                    string cstCOFINS = dadosItens["COD_ST_COFINS"].ToString();
                    double vbcCOFINS = Convert.ToDouble(dadosItens["BASE_COFINS"].ToString());
                    double pCOFINS = Convert.ToDouble(dadosItens["PERC_COFINS"].ToString());
                    double valorCOFINS = Convert.ToDouble(dadosItens["VALOR_COFINS"].ToString());
                    double qBCProdCOFINS = 0;
                    double vAliqProdCOFINS = 0;

                    string txtCOFINS = util2G.COFINS(cstCOFINS, vbcCOFINS, pCOFINS, valorCOFINS, qBCProdCOFINS, vAliqProdCOFINS);

                    double vbcCOFINSST = Convert.ToDouble(dadosItens["BASE_COFINS_ST"].ToString());
                    double pCOFINSST = Convert.ToDouble(dadosItens["PERC_COFINS_ST"].ToString());
                    double vCOFINSST = Convert.ToDouble(dadosItens["VALOR_COFINS_ST"].ToString());

                    // COFINS-ST is built for every item, with 0 as the quantity base.
                    string txtCOFINSST = util2G.COFINSST(vbcCOFINSST, pCOFINSST, vCOFINSST, 0, vAliqProdCOFINS);

                    string clEnq = "";
                    string cnpjProd = "";
                    string cSelo = "";
                    double qSelo = 0;
                    tempFor = 19;

                    // IPI
                    string enquadramentoipi = dadosItens["ENQUAD_IPI"].ToString();
                    // The IPI enquadramento, CST, base, rate and value come from the item; the
                    // clEnq, producer CNPJ and seal fields stay empty or 0.
                    string cstipi = dadosItens["COD_ST_IPI"].ToString();
                    double baseipi = Convert.ToDouble(dadosItens["BASE_IPI"].ToString());
                    double aliqipi = Convert.ToDouble(dadosItens["PERC_IPI"].ToString());
                    double valoripi = Convert.ToDouble(dadosItens["VALOR_IPI"].ToString());
                    double qtdeipi = 0;
                    double valiqipi = 0;

                    // Retorno CFOP
                    string retorno_cfop = dadosItens["retorno_cfop"].ToString();

                    // txtIPI stays empty for 2.00 and older layouts, and for any item whose
                    // retorno_cfop is "S".
                    string txtIPI = string.Empty;
                    tempFor = 20;

                    // For 3.10 and 4.00, an IPI tag is built when the IPI value is positive, the
                    // CFOP is 3551 or 3930 or lies strictly between 3000 and 4000, or the IPI CST
                    // is not "99". Example: CST "99", CFOP 5102 and value 0 give no tag.
                    if (retorno_cfop != "S")
                    {
                        if (ide_verProc == "3.10")
                        {
                            if (valoripi > 0)
                            {
                                txtIPI = util2G.IPI(clEnq, cnpjProd, cSelo, qSelo, enquadramentoipi, cstipi, baseipi, aliqipi, valoripi, qtdeipi, valiqipi);
                            }
                            else if (cfopItem == 3551)
                            {
                                txtIPI = util2G.IPI(clEnq, cnpjProd, cSelo, qSelo, enquadramentoipi, cstipi, baseipi, aliqipi, valoripi, qtdeipi, valiqipi);
                            }
                            else if (cfopItem == 3930)
                            {
                                txtIPI = util2G.IPI(clEnq, cnpjProd, cSelo, qSelo, enquadramentoipi, cstipi, baseipi, aliqipi, valoripi, qtdeipi, valiqipi);
                            }
                            else if (cfopItem > 3000 & cfopItem < 4000)
                            {
                                txtIPI = util2G.IPI(clEnq, cnpjProd, cSelo, qSelo, enquadramentoipi, cstipi, baseipi, aliqipi, valoripi, qtdeipi, valiqipi);
                            }
                            else if (cstipi != "99")
                            {
                                txtIPI = util2G.IPI(clEnq, cnpjProd, cSelo, qSelo, enquadramentoipi, cstipi, baseipi, aliqipi, valoripi, qtdeipi, valiqipi);
                            }
                        }

                        if (ide_verProc == "4.00")
                        {
                            if (valoripi > 0)
                            {
                                txtIPI = util2G.IPI400(cnpjProd, cSelo, qSelo, enquadramentoipi, cstipi, baseipi, aliqipi, valoripi, qtdeipi, valiqipi);
                            }
                            else if (cfopItem == 3551)
                            {
                                txtIPI = util2G.IPI400(cnpjProd, cSelo, qSelo, enquadramentoipi, cstipi, baseipi, aliqipi, valoripi, qtdeipi, valiqipi);
                            }
                            else if (cfopItem == 3930)
                            {
                                txtIPI = util2G.IPI400(cnpjProd, cSelo, qSelo, enquadramentoipi, cstipi, baseipi, aliqipi, valoripi, qtdeipi, valiqipi);
                            }
                            else if (cfopItem > 3000 & cfopItem < 4000)
                            {
                                txtIPI = util2G.IPI400(cnpjProd, cSelo, qSelo, enquadramentoipi, cstipi, baseipi, aliqipi, valoripi, qtdeipi, valiqipi);
                            }
                            else if (cstipi != "99")
                            {
                                txtIPI = util2G.IPI400(cnpjProd, cSelo, qSelo, enquadramentoipi, cstipi, baseipi, aliqipi, valoripi, qtdeipi, valiqipi);
                            }
                        }
                    }
                    tempFor = 21;

                    // ISSQN
                    double valorServico = Convert.ToDouble(dadosItens["valor_item"].ToString());
                    // The service value is the item's valor_item column read again, not the
                    // possibly zeroed valorItem.
                    double aliquotaISS = Convert.ToDouble(dadosItens["perc_iss"].ToString());
                    double valorISS = Convert.ToDouble(dadosItens["valor_iss"].ToString());
                    string cMunFG = codigoibgeiss;
                    int codservissqn = Convert.ToInt32(codigoServicoIss);
                    double vDeducao = 0;
                    double vOutro = 0;
                    double vDescIncond = 0;
                    double vDescCond = 0;
                    double vISSRet = 0;
                    string tag_indISS = "1";


                    // tag_indISS is "1" when there is ISS and "3" when valorISS is zero or
                    // negative.
                    if (valorISS > 0)
                    {
                        tag_indISS = "1";
                    }
                    else
                    {
                        tag_indISS = "3";
                    }

                    string cServico = Convert.ToString(codservissqn);
                    // The service-list code is padded to four digits and split with a dot further
                    // down, so code 107 becomes "0107" and then "01.07".
                    string cListServ = Convert.ToString(codservissqn).PadLeft(4, '0');
                    string cMun = codigoibgeiss;
                    string txtISSQN = "";
                    string cPais = "";
                    string nProcesso = "";
                    string indIncentivo = "2";
                    tempFor = 22;
                    // Service items add to the service totals and must have a non-zero ISS service
                    // code and an ISS municipality other than "0"; either gap stops the note with
                    // its own message.
                    if (ServicoItem == "S")
                    {
                        total_vServ += valorServico;
                        total_vBCISS += valorServico;
                        total_vISS += valorISS;
                        total_vPISServ += valorPIS;
                        total_vCOFINSServ += valorCOFINS;

                        if (codigoServicoIss == 0)
                        {
                            _flagErroNota = true;
                            _formErroNF.dadosGradeResumo(pNotaFiscal, _numeroSerie, "Favor informar o código de serviço do iss na Nota Fiscal", "", string.Empty);
                            conPEDV.Close();
                            conPEDV.Dispose();
                            return enviaLote;
                        }

                        if ((cMunFG == "0"))
                        {
                            _flagErroNota = true;
                            _formErroNF.dadosGradeResumo(pNotaFiscal, _numeroSerie, "Favor informar o código do município do serviço do iss na Nota Fiscal", "", string.Empty);
                            return enviaLote;
                        }
                        // The dotted service-list form is used only by the 3.10 and 4.00 ISSQN
                        // builder. 2.00 passes the numeric code with a fixed "N", and older
                        // layouts pass only the basics.
                        cListServ = cListServ.Substring(0, 2) + "." + cListServ.Substring(2, 2);
                        if (ide_verProc == "2.00")
                        {
                            txtISSQN = util2G.ISSQN2G(valorServico, aliquotaISS, valorISS, cMunFG, codservissqn, "N");
                        }
                        else if (ide_verProc == "3.10")
                        {
                            txtISSQN = util2G.ISSQN310(valorServico, aliquotaISS, valorISS, cMunFG, cListServ, vDeducao, vOutro,
                                vDescIncond, vDescCond, vISSRet, tag_indISS, cServico, cMun, cPais, nProcesso, indIncentivo);
                        }
                        else if (ide_verProc == "4.00")
                        {
                            txtISSQN = util2G.ISSQN310(valorServico, aliquotaISS, valorISS, cMunFG, cListServ, vDeducao, vOutro,
                                vDescIncond, vDescCond, vISSRet, tag_indISS, cServico, cMun, cPais, nProcesso, indIncentivo);
                        }
                        else
                        {
                            txtISSQN = util2G.ISSQN(valorServico, aliquotaISS, valorISS, cMunFG, codservissqn);
                        }

                        // Clearing txtICMS for services also makes the tax wrapper below pick the
                        // variant without ICMS.
                        txtICMS = "";
                    }
                    else
                    {
                        txtISSQN = "";
                    }
                    tempFor = 23;

                    // II
                    double baseii = Convert.ToDouble(dadosItens["BASE_CALCULO_II"].ToString());
                    // Import-duty values are read for every item; only the checks below decide
                    // whether the II tag is built.
                    double despesaAduaneira = Convert.ToDouble(dadosItens["DESPESA_ADUANEIRA"].ToString());
                    double valorii = Convert.ToDouble(dadosItens["VALOR_II"].ToString());
                    double valoriof = Convert.ToDouble(dadosItens["VALOR_IOF_II"].ToString());
                    string txtII = "";
                    // An II tag is built when the duty is positive or the CFOP lies strictly
                    // between 3000 and 4000; the explicit 3930, 3551 and 3102 cases fall inside
                    // that range too. Other items get no II tag.
                    if (valorii > 0)
                    {
                        txtII = util2G.II(baseii, despesaAduaneira, valorii, valoriof);
                    }
                    else if (cfopItem == 3930)
                    {
                        txtII = util2G.II(baseii, despesaAduaneira, valorii, valoriof);
                    }
                    else if (cfopItem == 3551)
                    {
                        txtII = util2G.II(baseii, despesaAduaneira, valorii, valoriof);
                    }
                    else if (cfopItem == 3102)
                    {
                        txtII = util2G.II(baseii, despesaAduaneira, valorii, valoriof);
                    }
                    else if (cfopItem > 3000 & cfopItem < 4000)
                    {
                        txtII = util2G.II(baseii, despesaAduaneira, valorii, valoriof);
                    }
                    else
                    {
                        txtII = "";
                    }
                    tempFor = 24;
                    string impostoTag = "";
                    // An empty ICMS tag, as for services, uses the plain tax wrapper without the
                    // approximate-tax total or the destination split. Otherwise the wrapper that
                    // carries valorTotalTributos and tagICMSUFDest is used.
                    if (txtICMS == "")
                    {
                        impostoTag = util2G.imposto(txtISSQN, txtIPI, txtII, txtPIS, "", txtCOFINS, txtCOFINSST, "");
                    }
                    else
                    {
                        impostoTag = util2G.impostoNT2015003(valorTotalTributos, txtICMS, txtIPI, txtII, txtPIS, "", txtCOFINS, txtCOFINSST, txtISSQN, tagICMSUFDest);
                    }
                    tempFor = 25;
                    string infAdProd = "";
                    // The additional product information is always built from an empty string.
                    string infAdProdutoTags = util2G.infAdProd(infAdProd);
                    // Only goods add to the product, IPI, ICMS, ST, PIS, COFINS, other-expense,
                    // tax, desoneration and FCP totals. Freight and discount are added for every
                    // item, services included.
                    if (ServicoItem != "S")
                    {
                        total_vProd += valorItem;
                        total_seguro += valorSeguro;
                        total_ipi += valoripi;
                        total_baseIPI += baseipi;
                        total_vIPI += valoripi;
                        total_vBC += baseCalcICMS;
                        total_vICMS += valorIcms;
                        total_vBCST += vBCST;
                        total_vST += vICMSST;
                        total_COFINS += valorCOFINS;
                        total_PIS += valorPIS;
                        total_despesas += valorAcessorias;
                        total_tributos += valorTotalTributos;
                        total_ICMSDeson += valorICMSDeson;
                        // For CST 90 or 900, the desonerated ICMS just added is subtracted again,
                        // so these items do not count in the desoneration total.
                        if ((itemCST == "900") || (itemCST == "90"))
                        {
                            total_ICMSDeson -= valorICMSDeson;
                        }
                        total_vICMSUFDest += vICMSUFDest;
                        total_vICMSUFRemet += vICMSUFRemet;
                        total_vFCPUFDest += vFCPUFDest;
                        total_vFCPST += vFCPST;
                    }
                    total_frete += valorFrete;
                    total_desconto += valorDesconto;

                    // Each item's product, tax and extra-info tags are wrapped as a det tag
                    // numbered notaItem and appended in cursor order.
                    tagDetAux += util2G.detalhe(notaItem, txtProduto, impostoTag, infAdProdutoTags);
                    tempFor = 26;
                }
            }
            catch (Exception ex)
            {
                // Any exception inside the item loop that is not handled locally stops the note.
                // The report includes tempFor to show how far the failing item got.
                ocNFeItens.Dispose();
                conPEDV.Close();
                conPEDV.Dispose();
                _flagErroNota = true;
                _formErroNF.dadosGradeResumo(pNotaFiscal, _numeroSerie, "Dados do emitente: " + tempFor + " - ", ex.Message, string.Empty);
                return enviaLote;
            }
            finally
            {
                // Only the item command is disposed; conPEDV stays open for the title cursor.
                ocNFeItens.Dispose();
            }

            // Volume
            string trav_nLacre = "";
            // The volume tag is built only when the header gave a non-zero volume quantity; the
            // seal number is always empty.
            if (trav_qVol != 0)
            {
                tagVol += util2G.vol(trav_qVol, trav_esp, trav_marca, trav_nVol, trav_pesoL, trav_pesoB, trav_nLacre);
            }

            // Dados_Gerais_Transporte
            string tagReboque = "";
            // The transporter, vehicle and retention tags are rebuilt here from the values
            // captured in the header loop; no trailer or retention data is sent.
            tagTransporta = "";
            tagVeic = "";

            // The vehicle tag is built only when a plate is present.
            if (veicPlaca.Length >= 1)
            {
                tagVeic += util2G.veicTransp(veicPlaca, veicUF, veicRNTRC);
            }

            tagRetTransp = "";

            // ISENTO in the transporter's registration is sent as empty, as is done for the
            // recipient.
            if (transpIE == "ISENTO")
            {
                transpIE = "";
            }
            tagTransporta = util2G.transporta(transpCNPJ, transpCPF, transpNome, transpIE, transpEnder, transpMun, transpUF);
            // 2.00 and 4.00 use the 2G transport builder with two empty extra fields. 3.10 and
            // older layouts use the older builder.
            if (ide_verProc == "2.00")
            {
                tagTransp = util2G.transportador2G(modFrete, tagTransporta, tagRetTransp, tagVeic, tagReboque, "", "", tagVol);
            }
            else if (ide_verProc == "4.00")
            {
                tagTransp = util2G.transportador2G(modFrete, tagTransporta, tagRetTransp, tagVeic, tagReboque, "", "", tagVol);
            }
            else
            {
                tagTransp = util2G.transportador(modFrete, tagTransporta, tagRetTransp, tagVeic, tagReboque, tagVol);
            }

            // Dados_Gerais_Totais
            double vPagoNF = valorNota;
            // The import-duty total is the header's VALOR_II value, not a sum over the items.
            try
            {
                total_II = valorII;
            }
            catch
            {
                total_II = 0;
            }
            string tagICMSTot = "";
            double total_vIPIDevol = 0;

            // 3.10 totals add the approximate tax, desoneration and destination-split totals. 4.00
            // also adds FCP, with own and retained FCP at 0 and returned IPI at 0. Older layouts
            // use only the basic totals.
            if (ide_verProc == "3.10")
            {
                tagICMSTot = util2G.totalICMSNT2015003(total_vBC, total_vICMS, total_vBCST, total_vST, total_vProd, total_frete, total_seguro, total_desconto, total_II, total_vIPI, total_PIS, total_COFINS, total_despesas, vPagoNF, total_tributos, total_ICMSDeson, total_vICMSUFDest, total_vICMSUFRemet, total_vFCPUFDest);
            }
            else if (ide_verProc == "4.00")
            {
                double total_vFCP = 0, total_vFCPSTRet = 0;

                tagICMSTot = util2G.totalICMS400(total_vBC, total_vICMS, total_vBCST, total_vST, total_vProd, total_frete, total_seguro, total_desconto, total_II, total_vIPI, total_PIS, total_COFINS, total_despesas, vPagoNF, total_tributos, total_ICMSDeson, total_vICMSUFDest, total_vICMSUFRemet, total_vFCPUFDest, total_vFCP, total_vFCPST, total_vFCPSTRet, total_vIPIDevol);
            }
            else
            {
                tagICMSTot = util2G.totalICMS(total_vBC, total_vICMS, total_vBCST, total_vST, total_vProd, total_frete, total_seguro, total_desconto, total_II, total_vIPI, total_PIS, total_COFINS, total_despesas, vPagoNF);
            }
            // baseDate is the first ten characters of the emission text. This runs outside any
            // try, so a shorter or empty ide_dEmi310 throws to the caller.
            string baseDate = ide_dEmi310.Substring(0, 10);

            string issTotal = "";
            // The ISS total tag is built only when at least one service item added to total_vServ.
            // 3.10 and 4.00 also pass baseDate and zero deductions; older layouts do not.
            if (total_vServ > 0)
            {

                if (ide_verProc == "3.10")
                {
                    issTotal = util2G.totalISS310(total_vServ, total_vBCISS, total_vISS, total_vPISServ, total_vCOFINSServ, baseDate, 0, 0, 0, 0, 0, "");
                }
                else if (ide_verProc == "4.00")
                {
                    issTotal = util2G.totalISS310(total_vServ, total_vBCISS, total_vISS, total_vPISServ, total_vCOFINSServ, baseDate, 0, 0, 0, 0, 0, "");
                }
                else
                {
                    issTotal = util2G.totalISS(total_vServ, total_vBCISS, total_vISS, total_vPISServ, total_vCOFINSServ);
                }
            }
            // The totals tag combines the ICMS totals with the ISS totals, which may be empty, and
            // leaves the withholding part empty.
            string tag_total = util2G.total(tagICMSTot, issTotal, "");

            //TAG COBRANCA E PAGAMENTO
            string tagRetirada = "";
            // Billing, observation, export and delivery tags are built below from the header
            // values and the titles. Pickup and purchase tags always stay empty.
            string tagEntrega = "";
            string tagCobr = "";
            string tagInfAdic = "";
            string tagExporta = "";
            string tagCompra = "";
            string tagDuplicatas = "";
            string fiscoObs = "";
            string contObs = "";
            double vOrig = 0;
            double vDesc = 0;
            double vLiq = 0;
            int tempTitulo = 0;
            // notaItemDup numbers the installments from 1 and feeds the three-character sequence.
            int notaItemDup = 1;
            string nsequencia = "";
            // Titles are read on conPEDV, its last use; the finally block of this step closes the
            // connection.
            OracleCommand ocTitulo = Classe.ConexaoComando("pkgNFE.NFE_TITULOS");
            ocTitulo.Connection = conPEDV;
            ocTitulo.CommandType = CommandType.StoredProcedure;
            ocTitulo.Parameters.Add("p_empresa", OracleType.Number, 5).Value = _empresa;
            ocTitulo.Parameters.Add("p_filial", OracleType.Number, 5).Value = _filial;
            ocTitulo.Parameters.Add("p_nota_fiscal", OracleType.Number, 10).Value = pNotaFiscal;
            ocTitulo.Parameters.Add("p_serie", OracleType.VarChar, 5).Value = Convert.ToInt32(_numeroSerie);

            ocTitulo.Parameters.Add("cur_titulos", OracleType.Cursor).Direction = ParameterDirection.Output;
            try
            {
                OracleDataReader Titulo = Classe.DBReader();
                Titulo = ocTitulo.ExecuteReader();
                while (Titulo.Read())
                {
                    tempTitulo = 1;
                    // Commas are stripped and the value is divided by 100, so the text "15000"
                    // becomes 150.00.
                    string valor_titulo = Titulo["valor_titulo"].ToString().Replace(",", "");
                    valor_titulo = valor_titulo.Replace(",", "");
                    double valorDup = Convert.ToDouble(valor_titulo);
                    valorDup /= 100;
                    tempTitulo = 4;
                    // Sequences are padded with zeros: 1 becomes "001" and 12 becomes "012". From
                    // 100 on, a single zero is prefixed, so 100 becomes "0100".
                    if (notaItemDup < 10)
                    {
                        nsequencia = "00" + notaItemDup;
                    }
                    else
                    {
                        nsequencia = "0" + notaItemDup;
                    }
                    tagDuplicatas += util2G.dup(nsequencia, Convert.ToDateTime(Titulo["vencimento"].ToString()), valorDup);
                    tempTitulo = 5;
                    // The original and net billed values are the same running sum of installments;
                    // the discount stays 0.
                    vOrig += valorDup;
                    tempTitulo = 6;
                    vLiq += valorDup;
                    notaItemDup++;
                }
            }
            catch (Exception ex)
            {
                // Title failures report the progress marker and the partial duplicates and sums
                // gathered so far.
                ocTitulo.Dispose();
                conPEDV.Close();
                conPEDV.Dispose();
                _flagErroNota = true;
                _formErroNF.dadosGradeResumo(pNotaFiscal, _numeroSerie, "Cobrança e fatura: Não foi possível gerar informações dos títulos da Nota Fiscal. Erro: " + tempTitulo +
                    " Duplicata: " + tagDuplicatas +
                    " Valor Cobrança: " + vOrig +
                    " Valor Liquido: " + vLiq, ex.Message, string.Empty);
                return enviaLote;
            }
            finally
            {
                // The finally block closes and disposes the shared connection, so the steps that
                // follow do not touch it.
                ocTitulo.Dispose();
                conPEDV.Close();
                conPEDV.Dispose();
            }


            // Payment type: "14" when there are duplicates and "99" otherwise. When the net sum is
            // zero, the type becomes "90", the amount 0 and the payment indicator empty.
            string tPag = "99";
            if (tagDuplicatas.Length > 0)
            {
                tPag = "14";
            }

            double vDebitopag = vLiq;
            string indPag = "1";

            if (vLiq == 0)
            {
                tPag = "90";
                vDebitopag = 0;
                indPag = "";
            }

            string cCredCartao = "";
            string cAuthCartao = "";
            string tBandCartao = "";
            // The first detPag carries the installment sum, or 0 when there are no titles.
            string tagpag = util2G.detPag(indPag, tPag, vDebitopag, "", cCredCartao, cAuthCartao, tBandCartao);

            // When installments cover only part of the note, a second payment of type "99" covers
            // the rest. Example: installments 800 and note 1000 give a second entry of 200.
            if (vDebitopag < vPagoNF && vDebitopag > 0)
            {
                tagpag += util2G.detPag202006(indPag, "99", "Outros Pagamentos", vPagoNF - vDebitopag, "", cCredCartao, cAuthCartao, tBandCartao);
            }

            double vTroco = 0;

            // Installments above the note value produce change: 1200 against 1000 gives vTroco
            // 200.
            if (vDebitopag > vPagoNF)
            {
                vTroco = vDebitopag - vPagoNF;
            }

            // The payment wrapper is built for every layout but only the 4.00 root receives it.
            string pagamento400 = util2G.pagamento400(tagpag, vTroco);

            // Clearing tagpag here means the 3.10 root is always built with an empty payment tag.
            if (ide_verProc == "3.10")
            {
                tagpag = "";
            }

            //cobrança
            tagCobr = util2G.cobr(pNotaFiscal.ToString(), vOrig, vDesc, vLiq, tagDuplicatas);

            //Observacoes internas
            fiscoObs = util2G.obsFisco(obsFisco_codigo, obsFisco_texto.Trim());
            // The billing tag was built just above from the note number and the installment sums.
            // The fiscal observation pairs the code with its trimmed text, and the contributor
            // observation uses field id "1" with the full OBS text.
            contObs = util2G.obsCont("1", obsCont);

            // 2.00, 3.10 and 4.00 share the 2G additional-info builder and older layouts use the
            // older one. Both put the uncut observation as the contributor complement.
            if (ide_verProc == "2.00")
            {
                tagInfAdic = util2G.infAdic2G("", obsCont_resumo, contObs, fiscoObs, "");

            }
            else if (ide_verProc == "3.10")
            {
                tagInfAdic = util2G.infAdic2G("", obsCont_resumo, contObs, fiscoObs, "");
            }
            else if (ide_verProc == "4.00")
            {
                tagInfAdic = util2G.infAdic2G("", obsCont_resumo, contObs, fiscoObs, "");
            }
            else
            {
                tagInfAdic = util2G.infAdic("", obsCont_resumo, contObs, fiscoObs, "");
            }

            // Dados_Gerais_Entrega
            if (ide_verProc == "2.00")
            {
                // The delivery tag uses the recipient's CNPJ or CPF, with number "0" and an empty
                // complement. The older layout below takes only a CNPJ.
                tagEntrega = util2G.localEntrega2G(destCNPJ, destCPF, enderecoEntrega, "0", "", bairroEntrega, cidadeCodigoEntrega, cidadeNomeEntrega, estadoEntrega);

            }
            else if (ide_verProc == "3.10")
            {
                tagEntrega = util2G.localEntrega2G(destCNPJ, destCPF, enderecoEntrega, "0", "", bairroEntrega, cidadeCodigoEntrega, cidadeNomeEntrega, estadoEntrega);
            }
            else if (ide_verProc == "4.00")
            {
                tagEntrega = util2G.localEntrega2G(destCNPJ, destCPF, enderecoEntrega, "0", "", bairroEntrega, cidadeCodigoEntrega, cidadeNomeEntrega, estadoEntrega);
            }
            else
            {
                // For older layouts, destCNPJ is overwritten with the issuer's document before the
                // delivery tag is built.
                destCNPJ = emi_CNPJ;
                tagEntrega = util2G.localEntrega(destCNPJ, enderecoEntrega, "0", "", bairroEntrega, cidadeCodigoEntrega, cidadeNomeEntrega, estadoEntrega);
            }

            // An export tag is added only when the header gave a boarding UF; the boarding place
            // may be empty.
            if (uFEmb.Length > 0)
            {
                tagExporta = util2G.exporta310(uFEmb, cLocEmb, "");
            }


            string enviStr = string.Empty;

            // The root builder is chosen by version. 3.10 adds the payment slot, and 4.00 adds the
            // payment wrapper, authorized-XML and technical-responsible tags. The access key in
            // _chaveNFE is passed to each root.
            if (ide_verProc == "2.00")
            {
                enviStr = util2G.NFe2G(ide_verProc, _chaveNFE, tagIde, tagEmit, "", tagDest, tagRetirada, tagEntrega, tagDetAux, tag_total, tagTransp, tagCobr, tagInfAdic, tagExporta, tagCompra, "");
            }
            else if (ide_verProc == "3.10")
            {
                enviStr = util2G.NFe310(ide_verProc, _chaveNFE, tagIde, tagEmit, "", tagDest, tagRetirada, tagEntrega, tagDetAux, tag_total, tagTransp, tagCobr, tagpag, tagInfAdic, tagExporta, tagCompra, "", "");
            }
            else if (ide_verProc == "4.00")
            {
                string tagRespTec = "";
                string tagAutXML = "";

                // When the provider CNPJ matches one of three fixed values, two
                // authorized-download entries are added, one by CPF and one by CNPJ.
                if (_CNPJEmpresaPrestadora == "11222333000181" || _CNPJEmpresaPrestadora == "22333444000190" || _CNPJEmpresaPrestadora == "33444555000109")
                {
                    tagAutXML = util2G.autXML("", "12345678909");
                    tagAutXML += util2G.autXML("44555666000177", "");
                }

                // The technical-responsible tag uses fixed identification and contact values for
                // every 4.00 note.
                tagRespTec = util2G.infRespTec("55666777000135", "contato", "suporte@empresa.example", "4800000000", "", "", "");
                enviStr = util2G.NFe201805(ide_verProc, _chaveNFE, tagIde, tagEmit, "", tagDest, tagRetirada, tagEntrega, tagDetAux, tag_total, tagTransp, tagCobr, pagamento400, tagInfAdic, tagExporta, tagCompra, "", tagAutXML, tagRespTec);

            }
            else
            {
                enviStr = util2G.NFe(ide_verProc, _chaveNFE, tagIde, tagEmit, "", tagDest, tagRetirada, tagEntrega, tagDetAux, tag_total, tagTransp, tagCobr, tagInfAdic, tagExporta, tagCompra);
            }

            // Signing targets the element named infNFe, which holds the invoice data.
            string inicioSignedXml = "infNFe";
            string mensagemErroAssinadorXML = string.Empty;
            int resultadoSchema = 0;
            int resultadoVerificacao = 0;

            string errorMessageSchema = string.Empty;
            string errorSourceSchema = string.Empty;
            int errorNumberSchema = 0;

            // The configured certificate name is resolved together with the issuer document. An
            // empty result stops the note before any signing is tried.
            _nomeCertificadoEmpresa = nomeCertificado(_nomeCertificadoEmpresa, emi_CNPJ);

            if (_nomeCertificadoEmpresa == String.Empty)
            {
                _formErroNF.dadosGradeResumo(pNotaFiscal, _numeroSerie, "Certificado Inexistente ou Inválido para a Empresa.", "", string.Empty);
                _flagErroNota = true;
                return enviaLote;
            }

            int resultadoAssinatura;
            // Assinar returns the signed XML and reports its outcome through out parameters; only
            // 5300 is treated as success.
            string xmlAssinado = util2G.Assinar(enviStr, inicioSignedXml, _nomeCertificadoEmpresa, out resultadoAssinatura, out mensagemErroAssinadorXML);

            // When signing fails, the unsigned XML is saved to a file named after note and series,
            // and that file's name goes into the error row for inspection.
            if (resultadoAssinatura != 5300)
            {
                _flagErroNota = true;
                string fileXMLName = criaArquivo(pNotaFiscal + "-" + _numeroSerie, enviStr);
                _formErroNF.dadosGradeResumo(pNotaFiscal, _numeroSerie, "Assina Schema XML: Falha ao assinar ", mensagemErroAssinadorXML, fileXMLName);
                _flagErroNota = true;
                return enviaLote;
            }

            // From here on enviStr holds the signed XML, which is checked, validated, stored and
            // returned.
            enviStr = xmlAssinado;

            // The signature is checked on the signed text, and the signature method, digest,
            // signature value, certificate and error code come back by reference. Only 5801 counts
            // as a valid signature.
            resultadoVerificacao = util2G.ValidaAssinatura(enviStr, ref mensagemErroAssinadorXML, ref metodoAssinatura, ref metodoDigest, ref digestValue,
                                         ref signatureValue, ref certificado, ref codigoErro);

            if (resultadoVerificacao != 5801)
            {
                _flagErroNota = true;
                string fileXMLName = criaArquivo(pNotaFiscal + "-" + _numeroSerie, enviStr);
                _formErroNF.dadosGradeResumo(pNotaFiscal, _numeroSerie, "Verifica Assinatura: " + mensagemErroAssinadorXML, metodoAssinatura, fileXMLName);
                _flagErroNota = true;
                return enviaLote;
            }

            int codigoSchema = 0;
            // A schema code is chosen by layout version: 2.00, 3.10 and 4.00 each have their own,
            // and any other version uses 1.
            if (ide_verProc == "2.00") { codigoSchema = 19; }
            else if (ide_verProc == "3.10") { codigoSchema = 52; }
            else if (ide_verProc == "4.00") { codigoSchema = 68; }
            else { codigoSchema = 1; }

            // Results up to 5501 pass. A higher one saves the signed XML to a file and reports the
            // schema message and source.
            resultadoSchema = util2G.ValidaXML(enviStr, codigoSchema, out errorMessageSchema, out errorNumberSchema, out errorSourceSchema);
            if (resultadoSchema > 5501)
            {
                _flagErroNota = true;
                string fileXMLName = criaArquivo(pNotaFiscal.ToString() + "-" + _numeroSerie, enviStr);
                _formErroNF.dadosGradeResumo(pNotaFiscal, _numeroSerie, "Falha ao validar Schema XML: " + errorMessageSchema, errorSourceSchema, fileXMLName);
                return enviaLote;
            }

            // The signed XML is stored on its own connection, because the shared one is already
            // closed. Open runs outside the try, so a failure there goes to the caller.
            OracleConnection conPEDVxml = Classe.ConexaoBanco();
            conPEDVxml.Open();
            OracleCommand cmdADOxml = conPEDVxml.CreateCommand();
            try
            {
                // Bind parameters update xml_protocolo_nfe of the single note row identified by
                // company, branch, note and series.
                cmdADOxml.CommandText = "UPDATE coml_nota " +
                    "SET xml_protocolo_nfe = :p_protocolo " +
                    " WHERE empresa = :p_empresa AND filial = :p_filial" +
                    " AND nota_fiscal = :p_nota_fiscal And serie = :p_serie";
                cmdADOxml.Parameters.AddWithValue(":p_protocolo", enviStr);
                cmdADOxml.Parameters.AddWithValue(":p_empresa", _empresa);
                cmdADOxml.Parameters.AddWithValue(":p_filial", _filial);
                cmdADOxml.Parameters.AddWithValue(":p_nota_fiscal", pNotaFiscal);
                cmdADOxml.Parameters.AddWithValue(":p_serie", _numeroSerie);
                cmdADOxml.ExecuteNonQuery();
                cmdADOxml.Parameters.Clear();
            }
            catch (Exception ex)
            {
                // A failure while storing the XML stops the note, even though it was already
                // signed and validated.
                _flagErroNota = true;
                _formErroNF.dadosGradeResumo(pNotaFiscal, _numeroSerie, "falha ao gravar XML: Não foi possível gravar a chave NFe.", ex.Message, string.Empty);
                return enviaLote;
            }
            finally
            {
                // The update command and its connection are released whether the update worked or
                // not.
                cmdADOxml.Dispose();
                conPEDVxml.Close();
                conPEDVxml.Dispose();
            }

            // On success the signed, validated XML text is returned; the same text has just been
            // stored on the note.
            return enviStr;
        }


        #endregion


    }
}
