/*
 * Prepares the batch-sending screen of FormEnvioNF and holds helpers it uses. intervaloNotas reads
 * the default series and then queries the database in a fixed order. It gets the note range and
 * batch id to send, lists batches returned by pkgnfe.nfe_verifica_lote, and warns about cancelled,
 * inutilizadas and service notes still pending. montaGradeResumo rebuilds the 12-column summary
 * grid and attaches _gridResumo_Click, whose header clicks check or uncheck whole columns.
 * nomeCertificado repeats certificate selection until one matches the company's CNPJ root or the
 * user stops, then saves its name in sist_empresa. criaArquivo writes an XML text under _pastaNFE;
 * all of these share _empresa, _filial, _numeroSerie, _idLote and _sessaoAmbiente.
 */
#region Using Directives

using System;
using System.Text;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using System.IO;
using System.Xml.Serialization;
using System.Data.OracleClient;
using System.Security.Cryptography.X509Certificates;
using C1.Win.C1FlexGrid;

using ICSharpCode.SharpZipLib.Zip;


#endregion

namespace QuavoVex
{
    public partial class FormEnvioNF : Form
    {
        #region Methods

        /// <summary>
        /// Loads the send range and pending-note warnings in five steps, each opening and disposing
        /// its own connection, so a failure in one step shows a message and the next step still
        /// runs. Several of the later queries use _numeroSerie, so the series must be read first.
        /// </summary>
        private void intervaloNotas()
        {
            // Receives nota_media and caps the final note. It stays 0 when nothing is pending, and
            // then the cap check below compares 0 with 0 and changes nothing.
            int vIntermediaria = 0;
            cbTpEmissao.SelectedIndex = 0;
            txtNFfinal.Focus();
            // _idLote is reset so the group-box title shows batch 0 unless the procedure returns a
            // batch.
            _idLote = 0;
            txtNFinicial.Text = string.Empty;
            txtNFfinal.Text = string.Empty;

            // carrega a serie independente de haver notas a serem enviadas
            StringBuilder query = new StringBuilder();
            // Asks f_sist_valor_parametrodef for parameter 160 of this company and branch, passing
            // '-1' as the fourth argument; a result of "-1" is handled below as "no series
            // configured".
            query.Append(" select f_sist_valor_parametrodef(").Append(_empresa).Append(",").Append(_filial).Append(", 160, '-1') from dual");
            // _numeroSerie is the p_serie value for every later query in this method and is also
            // shown in the pending-note messages.
            _numeroSerie = Classe.DBRetornaValor(query.ToString());
            // When the series is missing, the series text boxes keep their previous text and "-1"
            // goes on to the procedures as the series.
            if (_numeroSerie == "-1")
            {
                MessageBox.Show("Não foi possível encontrar a série padrão. Informe a mesma no parametro 160 do programa 2.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            else
            {
                txtSerieLote.Text = _numeroSerie;
                tbInativaSerie.Text = _numeroSerie;
            }

            #region Obtém na Procedure o Menor Número de Nota para o Envio da NF-e

            // Disposing the old summary grid here means any earlier result list disappears while
            // the range is reloaded; the empty catch absorbs the NullReferenceException when no
            // grid exists yet.
            try
            {
                _gridResumo.Dispose();
            }
            catch
            {
            }

            Classe.Sessao = _sessaoAmbiente;
            OracleConnection conn = Classe.ConexaoBanco();

            // Instancio o OracleCommand
            OracleCommand cmd = Classe.ConexaoComando("pkgnfe.nfe_intervalo");

            cmd.Connection = conn;
            cmd.CommandType = System.Data.CommandType.StoredProcedure;

            // Adiciona os parâmetros
            cmd.Parameters.Add("p_empresa", OracleType.Number, 3).Value = _empresa;
            cmd.Parameters.Add("p_filial", OracleType.Number, 3).Value = _filial;
            cmd.Parameters.Add("p_serie", OracleType.VarChar, 3).Value = _numeroSerie;
            // Output REF CURSOR parameter; ExecuteReader returns the rows of this cursor.
            cmd.Parameters.Add("cur_nfe_intervalo", OracleType.Cursor).Direction = ParameterDirection.Output;
            OracleDataReader oReader;

            // Encapsulo o código que manipula o banco de dados em um bloco
            // Try
            try
            {
                // Abro a conexão com o SGBD
                conn.Open();
                oReader = Classe.DBReader();
                oReader = cmd.ExecuteReader();

                // Only the first row is read. An empty nota_min on that row is the no-pending
                // case, which disables the final-note box and the generate button.
                oReader.Read();

                if (oReader["nota_min"].ToString() == "")
                {
                    MessageBox.Show("Não existem Notas Fiscais a serem enviadas para a Receita Federal.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    _notaInicial = 0;
                    _notaFinal = 0;
                    txtNFfinal.Enabled = false;
                    btGerarNFeLote.Enabled = false;
                }
                else
                {
                    // The four columns are converted with Convert.ToInt32, so a non-numeric value
                    // throws and lands in the catch with the full exception text.
                    _notaInicial = Convert.ToInt32(oReader["nota_min"].ToString());
                    _notaFinal = Convert.ToInt32(oReader["nota_max"].ToString());
                    vIntermediaria = Convert.ToInt32(oReader["nota_media"].ToString());
                    _idLote = Convert.ToInt32(oReader["lote"].ToString());

                    txtNFfinal.Enabled = true;
                    btGerarNFeLote.Enabled = true;
                }

                // Limits the suggested end of the range to nota_media. Example: min 100, max 180,
                // media 150 gives the range 100 to 150; with max 140 the range stays 100 to 140.
                if (_notaFinal > vIntermediaria)
                {
                    _notaFinal = vIntermediaria;
                }

                txtNFinicial.Text = _notaInicial.ToString();
                txtNFfinal.Text = _notaFinal.ToString();
                // The batch id becomes the group-box title, e.g. " Lote 42 ".
                gbNFeLote.Text = " Lote " + _idLote.ToString() + " ";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
            }
            finally
            {
                // The finally block runs after both success and the catch, so the connection is
                // released before conn and cmd are reassigned below.
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
            }
            #endregion Obtém na Procedure o Menor Número de Nota para o Envio da NF-e


            #region Obtém na Procedure o(s) Lotes(s) Enviados com Notas Não Autorizadas

            // An empty series is replaced with "-1" so the remaining queries and messages always
            // receive a non-empty series value.
            if (_numeroSerie == "")
            {
                _numeroSerie = "-1";
            }

            conn = Classe.ConexaoBanco();

            // Instancio o OracleCommand
            cmd = Classe.ConexaoComando("pkgnfe.nfe_verifica_lote");

            cmd.Connection = conn;
            cmd.CommandType = System.Data.CommandType.StoredProcedure;

            // Adiciona os parâmetros
            cmd.Parameters.Add("p_empresa", OracleType.Number, 3).Value = _empresa;
            cmd.Parameters.Add("p_filial", OracleType.Number, 3).Value = _filial;
            cmd.Parameters.Add("p_serie", OracleType.VarChar, 3).Value = _numeroSerie;
            cmd.Parameters.Add("cur_nfe_verifica_lote", OracleType.Cursor).Direction = ParameterDirection.Output;

            // limpa o combobox
            cbConsultaLote.Items.Clear();
            // Encapsulo o código que manipula o banco de dados em um bloco
            // Try
            try
            {
                // Abro a conexão com o SGBD
                conn.Open();
                oReader = Classe.DBReader();
                oReader = cmd.ExecuteReader();
                string lote_numero = string.Empty;

                // Each row adds its LOTE_NUMERO to the combo box. lote_numero keeps only the last
                // value, so the check below asks whether the last row had a non-empty number.
                while (oReader.Read())
                {
                    lote_numero = oReader["LOTE_NUMERO"].ToString();
                    cbConsultaLote.Items.Add(lote_numero);
                }

                // Example: rows 10 and 11 fill the combo with both entries, the warning is shown,
                // and item 0 (10) is selected. With no rows, the consult controls are disabled.
                if (lote_numero != "")
                {
                    MessageBox.Show("Existem Lotes Enviados com Notas Não Autorizadas.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    cbConsultaLote.Enabled = true;
                    btConsultaLote.Enabled = true;
                    cbConsultaLote.SelectedIndex = 0;
                }
                else
                {
                    cbConsultaLote.Enabled = false;
                    btConsultaLote.Enabled = false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + " ", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
            }
            finally
            {
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
            }
            #endregion Obtém na Procedure o(s) Lotes(s) Enviados com Notas Não Autorizadas

            #region Obtém Notas Canceladas

            string numeroCancelada = string.Empty;
            Classe.Sessao = _sessaoAmbiente;
            conn = Classe.ConexaoBanco();
            // A new text command replaces the disposed one. Company and branch are concatenated
            // into the SQL, while the series goes through the :p_serie bind variable.
            cmd = new OracleCommand();
            try
            {
                cmd.Connection = conn;
                cmd.CommandType = System.Data.CommandType.Text;
                // Selects notes with situacao 1, issued within the last 30 days, with no
                // cancellation return date, not flagged as inutilizada (or the flag is null), and
                // not denegada.
                cmd.CommandText = " select nota_fiscal numero from coml_nota where situacao = 1 and emissao > sysdate - 30 and data_retorno_cancto_nfe is null and (nf_inutilizada <> 'S' or nf_inutilizada is null) and nfe_denegada is null and empresa = " + _empresa + " and filial = " + _filial + " and serie = :p_serie";
                // A null series is sent as DBNull.Value instead of a null parameter value.
                cmd.Parameters.Add("p_serie", OracleType.VarChar).Value = (object)_numeroSerie ?? DBNull.Value;

                conn.Open();
                oReader = Classe.DBReader();
                oReader = cmd.ExecuteReader();

                // Builds a comma-separated list; rows 501, 502 and 503 give "501, 502, 503".
                while (oReader.Read())
                {
                    if (numeroCancelada.Length == 0)
                    {
                        numeroCancelada = oReader["numero"].ToString();
                    }
                    else
                    {
                        numeroCancelada = numeroCancelada + ", " + oReader["numero"];
                    }
                }
            }
            catch (Exception ex)
            {
                // An error only shows a message; the check below still runs with whatever numbers
                // were collected before the failure.
                MessageBox.Show("Erro 1:" + ex.Message, "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
            }
            // The warning appears only when at least one note number was collected.
            if (numeroCancelada.Length > 0)
            {
                MessageBox.Show("As nota(s): " + numeroCancelada + " série: " + _numeroSerie + " estão canceladas e pendentes de envio para a Receita Estadual.\nNotas canceladas nos últimos 30 dias.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            #endregion Obtém Notas Canceladas

            #region Obtém Notas Inutilizadas

            // The same accumulator is cleared and reused for the inutilizadas list.
            numeroCancelada = string.Empty;
            Classe.Sessao = _sessaoAmbiente;
            conn = Classe.ConexaoBanco();
            cmd = new OracleCommand();
            try
            {
                cmd.Connection = conn;
                cmd.CommandType = System.Data.CommandType.Text;
                // Differs from the cancelled query in requiring nf_inutilizada = 'S' with
                // nf_inutilizada_data and obs_servico both null.
                cmd.CommandText = " select nota_fiscal numero from coml_nota where situacao = 1 and emissao > sysdate - 30 and data_retorno_cancto_nfe is null and nf_inutilizada_data is null and nf_inutilizada = 'S' and nfe_denegada is null and obs_servico is null and empresa = " + _empresa + " and filial = " + _filial + " and serie = :p_serie";
                cmd.Parameters.Add("p_serie", OracleType.VarChar).Value = (object)_numeroSerie ?? DBNull.Value;

                conn.Open();
                oReader = Classe.DBReader();
                oReader = cmd.ExecuteReader();

                while (oReader.Read())
                {
                    if (numeroCancelada.Length == 0)
                    {
                        numeroCancelada = oReader["numero"].ToString();
                    }
                    else
                    {
                        numeroCancelada = numeroCancelada + ", " + oReader["numero"];
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro 2:" + ex.Message, "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
            }
            if (numeroCancelada.Length > 0)
            {
                MessageBox.Show("As nota(s): " + numeroCancelada + " série: " + _numeroSerie + " estão inutilizadas e pendentes de envio para a Receita Estadual.\nNotas inutilizadas nos últimos 30 dias.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            #endregion Obtém Notas Inutilizadas

            #region Obtém Notas de Serviços canceladas
            // Third pass reuses the accumulator for service notes.
            numeroCancelada = string.Empty;
            Classe.Sessao = _sessaoAmbiente;
            conn = Classe.ConexaoBanco();
            cmd = new OracleCommand();
            try
            {
                cmd.Connection = conn;
                cmd.CommandType = System.Data.CommandType.Text;
                // Joins coml_nota_servico to coml_nota on note number, series, company and branch,
                // and restricts them to this company and branch through sist_empresa. It selects
                // rows with an nfse_numero, no data_cancelamento, and a linked note whose situacao
                // is not 0 and whose emission is after a fixed cut-off. This query has no series
                // parameter.
                cmd.CommandText = "select n.nota_mista numero "
                                + "  from coml_nota_servico n, "
                                + "       sist_empresa      e, "
                                + "       coml_nota         f "
                                + " where e.empresa  = " + _empresa
                                + "   and e.filial   = " + _filial
                                + "   and e.empresa  = n.empresa "
                                + "   and e.filial   = n.filial "
                                + "   and n.nota_mista = f.nota_fiscal "
                                + "   and n.serie      = f.serie "
                                + "   and f.empresa    = n.empresa "
                                + "   and f.filial     = n.filial "
                                + "   and n.data_cancelamento is null "
                                + "   and n.nfse_numero is not null "
                                + "   and f.situacao   <> 0 "
                                + "   and f.emissao > '30/01/2017'";
                conn.Open();
                oReader = Classe.DBReader();
                oReader = cmd.ExecuteReader();

                while (oReader.Read())
                {
                    if (numeroCancelada.Length == 0)
                    {
                        numeroCancelada = oReader["numero"].ToString();
                    }
                    else
                    {
                        numeroCancelada = numeroCancelada + ", " + oReader["numero"];
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro 2:" + ex.Message, "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
            }
            if (numeroCancelada.Length > 0)
            {
                // The series shown comes from TxtSerieNFS, not _numeroSerie, because this query is
                // not filtered by _numeroSerie.
                MessageBox.Show("As nota(s): " + numeroCancelada + " série: " + TxtSerieNFS.Text + " estão canceladas e pendentes de envio para a prefeitura.\nNotas de serviços canceladas.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            #endregion Obtém Notas de Serviços canceladas
        }

        /// <summary>
        /// Handles clicks on header row 0 only, for columns 6 (Danfe), 9 (Boleto), 10 (Email
        /// Repres) and 11 (Email Transp). Each column has its own flag. When the flag is true,
        /// every data row is checked and the flag becomes false; the next header click unchecks
        /// them and sets it back to true. Example: 3 data rows (Rows.Count 4) with the flag true
        /// checks rows 1 to 3. The loops start at 1 so the header itself is never checked.
        /// montaGradeResumo does not reset these flags, so their state carries over when the grid
        /// is rebuilt.
        /// </summary>
        private void _gridResumo_Click(object sender, System.EventArgs e)
        {
            if (_gridResumo.MouseRow == 0 && (_gridResumo.MouseCol == 6))
            {
                if (_flagSelecao)
                {
                    for (int i = 1; i < _gridResumo.Rows.Count; i++)
                    {
                        _gridResumo.SetCellCheck(i, 6, C1.Win.C1FlexGrid.CheckEnum.Checked);
                    }

                    _flagSelecao = false;
                }
                else
                {
                    for (int i = 1; i < _gridResumo.Rows.Count; i++)
                    {
                        _gridResumo.SetCellCheck(i, 6, C1.Win.C1FlexGrid.CheckEnum.Unchecked);
                    }

                    _flagSelecao = true;
                }
            }

            if (_gridResumo.MouseRow == 0 && (_gridResumo.MouseCol == 9))
            {
                if (_flagSelecaoBoleto)
                {
                    for (int i = 1; i < _gridResumo.Rows.Count; i++)
                    {
                        _gridResumo.SetCellCheck(i, 9, C1.Win.C1FlexGrid.CheckEnum.Checked);
                    }

                    _flagSelecaoBoleto = false;
                }
                else
                {
                    for (int i = 1; i < _gridResumo.Rows.Count; i++)
                    {
                        _gridResumo.SetCellCheck(i, 9, C1.Win.C1FlexGrid.CheckEnum.Unchecked);
                    }

                    _flagSelecaoBoleto = true;
                }
            }
            
            if (_gridResumo.MouseRow == 0 && (_gridResumo.MouseCol == 10))
            {
                if (_flagSelecaoRepres)
                {
                    for (int i = 1; i < _gridResumo.Rows.Count; i++)
                    {
                        _gridResumo.SetCellCheck(i, 10, C1.Win.C1FlexGrid.CheckEnum.Checked);
                    }

                    _flagSelecaoRepres = false;
                }
                else
                {
                    for (int i = 1; i < _gridResumo.Rows.Count; i++)
                    {
                        _gridResumo.SetCellCheck(i, 10, C1.Win.C1FlexGrid.CheckEnum.Unchecked);
                    }

                    _flagSelecaoRepres = true;
                }
            }

            if (_gridResumo.MouseRow == 0 && (_gridResumo.MouseCol == 11))
            {
                if (_flagSelecaoTransp)
                {
                    for (int i = 1; i < _gridResumo.Rows.Count; i++)
                    {
                        _gridResumo.SetCellCheck(i, 11, C1.Win.C1FlexGrid.CheckEnum.Checked);
                    }

                    _flagSelecaoTransp = false;
                }
                else
                {
                    for (int i = 1; i < _gridResumo.Rows.Count; i++)
                    {
                        _gridResumo.SetCellCheck(i, 11, C1.Win.C1FlexGrid.CheckEnum.Unchecked);
                    }

                    _flagSelecaoTransp = true;
                }
            }
        }

        /// <summary>
        /// Returns the certificate name to use and sets _titularCertificado as a side effect. pNome
        /// goes by ref to util2G.PegaDadosCertificado, so the name returned is whatever that call
        /// left in it.
        /// </summary>
        private string nomeCertificado(string pNome, string pCNPJ)
        {
            string mensagemCert = string.Empty;
            string titularCert = string.Empty;
            string cnpjCert = string.Empty;
            string numeroSerieCertificado = string.Empty;
            string nomeca = string.Empty;
            string validadeInicio = string.Empty;
            string validadeFim = string.Empty;
            bool certificadoValido = true;
            DialogResult resposta;

            // Busca corretamente o certificado correspondente ao CNPJ do emitente
            do
            {
                // Reset on each pass, so the loop repeats only when the user answers Yes to one of
                // the prompts below.
                resposta = DialogResult.No;

                int retornoCert = util2G.PegaDadosCertificado(ref pNome, ref mensagemCert, ref titularCert, ref cnpjCert, ref numeroSerieCertificado, ref nomeca, ref validadeInicio, ref validadeFim);
                // A return code of 6004 or higher is treated as failure, and the message filled by
                // the call is shown. pNome is cleared before another attempt, and if the user
                // answers No the method returns the cleared name.
                if (retornoCert >= 6004)
                {
                    resposta = MessageBox.Show(mensagemCert + "\nDeseja selecionar um novo Certificado?", "NFe Belvebex", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                    certificadoValido = false;
                    pNome = string.Empty;
                }
                else if (cnpjCert.Substring(0, 8) != pCNPJ.Substring(0, 8))
                {
                    resposta = MessageBox.Show("Este Certificado não pertence a esta empresa.\nDeseja selecionar um novo Certificado?", "NFe Belvebex", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                    certificadoValido = false;
                    pNome = string.Empty;
                }
                else
                {
                    certificadoValido = true;
                }
            } while (resposta == DialogResult.Yes);

            // The database is updated only when the last attempt passed both checks. After a
            // refusal the stored name is left unchanged.
            if (certificadoValido)
            {
                OracleConnection conexao = Classe.ConexaoBanco();
                // Single quotes in the name are doubled so the value stays a valid SQL string
                // literal.
                string query = "UPDATE sist_empresa SET nfe_certificado = '" + (pNome ?? string.Empty).Replace("'", "''") + "' WHERE empresa = " + _empresa + " AND filial = " + _filial;
                bool sucesso = Classe.ExecutaDML(conexao, query);
                if (!sucesso)
                {
                    // The message includes the full UPDATE text so the attempted statement is
                    // visible.
                    MessageBox.Show("Não foi possível realizar a atualização do Certificado no Banco de Dados da Empresa: " + query, "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }

            // Set from the last attempt whether or not it was accepted.
            _titularCertificado = titularCert;
            return pNome;
        }

        /// <summary>
        /// Replaces the summary grid with a new, empty 12-column C1FlexGrid in painelResumoNFeLote
        /// and enables the print, XML, PDF and e-mail buttons. Rows.Count = 1 leaves only the
        /// header row, and Cols.Fixed = 0 makes column 0 an ordinary column. Column indexes must
        /// match the ones hard-coded in _gridResumo_Click.
        /// </summary>
        private void montaGradeResumo()
        {
            try
            {
                // The previous grid is disposed before a new one is created; the empty catch
                // covers the case where none exists yet.
                _gridResumo.Dispose();
            }
            catch
            {
            }

            btImprimir.Enabled = true;
            btXMLDanfe.Enabled = true;
            btGerarPDFlote.Enabled = true;
            btEnviarEmail.Enabled = true;
            _gridResumo = new C1FlexGrid();
            _gridResumo.Size = new Size(400, 200);
            _gridResumo.Dock = DockStyle.Fill;
            _gridResumo.AutoSize = true;

            _gridResumo.VisualStyle = C1.Win.C1FlexGrid.VisualStyle.Office2007Blue;
            _gridResumo.Styles.Alternate.BackColor = ProfessionalColors.ToolStripGradientMiddle;
            _gridResumo.FocusRect = C1.Win.C1FlexGrid.FocusRectEnum.Solid;
            _gridResumo.SelectionMode = C1.Win.C1FlexGrid.SelectionModeEnum.Row;
            _gridResumo.Cols.Count = 12;
            _gridResumo.Rows.Count = 1;
            _gridResumo.Cols.Fixed = 0;
            _gridResumo.Location = new Point(0, 0);
            _gridResumo.Cols[0].AllowEditing = false;
            _gridResumo.Cols[0].AllowDragging = false;
            _gridResumo.Cols[0].Width = 60;
            _gridResumo.Cols[1].AllowEditing = false;
            _gridResumo.Cols[1].AllowDragging = false;
            _gridResumo.Cols[1].Width = 35;
            _gridResumo.Cols[2].AllowEditing = false;
            _gridResumo.Cols[2].AllowDragging = false;
            _gridResumo.Cols[2].Width = 250;
            _gridResumo.Cols[3].AllowEditing = false;
            _gridResumo.Cols[3].AllowDragging = false;
            _gridResumo.Cols[3].Width = 75;
            _gridResumo.Cols[4].AllowEditing = false;
            _gridResumo.Cols[4].AllowDragging = true;
            _gridResumo.Cols[4].Width = 280;
            // Observação (5) and Danfe (6) are editable; Danfe has sorting turned off so header
            // clicks toggle its checkboxes instead of sorting.
            _gridResumo.Cols[5].AllowEditing = true;
            _gridResumo.Cols[5].AllowDragging = false;
            _gridResumo.Cols[5].Width = 320;
            _gridResumo.Cols[6].AllowEditing = true;
            _gridResumo.Cols[6].AllowSorting = false;
            _gridResumo.Cols[6].AllowDragging = false;
            _gridResumo.Cols[6].Width = 50;
            _gridResumo.Cols[7].AllowEditing = false;
            _gridResumo.Cols[7].AllowDragging = false;
            // Impressa (7) is always hidden but still exists in the column count.
            _gridResumo.Cols[7].Visible = false;
            _gridResumo.Cols[7].Width = 80;
            _gridResumo.Cols[10].Width = 85;
            _gridResumo.Cols[11].Width = 85;

            // Título padrão (8) and an editable Boleto (9) are shown only when
            // _permiteUsoBoleto3000 is "S"; otherwise both are hidden. The captions are the same
            // in either branch.
            if (_permiteUsoBoleto3000 == "S")
            {
                _gridResumo.Cols[8].AllowEditing = false;
                _gridResumo.Cols[8].AllowDragging = false;
                _gridResumo.Cols[8].Width = 200;
                _gridResumo.Cols[9].AllowEditing = true;
                _gridResumo.Cols[9].AllowSorting = false;
                _gridResumo.Cols[9].AllowDragging = false;
                _gridResumo.Cols[9].Width = 50;

                _gridResumo.Cols[0].Caption = "Nota";
                _gridResumo.Cols[1].Caption = "Série";
                _gridResumo.Cols[2].Caption = "Cliente";
                _gridResumo.Cols[3].Caption = "Data Emissão";
                _gridResumo.Cols[4].Caption = "Chave NFe";
                _gridResumo.Cols[5].Caption = "Observação";
                _gridResumo.Cols[6].Caption = "Danfe";
                _gridResumo.Cols[7].Caption = "Impressa";
                _gridResumo.Cols[8].Caption = "Título padrão";
                _gridResumo.Cols[9].Caption = "Boleto";
                _gridResumo.Cols[10].Caption = "Email Repres";
                _gridResumo.Cols[11].Caption = "Email Transp";
            }
            else
            {
                _gridResumo.Cols[0].Caption = "Nota";
                _gridResumo.Cols[1].Caption = "Série";
                _gridResumo.Cols[2].Caption = "Cliente";
                _gridResumo.Cols[3].Caption = "Data Emissão";
                _gridResumo.Cols[4].Caption = "Chave NFe";
                _gridResumo.Cols[5].Caption = "Observação";
                _gridResumo.Cols[6].Caption = "Danfe";
                _gridResumo.Cols[7].Caption = "Impressa";
                _gridResumo.Cols[8].Caption = "Título padrão";
                _gridResumo.Cols[9].Caption = "Boleto";
                _gridResumo.Cols[10].Caption = "Email Repres";
                _gridResumo.Cols[11].Caption = "Email Transp";

                _gridResumo.Cols[8].Visible = false;
                _gridResumo.Cols[9].Visible = false;
                _gridResumo.Cols[8].Width = 200;
            }

            // Puts the cursor on cell (0, 0) of the new grid.
            _gridResumo.Select(0, 0);
            // The handler is attached to each new grid instance, because the disposed grid took
            // its subscription with it.
            _gridResumo.Click += new EventHandler(this._gridResumo_Click);
            painelResumoNFeLote.Controls.Add(_gridResumo);
        }

        // Cria o arquivo com a devolução dos Servidores da NFe
        private string criaArquivo(string pNotaSerie, string pXmlNfe)
        {
            // _pastaNFE is concatenated directly, so it must end with a path separator. The
            // ErroXML folder must already exist, or the FileStream constructor throws.
            string nomeArquivo = _pastaNFE + "ErroXML\\Lote-" + _idLote + "-Nota-" + pNotaSerie + ".xml";
            // FileMode.Create overwrites any existing file with the same batch and note name.
            FileStream Arquivo_Stream = new FileStream(nomeArquivo, FileMode.Create);
            // Encoding.UTF8 makes the StreamWriter write a UTF-8 byte-order mark before the XML
            // text.
            StreamWriter Arquivo_texto = new StreamWriter(Arquivo_Stream, System.Text.Encoding.UTF8);
            Arquivo_texto.Write(pXmlNfe);
            Arquivo_texto.Flush();
            Arquivo_texto.Close();
            Arquivo_Stream.Close();

            return nomeArquivo;
        }

        #endregion Methods
    }
}
