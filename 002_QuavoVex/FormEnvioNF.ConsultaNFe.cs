/*
 * Settles the outcome of NF-e notes that were already sent in a batch, and records that outcome in
 * the coml_nota table through Oracle. buscaNFe reads the stored batch receipt, note key and
 * protocol XML through pkgnfe.nfe_busca_lote, then asks the web service through util2G for the
 * batch result. Depending on the status code, it saves the authorized nfeProc XML and a JPEG
 * barcode of the key as LOBs, marks the note denied, or clears its protocol and batch number.
 * consultaNFE does a lighter status check by key alone. ajustaXML and ajustaXMLRetorno build the
 * nfeProc document, and executaDMLParametros and retornaValorParametros are the shared statement
 * helpers, each closing its connection per call.
 */
using System;
using System.Data;
using System.Data.OracleClient;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Windows.Forms;
using ClasseBelvebex;
using NFe_Util_2G;

namespace QuavoVex
{
    public partial class FormEnvioNF : Form
    {
        // Métodos
        private string buscaNFe(int pNF, string pSerie, out bool pNfeAutorizada)
        {
            // Returns "Nota Fiscal Autorizada com sucesso." only when the outcome is authorization
            // and the XML, barcode and protocol are committed; every other return is an empty
            // string with pNfeAutorizada false. The flag starts true and each failure branch turns
            // it false, and the code after the status handling uses it to choose between clearing
            // the row and saving it.
            string chaveNFe = string.Empty;
            string pProtNFe = string.Empty;
            string xmlNfeProc = string.Empty;
            pNfeAutorizada = true;
            this.Classe.Sessao = this._sessaoAmbiente;
            OracleConnection conn = this.Classe.ConexaoBanco();
            OracleCommand oCMD = this.Classe.ConexaoComando("pkgnfe.nfe_busca_lote");
            oCMD.Connection = conn;
            oCMD.CommandType = CommandType.StoredProcedure;
            // These four values identify one coml_nota row, and the same empresa, filial,
            // nota_fiscal and serie filter is repeated in every UPDATE below; the cursor output
            // parameter carries the stored batch data back to the reader.
            oCMD.Parameters.Add("p_empresa", OracleType.Number, 3).Value = this._empresa;
            oCMD.Parameters.Add("p_filial", OracleType.Number, 3).Value = this._filial;
            oCMD.Parameters.Add("p_nota_fiscal", OracleType.Number, 8).Value = pNF;
            oCMD.Parameters.Add("p_serie", OracleType.VarChar, 2).Value = pSerie;
            oCMD.Parameters.Add("cur_nfe_notas_lote", OracleType.Cursor).Direction = ParameterDirection.Output;
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                conn.Open();
                // The reader from Classe.DBReader is replaced on the next line, so only the cursor
                // returned by the procedure is read, and only its first row is used.
                OracleDataReader reader = Classe.DBReader();
                reader = oCMD.ExecuteReader();
                reader.Read();
                string pRetornoMonitoramento = string.Empty;
                string pRetorno = string.Empty;
                string pXMLRetorno = string.Empty;
                string nProt = string.Empty;
                string dhRecbto = string.Empty;
                string digVal = string.Empty;
                string xMotivo = string.Empty;
                string xmlProtocoloNfe = string.Empty;
                string reciboLote = string.Empty;
                int cStat = 0;
                // etapa records how far processing got and is written into the outer error text.
                // For example, "Erro:4 Status 100" means the reply was authorized but parsing
                // dhRecbto or building the XML failed.
                int etapa = 1;
                try
                {
                    // These columns hold the note XML from the earlier send, the batch receipt
                    // used to ask for the result, and the access key that later feeds the key
                    // query and the barcode.
                    xmlProtocoloNfe = reader["xml_protocolo_nfe"].ToString();
                    reciboLote = reader["lote_recibo_id"].ToString();
                    chaveNFe = reader["chave_nfe"].ToString();
                    etapa = 2;
                    // xmlProtocoloNfe goes by ref, and cStat, pRetorno, nProt and dhRecbto come
                    // back from the service; cStat alone selects the branch below.
                    this.util2G.BuscaNFe2G(this._siglaWS, this._tipoAmbiente, ref xmlProtocoloNfe, reciboLote, this._nomeCertificadoEmpresa, this.ide_verProc, ref pRetornoMonitoramento, ref pRetorno, ref cStat, ref pXMLRetorno, ref nProt, ref dhRecbto, ref digVal, ref xMotivo, this._proxy, this._usuario, this._senha, this._licenca_biblioteca);
                    etapa = 3;
                    if (cStat == 100)
                    {
                        // Status 100 leaves pNfeAutorizada true, so control skips the reset and
                        // reaches the LOB save with the nfeProc built here.
                        etapa = 4;
                        // dhRecbto arrives with a "T" between date and time, and swapping it for a
                        // space lets Convert.ToDateTime parse it. The protocol text is the number,
                        // one space, then the date formatted in the current culture.
                        DateTime dataRecbto = Convert.ToDateTime(dhRecbto.Replace("T", " "));
                        pProtNFe = nProt + " " + dataRecbto.ToString();
                        xmlNfeProc = this.ajustaXML(xmlProtocoloNfe, pRetorno);
                    }
                    else if ((((cStat == 0xcd) || (cStat == 0x6e)) || (cStat == 0x12d)) || (cStat == 0x12e))
                    {
                        // Statuses 205, 110, 301 and 302 (written in hex) are treated as a denial.
                        // This test must stay ahead of the 214–999 range below, because 301 and
                        // 302 fall inside that range.
                        int inicioProt = 0;
                        int fimProt = 0;
                        int inicioRecbto = 0;
                        int fimRecbto = 0;
                        DateTime dataRecbto = DateTime.Now;
                        etapa = 5;
                        try
                        {
                            // The +7 and +10 skip the opening tags "<nProt>" and "<dhRecbto>", and
                            // each search starts at index 1. For example, "<nProt>" at 20 puts the
                            // number start at 27, and "</nProt>" at 42 gives a 15-character slice.
                            inicioProt = pRetorno.IndexOf("<nProt>", 1) + 7;
                            // etapa values 51 to 55 (in hex) mark each parsing step inside this
                            // block.
                            etapa = 0x33;
                            fimProt = pRetorno.IndexOf("</nProt>", 1);
                            etapa = 0x34;
                            inicioRecbto = pRetorno.IndexOf("<dhRecbto>", 1) + 10;
                            etapa = 0x35;
                            fimRecbto = pRetorno.IndexOf("</dhRecbto>", 1);
                            etapa = 0x36;
                            dataRecbto = Convert.ToDateTime(pRetorno.Substring(inicioRecbto, fimRecbto - inicioRecbto));
                        }
                        catch
                        {
                        }
                        // If parsing above failed, dataRecbto is still DateTime.Now, and if this
                        // slice fails too, pProtNFe stays empty. Two spaces separate number and
                        // date here, unlike the single space on the status 100 path.
                        try
                        {
                            etapa = 0x37;
                            pProtNFe = pRetorno.Substring(inicioProt, fimProt - inicioProt) + "  " + dataRecbto.ToString();
                        }
                        catch
                        {
                        }
                        etapa = 6;
                        try
                        {
                            etapa = 7;
                            OracleConnection connection2 = this.Classe.ConexaoBanco();
                            // An empty protocol becomes "." so the denied row always receives a
                            // non-empty protocolo_nfe.
                            if (pProtNFe.Length == 0)
                            {
                                pProtNFe = ".";
                            }
                            // The numeric keys are concatenated into the text, while protocol and
                            // series go as bind parameters, with a null series sent as DBNull. The
                            // row is set to nfe_autorizada 'N' and nfe_denegada 'S'.
                            string pSql = ("UPDATE coml_nota  SET protocolo_nfe = :prot,  nfe_autorizada = 'N',  nfe_denegada = 'S'  WHERE empresa = " + this._empresa.ToString() + " AND filial =  " + this._filial.ToString() + " AND nota_fiscal = " + pNF.ToString() + " And serie = :serie");
                            // executaDMLParametros returns false only on an OracleException; that
                            // false is turned into an exception so the catch below reports the
                            // failed update.
                            if (!this.executaDMLParametros(connection2, pSql, new OracleParameter("prot", OracleType.VarChar) { Value = pProtNFe }, new OracleParameter("serie", OracleType.VarChar, 2) { Value = (object)pSerie ?? DBNull.Value }))
                            {
                                throw new Exception("Não foi possível realizar a gravação do Protocolo da NFe: " + pSql);
                            }
                            this._formErroNF.dadosGradeResumo(pNF, pSerie, " Consultando NFe: Falha ao buscar NFe.Nota fiscal Denegada.", "Deve ser cancelada.", string.Empty);
                            pNfeAutorizada = false;
                            // Returning here skips the reset that clears protocol and batch
                            // number, so a denied note keeps the protocol just written; the outer
                            // finally still disposes the procedure command and connection.
                            return "";
                        }
                        catch (Exception ex)
                        {
                            this._formErroNF.dadosGradeResumo(pNF, pSerie, " Buscando NFe: Não foi possiver Atualizar nota.", ex.Message, string.Empty);
                            pNfeAutorizada = false;
                            return "";
                        }
                    }
                    else if ((cStat >= 0xd6) && (cStat <= 0x3e7))
                    {
                        // Any other status from 214 to 999 (0xd6 to 0x3e7) writes the note XML to
                        // a file through criaArquivo, named from note and series such as "1234 -
                        // 1", shows that name in the summary grid, and then leads to the reset
                        // below.
                        string pNomeArquivo = this.criaArquivo(pNF.ToString() + " - " + pSerie, xmlProtocoloNfe);
                        this._formErroNF.dadosGradeResumo(pNF, pSerie, " Consultando NFe: Falha na Busca:" + pRetorno, pXMLRetorno, pNomeArquivo);
                        pNfeAutorizada = false;
                    }
                    else if ((cStat == 0x192c) || (cStat == 0xcc))
                    {
                        // Statuses 6444 and 204 are not settled from the batch reply; the note is
                        // queried again by its access key, and etapa 8 to 13 track this sub-flow.
                        etapa = 8;
                        try
                        {
                            int pSucesso = 0;
                            string xmlEnviado = string.Empty;
                            string xmlRetorno = string.Empty;
                            string mensagem = string.Empty;
                            etapa = 9;
                            // Only the exact string "4.00" selects the 4.00 query; any other
                            // process version, including an empty one, uses 3.10.
                            if (this.ide_verProc == "4.00")
                            {
                                pSucesso = this.util2G.ConsultaNF2G(this._siglaWS, this._tipoAmbiente, this._nomeCertificadoEmpresa, "4.00", ref xmlEnviado, ref xmlRetorno, ref mensagem, chaveNFe, this._proxy, this._usuario, this._senha);
                            }
                            else
                            {
                                pSucesso = this.util2G.ConsultaNF2G(this._siglaWS, this._tipoAmbiente, this._nomeCertificadoEmpresa, "3.10", ref xmlEnviado, ref xmlRetorno, ref mensagem, chaveNFe, this._proxy, this._usuario, this._senha);
                            }
                            etapa = 10;
                            // ConsultaNF2G's return value is the status here. At 100,
                            // pNfeAutorizada stays true, so the save path runs with an nfeProc
                            // built from this key reply.
                            if (pSucesso == 100)
                            {
                                etapa = 11;
                                int inicioProt = xmlRetorno.IndexOf("<nProt>", 1) + 7;
                                int fimProt = xmlRetorno.IndexOf("</nProt>", 1);
                                int inicioRecbto = xmlRetorno.IndexOf("<dhRecbto>", 1) + 10;
                                int fimRecbto = xmlRetorno.IndexOf("</dhRecbto>", 1);
                                DateTime dataRecbto = Convert.ToDateTime(xmlRetorno.Substring(inicioRecbto, fimRecbto - inicioRecbto));
                                pProtNFe = xmlRetorno.Substring(inicioProt, fimProt - inicioProt) + "  " + dataRecbto.ToString();
                                // The note's stored xml_protocolo_nfe is read back and wrapped
                                // with a protNFe rebuilt from the key reply; if no row matches,
                                // retornaValorParametros yields an empty string and the wrapper
                                // holds only the protocol.
                                string pConsulta = " select xml_protocolo_nfe " +
                                                   "   from coml_nota" +
                                                   "   where empresa = " + this._empresa.ToString() +
                                                   "    and filial = " + this._filial.ToString() +
                                                   "    and nota_fiscal = " + pNF.ToString() +
                                                   "    and serie = :serie";

                                string xmlNotaoRetornada = this.retornaValorParametros(pConsulta, new OracleParameter("serie", OracleType.VarChar, 2) { Value = (object)pSerie ?? DBNull.Value });
                                xmlNfeProc = this.ajustaXMLRetorno(xmlNotaoRetornada, xmlRetorno, chaveNFe);
                            }
                            else if (((((pSucesso == 210) || (pSucesso == 110)) || (pSucesso == 0xcd)) || (pSucesso == 0x12d)) || (pSucesso == 0x12e))
                            {
                                // The key path adds 210 to the denial statuses. Parse failures
                                // here are not swallowed: they reach the catch below, so the note
                                // is reset instead of being marked denied.
                                etapa = 12;
                                int inicioProt = xmlRetorno.IndexOf("<nProt>", 1) + 7;
                                int fimProt = xmlRetorno.IndexOf("</nProt>", 1);
                                int inicioRecbto = xmlRetorno.IndexOf("<dhRecbto>", 1) + 10;
                                int fimRecbto = xmlRetorno.IndexOf("</dhRecbto>", 1);
                                DateTime dataRecbto = Convert.ToDateTime(xmlRetorno.Substring(inicioRecbto, fimRecbto - inicioRecbto));
                                pProtNFe = xmlRetorno.Substring(inicioProt, fimProt - inicioProt) + "  " + dataRecbto.ToString();
                                OracleConnection connection3 = this.Classe.ConexaoBanco();
                                string pSql = ("UPDATE coml_nota  SET protocolo_nfe = :prot,  nfe_autorizada = 'N',  nfe_denegada = 'S'  WHERE empresa = " + this._empresa.ToString() + " AND filial =  " + this._filial.ToString() + " AND nota_fiscal = " + pNF.ToString() + " And serie = :serie");
                                if (!this.executaDMLParametros(connection3, pSql, new OracleParameter("prot", OracleType.VarChar) { Value = pProtNFe }, new OracleParameter("serie", OracleType.VarChar, 2) { Value = (object)pSerie ?? DBNull.Value }))
                                {
                                    throw new Exception("Não foi possível realizar a gravação do Protocolo da NFe: " + pSql);
                                }
                                this._formErroNF.dadosGradeResumo(pNF, pSerie, " Consultando NFe: Falha ao Consulta NFe.", "Nota fiscal Denegada", string.Empty);
                                pNfeAutorizada = false;
                                return "";
                            }
                            else
                            {
                                // Any other key status reports the reply and service message with
                                // the saved file name, then falls through to the reset.
                                etapa = 13;
                                string pNomeArquivo = this.criaArquivo(pNF.ToString() + " - " + pSerie, xmlProtocoloNfe);
                                this._formErroNF.dadosGradeResumo(pNF, pSerie, " Consultando NFe: Falha na Na Consulta:" + xmlRetorno, mensagem, pNomeArquivo);
                                pNfeAutorizada = false;
                            }
                        }
                        catch (Exception ex)
                        {
                            // After this catch the flag is false, so the reset below still runs on
                            // its own connection from Classe.
                            oCMD.Dispose();
                            conn.Close();
                            conn.Dispose();
                            this._formErroNF.dadosGradeResumo(pNF, pSerie, " Consultando NFe: Falha ao busca NFe.", ex.Message, string.Empty);
                            pNfeAutorizada = false;
                        }
                    }
                    else
                    {
                        string pNomeArquivo = this.criaArquivo(pNF.ToString() + " - " + pSerie, xmlProtocoloNfe);
                        this._formErroNF.dadosGradeResumo(pNF, pSerie, " Consultando NFe: Falha na Busca:" + pXMLRetorno, pRetorno, pNomeArquivo);
                        pNfeAutorizada = false;
                    }
                }
                catch (Exception ex)
                {
                    // Covers everything from reading the cursor columns through the status
                    // handling. "Erro:1" means the columns could not be read, for instance when
                    // the cursor returned no row, and "Erro:2" means the service call itself
                    // failed.
                    oCMD.Dispose();
                    conn.Close();
                    conn.Dispose();
                    this._formErroNF.dadosGradeResumo(pNF, pSerie, " Buscando NFe: Falha buscando Nota. Erro:" + etapa.ToString() + " Status " + cStat.ToString(), ex.Message, string.Empty);
                    pNfeAutorizada = false;
                }
                // Reached for every non-authorized outcome except denials, which have already
                // returned. The row loses its protocol and batch number and gets nfe_autorizada
                // 'N'; the DML result is not checked, so a failed reset still returns an empty
                // string.
                if (!pNfeAutorizada)
                {
                    try
                    {
                        OracleConnection connection = this.Classe.ConexaoBanco();
                        string pSql = ("UPDATE coml_nota  SET protocolo_nfe =  null,  nfe_autorizada = 'N',  LOTE_NUMERO = null WHERE empresa = " + this._empresa.ToString() +
                                      " AND filial =  " + this._filial.ToString() +
                                      " AND nota_fiscal = " + pNF.ToString() +
                                      " And serie = :serie");
                        this.executaDMLParametros(connection, pSql, new OracleParameter("serie", OracleType.VarChar, 2) { Value = (object)pSerie ?? DBNull.Value });
                        pNfeAutorizada = false;
                        return "";
                    }
                    catch (Exception ex)
                    {
                        this._formErroNF.dadosGradeResumo(pNF, pSerie, " Buscando NFe: Não foi possiver Atualizar nota.", ex.Message, string.Empty);
                        pNfeAutorizada = false;
                        return "";
                    }
                }
                // Authorized path: the nfeProc XML and the barcode image go into temporary LOBs,
                // and a single UPDATE then sets XML, barcode, protocol and the 'S' flag together
                // inside one transaction.
                try
                {
                    this.Classe.Sessao = this._sessaoAmbiente;
                    OracleConnection connection4 = this.Classe.ConexaoBanco();
                    OracleCommand command = new OracleCommand();
                    OracleTransaction transaction = null;
                    OracleLob rLob = null;
                    try
                    {
                        connection4.Open();
                        command = connection4.CreateCommand();
                        transaction = connection4.BeginTransaction();
                        command.Transaction = transaction;
                        // The anonymous PL/SQL block creates one temporary CLOB and one temporary
                        // BLOB and returns them as output parameters. Writing to them needs the
                        // open transaction, which is why the writes and the final UPDATE share
                        // this command and connection.
                        command.CommandText = "declare xx clob; yy blob; begin dbms_lob.createtemporary(xx, false, 0); :tempclob := xx;  dbms_lob.createtemporary(yy, false, 0); :tempblob := yy; end;";
                        command.Parameters.Add(new OracleParameter("tempclob", OracleType.Clob)).Direction = ParameterDirection.Output;
                        command.Parameters.Add(new OracleParameter("tempblob", OracleType.Blob)).Direction = ParameterDirection.Output;
                        command.ExecuteNonQuery();
                        // Encoding.Unicode yields UTF-16 bytes, two per character, the form an
                        // OracleLob of type Clob takes in Write; a 1,000-character XML becomes
                        // 2,000 bytes.
                        byte[] bytes = Encoding.Unicode.GetBytes(xmlNfeProc);
                        // Parameters[0] is the CLOB and Parameters[1] the BLOB because of the
                        // order they were added; BeginBatch and EndBatch bracket each write.
                        rLob = (OracleLob)command.Parameters[0].Value;
                        rLob.BeginBatch(OracleLobOpenMode.ReadWrite);
                        rLob.Write(bytes, 0, bytes.Length);
                        rLob.EndBatch();
                    }
                    catch (OracleException ex)
                    {
                        // Only OracleException is caught here; any other exception goes to the
                        // catch around the whole save block.
                        connection4.Close();
                        this._formErroNF.dadosGradeResumo(pNF, pSerie, " Gerando xml ", ex.Message, string.Empty);
                        pNfeAutorizada = false;
                        return "";
                    }
                    OracleLob bLob = null;
                    try
                    {
                        MemoryStream stream = new MemoryStream();
                        // The access key is rendered by codBarraLote as a JPEG, shown in ImgBarra,
                        // and saved into a memory stream whose bytes fill the BLOB.
                        this.codBarraLote.Text = chaveNFe;
                        this.ImgBarra.Image = this.codBarraLote.GetImage(ImageFormat.Jpeg);
                        this.ImgBarra.Image.Save(stream, ImageFormat.Jpeg);
                        byte[] buffer = stream.ToArray();
                        bLob = (OracleLob)command.Parameters[1].Value;
                        bLob.BeginBatch(OracleLobOpenMode.ReadWrite);
                        bLob.Write(buffer, 0, buffer.Length);
                        bLob.EndBatch();
                    }
                    catch (OracleException ex)
                    {
                        connection4.Close();
                        this._formErroNF.dadosGradeResumo(pNF, pSerie, " Gerando xml ", ex.Message, string.Empty);
                        pNfeAutorizada = false;
                        return "";
                    }
                    // Parameters are cleared so the LOB output parameters do not bind to the
                    // UPDATE; rLob and bLob still reference the written LOBs, which are bound
                    // again below.
                    command.Parameters.Clear();
                    command.CommandType = CommandType.Text;
                    command.CommandText = ("UPDATE coml_nota set codigo_barras_nfe= :blb ,protocolo_nfe = :prot,  xml_nfe = :clb,  nfe_autorizada = 'S'  WHERE empresa = " + this._empresa.ToString() + " AND filial =  " + this._filial.ToString() + " AND nota_fiscal = " + pNF.ToString() + " And serie = :serie");
                    command.Parameters.Add(new OracleParameter("clb", OracleType.Clob)).Value = rLob;
                    command.Parameters.Add(new OracleParameter("blb", OracleType.Blob)).Value = bLob;
                    command.Parameters.Add(new OracleParameter("prot", OracleType.VarChar)).Value = pProtNFe;
                    command.Parameters.Add(new OracleParameter("serie", OracleType.VarChar, 2)).Value = (object)pSerie ?? DBNull.Value;
                    try
                    {
                        command.ExecuteNonQuery();
                        // The commit is where the row becomes authorized. If ExecuteNonQuery
                        // throws, the error is rethrown wrapped, the transaction is disposed
                        // without a commit, and the outer catch reports it.
                        transaction.Commit();
                    }
                    catch (OracleException ex)
                    {
                        throw new Exception("Erro na atualização do xml na nota ", ex);
                    }
                    finally
                    {
                        command.Dispose();
                        transaction.Dispose();
                        connection4.Close();
                    }
                    // Returned only after the UPDATE succeeded and the transaction committed.
                    return "Nota Fiscal Autorizada com sucesso.";
                }
                catch (Exception ex)
                {
                    this._formErroNF.dadosGradeResumo(pNF, pSerie, " Buscando NFe: Não foi possível Gravar dados da NFe.", ex.Message, string.Empty);
                    pNfeAutorizada = false;
                    return "";
                }
            }
            catch (Exception ex)
            {
                // Reached when the wait cursor, opening the connection, running the procedure or
                // reading the cursor fails; no update of the note row is attempted on this path.
                oCMD.Dispose();
                conn.Close();
                conn.Dispose();
                this._formErroNF.dadosGradeResumo(pNF, pSerie, " Buscando NFe: Não foi possível buscar Lote de Notas Fiscais para realizar a validação.", ex.Message, string.Empty);
                pNfeAutorizada = false;
            }
            finally
            {
                // Runs on every exit from the try, including the early returns, so the procedure's
                // command and connection are released on each path.
                oCMD.Dispose();
                conn.Close();
                conn.Dispose();
            }
            return "";
        }

