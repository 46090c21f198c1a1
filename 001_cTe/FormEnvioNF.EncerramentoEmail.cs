/*
 * Two button handlers and the form's Dispose override. The closing handler reads a conhecimento
 * number and series from a dialog and loads the authorized row from coml_cteos in Oracle. It sends
 * a closing event through CTeUtil.EncerraCTEvento, and when the event returns status 135 it first
 * writes the closing data and situacao 2, then stores the returned XML in a CLOB column through a
 * separate transaction. The e-mail handler walks the checked rows of _gridResumo, checks that the
 * PDFs exist, generates the XML, zips the files, loads recipients, sends the message and records
 * the send date, writing each note's outcome to gridEmail. Both handlers report failures through
 * message boxes. The e-mail helpers explain their failures through the shared resumoEmail field,
 * which the loop copies into the status grid.
 */
#region

using System;
using System.Data;
using System.Data.OracleClient;
using System.IO;
using System.Net.Mail;
using System.Text;
using System.Windows.Forms;
using C1.Win.C1Command;
using C1.Win.C1Ribbon;
using ClasseBelvebex;
using CTe_Util;
using NFe_Util_2G;
using NFSe_Util;
using Belvebex;
using File = System.IO.File;

#endregion

namespace QuavoVex {
    public partial class FormEnvioNF : Form {

