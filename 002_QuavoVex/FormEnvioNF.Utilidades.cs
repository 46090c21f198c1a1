/*
 * Provides the e-mail summary grid and the manual tools for one invoice of the FormEnvioNF form.
 * One group builds the summary grid, saves it to an Excel file and closes its panel.
 * btAssinar_Click reads the stored xml_nfe of the invoice chosen by txtNFassinatura and
 * txtSerieAssinatura, signs it with util2G, checks the signature and schema, and writes it back
 * through a temporary Oracle CLOB. btCriarProtNFe_Click requires that signed XML, builds a protNFe
 * block from the stored protocol, key and digest, and saves the result the same way, so signing
 * must come first. The remaining handlers show the util2G version and the web service status, and
 * IndentarXML pretty-prints the status XML.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Data.OracleClient;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Xsl;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using ICSharpCode.SharpZipLib.Zip;
using C1.Win.C1Input;
using C1.Win.C1FlexGrid;
using NFe_Util_2G;
using ClasseBelvebex;
using Belvebex;
using RestSharp;

namespace QuavoVex
{
    public partial class FormEnvioNF : Form
    {
        #region buildTab Envio, Resumo de Email

        /// <summary>
        /// Builds a new gridEmail each time it runs and places it in tlResumoEmail, so the grid can
        /// be rebuilt after btFecharResumo_Click disposes it.
        /// </summary>
        private void montaGradeEmail()
        {
            gridEmail = new C1FlexGrid();
            gridEmail.Size = new Size(600, 200);
            // Dock Fill makes the grid fill its cell in tlResumoEmail, so the Size set above only
            // holds until the layout runs.
            gridEmail.Dock = DockStyle.Fill;
            gridEmail.VisualStyle = VisualStyle.Office2007Blue;
            gridEmail.Styles.Alternate.BackColor = ProfessionalColors.ToolStripGradientMiddle;
            gridEmail.FocusRect = FocusRectEnum.Solid;
            gridEmail.SelectionMode = SelectionModeEnum.Row;
            // Three columns and one row, which holds the captions set below; rows for each invoice
            // are added to this grid elsewhere.
            gridEmail.Cols.Count = 3;
            gridEmail.Rows.Count = 1;
            // With no fixed column, column 0 is the visible "Nota" column and not a row-header
            // column.
            gridEmail.Cols.Fixed = 0;
            gridEmail.Location = new Point(0, 0);

            gridEmail.Cols[0].AllowEditing = false;
            gridEmail.Cols[0].AllowDragging = false;
            gridEmail.Cols[0].Width = 80;
            gridEmail.Cols[1].AllowEditing = false;
            gridEmail.Cols[1].AllowDragging = false;
            gridEmail.Cols[1].Width = 60;
            // Only the Status column can be edited or dragged; Nota and Série stay read-only.
            gridEmail.Cols[2].AllowEditing = true;
            gridEmail.Cols[2].AllowDragging = true;
            gridEmail.Cols[2].Width = 620;

            gridEmail.Cols[0].Caption = "Nota";
            gridEmail.Cols[1].Caption = "Série";
            gridEmail.Cols[2].Caption = "Status";

            // Selects cell 0,0, the caption row, so no invoice row starts out selected.
            gridEmail.Select(0, 0);

            tlResumoEmail.Controls.Add(gridEmail);
        }
        #endregion

        #region btSalvarConteudo_Click
        //salvar resumo de e-mail em excel
        private void btSalvarConteudo_Click(object sender, EventArgs e)
        {
            // Any exception from the dialog or from SaveExcel ends in the same permission message,
            // and the grid is left unchanged.
            try
            {
                DialogoBox.FileName = "ResumoEmail.xls";
                DialogoBox.Filter = "Arquivos de Excel |*.xls";

                // The save runs only when the user confirms with OK and the dialog returns a
                // non-empty file name.
                if (DialogoBox.ShowDialog() == DialogResult.OK && DialogoBox.FileName.Length > 0)
                {
                    // SaveExcel writes the grid's current rows, including any text edited in the
                    // Status column.
                    gridEmail.SaveExcel(DialogoBox.FileName);
                    MessageBox.Show(@"Conteúdo da Grade de Resumo Salvo com Sucesso!");
                }
            }
            catch
            {
                MessageBox.Show(
                    @"Não foi possível salvar o conteúdo da Grade de Resumo de E-mail." +
                    "\nVerifique se você tem permissão para salvar pasta selecionada.");
            }
        }
        #endregion

        #region btFecharResumo_Click
        private void btFecharResumo_Click(object sender, EventArgs e)
        {
            try
            {
                panelResumoEmail.Visible = false;
                // The grid is disposed here, so a new grid must be built before the summary is
                // shown again.
                gridEmail.Dispose();
                // Enables the batch menu panel again; the summary panel is shown while that panel
                // is disabled.
                painelMenuNFeLote.Enabled = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(@"Não foi possível fechar o painel de Resumo de E-mails." + "\n\n" + ex.Message);
            }
        }
        #endregion

        #region btAssinar_Click
        /// <summary>
        /// Assina <Signature> XML.
        ///  Valida Assinatura <Signature> XML.
        ///  Valida Schema XML.
        ///  Salva XML na coluna <XML_NFe>.
        ///  Salva Assinatura na coluna <XML_Protocolo_NFe>.
        /// </summary>
        private void btAssinar_Click(object sender, EventArgs e)
        {
            // Validates the inputs, then reads, signs and checks the XML, then writes it back.
            // Each failure restores the cursor and returns before the database is changed.
            Cursor.Current = Cursors.WaitCursor;

            // Both the invoice number and the series are required. Focus moves to the first empty
            // box so the user can fill it.
            if (txtNFassinatura.Text == "")
            {
                MessageBox.Show(@"Informe a Nota Fiscal para Realizar a Assinatura do XML.", @"NFe Belvebex",
                    MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                txtNFassinatura.Focus();
                Cursor.Current = Cursors.Default;
                return;
            }

            if (txtSerieAssinatura.Text == "")
            {
                MessageBox.Show(@"Informe a Série para Realizar a Assinatura do XML.", @"NFe Belvebex",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Asterisk);
                txtSerieAssinatura.Focus();
                Cursor.Current = Cursors.Default;
                return;
            }

            // The connection is not opened here; Fill opens a closed connection itself and closes
            // it again when it finishes.
            OracleConnection conn = Classe.ConexaoBanco();
            var adapter = new OracleDataAdapter();
            var dataset = new DataSet();
            string xmlNfe = String.Empty;

            // The element name passed to util2G.Assinar as its second argument.
            const string esquema = "infNFe";

            adapter.SelectCommand = new OracleCommand("SELECT xml_nfe " +
                                                      "FROM coml_nota " +
                                                      "WHERE empresa = :p_empresa " +
                                                      " AND filial = :p_filial " +
                                                      " AND nota_fiscal = :p_nota " +
                                                      " AND serie = :p_serie ", conn);
            try
            {
                adapter.SelectCommand.Parameters.Add(":p_empresa", OracleType.Number, 3).Value = _empresa;
                adapter.SelectCommand.Parameters.Add(":p_filial", OracleType.Number, 3).Value = _filial;
                // The invoice number is bound as text to a Number parameter, so Oracle converts it
                // when the query runs.
                adapter.SelectCommand.Parameters.Add(":p_nota", OracleType.Number, 10).Value = txtNFassinatura.Text;
                adapter.SelectCommand.Parameters.Add(":p_serie", OracleType.VarChar, 2).Value = txtSerieAssinatura.Text;
                dataset.Tables.Add("tabela1");
                dataset.Tables.Clear();
                // The rows land in the table named "assinatura", which is the name read back
                // below.
                adapter.Fill(dataset, "assinatura");
                if (dataset.Tables["assinatura"].Rows.Count == 0)
                {
                    MessageBox.Show(@"A Nota Fiscal informada, não foi encontrada.", @"NFe Belvebex",
                        MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    Cursor.Current = Cursors.Default;
                    return;
                }
                // Only the first matching row is used; company, branch, number and series together
                // pick the invoice.
                xmlNfe = dataset.Tables["assinatura"].Rows[0]["xml_nfe"].ToString();
            }
            catch
            {
                MessageBox.Show(@"Não foi possível obter os dados da Nota Fiscal.", @"NFe Belvebex", MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                Cursor.Current = Cursors.Default;
                return;
            }
            finally
            {
                // This finally block also runs on the returns inside the try, so every path
                // releases the adapter, dataset and connection.
                adapter.Dispose();
                dataset.Dispose();
                conn.Dispose();
            }

            // A null column value comes back as an empty string from ToString, so it also stops
            // here.
            if (xmlNfe == string.Empty)
            {
                MessageBox.Show(@"A Nota Fiscal informada possui o campo 'XML_NFE' vazio.", @"NFe Belvebex",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Cursor.Current = Cursors.Default;
                return;
            }
            // The search starts at index 1. An XML that already holds a Signature element is not
            // signed again, which leaves a stored signature untouched.
            if (xmlNfe.IndexOf("<Signature", 1) > -1)
            {
                MessageBox.Show(@"A Nota Fiscal informada já possui a tag <Signature>.", @"NFe Belvebex",
                    MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                Cursor.Current = Cursors.Default;
                return;
            }

            int codErr;
            int codRet;
            int reply;

            string stringRetorno;
            string strRetorno;
            string xmlAssinado;
            string arquivoSaida;
            string signMethod = null;
            string digestMethod = null;
            string digestValue = null;
            string signatureValue = null;
            string x509 = null;
            string errMsg = null;

            //1a. aplicar Signature
            try
            {
                // Signs with the company certificate named by _nomeCertificadoEmpresa. codRet and
                // strRetorno return the library's status code and message.
                xmlAssinado = util2G.Assinar(xmlNfe, esquema, _nomeCertificadoEmpresa, out codRet, out strRetorno);
            }
            catch (Exception ex)
            {
                MessageBox.Show(@"Inconsistência na utilização do método util2G.Assinar:" + "\n\n" + ex.Message,
                    @"NFe Belvebex",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                Cursor.Current = Cursors.Default;
                return;
            }
            // Only 5300 lets the process go on; any other code shows strRetorno and stops before
            // anything is written.
            if (codRet != 5300)
            {
                MessageBox.Show(@"Não foi possível assinar o Schema XML:" + "\n\n" + strRetorno, @"NFe Belvebex",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                Cursor.Current = Cursors.Default;
                return;
            }

            //xmlAssinado recebe o conteúdo(string xml_nfe) com Assinatura (<Signature>)
            xmlNfe = xmlAssinado;

            //2a. verifica assinaturas e certificados digitais
            try
            {
                // Checks the signed text that is now in xmlNfe. Of the ref outputs, only
                // strRetorno is used, for the failure message.
                reply = util2G.ValidaAssinatura(xmlNfe, ref strRetorno, ref signMethod, ref digestMethod, ref digestValue,
                    ref signatureValue, ref x509, ref errMsg);
            }
            catch (Exception ex)
            {
                MessageBox.Show(@"Inconsistência na utilização do método util2G.ValidaAssinatura:" + "\n\n" + ex.Message,
                    @"NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Cursor.Current = Cursors.Default;
                return;
            }
            // Only 5801 is accepted as a valid signature.
            if (reply != 5801)
            {
                MessageBox.Show(@"Não foi possível validar a Assinatura:" + "\n\n" + strRetorno, @"NFe Belvebex",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Cursor.Current = Cursors.Default;
                return;
            }

            //validar de acordo com a versao do DOCTO_FISCAL
            if (ide_verProc == "2.00")
            {
                // codRet is reused here as the number that ValidaXML takes as its second argument,
                // chosen from ide_verProc.
                codRet = 19;
            }
            else
            {
                // For example, "4.00" gives 68 and "3.10" gives 52; any version not listed,
                // including null, gives 1.
                codRet = ide_verProc == "4.00" ? 68 : ide_verProc == "3.10" ? 52 : 1;
            }

            //2b. verifica schema do xml_nfe
            try
            {
                // stringRetorno holds the validation message. codErr and arquivoSaida are returned
                // but not used.
                reply = util2G.ValidaXML(xmlNfe, codRet, out stringRetorno, out codErr, out arquivoSaida);
            }
            catch (Exception ex)
            {
                MessageBox.Show(@"Inconsistência na utilização do método util2G.ValidaXML:" + "\n\n" + ex.Message,
                    @"NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Cursor.Current = Cursors.Default;
                return;
            }

            // Any reply of 5501 or less passes; only values above 5501 stop the save.
            if (reply > 5501)
            {
                MessageBox.Show(@"Não foi possível validar o Schema XML:" + "\n\n" + stringRetorno, @"NFe Belvebex",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Cursor.Current = Cursors.Default;
                return;
            }

            Classe.Sessao = _sessaoAmbiente;
            OracleConnection conn2 = Classe.ConexaoBanco();
            var cmd = new OracleCommand();
            OracleTransaction transacao;
            OracleLob lob = null;


            //PRÉ-REQUISITO p/ utilizar o tipo CLOB no Oracle - CRIAR PARÂMETRO
            try
            {
                // Unlike the Fill above, this connection is opened explicitly, because a
                // transaction and the temporary LOB both need a live session.
                conn2.Open();
                cmd = conn2.CreateCommand();
                transacao = conn2.BeginTransaction();
                cmd.Transaction = transacao;
                // The PL/SQL block creates a temporary CLOB in the session and returns it through
                // the output parameter "tempclob". The UPDATE below needs this LOB object to bind
                // the long XML text.
                cmd.CommandText = "declare xx clob; begin dbms_lob.createtemporary(xx, false, 0); :tempclob := xx; end;";
                cmd.Parameters.Add(new OracleParameter("tempclob", OracleType.Clob)).Direction =
                    ParameterDirection.Output;
                cmd.ExecuteNonQuery();

                //converter do tipo string para Internal Lob Type (data, size)
                byte[] valorBanco = System.Text.Encoding.Unicode.GetBytes(xmlNfe);
                // The output value is the temporary LOB. The XML is written into it as UTF-16
                // bytes, two per character, between BeginBatch and EndBatch.
                lob = (OracleLob)cmd.Parameters[0].Value;

                lob.BeginBatch(OracleLobOpenMode.ReadWrite);
                lob.Write(valorBanco, 0, valorBanco.Length);
                lob.EndBatch();
            }
            catch (OracleException ex)
            {
                // Only OracleException is handled here. On it, the command and connection are
                // closed and the method returns before any UPDATE runs.
                MessageBox.Show(@"Não foi possível criar parâmetro clob:" + "\n\n" + ex.Message, @"NFe Belvebex",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                cmd.Dispose();
                conn2.Close();
                conn2.Dispose();
                Cursor.Current = Cursors.Default;
                return;
            }

            //2c. Grava dados XML
            try
            {
                // Removes the "tempclob" output parameter so the same command can carry the
                // UPDATE. The LOB is kept in the lob variable.
                cmd.Parameters.Clear();
                cmd.CommandType = CommandType.Text;
                // Both xml_protocolo_nfe and xml_nfe receive the same CLOB, the signed XML.
                cmd.CommandText =
                    "UPDATE coml_nota " +
                    "SET xml_protocolo_nfe = :clb, xml_nfe = :clb " +
                    "WHERE empresa = :p_empresa AND filial = :p_filial " +
                    "AND nota_fiscal = :p_nota_fiscal AND serie = :p_serie";
                cmd.Parameters.Add(new OracleParameter("clb", OracleType.Clob)).Value = lob;
                cmd.Parameters.Add(new OracleParameter("p_empresa", OracleType.Number)).Value = _empresa;
                cmd.Parameters.Add(new OracleParameter("p_filial", OracleType.Number)).Value = _filial;
                // Convert.ToInt32 throws on text that is not a whole number. That exception
                // reaches the catch below, which rolls the transaction back.
                cmd.Parameters.Add(new OracleParameter("p_nota_fiscal", OracleType.Number)).Value =
                    Convert.ToInt32(txtNFassinatura.Text);
                cmd.Parameters.Add(new OracleParameter("p_serie", OracleType.VarChar)).Value = txtSerieAssinatura.Text;
                cmd.ExecuteNonQuery();
                // The UPDATE is committed only after it succeeds; no change is visible before this
                // point.
                transacao.Commit();

                MessageBox.Show(@"Assinatura do XML criada com Sucesso!", @"NFe Belvebex",
                    MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            catch
            {
                // Any failure in the UPDATE undoes the transaction. The message does not include
                // the exception text.
                transacao.Rollback();
                MessageBox.Show(@"Não foi possível criar a Assinatura do XML:" + "\n\n",
                    @"NFe Belvebex",
                    MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            finally
            {
                // Closes the command, the transaction and the connection in every case, and
                // restores the cursor.
                cmd.Dispose();
                transacao.Dispose();
                conn2.Close();
                conn2.Dispose();
                Cursor.Current = Cursors.Default;
            }
        }
        #endregion

        #region btCriarProtNFe_Click
        /// <summary>
        /// Appends a protNFe block to an invoice XML that is already signed. The block is built
        /// from the stored protocol_nfe, chave_nfe, the signature's DigestValue and the issuer's
        /// state, and is saved back through a temporary CLOB in the same way as btAssinar_Click.
        /// </summary>
        private void btCriarProtNFe_Click(object sender, EventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;

            if (txtNFassinatura.Text == "")
            {
                MessageBox.Show(@"Informe a Nota Fiscal para a criação do protNFe.", @"NFe Belvebex",
                    MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                txtNFassinatura.Focus();
                Cursor.Current = Cursors.Default;
                return;
            }

            if (txtSerieAssinatura.Text == "")
            {
                MessageBox.Show(@"Informe a Série para a criação do protNFe.", @"NFe Belvebex",
                    MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                txtSerieAssinatura.Focus();
                Cursor.Current = Cursors.Default;
                return;
            }

            OracleConnection conn = Classe.ConexaoBanco();
            var adapter = new OracleDataAdapter();
            var adapter2 = new OracleDataAdapter();
            DataSet dataset = new DataSet();
            string notaXML = String.Empty;
            string protocoloNfe = String.Empty;
            string dataHoraRecebimento = String.Empty;
            string chaveNFe = String.Empty;
            string digestValueSignature = String.Empty;
            string versaoApp = String.Empty;
            string uf = String.Empty;

            // Reads the XML, the stored protocol text and the access key of the invoice given by
            // the two text boxes.
            adapter.SelectCommand = new OracleCommand("SELECT xml_nfe, protocolo_nfe, chave_nfe " +
                                                      "FROM coml_nota " +
                                                      "WHERE empresa = :p_empresa " +
                                                      "  AND filial = :p_filial " +
                                                      "  AND nota_fiscal = :p_nota " +
                                                      "  AND serie = :p_serie " +
                                                      "  ", conn);

            // Returns the issuing company's state code, computed by the database function from its
            // city. It is used below to choose the verAplic value.
            adapter2.SelectCommand = new OracleCommand("SELECT F_SIST_RETORNA_SIGLA_ESTADO(cidade) uf_emissor " +
                                                       "FROM sist_empresa " +
                                                       "WHERE empresa = :p_empresa " +
                                                       "  AND filial = :p_filial", conn);
            try
            {
                adapter.SelectCommand.Parameters.Add(":p_empresa", OracleType.Number, 3).Value = _empresa;
                adapter.SelectCommand.Parameters.Add(":p_filial", OracleType.Number, 3).Value = _filial;
                adapter.SelectCommand.Parameters.Add(":p_nota", OracleType.Number, 10).Value = txtNFassinatura.Text;
                adapter.SelectCommand.Parameters.Add(":p_serie", OracleType.VarChar, 2).Value = txtSerieAssinatura.Text;
                adapter2.SelectCommand.Parameters.Add(":p_empresa", OracleType.Number, 3).Value = _empresa;
                adapter2.SelectCommand.Parameters.Add(":p_filial", OracleType.Number, 3).Value = _filial;
                dataset.Tables.Add("tabela1");
                dataset.Tables.Clear();
                // Both adapters share one connection and one dataset, each filling its own table
                // name.
                adapter.Fill(dataset, "coml_nota");
                adapter2.Fill(dataset, "sist_empresa");

                if (dataset.Tables["coml_nota"].Rows.Count == 0)
                {
                    MessageBox.Show(@"A Nota Fiscal informada, não foi encontrada.", @"NFe Belvebex",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    Cursor.Current = Cursors.Default;
                    return;
                }

                // Without a state row the verAplic value cannot be chosen, so the method stops.
                if (dataset.Tables["sist_empresa"].Rows.Count == 0)
                {
                    MessageBox.Show(@"A UF da empresa emissora, não foi encontrada.", @"NFe Belvebex",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    Cursor.Current = Cursors.Default;
                    return;
                }
                // Only the first row of each table is used. Null columns become empty strings.
                notaXML = dataset.Tables["coml_nota"].Rows[0]["xml_nfe"].ToString();
                protocoloNfe = dataset.Tables["coml_nota"].Rows[0]["protocolo_nfe"].ToString();
                chaveNFe = dataset.Tables["coml_nota"].Rows[0]["chave_nfe"].ToString();
                uf = dataset.Tables["sist_empresa"].Rows[0]["uf_emissor"].ToString();
            }
            catch
            {
                MessageBox.Show(@"Não foi possível obter os dados da Nota Fiscal.", @"NFe Belvebex", MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                Cursor.Current = Cursors.Default;
                return;
            }
            finally
            {
                adapter.Dispose();
                adapter2.Dispose();
                dataset.Dispose();
                conn.Dispose();
            }

            // The search starts at index 1. A missing Signature tag means the XML has not been
            // through btAssinar_Click yet.
            if (notaXML.IndexOf("<Signature", 1) < 0)
            {
                MessageBox.Show(@"Para a criação do protNFe, a Nota Fiscal precisa estar assinada." + "\nUtilize o botão 'Assinar XML' para realizar a assinatura.", @"NFe Belvebex",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Cursor.Current = Cursors.Default;
                return;
            }

            // An XML that already has a protNFe tag is left as it is, so the block is not added
            // twice.
            if (notaXML.IndexOf("<protNFe", 1) > -1)
            {
                MessageBox.Show(@"A Nota Fiscal informada já possui a tag <protNFe>.", @"NFe Belvebex",
                    MessageBoxButtons.OK, 
                    MessageBoxIcon.Asterisk);
                Cursor.Current = Cursors.Default;
                return;
            }

            // The verAplic value is chosen only from the state. Any state other than PR, SP or MS
            // gets the last value.
            if (uf == "PR")
            {
                versaoApp = "v3708";
            }
            else if (uf == "SP")
            {
                versaoApp = "SP_NFE_PL_006e";
            }
            else if (uf == "MS")
            {
                versaoApp = "2.1";
            }
            else
            {
                versaoApp = "SVRS20101129174956";
            }

            // Only stored protocols of 35 or 36 characters are accepted. For 35, for example, a
            // 15-character number, a space and a 19-character dd/MM/yyyy HH:mm:ss stamp add up to
            // 35, and the text from the first space on becomes dataHoraRecebimento.
            if (protocoloNfe.Length == 35)
            {
                dataHoraRecebimento = protocoloNfe.Substring(protocoloNfe.IndexOf(" ", 1));
            }
            else if (protocoloNfe.Length == 36)
            {
                // For 36 characters, the search for the space starts one position later; the rest
                // is handled the same way.
                dataHoraRecebimento = protocoloNfe.Substring(protocoloNfe.IndexOf(" ", 2));
            }
            else
            {
                MessageBox.Show(@"Verifique o padrão do campo 'Protocolo_NFe' e tente novamente.", @"NFe Belvebex",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Cursor.Current = Cursors.Default;
                return;
            }

            //conteudo limpo
            protocoloNfe = protocoloNfe.Substring(0,protocoloNfe.IndexOf(" ", 1));

            //<DigestValue>9ImgaahcL5y3Du11Aq6JqfWOz5w=</DigestValue>
            int iPosIni = notaXML.IndexOf("<DigestValue>", 1) + 13;
            // The start offset adds 13, the length of "<DigestValue>", so the substring holds only
            // the value between the opening and closing tags. Only the first DigestValue after
            // index 0 is taken. Before this, protocoloNfe was cut down to the text before its
            // first space, the protocol number.
            int iPosFim = notaXML.IndexOf("</DigestValue>", iPosIni);
            digestValueSignature = notaXML.Substring(iPosIni, iPosFim - iPosIni);

            // Builds the protNFe block. The stamp's parts are reordered: characters 6–9 give the
            // year, 3–4 the month, 0–1 the day and 11–18 the time, giving yyyy-MM-ddTHH:mm:ss.
            // tpAmb 1, cStat 100 and xMotivo are fixed. The block ends with </NFe> so it can
            // replace the cut-off tag.
            string protNFe = @"<protNFe versao=""" + ide_verProc + @"""><infProt Id=""ID" + protocoloNfe + "" +
                             @"""><tpAmb>1</tpAmb>" +
                             @"<verAplic>" + versaoApp + @"</verAplic>" +
                             @"<chNFe>" + chaveNFe + @"</chNFe>" +
                             @"<dhRecbto>" + dataHoraRecebimento.Trim().Substring(6, 4) + "-" + dataHoraRecebimento.Trim().Substring(3, 2) + "-" + dataHoraRecebimento.Trim().Substring(0, 2) + "T" + dataHoraRecebimento.Trim().Substring(11, 8) + "</dhRecbto>" +
                             @"<nProt>" + protocoloNfe + @"</nProt>" +
                             @"<digVal>" + digestValueSignature + @"</digVal>" +
                             @"<cStat>100</cStat>" +
                             @"<xMotivo>Autorizado o uso da NF-e</xMotivo>" +
                             @"</infProt></protNFe></NFe>";

            //substitui </NFe> por <protNFe></protNFe>
            notaXML = notaXML.Substring(0, notaXML.IndexOf(@"</NFe>"));
            // The XML was cut at the first </NFe>, so anything that followed that tag is dropped
            // and the appended block supplies the closing tag.
            notaXML += protNFe;

            Classe.Sessao = _sessaoAmbiente;
            OracleConnection conn2 = Classe.ConexaoBanco();
            var cmd = new OracleCommand();
            OracleTransaction transacao;
            OracleLob lob = null;


            //PRÉ-REQUISITO p/ utilizar o tipo CLOB no Oracle - CRIAR PARÂMETRO
            try
            {
                conn2.Open();
                cmd = conn2.CreateCommand();
                transacao = conn2.BeginTransaction();
                cmd.Transaction = transacao;
                // Same temporary-CLOB step as in btAssinar_Click; the LOB is needed to bind the
                // long XML in the UPDATE.
                cmd.CommandText = "declare xx clob; begin dbms_lob.createtemporary(xx, false, 0); :tempclob := xx; end;";
                cmd.Parameters.Add(new OracleParameter("tempclob", OracleType.Clob)).Direction =
                    ParameterDirection.Output;
                cmd.ExecuteNonQuery();

                //converter do tipo string para Internal Lob Type (data, size)
                byte[] valorBanco = System.Text.Encoding.Unicode.GetBytes(notaXML);
                // The LOB comes from this session. The UPDATE must therefore run on conn2 in the
                // same transaction, which is why the command is reused.
                lob = (OracleLob)cmd.Parameters[0].Value;

                lob.BeginBatch(OracleLobOpenMode.ReadWrite);
                lob.Write(valorBanco, 0, valorBanco.Length);
                lob.EndBatch();
            }
            catch (OracleException ex)
            {
                MessageBox.Show(@"Não foi possível criar parâmetro clob:" + "\n\n" + ex.Message, @"NFe Belvebex",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                cmd.Dispose();
                conn2.Close();
                conn2.Dispose();
                Cursor.Current = Cursors.Default;
                return;
            }

            //Grava dados XML
            try
            {
                cmd.Parameters.Clear();
                cmd.CommandType = CommandType.Text;
                cmd.CommandText =
                    "UPDATE coml_nota " +
                    "SET xml_protocolo_nfe = :clb, xml_nfe = :clb " +
                    "WHERE empresa = :p_empresa " +
                    "  AND filial = :p_filial " +
                    "  AND nota_fiscal = :p_nota_fiscal " +
                    "  AND serie = :p_serie";
                // The same XML, now with protNFe, is written to both xml_protocolo_nfe and
                // xml_nfe.
                cmd.Parameters.Add(new OracleParameter("clb", OracleType.Clob)).Value = lob;
                cmd.Parameters.Add(new OracleParameter("p_empresa", OracleType.Number)).Value = _empresa;
                cmd.Parameters.Add(new OracleParameter("p_filial", OracleType.Number)).Value = _filial;
                cmd.Parameters.Add(new OracleParameter("p_nota_fiscal", OracleType.Number)).Value = Convert.ToInt32(txtNFassinatura.Text);
                cmd.Parameters.Add(new OracleParameter("p_serie", OracleType.VarChar)).Value = txtSerieAssinatura.Text;
                cmd.ExecuteNonQuery();
                // The commit happens only after the UPDATE succeeds; any exception before it leads
                // to the rollback below.
                transacao.Commit();

                MessageBox.Show(@"protNFe criado com Sucesso!", @"NFe Belvebex", 
                    MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            catch
            {
                // Undoes the transaction on any failure, including a number that Convert.ToInt32
                // cannot parse. The message does not include the exception text.
                transacao.Rollback();
                MessageBox.Show(@"Não foi possível criar o protNFe:" + "\n\n", @"NFe Belvebex",
                    MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            finally
            {
                cmd.Dispose();
                transacao.Dispose();
                conn2.Close();
                conn2.Dispose();
                Cursor.Current = Cursors.Default;
            }
        }
        #endregion
        #region btVersaoBib_Click
        /// <summary>
        /// Shows the version string returned by util2G.Versao, together with the icon set credit.
        /// </summary>
        private void btVersaoBib_Click(object sender, EventArgs e)
        {
            MessageBox.Show("NFe_Util:\n" + util2G.Versao() +
                            ".\n\nSilk icon set 1.3:\nhttp://www.famfamfam.com/lab/icons/silk/\nCreative Commons.",
                @"NFe Belvebex",
                MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }
        #endregion

        #region btVerificarCon_Click
        private void btVerificarCon_Click(object sender, EventArgs e)
        {
            string retorno_ConsStatServ = "";
            string xml_ConsStatServ = "";
            string strRetornoEnvioNFE = "";

            // Queries the service status with the form's web service, state, environment,
            // certificate, version, proxy and login settings. The library fills the three ref
            // strings: the return, the response XML and the readable status text.
            util2G.ConsultaStatus2G(_siglaWS, _siglaUF, _tipoAmbiente, _nomeCertificadoEmpresa, ide_verProc,
                ref retorno_ConsStatServ, ref xml_ConsStatServ, ref strRetornoEnvioNFE, _proxy, _usuario, _senha);
            // Only the response XML is re-indented; a value that cannot be parsed becomes an empty
            // string in the message.
            xml_ConsStatServ = IndentarXML(xml_ConsStatServ);
            MessageBox.Show("Status do Serviço de Recepção de NF-e:\n" + strRetornoEnvioNFE +
                            "\n\nXML de resposta do Web Service:\n\n" + xml_ConsStatServ, @"NFe Belvebex",
                MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }
        #endregion

        #region IndentarXML
        /// <summary>
        /// Returns the XML reformatted with indentation, or an empty string after showing the
        /// parser's message when the text is not well-formed XML, including an empty input.
        /// </summary>
        private string IndentarXML(string xml)
        {
            var mStream = new MemoryStream();
            var writer = new XmlTextWriter(mStream, Encoding.Unicode);
            var document = new XmlDocument();
            // With no resolver, loading does not fetch external resources the XML refers to.
            document.XmlResolver = null;
            try
            {
                // Carrega o XML
                document.LoadXml(xml);
                // The document is loaded first, so the writer's Indented setting applies to
                // everything written into it below.
                writer.Formatting = System.Xml.Formatting.Indented;

                // Grava o XML no objeto XmlTextWriter (mStream)
                document.WriteContentTo(writer);
                // Flush pushes the buffered output into mStream before it is read back.
                writer.Flush();
                // The stream is rewound to position 0; otherwise the reader would start at the end
                // and return nothing.
                mStream.Seek(0, SeekOrigin.Begin);

                // Le o conteudo do mStream para retornar o XML identado
                var sr = new StreamReader(mStream);
                // The StreamReader reads the written bytes from the start and returns them as
                // text.
                return sr.ReadToEnd();
            }
            catch (Exception ex)
            {
                // Any load or write error is shown to the user, and the caller gets an empty
                // string rather than an exception.
                MessageBox.Show(ex.Message);
                return string.Empty;
            }

        }
        #endregion
    }
}
