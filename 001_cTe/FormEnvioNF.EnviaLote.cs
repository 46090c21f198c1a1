/*
 * Builds the XML of one CT-e OS (transport service electronic document) for a conhecimento, then
 * records its access key and QR code content in the database. The method first runs
 * pkgNFE.cteos_chave and passes that row to CTeUtil.CriaChaveCTeNovo to get the access key, its
 * numeric code and its check digit. It then reads the main pkgNFE.cteos cursor, and for each row
 * it calls further procedures for the tomador, the route states, the referenced NF-e keys and the
 * duplicates, turning each result into an XML fragment through CTeUtil helpers. CTeUtil.CTeOS_v3a
 * joins the fragments into the returned string. Any failure is logged through
 * _formErroNF.dadosGradeResumo, sets _flagErroNota and makes the method return an empty string;
 * after a successful build, an UPDATE on coml_cteos stores the key and QR content.
 */
using System;
using System.Data;
using System.Data.OracleClient;
using System.Windows.Forms;
using Belvebex;
using ClasseBelvebex;

namespace QuavoVex
{
    public partial class FormEnvioNF : System.Windows.Forms.Form {
        /// <summary>
        /// Returns the CT-e OS XML, or an empty string when a step fails. pConhecimento is sent
        /// with _empresa, _filial and _numeroSerie to every procedure and to the final UPDATE, so
        /// all queries and the update refer to the same document row.
        /// </summary>
        private string enviaLote(int pConhecimento)
        {
            // Holds the assembled document. It stays empty when the main cursor returns no rows,
            // and in that case the empty string is still returned after the UPDATE has run.
            string msgCteOS = "";
            string conteudoQrCode = "";
            string xMsgErro = "";
            // Collects one infPercurso fragment per route state, in cursor order. The result is
            // passed to ideCTeOS as one string.
            string infPercurso_xmlparcial = "";
            string ide = "";
            // Access key written by CriaChaveCTeNovo. It feeds the QR code step, the final XML,
            // the chave_cte field and the UPDATE, and stays empty if the key cursor returns no
            // rows.
            string chave = "";

            int cUF, tpImp, tpEmis, tpAmb, tpCTe, procEmi;
            int modelo, serie, cCT, numeroCT, tpServ;
            string modal;

            // Numeric code and check digit from key generation. They are passed to ideCTeOS so the
            // ide block matches the key, and both stay 0 if no key row was read.
            int cCTchave = 0;
            int cDV = 0;
            // Written by reference by infCTeSupl along with conteudoQrCode.
            int qrId = 0;

            double vTPrest = 0.0;
            double vRec = 0.0;

            string strCST = "";
            double tBaseICMS = 0, tPercICMS = 0, tValorICMS = 0;

            // Progress marker set before each block of work and read only by the outer catch
            // message. It is a double so that steps 30.1 to 30.5 fit between 30 and 31.
            double etapa;

            // The session is assigned to Classe before any connection or command is requested from
            // it.
            Classe.Sessao = _sessaoAmbiente;
            OracleConnection conex = Classe.ConexaoBanco();

            Classe.ConexaoBanco();
            conex = Classe.ConexaoBanco();
            // Key query: the four inputs select the document, and the output cursor parameter is
            // read through ExecuteReader below.
            OracleCommand cmd_cte = Classe.ConexaoComando("pkgNFE.cteos_chave");
            cmd_cte.Connection = conex;
            cmd_cte.CommandType = System.Data.CommandType.StoredProcedure;
            cmd_cte.Parameters.Add("p_empresa", OracleType.Number, 5).Value = _empresa;
            cmd_cte.Parameters.Add("p_filial", OracleType.Number, 5).Value = _filial;
            cmd_cte.Parameters.Add("p_Conhecimento", OracleType.Number, 50).Value = pConhecimento;
            cmd_cte.Parameters.Add("p_serie", OracleType.VarChar, 5).Value = _numeroSerie;
            cmd_cte.Parameters.Add("cur_cte_chave", OracleType.Cursor).Direction = ParameterDirection.Output;

            try
            {
                // The first phase only produces the key data. Its connection is closed in finally
                // before the main query opens a new one.
                conex.Open();

                OracleDataReader dr = Classe.DBReader();
                dr = cmd_cte.ExecuteReader();
                while (dr.Read())
                {
                    var cUFChave = dr["cUF"].ToString();
                    var ano = dr["ano"].ToString();
                    var mes = dr["mes"].ToString();
                    var cnpj = dr["cnpj"].ToString();
                    var modeloChave = dr["modelo"].ToString();
                    var serieChave = dr["serie"].ToString();
                    var numero = dr["numero"].ToString();
                    var tpemis = dr["tpemis"].ToString();
                    var codigoseguranca = dr["codigoseguranca"].ToString();

                    string pcCTchave="";
                    string pcDVchave="";

                    // A non-zero return means the key could not be built and xMsgErro explains
                    // why. On success the out parameters give the numeric code and check digit as
                    // text, plus the full key in chave.
                    var retorno = CTeUtil.CriaChaveCTeNovo(cUFChave, ano, mes, cnpj, modeloChave, serieChave, numero, tpemis, codigoseguranca, out xMsgErro, out pcCTchave, out pcDVchave, out chave);
                    if (retorno != 0)
                    {
                        _flagErroNota = true;
                        _formErroNF.dadosGradeResumo(pConhecimento,
                            _numeroSerie, "Gerando chave cte DLL: ", xMsgErro, String.Empty);
                        // Returning from inside the try still runs the finally block, so the
                        // command and connection are disposed on this path too.
                        return "";
                    }

                    // If the text is empty or not numeric, Convert.ToInt32 throws FormatException,
                    // which lands in the catch below with the "Gerando chave cte : " label. If the
                    // cursor returns several rows, the values from the last row are kept.
                    cCTchave = Convert.ToInt32(pcCTchave);
                    cDV = Convert.ToInt32(pcDVchave);

                }
            }
            catch (Exception excep)
            {
                // The finally block below runs after this catch as well, so both dispose on every
                // path out of the try.
                cmd_cte.Dispose();
                conex.Close();
                conex.Dispose();
                _flagErroNota = true;
                _formErroNF.dadosGradeResumo(pConhecimento,
                    _numeroSerie, "Gerando chave cte : ", excep.Message, String.Empty);
                return "";
            }
            finally
            {
                cmd_cte.Dispose();
                conex.Close();
                conex.Dispose();
            }

            // Second phase. The main cursor gives one row per document with header, emitter,
            // value, tax, insurance and invoice columns, and that row is read throughout the loop.
            etapa = 0;
            conex = Classe.ConexaoBanco();
            cmd_cte = Classe.ConexaoComando("pkgNFE.cteos");
            cmd_cte.Connection = conex;
            cmd_cte.CommandType = System.Data.CommandType.StoredProcedure;
            cmd_cte.Parameters.Add("p_empresa", OracleType.Number, 5).Value = _empresa;
            cmd_cte.Parameters.Add("p_filial", OracleType.Number, 5).Value = _filial;
            cmd_cte.Parameters.Add("p_Conhecimento", OracleType.Number, 50).Value = pConhecimento;
            cmd_cte.Parameters.Add("p_serie", OracleType.VarChar, 5).Value = _numeroSerie;
            cmd_cte.Parameters.Add("cur_cte", OracleType.Cursor).Direction = ParameterDirection.Output;

            try
            {

                conex.Open();

                OracleDataReader dr = Classe.DBReader();
                dr = cmd_cte.ExecuteReader();
                // Each row builds a complete document into msgCteOS. With more than one row, the
                // last one is what gets returned.
                while (dr.Read())
                {
                etapa = 1;

                // Convert.ToInt32 and Convert.ToDateTime throw on empty or non-numeric column
                // text. That exception reaches the outer catch, whose message includes the current
                // etapa, here 1.
                cUF = Convert.ToInt32(dr["CUF"].ToString());
                cCT = cCTchave;
                var cfop = dr["cfop"].ToString();
                var natOp = dr["NATOP"].ToString();
                var forPag = Convert.ToInt32(dr["FORPAG"].ToString());
                modelo = Convert.ToInt32(dr["MOD"].ToString());
                serie = Convert.ToInt32(dr["SERIE"].ToString());
                numeroCT = Convert.ToInt32(dr["NCT"].ToString());
                var dhEmi = Convert.ToDateTime(dr["DHEMI"].ToString());
                var dtEmi = dr["DHEMI_300"].ToString();
                tpImp = Convert.ToInt32(dr["TPIMP"].ToString());
                tpEmis = Convert.ToInt32(dr["TPEMIS"].ToString());
                // The environment comes from _tipoAmbiente rather than the cursor. The same value
                // decides below whether the emitter name is replaced.
                tpAmb = _tipoAmbiente;
                tpCTe = Convert.ToInt32(dr["TPCTE"].ToString());
                procEmi = Convert.ToInt32(dr["PROCEMI"].ToString());
                var verProc = dr["VERPROC"].ToString();
                var cMunEnv = dr["CMUNENV"].ToString();
                var xMunEmi = dr["XMUNENV"].ToString();
                var UF = dr["UFENV"].ToString();
                modal = dr["MODAL"].ToString();
                tpServ = Convert.ToInt32(dr["TPSERV"].ToString());

                var IniMun = dr["CMUNINI"].ToString();
                var xMunIni = dr["XMUNINI"].ToString();
                var UFIni = dr["UFINI"].ToString();
                var FimMun = dr["CMUNFIM"].ToString();
                var xMunFim = dr["XMUNFIM"].ToString();
                var UFFim = dr["UFFIM"].ToString();
                var retirada = Convert.ToInt32(dr["RETIRA"].ToString());
                var xRetirada = dr["XDETRETIRA"].ToString();
                var placaVeiculo = dr["placa_veiculo"].ToString();
                etapa = 2;

                var reme_CNPJ = dr["CNPJ"].ToString();
                var reme_IE = dr["IE"].ToString();
                var reme_xNome = dr["XNOME"].ToString();
                
                // In environment 2 the emitter name is replaced by the fixed homologation text
                // before emitente300 receives it.
                if (_tipoAmbiente == 2)
                {
                    reme_xNome = "CT-E EMITIDO EM AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL";
                }

                var reme_xFant = dr["XFANT_OPC"].ToString();
                var reme_xLgr = dr["XLGR"].ToString();
                var reme_nro = dr["NRO"].ToString();
                var reme_xCpl = dr["XCPL_OPC"].ToString();
                var reme_xBairro = dr["XBAIRRO"].ToString();
                var reme_cMun = dr["CMUN"].ToString();
                var reme_xMun = dr["XMUN"].ToString();
                var reme_CEP = dr["CEP_OPC"].ToString();
                var reme_UF = dr["UF"].ToString();
                var reme_fone = dr["FONE_OPC"].ToString();
                var reme_email = dr["EMAIL_OPC"].ToString();
                var dataAutorizacao = DateTime.MinValue;
                var statusRetorno = "";

                var toma = Convert.ToInt32(dr["toma"].ToString());
                var obsTomador = dr["OBS_CONTRIBUINTE"].ToString();
                var obsFisco = dr["OBS_FISCAL"].ToString();
                var obsGeral = dr["OBS_geral"].ToString();
                var REMETENTE = dr["REMETENTE"].ToString();
                var EXPEDIDOR = dr["EXPEDIDOR"].ToString();
                var RECEBEDOR = dr["RECEBEDOR"].ToString();
                var DESTINATARIO = dr["DESTINATARIO"].ToString();

                // TAF and NroRegEstadual are fields of the form, not locals. They keep the values
                // of the last row read and are used below when the road modal fragment is built.
                TAF = dr["taf"].ToString();
                NroRegEstadual = dr["NroRegEstadual"].ToString();

                etapa = 3;

                // con2 and cmd_cpl are reassigned to a new connection and command before each
                // secondary query: tomador, route, notes and duplicates.
                OracleConnection con2 = Classe.ConexaoBanco();
                con2 = Classe.ConexaoBanco();
                OracleCommand cmd_cpl = Classe.ConexaoComando("pkgNFE.CTEos_CLIENTE");
                cmd_cpl.Connection = con2;
                etapa = 4;
                var p_cliente = "";
                // If the main cursor has no tomador column, the indexer throws, the exception is
                // swallowed and p_cliente stays empty, so the tomador query is skipped.
                try
                {
                    p_cliente = dr["tomador"].ToString();
                }
                catch { }

                etapa = 5;
                string xmlTomador = "";
                int ind_IEToma = 1;
                // With no tomador code, xmlTomador becomes "0" and ind_IEToma stays 1. Both values
                // then go to CTeOS_v3a and ideCTeOS unchanged.
                if (p_cliente.Length > 0)
                {
                    cmd_cpl.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd_cpl.Parameters.Add("p_empresa", OracleType.Number, 5).Value = _empresa;
                    cmd_cpl.Parameters.Add("p_filial", OracleType.Number, 5).Value = _filial;
                    cmd_cpl.Parameters.Add("p_Conhecimento", OracleType.Number, 50).Value = pConhecimento;
                    cmd_cpl.Parameters.Add("p_serie", OracleType.VarChar, 5).Value = _numeroSerie;
                    // The tomador code read as text is bound to a Number parameter, so a
                    // non-numeric value fails when the command runs and is logged by the catch
                    // below.
                    cmd_cpl.Parameters.Add("p_cliente", OracleType.Number, 50).Value = p_cliente;
                    cmd_cpl.Parameters.Add("cur_CTE_CLIENTE", OracleType.Cursor).Direction = ParameterDirection.Output;
                    try
                    {
                        con2.Open();

                        OracleDataReader drTomador = Classe.DBReader();
                        drTomador = cmd_cpl.ExecuteReader();
                        while (drTomador.Read())
                        {
                            var tDoc_CNPJ = drTomador["CNPJ"].ToString();
                            var tDoc_CPF = drTomador["CPF"].ToString();
                            

                            // Only one document number is kept. A CPF column value longer than 11
                            // characters is blanked so the CNPJ is used; otherwise the CNPJ is
                            // blanked. For example, an 11-digit CPF keeps the CPF and sends an
                            // empty CNPJ.
                            if (tDoc_CPF.Length > 11)
                            {
                                tDoc_CPF = "";
                            }
                            else
                            {
                                tDoc_CNPJ = "";
                            }

                            var tomador_IE = drTomador["IE"].ToString();
                            var tomador_xNome = drTomador["xNome"].ToString();
                            var tomador_xFant = drTomador["xFant_Opc"].ToString();
                            var tomador_fone = drTomador["fone_Opc"].ToString();
                            var tomador_xLgr = drTomador["xLgr"].ToString();
                            var tomador_nro = drTomador["nro"].ToString();
                            var tomador_xCpl = drTomador["xCpl_Opc"].ToString();
                            var tomador_xBairro = drTomador["xBairro"].ToString();
                            var tomador_cMun = drTomador["cMun"].ToString();
                            var tomador_xMun = drTomador["xMun"].ToString();
                            var tomador_CEP = drTomador["CEP_Opc"].ToString();
                            var tomador_UF = drTomador["UF"].ToString();
                            var tomador_cPais = drTomador["cPais_Opc"].ToString();
                            var tomador_xPais = drTomador["xPais_Opc"].ToString();
                            var tomador_email = drTomador["email_Opc"].ToString();
                            
                            // IE indicator: 1 by default, 3 when the IE is empty, and 2 when it is
                            // exactly "ISENTO" (case-sensitive). It is not reset between rows, so
                            // an earlier row's value can remain.
                            if (tomador_IE.Length ==0)
                                ind_IEToma = 3;

                            if (tomador_IE == "ISENTO")
                                ind_IEToma = 2;

                            // xmlTomador is overwritten on each row, so only the last tomador row
                            // ends up in the document.
                            xmlTomador = CTeUtil.tomadorCTeOS(tDoc_CNPJ,
                                tDoc_CPF,
                                tomador_IE,
                                tomador_xNome,
                                tomador_xFant,
                                tomador_fone,
                                tomador_xLgr,
                                tomador_nro,
                                tomador_xCpl,
                                tomador_xBairro,
                                tomador_cMun,
                                tomador_xMun,
                                tomador_CEP,
                                tomador_UF,
                                tomador_cPais,
                                tomador_xPais,
                                tomador_email);
                        }
                    }
                    catch (Exception excep)
                    {
                        cmd_cpl.Dispose();
                        con2.Close();
                        con2.Dispose();
                        _flagErroNota = true;
                        _formErroNF.dadosGradeResumo(pConhecimento, _numeroSerie,
                            "Buscando dados do Tomador: ", excep.Message, String.Empty);
                        // This return runs the inner finally and then the outer finally, so both
                        // the tomador connection and the main connection are closed.
                        return "";
                    }
                    finally
                    {
                        cmd_cpl.Dispose();
                        con2.Close();
                        con2.Dispose();
                    }
                }
                else
                    xmlTomador = "0";

                etapa = 6;

                string compl_xCaracAd = "";
                string compl_xCaracSer = "";
                string compl_xEmi = "";
                string compl_fluxo = "";
                string compl_entrega = "";
                string compl_origCalc = "";
                string compl_destCalc = "";
                string compl_xObsGeral = "";
                string tagObsCont = "";
                string tagObsFisco = "";
                string compl_xObs = "";
                string compl_xTexto = "";

                // The contributor note is cut to its first 160 characters, so a 200-character
                // OBS_CONTRIBUINTE is sent as characters 0 to 159.
                compl_xObs = "Observações";
                compl_xTexto = obsTomador;
                if (compl_xTexto.Length > 160) compl_xTexto = compl_xTexto.Substring(0, 160);
                tagObsCont = CTeUtil.obsCont(compl_xObs, compl_xTexto);

                etapa = 7;

                // The fiscal note uses the same 160-character cut, applied separately to
                // OBS_FISCAL.
                compl_xObs = "ObsFisco";
                compl_xTexto = obsFisco;
                if (compl_xTexto.Length > 160) compl_xTexto = compl_xTexto.Substring(0, 160);
                tagObsFisco = CTeUtil.obsFisco(compl_xObs, compl_xTexto);

                etapa = 8;

                // The general note joins OBS_geral and OBS_CONTRIBUINTE with no separator and no
                // length cut. The contributor text therefore appears both here and inside ObsCont.
                compl_xObsGeral = obsGeral + obsTomador;

                var tagCompl = CTeUtil.compl(compl_xCaracAd,
                                            compl_xCaracSer,
                                            compl_xEmi,
                                            compl_fluxo,
                                            compl_entrega,
                                            compl_origCalc,
                                            compl_destCalc,
                                            compl_xObsGeral,
                                            tagObsCont,
                                            tagObsFisco);


                con2 = Classe.ConexaoBanco();
                // Route query: each row gives one UF that the service passes through.
                cmd_cpl = Classe.ConexaoComando("pkgNFE.cteos_PERCURSO");
                cmd_cpl.Connection = con2;
                cmd_cpl.CommandType = System.Data.CommandType.StoredProcedure;
                cmd_cpl.Parameters.Add("p_empresa", OracleType.Number, 5).Value = _empresa;
                cmd_cpl.Parameters.Add("p_filial", OracleType.Number, 5).Value = _filial;
                cmd_cpl.Parameters.Add("p_Conhecimento", OracleType.Number, 50).Value = pConhecimento;
                cmd_cpl.Parameters.Add("p_serie", OracleType.VarChar, 5).Value = _numeroSerie;
                cmd_cpl.Parameters.Add("cur_CTE_PERCURSO", OracleType.Cursor).Direction = ParameterDirection.Output;
                try
                {
                    con2.Open();

                    OracleDataReader drPercurso = Classe.DBReader();
                    drPercurso = cmd_cpl.ExecuteReader();
                    while (drPercurso.Read())
                    {
                        var ufpercurso = drPercurso["UFPer"].ToString();

                        // Fragments are appended in cursor order. If there are no rows, the string
                        // stays empty and ideCTeOS receives an empty route.
                        infPercurso_xmlparcial += CTeUtil.infPercurso(ufpercurso);
                    }
                }
                catch (Exception excep)
                {
                    // Unlike the tomador step, this failure also shows a message box before it is
                    // logged and the method returns an empty string.
                    MessageBox.Show(excep.Message);
                    cmd_cpl.Dispose();
                    con2.Close();
                    con2.Dispose();
                    _flagErroNota = true;
                    _formErroNF.dadosGradeResumo(pConhecimento,
                        _numeroSerie, "Gerando dados do percurso CTe : ", excep.Message, String.Empty);
                    return "";
                }
                finally
                {
                    cmd_cpl.Dispose();
                    con2.Close();
                    con2.Dispose();
                }
                etapa = 9;
                // ide receives cCT and cDV from the key step together with the header columns, and
                // ind_IEToma from the tomador step. The route fragment and the key therefore have
                // to be built before this call.
                ide = CTeUtil.ideCTeOS(cUF,
                    cCT,
                    cfop,
                    natOp,
                    modelo,
                    serie,
                    numeroCT,
                    dtEmi,
                    tpImp,
                    tpEmis, 
                    cDV,
                    tpAmb,
                    tpCTe,
                    procEmi,
                    "3",
                    cMunEnv,
                    xMunEmi,
                    UF,
                    modal,
                    tpServ,
                    ind_IEToma,
                    IniMun,
                    xMunIni,
                    UFIni,
                    FimMun,
                    xMunFim,
                    UFFim,
                    infPercurso_xmlparcial,
                    "",
                    statusRetorno);
                etapa = 10;

                var emit_xml = "";

                // The emitter block comes from the main row's CNPJ, IE and address columns.
                // reme_xNome may already hold the homologation text.
                emit_xml = CTeUtil.emitente300(reme_CNPJ,
                                              reme_IE,
                                              "",
                                              reme_xNome,
                                              reme_xFant,
                                              reme_xLgr,
                                              reme_nro,
                                              reme_xCpl,
                                              reme_xBairro,
                                              reme_cMun,
                                              reme_xMun,
                                              reme_CEP,
                                              reme_UF,
                                              reme_fone);

                
                etapa = 15;
                
                var tagVPrest = "";
                var tagComp = "";

                vTPrest = 0.00;
                vRec = 0.00;

                vTPrest = Convert.ToDouble(dr["VALOR_PRESTACAO"].ToString());
                vRec = Convert.ToDouble(dr["VALOR_RECEBER"].ToString());

                // tagComp is empty, so vPrest receives only the total and receivable values, with
                // no component list.
                tagVPrest = CTeUtil.vPrest(vTPrest, vRec, tagComp);

                etapa = 16;

                string tagImpICMS = "";
                string tagImpICMS20 = "";
                string tagImpICMS45 = "";
                string tagImpICMS60 = "";
                string tagImpICMS90 = "";
                string tagImpOutraUF = "";
                string tagImpICMSSN = "";
                string tagICMS = "";
                string tagicmsufFim = "";
                string tagInfTribFed = "";

                strCST = "";
                tBaseICMS = 0.00;
                tPercICMS = 0.00;
                tValorICMS = 0.00;
                double valorTributos = 0.00;
                string tagICMSOutraUF = "";
                double pRedBC = 0.00;
                double ctBaseICMS60 = 0.00;
                double ctPercICMS60 = 0.00;
                double ctValorICMS60 = 0.00;
                double tValorICMSCredPres = 0.00;
                double tPercRedBC_ICMS90 = 0.00;

                etapa = 17;

                strCST = dr["CST"].ToString();
                tBaseICMS = Convert.ToDouble(dr["BASE_ICMS"].ToString());
                tPercICMS = Convert.ToDouble(dr["PERC_ICMS"].ToString());
                tValorICMS = Convert.ToDouble(dr["VALOR_ICMS"].ToString());

                tValorICMSCredPres = Convert.ToDouble(dr["CRED_ICMS"].ToString());

                pRedBC = Convert.ToDouble(dr["PERC_REDUC_ICMS"].ToString());

                valorTributos = Convert.ToDouble(dr["VALOR_TRIBUTOS"].ToString());

                // The CST 60 builder receives copies of the same base, rate and value. The
                // reduction rate is copied for the CST 90 builder.
                ctBaseICMS60 = tBaseICMS;
                ctPercICMS60 = tPercICMS;
                ctValorICMS60 = tValorICMS;

                tPercRedBC_ICMS90 = pRedBC;

                etapa = 18;

                double vBCUFDest = 0.00;
                double pFCPUFDest = 0.00;
                double pICMSUFDest = 0.00;
                double pICMSInter = 0.00;
                double pICMSInterPart = 0.00;
                double vFCPUFDest = 0.00;
                double vICMSUFDest = 0.00;
                double vICMSUFRemet = 0.00;

                etapa = 19;

                // The interstate partition columns are optional. A missing column, an empty value
                // or non-numeric text leaves the value at 0 instead of failing.
                try { vBCUFDest = Convert.ToDouble(dr["BASE_ICMS_UF_DEST"].ToString()); } catch { }
                try { pFCPUFDest = Convert.ToDouble(dr["PERC_FCP_UF_DEST"].ToString()); } catch { }
                try { pICMSUFDest = Convert.ToDouble(dr["PERC_ICMS_UF_DEST"].ToString()); } catch { }
                try { pICMSInter = Convert.ToDouble(dr["PERC_ICMS_INTER"].ToString()); } catch { }
                try { pICMSInterPart = Convert.ToDouble(dr["PERC_ICMS_INTER_PART"].ToString()); } catch { }
                try { vFCPUFDest = Convert.ToDouble(dr["VALOR_FCP_UF_DEST"].ToString()); } catch { }
                try { vICMSUFDest = Convert.ToDouble(dr["VALOR_ICMS_UF_DEST"].ToString()); } catch { }
                try { vICMSUFRemet = Convert.ToDouble(dr["VALOR_ICMS_UF_REMET"].ToString()); } catch { }

                etapa = 20;

                // The ICMSUFFim fragment is built only when VALOR_ICMS_UF_DEST is positive. A
                // value of 0, or a missing column, leaves tagicmsufFim empty, and the ICMS
                // builders receive it that way.
                if (vICMSUFDest > 0)
                    tagicmsufFim = CTeUtil.ICMSUFFim(vBCUFDest, pFCPUFDest, pICMSUFDest, pICMSInter, pICMSInterPart, vFCPUFDest, vICMSUFDest, vICMSUFRemet);

                etapa = 21;

                double tPIS = 0.00;
                double tCOFINS = 0.00;
                double tIR = 0.00;
                double tINSS = 0.01;
                double tCSLL = 0.00;

                tagInfTribFed = CTeUtil.InfTribFed(tPIS, tCOFINS, tIR, tINSS, tCSLL);

                // This literal fragment is the infTribFed value passed to every ICMS builder
                // below.
                tagInfTribFed = @"<infTribFed><vINSS>0.00</vINSS></infTribFed>";

                // Dispatch on the CST text: "00", "60" and "90" each have their own builder, "40",
                // "41" and "51" share ImpICMS45CTeOS, and "99" uses ImpICMSSNCTeOS. Any other
                // code, such as "20", leaves every tag empty and tagICMS ends up empty.
                if (strCST == "00")
                    tagImpICMS = CTeUtil.ImpICMS00CTeOS(strCST, tBaseICMS, tPercICMS, tValorICMS, valorTributos, tagICMSOutraUF, tagicmsufFim, tagInfTribFed);
                if ((strCST == "40") || (strCST == "41") || (strCST == "51"))
                    tagImpICMS45 = CTeUtil.ImpICMS45CTeOS(strCST, valorTributos, tagICMSOutraUF, tagicmsufFim, tagInfTribFed);
                if (strCST == "60")
                    tagImpICMS60 = CTeUtil.ImpICMS60CTeOS(strCST, ctBaseICMS60, ctPercICMS60, ctValorICMS60, tValorICMSCredPres, valorTributos, tagICMSOutraUF, tagicmsufFim, tagInfTribFed);
                if (strCST == "90")
                    tagImpICMS90 = CTeUtil.ImpICMS90CTeOS(strCST, tPercRedBC_ICMS90, tBaseICMS, tPercICMS, tValorICMS, tValorICMSCredPres, valorTributos, tagICMSOutraUF, tagicmsufFim, tagInfTribFed);
                if (strCST == "99")
                    tagImpICMSSN = CTeUtil.ImpICMSSNCTeOS(valorTributos, tagICMSOutraUF, tagicmsufFim, tagInfTribFed);

                etapa = 22;

                // Only one of the CST branches can match, so this concatenation gives at most one
                // ICMS fragment. The ICMS20 and OutraUF tags are never assigned and add nothing.
                tagICMS = tagImpICMS + tagImpICMS20 + tagImpICMS45 + tagImpICMS60 + tagImpICMS90 + tagImpOutraUF + tagImpICMSSN;

                string tagInfCTeOSNorm = "";
                string tagInfDoc = "";
                string seg_ = "";
                string tagFat = "";
                string infVeic = "";
                double iValorCargaAverbacao = 0.00;
                string carga_proPred = "";
                string carga_xOutCat = "";
                string tagInfQ = "";
                string infQ_cUnid = "";
                string infQ_tpMed = "";
                double infQ_qCarga = 0.00;

                etapa = 23;

                tagInfQ = CTeUtil.infQ(infQ_cUnid, infQ_tpMed, infQ_qCarga);
                CTeUtil.infCarga300(iValorCargaAverbacao, carga_proPred, carga_xOutCat, tagInfQ, iValorCargaAverbacao);

                etapa = 24;

                string infNFe = "";
                con2 = Classe.ConexaoBanco();
                // Notes query: each row's NF-e key and SUFRAMA code become one infNFe fragment,
                // with DateTime.MinValue as the planned date and an empty PIN. The concatenated
                // result becomes tagInfDoc.
                cmd_cpl = Classe.ConexaoComando("pkgNFE.cteos_NOTAS");
                cmd_cpl.Connection = con2;
                cmd_cpl.CommandType = System.Data.CommandType.StoredProcedure;
                cmd_cpl.Parameters.Add("p_empresa", OracleType.Number, 5).Value = _empresa;
                cmd_cpl.Parameters.Add("p_filial", OracleType.Number, 5).Value = _filial;
                cmd_cpl.Parameters.Add("p_Conhecimento", OracleType.Number, 50).Value = pConhecimento;
                cmd_cpl.Parameters.Add("p_serie", OracleType.VarChar, 5).Value = _numeroSerie;
                cmd_cpl.Parameters.Add("cur_cte_NOTAS", OracleType.Cursor).Direction = ParameterDirection.Output;
                try
                {
                    con2.Open();

                    OracleDataReader drNotas = Classe.DBReader();
                    drNotas = cmd_cpl.ExecuteReader();
                    while (drNotas.Read())
                    {
                        var chaveNFe = drNotas["chave"].ToString();
                        var suframaNFe = drNotas["suframa"].ToString();
                        var dPrev = DateTime.MinValue;
                        var pinNFe = "";

                        infNFe += CTeUtil.infNFe_2G(chaveNFe, suframaNFe, dPrev, pinNFe);
                    }
                }
                catch (Exception excep)
                {
                    cmd_cpl.Dispose();
                    con2.Close();
                    con2.Dispose();
                    MessageBox.Show("Buscando NFe do CTe: " + excep.Message);
                    _flagErroNota = true;
                    _formErroNF.dadosGradeResumo(pConhecimento,
                        _numeroSerie, "Buscando NFe do CTe: ", excep.Message, String.Empty);
                    return "";
                }
                finally
                {
                    cmd_cpl.Dispose();
                    con2.Close();
                    con2.Dispose();
                }

                etapa = 25;

                tagInfDoc = infNFe;

                int seguroRespons = 0;
                string seguroSeguradora = "";
                string seguroApolice = "";
                string seguroAverbacao = "";

                etapa = 26;

                // SEGURO_RESPONS must be integer text. An empty value stops the document at etapa
                // 26 through the outer catch.
                seguroRespons = Convert.ToInt32(dr["SEGURO_RESPONS"].ToString());
                seguroSeguradora = dr["SEGURO_SEGURADORA"].ToString();
                seguroApolice = dr["SEGURO_APOLICE"].ToString();
                seguroAverbacao = dr["SEGURO_AVERBACAO"].ToString();

                seg_ = CTeUtil.seg(seguroRespons,
                                    seguroSeguradora,
                                    seguroApolice,
                                    seguroAverbacao,
                                    iValorCargaAverbacao);

                etapa = 27;

                var versaoModal = "3.00";
                var rodoRntrc = dr["RNTRC"].ToString();
                var dhEmiTexto = dr["DHEMI"].ToString();
                // DHEMI text is parsed by position, expecting dd/MM/yyyy at the start: characters
                // 0-1 are the day, 3-4 the month and 6-9 the year. Shorter text throws
                // ArgumentOutOfRangeException and is reported at etapa 27.
                var anoEmi = Convert.ToInt32(dhEmiTexto.Substring(6, 4));
                var mesEmi = Convert.ToInt32(dhEmiTexto.Substring(3, 2));
                var diaEmi = Convert.ToInt32(dhEmiTexto.Substring(0, 2));
                var dataEmissao = new DateTime(anoEmi, mesEmi, diaEmi);
                var rodoOcc = "";

                etapa = 28;

                CTeUtil.rod300(versaoModal, rodoRntrc, rodoOcc);

                string fatNumero = "";
                double fatValorOriginal = 0.00;
                double fatValorDesconto = 0.00;
                double fatValorLiquido = 0.00;
                string duplicatas = "";

                // The invoice header comes from the main row, and its duplicates come from the
                // separate cursor below.
                fatNumero = dr["FATURA_NUMERO"].ToString();
                fatValorOriginal = Convert.ToDouble(dr["FATURA_VALOR_ORIG"].ToString());
                fatValorDesconto = Convert.ToDouble(dr["FATURA_VALOR_DESC"].ToString());
                fatValorLiquido = Convert.ToDouble(dr["FATURA_VALOR_LIQ"].ToString());

                etapa = 29;

                con2 = Classe.ConexaoBanco();
                cmd_cpl = Classe.ConexaoComando("pkgNFE.cteos_duplicatas");
                cmd_cpl.Connection = con2;
                cmd_cpl.CommandType = System.Data.CommandType.StoredProcedure;
                cmd_cpl.Parameters.Add("p_empresa", OracleType.Number, 5).Value = _empresa;
                cmd_cpl.Parameters.Add("p_filial", OracleType.Number, 5).Value = _filial;
                cmd_cpl.Parameters.Add("p_Conhecimento", OracleType.Number, 50).Value = pConhecimento;
                cmd_cpl.Parameters.Add("p_serie", OracleType.VarChar, 5).Value = _numeroSerie;
                cmd_cpl.Parameters.Add("cur_cte_duplicatas", OracleType.Cursor).Direction = ParameterDirection.Output;
                try
                {
                    con2.Open();

                    OracleDataReader drDuplicatas = Classe.DBReader();
                    drDuplicatas = cmd_cpl.ExecuteReader();
                    while (drDuplicatas.Read())
                    {
                        var dupNumero = drDuplicatas["numero"].ToString();
                        var dataVencimento = drDuplicatas["data_vencimento"].ToString();
                        // Due dates use the same dd/MM/yyyy positions as DHEMI. A malformed date
                        // throws inside this try, so the catch below logs it and the method
                        // returns an empty string.
                        var anoVenc = Convert.ToInt32(dataVencimento.Substring(6, 4));
                        var mesVenc = Convert.ToInt32(dataVencimento.Substring(3, 2));
                        var diaVenc = Convert.ToInt32(dataVencimento.Substring(0, 2));
                        var dupVencimento = new DateTime(anoVenc, mesVenc, diaVenc);
                        var dupValor = Convert.ToDouble(drDuplicatas["valor"].ToString());

                        // Each duplicate's number, due date and value add one dup fragment, in
                        // cursor order.
                        duplicatas += CTeUtil.dup(dupNumero, dupVencimento, dupValor);
                    }
                }
                catch (Exception excep)
                {
                    cmd_cpl.Dispose();
                    con2.Close();
                    con2.Dispose();
                    MessageBox.Show("Buscando Duplicatas do CTe: " + excep.Message);
                    _flagErroNota = true;
                    _formErroNF.dadosGradeResumo(pConhecimento,
                        _numeroSerie, "Buscando NFe do CTe: ", excep.Message, String.Empty);
                    return "";
                }
                finally
                {
                    cmd_cpl.Dispose();
                    con2.Close();
                    con2.Dispose();
                }

                etapa = 30;

                // The billing block joins the invoice totals with the concatenated duplicates. It
                // is empty of duplicates when the cursor returned no rows.
                tagFat = CTeUtil.cobr( fatNumero , fatValorOriginal , fatValorDesconto , fatValorLiquido , duplicatas );

                etapa = 30.1;

                // infCTeSupl takes the key, the environment and the company certificate name. It
                // writes the QR content, qrId and any message into the ref variables and returns
                // the supplementary tag for the final XML.
                var tagSupl = CTeUtil.infCTeSupl("https://dfe-portal.svrs.rs.gov.br/cte/qrCode", chave, _tipoAmbiente, _nomeCertificadoEmpresa, ref conteudoQrCode, ref qrId, ref xMsgErro);

                // The QR content is copied to the qrcode_img field, and the same value is stored
                // by the UPDATE at the end.
                qrcode_img = conteudoQrCode;

                etapa = 30.2;

                var tagInfServico = CTeUtil.infServico(dr["DESC_PRODUTO_PREDOM"].ToString(),
                                                  "");

                etapa = 30.3;

                // seg_ now holds the segCTeOS result, and that value is what infCTeOSNormNT201702
                // receives.
                seg_ = CTeUtil.segCTeOS(seguroRespons.ToString(),
                                        seguroSeguradora,
                                        seguroApolice);
                etapa = 30.4;
                var motorista_xml = "";
                var tagFretamento = "";
                var infEntrega = "";
                var infFretamento_dhEmi = dr["dhEmi_300"].ToString();
                // The charter fragment receives the literal "1" and the DHEMI_300 text as its
                // emission date.
                tagFretamento = CTeUtil.infFretamento( "1" , infFretamento_dhEmi);
                // When the emitter UF differs from the sending UF, TAF is left-padded with zeros
                // to 12 characters, so "4521" becomes "000000004521". Otherwise an empty TAF is
                // sent. NroRegEstadual and the charter fragment are passed in both cases.
                if (reme_UF != UF)
                {
                    motorista_xml = CTeUtil.rodOS_2018002(versaoModal, TAF.PadLeft(12, '0'), NroRegEstadual,
                        motorista_xml, tagFretamento);
                }
                else
                {
                    motorista_xml = CTeUtil.rodOS_2018002(versaoModal, "", NroRegEstadual, motorista_xml,
                        tagFretamento);
                }
                etapa = 30.5;

                // The normal-document block groups the service description, NF-e references,
                // insurance, road modal, an empty vehicle tag, an empty delivery tag and billing.
                tagInfCTeOSNorm = CTeUtil.infCTeOSNormNT201702(tagInfServico, tagInfDoc, seg_, motorista_xml, infVeic,
                    infEntrega, tagFat);


                etapa = 31;

                var cte_ = "";

                cte_ = tagInfCTeOSNorm;

                
                var tagProt = "";

                var tagInfRespTec = CTeUtil.infRespTec(
                    "00000000000191",
                    "suporte",
                    "suporte@empresa.example",
                    "4800000000", "", "");
                
                // The final document is assembled with version "3.00" and the key in the order
                // CTeOS_v3a expects. tagProt is empty, so no protocol fragment is included.
                msgCteOS = CTeUtil.CTeOS_v3a("3.00",
                                                chave,
                                                ide,
                                                tagCompl,
                                                emit_xml,
                                                xmlTomador,
                                                tagVPrest,
                                                tagICMS,
                                                cte_,
                                                tagProt,
                                                tagInfRespTec,
                                                tagSupl);

            }
        }
        catch (Exception excep)
        {
            // Every exception in the main phase that is not caught by an inner block ends here.
            // The message box shows the last etapa reached, for example 28 for a bad
            // FATURA_VALOR_ORIG value.
            cmd_cte.Dispose();
            conex.Close();
            conex.Dispose();
            MessageBox.Show("Gerando Cte : " + etapa + " " + excep.Message);
            _flagErroNota = true;
            _formErroNF.dadosGradeResumo(pConhecimento,
                _numeroSerie, "Gerando Cte : ", excep.Message, String.Empty);
            return "";
        }
        finally
        {
            cmd_cte.Dispose();
            conex.Close();
            conex.Dispose();
        }

        
        // This point is reached only when the main phase raised no exception.
        string xml;
        xml = msgCteOS;
        
        // The chave_cte field receives the key even when the main cursor returned no rows and the
        // XML is empty.
        chave_cte = chave;
        
        //Adiciona o QRCode na tabela	
        OracleConnection conCTeQRCode = Classe.ConexaoBanco();
        // A parameterized UPDATE writes the key and QR content to the coml_cteos row that matches
        // the same four values used by the procedures.
        string p_sql_qrcode = "UPDATE coml_cteos " +
                               " SET chave_cte = :p_chave_cte, " +
                               " qrcode = :p_qrcode " +
                               " WHERE empresa = :p_empresa" +
                               " AND filial = :p_filial" +
                               " AND Conhecimento = :p_Conhecimento" +
                               " AND serie = :p_serie";
        bool insertQrIdCte;
        OracleCommand cmdQrCode = new OracleCommand(p_sql_qrcode, conCTeQRCode);
        // A null key, QR content or series is sent as DBNull instead of a null reference.
        cmdQrCode.Parameters.Add("p_chave_cte", OracleType.VarChar).Value = (object)chave ?? DBNull.Value;
        cmdQrCode.Parameters.Add("p_qrcode", OracleType.VarChar).Value = (object)conteudoQrCode ?? DBNull.Value;
        cmdQrCode.Parameters.Add("p_empresa", OracleType.Number).Value = _empresa;
        cmdQrCode.Parameters.Add("p_filial", OracleType.Number).Value = _filial;
        cmdQrCode.Parameters.Add("p_Conhecimento", OracleType.Number).Value = pConhecimento;
        cmdQrCode.Parameters.Add("p_serie", OracleType.VarChar).Value = (object)_numeroSerie ?? DBNull.Value;
        try
        {
            conCTeQRCode.Open();
            cmdQrCode.ExecuteNonQuery();
            insertQrIdCte = true;
        }
        catch
        {
            // A failed UPDATE does not stop the method: it only sets the flag, a message box
            // follows, and the XML is still returned.
            insertQrIdCte = false;
        }
        finally
        {
            cmdQrCode.Dispose();
            conCTeQRCode.Close();
            conCTeQRCode.Dispose();
        }
        if (!insertQrIdCte)
        {
            MessageBox.Show("Não foi possível realizar a gravação da chave do Conhecimento " +
                            pConhecimento, "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }


        // Returns the assembled XML, or an empty string when the main cursor produced no rows.
        return xml;
        
    }
}
}