        /// <summary>
        /// Queries the note status by access key alone and updates coml_nota. Status 100 marks the
        /// note authorized and copies its XML_PROTOCOLO_NFE column into xml_nfe; anything else
        /// clears protocol and batch number. pErro receives the status, or -1 when the
        /// authorization update fails, and the return value is the service message or an error text
        /// holding the SQL.
        /// </summary>
        private string consultaNFE(int pNotaFiscal, string pSerie, string pNF_chaveNFE, out int pErro)
        {
            string xmlEnviado = string.Empty;
            string xmlRetorno = string.Empty;
            string mensagem = string.Empty;
            string pProtNFe = string.Empty;
            int cStat = 0;
            if (this.ide_verProc == "4.00")
            {
                cStat = this.util2G.ConsultaNF2G(this._siglaWS, this._tipoAmbiente, this._nomeCertificadoEmpresa, "4.00", ref xmlEnviado, ref xmlRetorno, ref mensagem, pNF_chaveNFE, this._proxy, this._usuario, this._senha);
            }
            else
            {
                cStat = this.util2G.ConsultaNF2G(this._siglaWS, this._tipoAmbiente, this._nomeCertificadoEmpresa, "3.10", ref xmlEnviado, ref xmlRetorno, ref mensagem, pNF_chaveNFE, this._proxy, this._usuario, this._senha);
            }
            if (cStat == 100)
            {
                int inicioProt = xmlRetorno.IndexOf("<nProt>", 1) + 7;
                int fimProt = xmlRetorno.IndexOf("</nProt>", 1);
                int inicioRecbto = xmlRetorno.IndexOf("<dhRecbto>", 1) + 10;
                int fimRecbto = xmlRetorno.IndexOf("</dhRecbto>", 1);
                DateTime dataRecbto = Convert.ToDateTime(xmlRetorno.Substring(inicioRecbto, fimRecbto - inicioRecbto));
                // The protocol text is number, two spaces, then the date. Nothing here catches, so
                // a reply missing these tags makes IndexOf give -1 and Substring throw straight to
                // the caller.
                pProtNFe = xmlRetorno.Substring(inicioProt, fimProt - inicioProt) + "  " + dataRecbto.ToString();
                OracleConnection connection = this.Classe.ConexaoBanco();
                // xml_nfe is filled from the row's own XML_PROTOCOLO_NFE column, so no nfeProc
                // wrapper is built and no barcode is stored on this path.
                string pSql = ("UPDATE coml_nota  SET protocolo_nfe = :prot,  nfe_autorizada = 'S',  xml_nfe = XML_PROTOCOLO_NFE WHERE empresa = " + this._empresa.ToString() + " AND filial =  " + this._filial.ToString() + " AND nota_fiscal = " + pNotaFiscal.ToString() + " And serie = :serie");
                if (!this.executaDMLParametros(connection, pSql, new OracleParameter("prot", OracleType.VarChar) { Value = pProtNFe }, new OracleParameter("serie", OracleType.VarChar, 2) { Value = (object)pSerie ?? DBNull.Value }))
                {
                    pErro = -1;
                    return ("Não foi possível realizar a gravação do Protocolo da NFe: " + pSql);
                }
                pErro = cStat;
                return mensagem;
            }
            // Every status other than 100, denial codes included, takes this reset; nothing is
            // marked denied by this method.
            OracleConnection connection2 = this.Classe.ConexaoBanco();
            string pSqlLimpeza = ("UPDATE coml_nota  SET protocolo_nfe =  null,  nfe_autorizada = 'N',  LOTE_NUMERO = null WHERE empresa = " + this._empresa.ToString() + " AND filial =  " + this._filial.ToString() + " AND nota_fiscal = " + pNotaFiscal.ToString() + " And serie = :serie");
            if (!this.executaDMLParametros(connection2, pSqlLimpeza, new OracleParameter("serie", OracleType.VarChar, 2) { Value = (object)pSerie ?? DBNull.Value }))
            {
                // When the reset fails, pErro still carries the status rather than -1, so this
                // failure shows only in the returned message.
                pErro = cStat;
                return ("Não foi possível realizar a gravação do Protocolo da NFe: " + pSqlLimpeza);
            }
            pErro = cStat;
            return mensagem;
        }