        /// <summary>
        /// Runs only if the dialog sets flagRetornoCanc; otherwise the dialog is disposed and
        /// nothing is queried or sent.
        /// </summary>
        private void btEncerrarcte_Click(object sender, EventArgs e) {

            // FormCancelarNF is reused as the input dialog with a different caption; its
            // notaFiscal and Serie are read before it is disposed further down.
            var formEncerrar = new FormCancelarNF(this);
            formEncerrar.Text = "Encerrar cte";

            formEncerrar.ShowDialog();
            if(!formEncerrar.flagRetornoCanc) {
                formEncerrar.Dispose();
                return;
            }

            // The error form is prepared before any database work so that both the rejection
            // branch and the storage failure branches can fill its summary grid and show it.
            _formErroNF = new FormErroNF(this);
            _formErroNF.paramentros(_empresa, _filial, Convert.ToInt32(_usuarioAmbiente), _sessaoAmbiente);
            _formErroNF.montaGradeResumo();

            // ---------------------------- encerrando o conhecimento  
            var sDataHoraEncerramento = DateTime.Now.AddMinutes(-15.00).ToString("yyyy-MM-dd HH:mm:ss");
            // Only this date-only string goes to the closing event; the full date-time string goes
            // to data_encerramento in the UPDATE.
            var sDataEncerramento = DateTime.Now.AddMinutes(-15.00).ToString("yyyy-MM-dd");

            var miNumeroNota = formEncerrar.notaFiscal;
            var sSerieNota = formEncerrar.Serie;
            var sChaveNFe = "";
            var sNumeroProtocolo = string.Empty;
            var sCnpj = string.Empty;
            var sFantasia = string.Empty;
            var sProtocoloEncerramento = string.Empty;
            var sDataProtocoloEncerramento = string.Empty;
            var iCStat = 0;
            var sXmlEncerramento = string.Empty;
            var sUfDescarrega = string.Empty;
            var sCidadeDescarrega = string.Empty;
            // Stays 0 when the query returns no row, which triggers the "already closed or
            // cancelled" message after the loop.
            int encerrou = 0;

            formEncerrar.Dispose();
            // The session is assigned before ConexaoBanco is called, the same order used again
            // before the CLOB connection is opened.
            Classe.Sessao = _sessaoAmbiente;

            var conn = Classe.ConexaoBanco();

            var cmd = new OracleCommand();
            cmd.Connection = conn;

            cmd.CommandType = CommandType.Text;
            // Only rows with situacao 0 and a non-null protocolo match, so a conhecimento already
            // set to situacao 2 by an earlier close yields no row. The subquery turns the
            // unloading state abbreviation into its IBGE code, and the join to sist_cidade turns
            // the unloading city code into its IBGE code.
            cmd.CommandText = "select chave_cte chavecte, numero_protocolo, (select c.codigo_ibge from sist_estado c where sigla = uf_descarrega) uf_descarrega, o.ibge cidade_descarrega from coml_cteos n, sist_cidade o "
                            + " where n.empresa  = :p_empresa "
                            + "   and n.filial   = :p_filial "
                            + "   and n.serie    = :p_serie "
                            + "   and n.Conhecimento = :p_Conhecimento "
                            + "   and n.situacao = 0  "
                            + "   and n.protocolo is not null "
                            + "   and o.codigo = n.cidade_descarrega";

            // OracleClient binds these parameters by name, so the order of the Add calls need not
            // follow their order in the SQL text.
            cmd.Parameters.Add("p_empresa", OracleType.Number, 3).Value = _empresa;
            cmd.Parameters.Add("p_filial", OracleType.Number, 3).Value = _filial;
            cmd.Parameters.Add("p_Conhecimento", OracleType.Number, 10).Value = miNumeroNota;
            cmd.Parameters.Add("p_serie", OracleType.VarChar, 2).Value = sSerieNota;          
            try {
                conn.Open();
                // The reader returned by DBReader is replaced at once by the result of
                // ExecuteReader.
                var reader = Classe.DBReader();
                reader = cmd.ExecuteReader();

                // The closing event is sent once for each matching row. A rejected event returns
                // from inside the loop, and the finally block still closes the connection.
                while(reader.Read()) {
                    sChaveNFe = reader["chavecte"].ToString();
                    sNumeroProtocolo = reader["numero_protocolo"].ToString();
                    sUfDescarrega = reader["uf_descarrega"].ToString();
                    sCidadeDescarrega = reader["cidade_descarrega"].ToString();
                    // Sends the event using the "3.00" layout with the key, authorization protocol
                    // and unloading codes. The status code, closing protocol and its date come
                    // back through the out parameters.
                    sXmlEncerramento = CTeUtil.EncerraCTEvento(_siglaWS, _tipoAmbiente, _nomeCertificadoEmpresa, "3.00", sChaveNFe, sNumeroProtocolo, sDataEncerramento, sUfDescarrega, sCidadeDescarrega,
                        out iCStat, out sProtocoloEncerramento, out sDataProtocoloEncerramento, _proxy, _usuario, _senha, _licenca_bibl_cte);

                    // Only status 135 is treated as a successful close; any other code goes to the
                    // rejection branch.
                    if(iCStat == 135) {

                        // The status UPDATE runs through ExecutaDML on its own connection,
                        // separate from the XML transaction below. A later failure while storing
                        // the XML therefore does not undo situacao 2.
                        var connUpdate = Classe.ConexaoBanco();
                        // Values are concatenated into the SQL text. Only the series has its
                        // single quotes doubled, so a series such as A'B becomes 'A''B'.
                        string sSqlEncerramento = "UPDATE coml_cteos " + " SET data_encerramento = '" + sDataHoraEncerramento + "'" + ",  data_protocolo_encerra = '" + sDataProtocoloEncerramento + "'"
                                      + ", situacao = 2"
                                      + ",  protocolo_encerramento = '" + sProtocoloEncerramento + "'" + " WHERE empresa = " + _empresa + " AND filial = " + _filial + " AND Conhecimento = " + miNumeroNota + " AND serie = '" + (sSerieNota ?? string.Empty).Replace("'", "''") + "'";

                        bool lUpdateEncerramento = Classe.ExecutaDML(connUpdate, sSqlEncerramento);

                        // If this write fails, the message shows the SQL text and the method
                        // returns without storing the XML.
                        if(!lUpdateEncerramento) {
                            MessageBox.Show("Não foi possível realizar a gravação do encerramento do Conhecimento " + miNumeroNota + ": " + sSqlEncerramento, "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                            return;
                        }

                        try {

                            Classe.Sessao = _sessaoAmbiente;
                            var conn1 = Classe.ConexaoBanco();
                            OracleCommand cmmd1 = new OracleCommand();
                            // The LOB locator is declared outside the inner try so it can be
                            // passed on to the UPDATE after the write batch ends.
                            OracleLob clob1 = null;

                            try {
                                conn1.Open();

                                cmmd1 = conn1.CreateCommand();
                                // start a local transaction 
                                var trans = conn1.BeginTransaction();
                                // Assign transaction object for a pending local transaction
                                cmmd1.Transaction = trans;
                                // Create temporary clob 
                                cmmd1.CommandText = "declare xx clob; begin dbms_lob.createtemporary(xx, false, 0); :tempclob := xx;   end;";

                                cmmd1.Parameters.Add(new OracleParameter("tempclob", OracleType.Clob)).Direction = ParameterDirection.Output;

                                cmmd1.ExecuteNonQuery();

                                // The CLOB is written with UTF-16 bytes, so an XML of 1,000
                                // characters becomes a 2,000-byte buffer.
                                byte[] buffer = System.Text.Encoding.Unicode.GetBytes(sXmlEncerramento);

                                // Get the LOB locator for writing
                                clob1 = (OracleLob)cmmd1.Parameters[0].Value;

                                // Start the LOB write batch
                                clob1.BeginBatch(OracleLobOpenMode.ReadWrite);
                                clob1.Write(buffer, 0, buffer.Length);
                                clob1.EndBatch();
                                // The parameters are cleared so the same command can be reused for
                                // the UPDATE, while clob1 keeps the locator it already read.
                                cmmd1.Parameters.Clear();


                                cmmd1.CommandType = CommandType.Text;
                                cmmd1.CommandText = "UPDATE coml_cteos "
                                                    + " SET xml_encerramento = :clb "
                                                    + " WHERE empresa = :p_empresa AND filial =  :p_filial AND Conhecimento = :p_Conhecimento And serie = :p_serie";

                                cmmd1.Parameters.Add(new OracleParameter("clb", OracleType.Clob)).Value = clob1;
                                cmmd1.Parameters.Add("p_empresa", OracleType.Number, 3).Value = _empresa;
                                cmmd1.Parameters.Add("p_filial", OracleType.Number, 3).Value = _filial;
                                cmmd1.Parameters.Add("p_Conhecimento", OracleType.Number, 10).Value = miNumeroNota;
                                cmmd1.Parameters.Add("p_serie", OracleType.VarChar, 2).Value = sSerieNota;

                                try {

                                    cmmd1.ExecuteNonQuery();
                                    trans.Commit();
                                }
                                catch(OracleException ex) {
                                    // The OracleException is wrapped as a plain Exception. The
                                    // catch below, which takes only OracleException, lets it pass,
                                    // and the outer catch puts its message in the error grid.
                                    throw new Exception("Erro na atualização do xml no cte ", ex);

                                }
                                finally {
                                    // This finally disposes the command and the transaction and
                                    // closes conn1; the outer finally closes conn1 again.
                                    cmmd1.Dispose();
                                    trans.Dispose();
                                    conn1.Close();
                                }
                            }
                            catch(OracleException ex) {
                                MessageBox.Show(ex.Message + "Não foi possível efetuar a atualização do Conhecimento"
                                                + " na base de dados.", "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                                _formErroNF.dadosGradeResumo(miNumeroNota, sSerieNota, sCnpj, sFantasia, string.Empty);
                                _formErroNF.ShowDialog();
                            }
                            finally {
                                conn1.Close();
                            }
                        }
                        catch(Exception ex) {
                            MessageBox.Show(ex.Message + "Não foi possível efetuar a atualização do Conhecimento"
                                            + " na base de dados.", "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                            _formErroNF.dadosGradeResumo(miNumeroNota, sSerieNota, "Não foi possível efetuar a atualização do Conhecimento"
                                            + " na base de dados.", ex.Message, string.Empty);
                            _formErroNF.ShowDialog();
                        }

                        // Reached after either storage catch as well, because neither one returns,
                        // so success is reported and encerrou is set even if the XML was not
                        // stored.
                        MessageBox.Show("Concluido o encerramento do Conhecimento " + miNumeroNota, "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        encerrou = 1;
                    }
                    else {

                        // A status other than 135 shows the summary grid for this note and stops
                        // the handler.
                        MessageBox.Show("Não foi possível encerrar o Lote de Conhecimentos.\nVerifique as observações listadas e tente novamente.", "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);


                        _formErroNF.dadosGradeResumo(miNumeroNota, sSerieNota, sCnpj, sFantasia, string.Empty);
                        _formErroNF.ShowDialog();

                        return;
                    }
                }

                if(encerrou == 0) {
                    MessageBox.Show("Conhecimento já encerrado ou cancelado no sistema: " + miNumeroNota, "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
            }

            catch(Exception ex) {
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
                MessageBox.Show("Não foi possível obter os Conhecimentos.\n\n" + ex.Message, "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            finally {
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
            }
        }

        /// <summary>
        /// Each selected note is processed on its own: any failed step writes a reason into that
        /// note's gridEmail row and moves on to the next note.
        /// </summary>
        private void btEnviarEmail_Click(object sender, EventArgs e) {

            var statusEmail = string.Empty;
            var enviaBoleto = string.Empty;
            var lSelecionado = false;
            // The folder gets a trailing backslash here, and the file paths below add another one.
            var pastaDestino = _pastaNFE + "\\";
            var iContLinha = 0;

            if(!criaPastaArquivosZip()) {
                MessageBox.Show("Não foi possível criar a pasta 'ArquivosZip' em " + pastaDestino + "\nCrie a pasta manualmente no endereço indicado e repita o processo.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            try {

                Cursor.Current = Cursors.WaitCursor;
                // A single MailMessage is kept in the email field for the whole click and reused
                // for every note. It is disposed in the finally block, which also runs after the
                // early returns inside this try.
                email = new MailMessage();

                lbMensagemStatus.Text = "Buscando Dados do Remetente...";
                // On failure, dadosRemetenteEmail leaves its reason in resumoEmail, which the
                // message box shows.
                if(!dadosRemetenteEmail()) {
                    MessageBox.Show("Não é possível o Envio de E-mails!\n\n" + resumoEmail, "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }

                montaGradeEmail();
                // The loop starts at row 1, so row 0 of _gridResumo is never read.
                for(var i = 1; i < _gridResumo.Rows.Count; i++) {
                    // Column 3 is the e-mail check and column 6 the boleto check; a checked boleto
                    // forces the e-mail even when column 3 is unchecked.
                    statusEmail = _gridResumo.GetCellCheck(i, 3).ToString();
                    enviaBoleto = _gridResumo.GetCellCheck(i, 6).ToString();
                    if(enviaBoleto == "Checked") {
                        statusEmail = "Checked";
                    }

                    if(statusEmail == "Checked") {
                        lSelecionado = true;
                        // The note number comes from column 0, but every row uses the same series
                        // from _numeroSerie.
                        var nota = _gridResumo.GetData(i, 0).ToString();
                        var sSerie = _numeroSerie;
                        // Counts selected notes from 1 and is used as the gridEmail row whose
                        // status column this note updates.
                        iContLinha = iContLinha + 1;
                        try {

                            gridEmail.AddItem(nota + "\t" + _numeroSerie + "\tAguarde, Processando E-mail...");

                            lbMensagemStatus.Text = "Preparando Arquivos para o E-mail...";
                            //Verificando a existencia dos arquivos
                            if(!File.Exists(pastaDestino + "\\" + nota + "_" + sSerie + ".pdf")) {
                                gridEmail.SetData(iContLinha, 2, "Falha no Envio. É necessária a geração do arquivo PDF desta nota para o envio do E-mail.");
                                continue;
                            }

                            if(enviaBoleto == "Checked") {
                                if(!File.Exists(pastaDestino + "\\" + nota + "_" + sSerie + "_BoletoNF .pdf")) {
                                    gridEmail.SetData(iContLinha, 2, "Falha no Envio. É necessária a geração do arquivo PDF deste boleto para o envio do E-mail.");
                                    continue;
                                }
                            }

                            // The XML is generated, then the zip is built, both before recipients
                            // are loaded, so missing recipient data is only found after these
                            // files exist.
                            if(!geraXml(nota, sSerie, pastaDestino)) {
                                gridEmail.SetData(iContLinha, 2, "Falha no Envio. Não foi possível gerar o Arquivo XML.");
                                continue;
                            }

                            if(!criarArquivoZip(nota, sSerie, pastaDestino, enviaBoleto)) {
                                gridEmail.SetData(iContLinha, 2, "Falha no Envio. " + resumoEmail);
                                continue;
                            }

                            //Busca email dos destinatarios
                            lbMensagemStatus.Text = "Buscando Dados do Destinatário...";
                            // Recipients are reset for each note so addresses from the previous
                            // note are not sent again on the shared message.
                            emailDestinatario = string.Empty;
                            email.To.Clear();
                            email.CC.Clear();
                            if(!dadosDestinatarioEmail(nota, sSerie)) {
                                gridEmail.SetData(iContLinha, 2, resumoEmail);
                                continue;
                            }
                            // enviar e-mail
                            lbMensagemStatus.Text = "Enviando o E-mail...";
                            if(!enviarEmail(nota, sSerie, enviaBoleto)) {
                                gridEmail.SetData(iContLinha, 2, "Falha no Envio. " + resumoEmail);
                                continue;
                            }
                            //Salva a data de envio do e-mail no banco
                            if(salvaDataEnvioEmail(nota, sSerie)) {
                                gridEmail.SetData(iContLinha, 2, "E-mail enviado com Sucesso!");
                            }
                            else {
                                gridEmail.SetData(iContLinha, 2, "E-mail enviado com sucesso, " + resumoEmail);
                            }
                        }
                        catch(Exception ex) {
                            gridEmail.SetData(iContLinha, 2, ex.Message);
                        }
                    }
                }

                // When no row was checked, gridEmail is disposed and the user is asked to select
                // notes; the finally block still runs.
                if(!lSelecionado) {
                    gridEmail.Dispose();
                    MessageBox.Show("Selecione as Notas que deseja enviar por E-mail.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return;
                }

                // After processing, the batch menu is disabled and the panel with the per-note
                // e-mail results is shown.
                painelMenuNFeLote.Enabled = false;
                panelResumoEmail.Visible = true;
            }
            catch(Exception ex) {
                MessageBox.Show(ex.Message, "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            finally {
                email.Dispose();
                lbMensagemStatus.Text = "";
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Releases the designer component container when disposing and then lets the base Form
        /// release the rest.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if(disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