        /// <summary>
        /// Builds the nfeProc document from three parts. First comes the XML declaration with an
        /// nfeProc root whose versao is ide_verProc. Next is the note XML with its UTF-8
        /// declaration removed, and last is the protNFe element copied verbatim from the reply.
        /// Only that exact declaration text, with double quotes, is removed.
        /// </summary>
        private string ajustaXML(string xmlNota, string xmlResposta)
        {
            string xmlNfeProc = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><nfeProc xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"" + this.ide_verProc + "\">";
            int inicio = xmlResposta.IndexOf("<protNFe versao", 1);
            // fim is the start of "</protNFe>" plus its 10 characters, so the slice keeps the
            // closing tag. With the opening at 50 and the closing at 300, the slice runs from 50
            // to 310, which is 260 characters.
            int fim = xmlResposta.IndexOf("</protNFe>", inicio) + 10;
            string xmlProtNFe = xmlResposta.Substring(inicio, fim - inicio);
            xmlNfeProc = xmlNfeProc + xmlNota.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "") + xmlProtNFe;
            return (xmlNfeProc + "</nfeProc>");
        }

        /// <summary>
        /// Builds the same nfeProc wrapper as ajustaXML, but rebuilds protNFe from nProt, verAplic,
        /// digVal and dhRecbto cut from the key reply. Each closing-tag search starts at its
        /// opening offset, so each value is the text between the first tag pair found from index 1.
        /// </summary>
        private string ajustaXMLRetorno(string xmlNota, string xmlResposta, string pChaveNFE)
        {
            int inicio = xmlResposta.IndexOf("<nProt>", 1) + 7;
            int fim = xmlResposta.IndexOf("</nProt>", inicio);
            string nProt = xmlResposta.Substring(inicio, fim - inicio);
            inicio = xmlResposta.IndexOf("<verAplic>", 1) + 10;
            fim = xmlResposta.IndexOf("</verAplic>", inicio);
            string verAplic = xmlResposta.Substring(inicio, fim - inicio);
            inicio = xmlResposta.IndexOf("<digVal>", 1) + 8;
            fim = xmlResposta.IndexOf("</digVal>", inicio);
            string digVal = xmlResposta.Substring(inicio, fim - inicio);
            inicio = xmlResposta.IndexOf("<dhRecbto>", 1) + 10;
            fim = xmlResposta.IndexOf("</dhRecbto>", inicio);
            string dhRecbto = xmlResposta.Substring(inicio, fim - inicio);
            // cStat 100 and the xMotivo text are written as fixed values, the Id is "ID" followed
            // by nProt, and tpAmb comes from _tipoAmbiente. string.Concat over object[] converts
            // each part to text, so _tipoAmbiente need not be a string.
            string xmlProtNFe = string.Concat(new object[] { "<protNFe versao=\"", this.ide_verProc, "\"><infProt Id=\"ID", nProt, "\"><tpAmb>", this._tipoAmbiente, "</tpAmb><verAplic>", verAplic, "</verAplic><chNFe>", pChaveNFE, "</chNFe><dhRecbto>", dhRecbto, "</dhRecbto><nProt>", nProt, "</nProt><digVal>", digVal, "</digVal><cStat>100</cStat><xMotivo>Autorizado o uso da NF-e</xMotivo></infProt></protNFe>" });
            string xmlNfeProc = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><nfeProc xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"" + this.ide_verProc + "\">";
            xmlNfeProc = xmlNfeProc + xmlNota.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "") + xmlProtNFe;
            return (xmlNfeProc + "</nfeProc>");
        }

        /// <summary>
        /// Writes a barcode image for a fixed key into codigo_barras_nfe of one fixed coml_nota
        /// row, using the temporary-LOB pattern of buscaNFe; only the BLOB of the pair is written
        /// and bound.
        /// </summary>
        private void btteste_Click(object sender, EventArgs e)
        {
            this.Classe.Sessao = this._sessaoAmbiente;
            OracleConnection conn = this.Classe.ConexaoBanco();
            conn.Open();
            OracleCommand command = conn.CreateCommand();
            OracleTransaction transaction = conn.BeginTransaction();
            command.Transaction = transaction;
            command.CommandText = "declare xx clob; yy blob; begin dbms_lob.createtemporary(xx, false, 0); :tempclob := xx;  dbms_lob.createtemporary(yy, false, 0); :tempblob := yy; end;";
            command.Parameters.Add(new OracleParameter("tempclob", OracleType.Clob)).Direction = ParameterDirection.Output;
            command.Parameters.Add(new OracleParameter("tempblob", OracleType.Blob)).Direction = ParameterDirection.Output;
            command.ExecuteNonQuery();
            MemoryStream stream = new MemoryStream();
            this.codBarraLote.Text = "42100911111111000111550040000000341233689484";
            this.ImgBarra.Image = this.codBarraLote.GetImage(ImageFormat.Jpeg);
            this.ImgBarra.Image.Save(stream, ImageFormat.Jpeg);
            byte[] buffer = stream.ToArray();
            // Parameters[1] is the BLOB, following the order the output parameters were added.
            OracleLob lob = (OracleLob)command.Parameters[1].Value;
            lob.BeginBatch(OracleLobOpenMode.ReadWrite);
            lob.Write(buffer, 0, buffer.Length);
            lob.EndBatch();
            command.Parameters.Clear();
            command.CommandType = CommandType.Text;
            command.CommandText = "UPDATE coml_nota set codigo_barras_nfe= :blb  where empresa = 999 and filial = 0 and nota_fiscal = 34 and serie = '4'";
            command.Parameters.Add(new OracleParameter("blb", OracleType.Blob)).Value = lob;
            try
            {
                command.ExecuteNonQuery();
                transaction.Commit();
            }
            catch (OracleException ex)
            {
                throw new Exception("Erro na atualização do xml na nota ", ex);
            }
            finally
            {
                command.Dispose();
                transaction.Dispose();
                conn.Close();
            }
        }

        /// <summary>
        /// Writes the stored XML_NFE of one authorized note to _pastaNFE plus note_series.xml; for
        /// note "1234" and series "1" the name is "1234_1.xml". Returns false without writing when
        /// no authorized row matches or the column is null or empty, since retornaValorParametros
        /// maps all of these to an empty string.
        /// </summary>
        private bool geraXml(string pNotaFiscal, string pSerie, string pCaminho)
        {
            string xmlNota = this.retornaValorParametros("select XML_NFE from coml_nota" + "  where empresa = " + this._empresa.ToString() + " and filial = " + this._filial.ToString() + " and nota_fiscal = :nota" + " and nfe_autorizada = 'S'" + " and serie = :serie", new OracleParameter("nota", OracleType.VarChar) { Value = (object)pNotaFiscal ?? DBNull.Value }, new OracleParameter("serie", OracleType.VarChar, 2) { Value = (object)pSerie ?? DBNull.Value });
            if (xmlNota.Length < 1)
            {
                pCaminho = "";
                return false;
            }
            pCaminho = this._pastaNFE + pNotaFiscal + "_" + pSerie + ".xml";
            FileStream output = new FileStream(pCaminho, FileMode.Create);
            // FileMode.Create overwrites any existing file, and a StreamWriter with Encoding.UTF8
            // writes a byte-order mark before the XML.
            StreamWriter writer = new StreamWriter(output, Encoding.UTF8);
            writer.Write(xmlNota);
            writer.Flush();
            writer.Close();
            output.Close();
            return true;
        }

        /// <summary>
        /// Runs one statement on the caller's connection, opening it only if it is not already
        /// open, and always closes it afterwards. Returns true when ExecuteNonQuery completes, even
        /// if no row matched, and false on an OracleException. Any other exception propagates after
        /// the close.
        /// </summary>
        private bool executaDMLParametros(OracleConnection pConexao, string pSql, params OracleParameter[] pParametros)
        {
            using (OracleCommand command = new OracleCommand(pSql, pConexao))
            {
                command.Parameters.AddRange(pParametros);
                try
                {
                    if (pConexao.State != ConnectionState.Open)
                    {
                        pConexao.Open();
                    }
                    command.ExecuteNonQuery();
                    return true;
                }
                catch (OracleException)
                {
                    return false;
                }
                finally
                {
                    pConexao.Close();
                }
            }
        }

        /// <summary>
        /// Takes a fresh connection from Classe, runs ExecuteScalar and returns the first column of
        /// the first row as text; no row and a NULL value both give an empty string. Exceptions are
        /// not caught, and only the connection close runs before they propagate.
        /// </summary>
        private string retornaValorParametros(string pSql, params OracleParameter[] pParametros)
        {
            OracleConnection conexao = this.Classe.ConexaoBanco();
            using (OracleCommand command = new OracleCommand(pSql, conexao))
            {
                command.Parameters.AddRange(pParametros);
                try
                {
                    if (conexao.State != ConnectionState.Open)
                    {
                        conexao.Open();
                    }
                    object valor = command.ExecuteScalar();
                    return ((valor == null) || (valor == DBNull.Value)) ? string.Empty : valor.ToString();
                }
                finally
                {
                    conexao.Close();
                }
            }
        }

        /// <summary>
        /// Gathers the stored XML of every row with nfe_autorizada 'S' and both NF_INUTILIZADA_DATA
        /// and DATA_RETORNO_CANCTO_NFE null, for the current empresa, filial and _numeroSerie, into
        /// one enviNFe document. It then saves that document where the user chooses. An empty start
        /// note exports the whole series; otherwise the end note is required.
        /// </summary>
        private void btGerarLoteBackup_Click(object sender, EventArgs e)
        {
            string notaInicial = this.txtNotaInicial.Text;
            string notaFinal = this.txtNotaFinal.Text;
            string sql = "SELECT xml_nfe FROM coml_nota WHERE empresa = :p_empresa  AND filial = :p_filial  AND serie = :p_serie  AND NF_INUTILIZADA_DATA is null  and DATA_RETORNO_CANCTO_NFE is null and nfe_autorizada = 'S'";
            DataSet set = new DataSet();
            OracleDataAdapter adapter = new OracleDataAdapter();
            string xmlEnviNFe = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><enviNFe xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"" + this.ide_verProc + "\">";
            OracleConnection connection = this.Classe.ConexaoBanco();
            try
            {
                if (notaInicial.Length == 0)
                {
                    adapter.SelectCommand = new OracleCommand(sql, connection);
                    adapter.SelectCommand.Parameters.Add(":p_empresa", OracleType.Number, 3).Value = this._empresa;
                    adapter.SelectCommand.Parameters.Add(":p_filial", OracleType.Number, 3).Value = this._filial;
                    adapter.SelectCommand.Parameters.Add(":p_serie", OracleType.VarChar, 2).Value = this._numeroSerie;
                }
                else
                {
                    if (notaFinal == "")
                    {
                        MessageBox.Show("Informe a Nota final para o intevalo", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        return;
                    }
                    // BETWEEN is inclusive, so notes 100 to 105 can match six rows.
                    // Convert.ToInt32 on non-numeric text throws, and the catch below shows that
                    // as a message.
                    sql = sql + "AND nota_fiscal between :p_nota_ini and :p_nota_fim";
                    adapter.SelectCommand = new OracleCommand(sql, connection);
                    adapter.SelectCommand.Parameters.Add(":p_empresa", OracleType.Number, 3).Value = this._empresa;
                    adapter.SelectCommand.Parameters.Add(":p_filial", OracleType.Number, 3).Value = this._filial;
                    adapter.SelectCommand.Parameters.Add(":p_serie", OracleType.VarChar, 2).Value = this._numeroSerie;
                    adapter.SelectCommand.Parameters.Add(":p_nota_ini", OracleType.Number, 8).Value = Convert.ToInt32(notaInicial);
                    adapter.SelectCommand.Parameters.Add(":p_nota_fim", OracleType.Number, 8).Value = Convert.ToInt32(notaFinal);
                }
                set.Tables.Clear();
                adapter.Fill(set, "dados");
                int count = set.Tables["dados"].Rows.Count;
                if (count == 0)
                {
                    MessageBox.Show("Nenhuma Nota Fiscal Encontrada.", "Relatório NFe", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return;
                }
                // j runs from 1 to count and reads row j-1, so every fetched row is visited; rows
                // with an empty xml_nfe are skipped.
                for (int j = 1; j <= count; j++)
                {
                    string xmlNota = set.Tables["dados"].Rows[j - 1]["xml_nfe"].ToString();
                    if (xmlNota.Length > 0)
                    {
                        // Both the ISO-8859-1 and the UTF-8 declarations are stripped so only the
                        // enviNFe declaration remains at the top, and a newline precedes each
                        // note.
                        xmlNota = xmlNota.Replace("<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>", "");
                        xmlEnviNFe = xmlEnviNFe + "\n";
                        xmlEnviNFe = xmlEnviNFe + xmlNota.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "");
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Não foi possível buscar a Nota Fiscal.\n\n" + ex.Message.Trim(), "Geração de XML", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                return;
            }
            finally
            {
                adapter.Dispose();
                set.Dispose();
                connection.Dispose();
            }
            // The closing tag is added after the finally; every early return above skips the
            // dialog, so a file is offered only when at least one row was fetched.
            xmlEnviNFe = xmlEnviNFe + "</enviNFe>";
            this.DialogoBox.FileName = "*.xml";
            this.DialogoBox.Filter = "Arquivos XML |*.xml";
            this.DialogoBox.InitialDirectory = this._pastaNFE;
            // FileMode.Create overwrites a chosen existing file, and the whole document is written
            // as UTF-8.
            if ((this.DialogoBox.ShowDialog() == DialogResult.OK) && (this.DialogoBox.FileName.Length > 0))
            {
                FileStream output = new FileStream(this.DialogoBox.FileName, FileMode.Create);
                StreamWriter writer = new StreamWriter(output, Encoding.UTF8);
                writer.Write(xmlEnviNFe);
                writer.Flush();
                writer.Close();
                output.Close();
                MessageBox.Show("Arquivo XML da NFe gerado com sucesso na pasta " + this._pastaNFE);
            }
        }
    }
}
