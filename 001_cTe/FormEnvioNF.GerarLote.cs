/*
 * Sends a range of CT-e OS documents one at a time to the web service through CTeUtil.EnviaCTeOS
 * and records each result in the coml_cteos table. The click handler validates the number range,
 * asks for confirmation in the test environment, then reads the documents of the range from a
 * stored-procedure cursor. For each row it gets the XML from enviaLote, adds a row to the summary
 * grid and sends it. An authorized document gets its protocol data, the returned XML and JPEG
 * barcode and QR code images written to its row, each large object through a temporary LOB in its
 * own transaction. The first rejected document gets its receipt, lot number and returned XML
 * stored, is listed in the error form and stops the loop.
 */
using System;
using System.IO;
using System.Data;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using ClasseBelvebex;
using CTe_Util;
using System.Data.OracleClient;
using MessagingToolkit.QRCode.Codec;

namespace QuavoVex
{
    public partial class FormEnvioNF : Form
    {
        #region gera arquivo cte
        /// <summary>
        /// Runs the whole batch on the UI thread. Any return inside the try block still passes
        /// through the outer finally, which releases the cursor command and connection and restores
        /// the mouse cursor. intervaloNotas at the end is reached only when every row has been
        /// processed without an early return.
        /// </summary>
        private void btGerarNFeLote_Click(object sender, EventArgs e)
        {
            // Only the final number is checked for emptiness. Both boxes go through
            // Convert.ToInt32, so text that is not an integer raises FormatException here, before
            // any try block.
            if (txtNFfinal.Text == "")
            {
                MessageBox.Show("Informe o número do Conhecimento Final.", "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    txtNFfinal.Focus();
                return;
            }

            // Example: initial 120 and final 118 stops here. Equal values are allowed and select a
            // single document.
            if (Convert.ToInt32(txtNFfinal.Text) < Convert.ToInt32(txtNFinicial.Text))
            {
                MessageBox.Show("O número do Conhecimento Final não pode ser menor que o número do Conhecimento Inicial.", "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    txtNFfinal.Focus();
                return;
            }

            // _notaFinal limits the final number itself, not the count of documents. With
            // _notaFinal 150, a final of 151 is refused even if the range holds only two
            // documents.
            if (Convert.ToInt32(txtNFfinal.Text) > _notaFinal)
            {
                MessageBox.Show("O intervalo informado excede o número de Conhecimentos permitidos por Lote.", "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    txtNFfinal.Focus();
                return;
            }

            DialogResult resultado;

            // Value 2 is treated as the test environment, as the message states. No is the default
            // button, so pressing Enter cancels the send.
            if (_tipoAmbiente == 2)
            {
                resultado = MessageBox.Show("O cte Belvebex encontra-se em ambiente de TESTES.\nDeseja realizar o envio utilizando essa configuração?",
                                            "cte Belvebex",
                                            MessageBoxButtons.YesNo,
                                            MessageBoxIcon.Question,
                                            MessageBoxDefaultButton.Button2);
                if (resultado == DialogResult.No)
                {
                    return;
                }
            }

            // Resumo prepares _gridResumo before it is placed in the panel. Rows are appended to
            // it inside the loop, one per document that passes enviaLote.
            Resumo();
            painelResumoNFeLote.Controls.Add(_gridResumo);

            // The certificate name is resolved from the current name and the issuer CNPJ here, and
            // again before each document is sent. Only that later lookup is checked for an empty
            // result.
            _nomeCertificadoEmpresa = nomeCertificado(_nomeCertificadoEmpresa, emi_CNPJ);

            string xmlValidado = string.Empty;
            string xmlEnvio = "";
            string xMotivo = string.Empty;
            string reciboRetorno = "";

            bool flagSucesso = false;
            bool flagLote = false;

            int cStatus = 0;

            // A new error form is built on each click and collects rows through dadosGradeResumo.
            // ShowDialog is called at several failure points, so the form can open more than once
            // in one batch.
            _formErroNF = new FormErroNF(this);
            // Passes company, branch, user and session to the error form before montaGradeResumo
            // sets up its grid. The user value has to convert to Int32 or this call throws.
            _formErroNF.paramentros(_empresa, _filial, Convert.ToInt32(_usuarioAmbiente), _sessaoAmbiente);
            _formErroNF.montaGradeResumo();

            Classe.Sessao = _sessaoAmbiente;
            OracleConnection Conexao_retorno = Classe.ConexaoBanco();
            // The stored procedure returns the documents of the number range for this company,
            // branch and series through the cursor parameter. The loop reads the columns
            // Conhecimento, serie and emissao from it.
            OracleCommand Comando_retorno = Classe.ConexaoComando("pkgnfe.nfe_notas_intervalo_cteos");

            Comando_retorno.Connection = Conexao_retorno;
            Comando_retorno.CommandType = System.Data.CommandType.StoredProcedure;

            Comando_retorno.Parameters.Add("p_empresa", OracleType.Number, 3).Value = _empresa;
            Comando_retorno.Parameters.Add("p_filial", OracleType.Number, 3).Value = _filial;
            Comando_retorno.Parameters.Add("p_Conhecimento_inicial", OracleType.Number, 8).Value = Convert.ToInt32(txtNFinicial.Text);
            Comando_retorno.Parameters.Add("p_Conhecimento_final", OracleType.Number, 8).Value = Convert.ToInt32(txtNFfinal.Text);
            Comando_retorno.Parameters.Add("p_serie", OracleType.VarChar, 2).Value = _numeroSerie;
            // The lot parameter is passed as zero, and the output cursor is added last and read
            // through ExecuteReader as the result set.
            Comando_retorno.Parameters.Add("p_lote", OracleType.Number, 10).Value = 0;

            Comando_retorno.Parameters.Add("cur_cte_intervalo", OracleType.Cursor).Direction = System.Data.ParameterDirection.Output;

            int cteNumero = 0; 
            string cteSerie = String.Empty;
            OracleDataReader dr_retorno;
            string dhRecbto = null;
            string protocolo = null;
            string error_desc = null;
            string xml_retorno = null;
            try
            {
                // The wait cursor stays for the whole batch, including while message boxes and the
                // error form are open.
                Cursor.Current = Cursors.WaitCursor;
                Conexao_retorno.Open();

                dr_retorno = Classe.DBReader();
                // The reader stays open on Conexao_retorno for the whole loop. Every database
                // write below opens its own connection instead.
                dr_retorno = Comando_retorno.ExecuteReader();

                while (dr_retorno.Read())
                {
                    cteNumero = Convert.ToInt32(dr_retorno["Conhecimento"].ToString());
                    cteSerie = dr_retorno["serie"].ToString();
                    xmlValidado = string.Empty;
                    // chave_cte and qrcode_img are cleared before each document, so values left
                    // from the previous row are not reused. The barcode and QR code images written
                    // later read these fields.
                    chave_cte = "";
                    qrcode_img = "";
                    
                    // The returned XML becomes xmlEnvio for the web service call only when
                    // _flagErroNota is still false afterwards.
                    xmlValidado = enviaLote(cteNumero);

                    // A raised _flagErroNota skips this document without sending it. The flag is
                    // reset for the next row, flagLote records the failure, and the loop moves on
                    // to the next cursor row.
                    if (_flagErroNota == true)
                    {
                        _flagErroNota = false;
                        flagLote = true;
                    }
                    else
                    {
                        // flagSucesso is set here and checked just below, so the send block runs
                        // for every document that passed enviaLote.
                        flagSucesso = true;
                        
                        xmlEnvio = xmlValidado;

                        // grid resumo
                        _gridResumo.AddItem(cteNumero + "\t" + dr_retorno["emissao"] + "\t" + chave_cte + "\t\t\tN");
                        // The new grid row holds number, emission date, key, two empty cells and
                        // N. Columns 3 and 6 of that last row become unchecked check boxes.
                        _gridResumo.SetCellCheck(_gridResumo.Rows.Count - 1, 3, C1.Win.C1FlexGrid.CheckEnum.Unchecked);
                        _gridResumo.SetCellCheck(_gridResumo.Rows.Count - 1, 6, C1.Win.C1FlexGrid.CheckEnum.Unchecked);
                        // grid resumo

                        if (flagSucesso == true)
                        {
                            _nomeCertificadoEmpresa = nomeCertificado(_nomeCertificadoEmpresa, emi_CNPJ);
                            flagSucesso = false;

                            // An empty certificate name ends the whole click handler, not just
                            // this document. Rows still unread in the cursor are not sent, and
                            // intervaloNotas is not called.
                            if (_nomeCertificadoEmpresa == string.Empty)
                            {
                                MessageBox.Show("Não foi possível realizar o envio do Lote por falta de um Certificado válido!", 
                                                "cte Belvebex",
                                                MessageBoxButtons.OK, 
                                                MessageBoxIcon.Asterisk);

                                return;
                            }

                            // cStatus is reset to 0 before each call, so a status left from the
                            // previous document is not read as this one's result.
                            cStatus = 0;

                            // The XML is sent with the named certificate, proxy settings and
                            // library licence. Results come back through the ref arguments: status
                            // and reason, receipt, the raw returned XML, protocol and receipt
                            // time. The return value is the text stored as xml_proccte when the
                            // status is 100.
                            var cte_ret = CTeUtil.EnviaCTeOS(_siglaWS,
                                                                "4.00",
                                                                _nomeCertificadoEmpresa,
                                                                xmlEnvio,
                                                                ref error_desc,
                                                                ref xMotivo,
                                                                ref cStatus,
                                                                ref reciboRetorno,
                                                                ref xml_retorno,
                                                                ref protocolo,
                                                                ref dhRecbto,
                                                                _proxy,
                                                                _usuario,
                                                                _senha,
                                                                _licenca_bibl_cte
                                                                );


                            // Each document's returned XML overwrites the same fixed local file,
                            // so only the last response remains there. File.Delete does not fail
                            // when the file is absent, but a missing folder throws and ends the
                            // batch through the outer catch.
                            string cpath = "C:\\belvebex\\cte.xml";
                            File.Delete(cpath);
                            FileStream fs = new FileStream(cpath, FileMode.Create);
                            StreamWriter sw = new StreamWriter(fs, System.Text.Encoding.UTF8);
                            sw.Write(xml_retorno);
                            sw.Flush();
                            sw.Close();
                            fs.Close();

                            // Status 100 is the only value handled as authorized: the row is
                            // marked cte_autorizada = 'S' and gets its protocol, XML and images.
                            // Any other status goes to the branch below and then to the block that
                            // stores the rejection and stops the loop.
                            if (cStatus == 100)
                            {
                                //---------------------------------
                                //-- atualiza as infomrações do cte
                                OracleConnection ConexaoCTE = Classe.ConexaoBanco();
                                ConexaoCTE.Open();
                                // Comando_retorno now refers to a command on this new connection.
                                // From here on, the outer finally disposes this command rather
                                // than the stored-procedure one.
                                Comando_retorno = ConexaoCTE.CreateCommand();
                                try
                                {
                                    // Company, branch and number are numeric and concatenated into
                                    // the text, while the series is bound as a parameter. The
                                    // protocol value fills both protocolo and numero_protocolo.
                                    Comando_retorno.CommandText = @"UPDATE coml_cteos "
                                                            + " SET protocolo = :protocolo"
                                                            + ",  numero_protocolo = :numero_protocolo"
                                                            + ",  data_protocolo = :data_protocolo"
                                                            + ",  cte_autorizada = 'S'"
                                                            + "  WHERE empresa = " + _empresa
                                                            + " AND filial =  " + _filial
                                                            + " and Conhecimento = " + cteNumero
                                                            + " and serie = :serie";
                                    // A null protocol or receipt time is stored as DBNull, so the
                                    // update still runs when the service returned none.
                                    Comando_retorno.Parameters.Add("protocolo", OracleType.VarChar).Value = (object)protocolo ?? DBNull.Value;
                                    Comando_retorno.Parameters.Add("numero_protocolo", OracleType.VarChar).Value = (object)protocolo ?? DBNull.Value;
                                    Comando_retorno.Parameters.Add("data_protocolo", OracleType.VarChar).Value = (object)dhRecbto ?? DBNull.Value;
                                    Comando_retorno.Parameters.Add("serie", OracleType.VarChar).Value = cteSerie;
                                    Comando_retorno.ExecuteNonQuery();
                                    Comando_retorno.Parameters.Clear();
                                }
                                catch (Exception)
                                {
                                    // A failure here is only reported. The LOB updates below still
                                    // run for this document.
                                    System.Windows.Forms.MessageBox.Show("Erro ao gravar retorno Conhecimento!");
                                }
                                finally
                                {
                                    Comando_retorno.Dispose();
                                    ConexaoCTE.Close();
                                    ConexaoCTE.Dispose();
                                }

                                // The three large objects go into the row one after another, on
                                // the same connection object. Each is opened, written in its own
                                // transaction and closed again, so a failure partway leaves the
                                // earlier commits in place.
                                try
                                {
                                    Classe.Sessao = _sessaoAmbiente;
                                    OracleConnection oraConnection = Classe.ConexaoBanco();
                                    OracleCommand oraCommand = new OracleCommand();

                                    OracleLob ClobOut_Xml = null;

                                    try
                                    {
                                        oraConnection.Open();
                                        oraCommand = oraConnection.CreateCommand();
                                        // Each LOB and its UPDATE share one transaction, which is
                                        // committed only after the UPDATE succeeds.
                                        OracleTransaction oraTransaction = oraConnection.BeginTransaction();
                                        oraCommand.Transaction = oraTransaction;

                                        // create temporary mode on clob column
                                        oraCommand.CommandText = "declare xx clob; begin dbms_lob.createtemporary(xx, false, 0); :tempclob := xx;   end;";
                                        // The anonymous block creates a temporary CLOB on the
                                        // server and returns it through the output parameter. The
                                        // client fills it with OracleLob.Write and then binds it
                                        // to the UPDATE.
                                        oraCommand.Parameters.Add(new OracleParameter("tempclob", OracleType.Clob)).Direction = ParameterDirection.Output;
                                        oraCommand.ExecuteNonQuery();

                                        // Inserting into clob column using OracleLob
                                        var buffer = System.Text.Encoding.Unicode.GetBytes(cte_ret);

                                        // CLOB data is written as UTF-16 bytes from
                                        // Encoding.Unicode, the form OracleLob takes for character
                                        // LOBs, where the byte count must be even. A null cte_ret
                                        // makes GetBytes throw ArgumentNullException, which the
                                        // outermost catch reports.
                                        ClobOut_Xml = (OracleLob)oraCommand.Parameters[0].Value;
                                        ClobOut_Xml.BeginBatch(OracleLobOpenMode.ReadWrite);
                                        ClobOut_Xml.Write(buffer, 0, buffer.Length);
                                        ClobOut_Xml.EndBatch();

                                        // Clearing removes the output parameter before the UPDATE
                                        // is set up. The filled LOB itself stays referenced in
                                        // ClobOut_Xml and is bound below as the new xml_proccte
                                        // value.
                                        oraCommand.Parameters.Clear();

                                        // update sql for cte clob
                                        oraCommand.CommandType = System.Data.CommandType.Text;

                                        oraCommand.CommandText = @"UPDATE coml_cteos "
                                                              + " SET xml_proccte = :clb"
                                                              + "  WHERE empresa = " + _empresa
                                                              + " AND filial =  " + _filial
                                                              + " AND Conhecimento = " + cteNumero + " And serie = :serie";

                                        oraCommand.Parameters.Add(new OracleParameter("clb", OracleType.Clob)).Value = ClobOut_Xml;
                                        oraCommand.Parameters.Add("serie", OracleType.VarChar).Value = cteSerie;

                                        try
                                        {
                                            oraCommand.ExecuteNonQuery();
                                            oraTransaction.Commit();
                                        }
                                        catch (OracleException ex)
                                        {
                                            // Wrapping in a plain Exception means the catch for
                                            // OracleException further out does not take it. It
                                            // lands in the outermost catch, which shows the
                                            // message, opens the error form and sets flagLote.
                                            throw new Exception("Erro na atualização do procxml no cte ", ex);
                                        }
                                        finally
                                        {
                                            oraCommand.Dispose();
                                            oraTransaction.Dispose();
                                            oraConnection.Close();
                                        }

                                        try
                                        {
                                            // The finally above closed the connection, so it is
                                            // reopened with a fresh command and transaction for
                                            // the barcode BLOB.
                                            oraConnection.Open();
                                            oraCommand = oraConnection.CreateCommand();
                                            oraTransaction = oraConnection.BeginTransaction();
                                            oraCommand.Transaction = oraTransaction;

                                            // create temporary mode on blob column
                                            oraCommand.CommandText = "declare xx clob; yy blob; begin   dbms_lob.createtemporary(yy, false, 0); :tempblob := yy; end;";
                                            // Same temporary-LOB step as for the XML, here
                                            // creating a BLOB whose handle comes back in the
                                            // output parameter.
                                            oraCommand.Parameters.Add(new OracleParameter("tempblob", OracleType.Blob)).Direction = ParameterDirection.Output;

                                            oraCommand.ExecuteNonQuery();
                                        }
                                        catch (OracleException ex)
                                        {
                                            throw new Exception("Erro na atualização da chave no cte ", ex);
                                        }

                                        OracleLob BlobOut = null;
                                        // Only OracleException is wrapped here. An error from
                                        // drawing or saving the image passes up unchanged and also
                                        // reaches the outermost catch.
                                        try
                                        {
                                            MemoryStream pic = new MemoryStream();

                                            // The barcode control encodes chave_cte. Its JPEG
                                            // image is shown in ImgBarra and saved to a memory
                                            // stream, and those bytes fill the BLOB.
                                            codBarraLote.Text = chave_cte;

                                            ImgBarra.Image = codBarraLote.GetImage(ImageFormat.Jpeg);
                                            ImgBarra.Image.Save(pic, ImageFormat.Jpeg);

                                            byte[] pic_arr = pic.ToArray();

                                            // The output parameter still holds the temporary BLOB
                                            // returned by the block above.
                                            BlobOut = (OracleLob)oraCommand.Parameters[0].Value;
                                            BlobOut.BeginBatch(OracleLobOpenMode.ReadWrite);
                                            BlobOut.Write(pic_arr, 0, pic_arr.Length);
                                            BlobOut.EndBatch();
                                        }
                                        catch (OracleException ex)
                                        {
                                            throw new Exception("Erro na atualização da chave no cte ", ex);
                                        }

                                        oraCommand.Parameters.Clear();

                                        // update sql for cte blob image
                                        oraCommand.CommandType = System.Data.CommandType.Text;

                                        // codigo_barras_cte receives the barcode JPEG. The row is
                                        // matched the same way as the other updates: numeric keys
                                        // in the text, series bound.
                                        oraCommand.CommandText = @"UPDATE coml_cteos "
                                                              + " SET codigo_barras_cte = :blb"
                                                              + "  WHERE empresa = " + _empresa
                                                              + " AND filial =  " + _filial
                                                              + " AND Conhecimento = " + cteNumero + " And serie = :serie";

                                        oraCommand.Parameters.Add(new OracleParameter("blb", OracleType.Blob)).Value = BlobOut;
                                        oraCommand.Parameters.Add("serie", OracleType.VarChar).Value = cteSerie;

                                        try
                                        {
                                            oraCommand.ExecuteNonQuery();
                                            oraTransaction.Commit();
                                        }
                                        catch (OracleException ex)
                                        {
                                            throw new Exception("Erro na atualização da chave cte ", ex);
                                        }
                                        finally
                                        {
                                            oraCommand.Dispose();
                                            oraTransaction.Dispose();
                                            oraConnection.Close();
                                        }

                                        //-- imagem qrcode separada do codigo de barras
                                        try
                                        {
                                            // The QR code image takes a third transaction on the
                                            // reopened connection, after the barcode update has
                                            // committed.
                                            oraConnection.Open();
                                            oraCommand = oraConnection.CreateCommand();
                                            oraTransaction = oraConnection.BeginTransaction();
                                            oraCommand.Transaction = oraTransaction;

                                            // create temporary mode on blob column
                                            oraCommand.CommandText = "declare xx clob; yy blob; begin   dbms_lob.createtemporary(yy, false, 0); :tempblob := yy; end;";
                                            oraCommand.Parameters.Add(new OracleParameter("tempblob", OracleType.Blob)).Direction = ParameterDirection.Output;

                                            oraCommand.ExecuteNonQuery();
                                        }
                                        catch (OracleException ex)
                                        {
                                            throw new Exception("Erro na atualização da chave no cte ", ex);
                                        }

                                        // The encoder draws black on white, in byte mode with
                                        // UTF-8 text, six pixels per module and error correction
                                        // level Q. Its content is qrcode_img as it stands after
                                        // enviaLote ran for this row.
                                        QRCodeEncoder encoder = new QRCodeEncoder();
                                        encoder.QRCodeBackgroundColor = System.Drawing.Color.White;
                                        encoder.QRCodeForegroundColor = System.Drawing.Color.Black;
                                        encoder.CharacterSet = "UTF-8";
                                        encoder.QRCodeEncodeMode = QRCodeEncoder.ENCODE_MODE.BYTE;
                                        encoder.QRCodeScale = 6;
                                        encoder.QRCodeVersion = 0;
                                        encoder.QRCodeErrorCorrect = QRCodeEncoder.ERROR_CORRECTION.Q;
                                        System.Drawing.Image imagemQRCode = encoder.Encode(qrcode_img);

                                        BlobOut = null;
                                        try
                                        {
                                            MemoryStream pic_qrcode = new MemoryStream();

                                            // ImgBarra now shows the QR code in place of the
                                            // barcode. The image is saved as JPEG, and those bytes
                                            // fill the BLOB bound to qrcode_img below.
                                            ImgBarra.Image = imagemQRCode;
                                            ImgBarra.Image.Save(pic_qrcode, ImageFormat.Jpeg);

                                            byte[] pic_arr_qrcode = pic_qrcode.ToArray();

                                            BlobOut = (OracleLob)oraCommand.Parameters[0].Value;
                                            BlobOut.BeginBatch(OracleLobOpenMode.ReadWrite);
                                            BlobOut.Write(pic_arr_qrcode, 0, pic_arr_qrcode.Length);
                                            BlobOut.EndBatch();
                                        }
                                        catch (OracleException ex)
                                        {
                                            throw new Exception("Erro na atualização da chave no cte ", ex);
                                        }

                                        oraCommand.Parameters.Clear();

                                        // update sql for cte codigo qrcode
                                        oraCommand.CommandType = System.Data.CommandType.Text;

                                        oraCommand.CommandText = @"UPDATE coml_cteos "
                                                              + " SET qrcode_img = :blb"
                                                              + "  WHERE empresa = " + _empresa
                                                              + " AND filial =  " + _filial
                                                              + " AND Conhecimento = " + cteNumero + " And serie = :serie";

                                        oraCommand.Parameters.Add(new OracleParameter("blb", OracleType.Blob)).Value = BlobOut;
                                        oraCommand.Parameters.Add("serie", OracleType.VarChar).Value = cteSerie;

                                        try
                                        {
                                            oraCommand.ExecuteNonQuery();
                                            oraTransaction.Commit();
                                        }
                                        catch (OracleException ex)
                                        {
                                            throw new Exception("Erro na atualização da chave cte ", ex);
                                        }
                                        finally
                                        {
                                            oraCommand.Dispose();
                                            oraTransaction.Dispose();
                                            oraConnection.Close();
                                        }
                                    }
                                    catch (OracleException ex)
                                    {
                                        // Reached only for an OracleException raised directly in
                                        // this block, such as from Open, BeginTransaction, the
                                        // first ExecuteNonQuery or a LOB write, since the later
                                        // statements are wrapped. It lists the service's receipt
                                        // and reason and leaves flagLote unchanged.
                                        MessageBox.Show(ex.Message + "Não foi possível efetuar a atualização do Conhecimento na base de dados.",
                                            "cte Belvebex",
                                            MessageBoxButtons.OK,
                                            MessageBoxIcon.Asterisk);
                                        _formErroNF.dadosGradeResumo(cteNumero, cteSerie, reciboRetorno, xMotivo, "");
                                        _formErroNF.ShowDialog();
                                    }
                                    finally
                                    {
                                        oraConnection.Close();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Takes the wrapped database errors above, image errors and a
                                    // null cte_ret. It lists the exception text as the reason in
                                    // the error form.
                                    MessageBox.Show(ex.Message + "Não foi possível efetuar a atualização do Conhecimento na base de dados.",
                                        "cte Belvebex",
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Asterisk);
                                    _formErroNF.dadosGradeResumo(cteNumero, cteSerie, "Não foi possível efetuar a atualização do Conhecimento na base de dados.", ex.Message, "");
                                    _formErroNF.ShowDialog();

                                    flagLote = true;
                                }

                                MessageBox.Show("cte: " + cteNumero + " validado com sucesso!",
                                    "Consulta lotes cte",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Asterisk);

                                // flagLote is cleared after each authorized document. Failures
                                // recorded earlier in the batch, such as skipped documents, no
                                // longer show in the check further down.
                                flagLote = false;
                            }
                            else
                            {
                                // Any status other than 100 lists this document's receipt and
                                // reason in the error form. The block below then stores the
                                // rejection.
                                MessageBox.Show("Erro ao validar Conhecimento.",
                                    "cte Belvebex",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Asterisk);

                                _formErroNF.dadosGradeResumo(cteNumero, cteSerie, reciboRetorno, xMotivo, "");
                                _formErroNF.ShowDialog();

                                flagLote = true;
                            }

                            // Runs for the same non-100 status as the branch above. It ends with
                            // return, so the first rejected document stops the batch and the
                            // remaining cursor rows stay unsent.
                            if (cStatus != 100)
                            {
                                flagSucesso = false;

                                //--------------------
                                //-- atualiza situação da nota
                                string sql = (
                                            @"UPDATE coml_cteos " +
                                            " SET recibo = '" + (protocolo ?? "").Replace("'", "''") + "'," +
                                            "  data_recibo = sysdate," +
                                            " cte_autorizada = 'N'," +
                                            " LOTE_NUMERO = " + _idLote + " " +
                                            "WHERE empresa = " + _empresa +
                                            " AND filial = " + _filial +
                                            " AND Conhecimento = " + cteNumero +
                                            " AND serie = '" + cteSerie.Replace("'", "''") +"'"
                                            );


                                // The statement is built as text, with single quotes doubled in
                                // protocol and series. recibo takes the protocol, data_recibo the
                                // server time and LOTE_NUMERO the current _idLote.
                                OracleConnection Conexao_Nota = Classe.ConexaoBanco();

                                // ExecutaDML returns false on failure. The statement text is then
                                // shown, and the handler returns without storing the XML or
                                // showing the error form.
                                bool sucesso = Classe.ExecutaDML(Conexao_Nota, sql);

                                if (!sucesso)
                                {
                                    System.Windows.Forms.MessageBox.Show("Não foi possível realizar a gravação do Lote Nº " + _idLote + " para a Nota Fiscal " + cteNumero + ": " + sql, "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    flagLote = true;
                                    return;
                                }

                                // The raw returned XML goes into xml_assinado through a temporary
                                // CLOB, as on the authorized path. A null xml_retorno makes
                                // Encoding.GetBytes throw ArgumentNullException, which the outer
                                // catch below reports.
                                try
                                {

                                    Classe.Sessao = _sessaoAmbiente;
                                    OracleConnection oraConnection = Classe.ConexaoBanco();
                                    OracleCommand oraCommand = new OracleCommand();

                                    OracleLob ClobOut = null;

                                    try
                                    {
                                        oraConnection.Open();
                                        oraCommand = oraConnection.CreateCommand();
                                        OracleTransaction oraTransaction = oraConnection.BeginTransaction();
                                        oraCommand.Transaction = oraTransaction;

                                        // create temporary mode on clob column
                                        oraCommand.CommandText = "declare xx clob; begin dbms_lob.createtemporary(xx, false, 0); :tempclob := xx;   end;";
                                        oraCommand.Parameters.Add(new OracleParameter("tempclob", OracleType.Clob)).Direction = ParameterDirection.Output;
                                        oraCommand.ExecuteNonQuery();

                                        // Inserting into clob column using OracleLob
                                        var buffer = System.Text.Encoding.Unicode.GetBytes(xml_retorno);

                                        ClobOut = (OracleLob)oraCommand.Parameters[0].Value;
                                        ClobOut.BeginBatch(OracleLobOpenMode.ReadWrite);
                                        ClobOut.Write(buffer, 0, buffer.Length);
                                        ClobOut.EndBatch();

                                        oraCommand.Parameters.Clear();

                                        // update sql for note clob
                                        oraCommand.CommandType = System.Data.CommandType.Text;

                                        oraCommand.CommandText = @"UPDATE coml_cteos "
                                                              + " SET xml_assinado = :clb"
                                                              + "  WHERE empresa = " + _empresa
                                                              + " AND filial =  " + _filial
                                                               + " AND Conhecimento = " + cteNumero + " And serie = :serie";

                                        oraCommand.Parameters.Add(new OracleParameter("clb", OracleType.Clob)).Value = ClobOut;
                                        oraCommand.Parameters.Add("serie", OracleType.VarChar).Value = cteSerie;

                                        try
                                        {
                                            oraCommand.ExecuteNonQuery();
                                            oraTransaction.Commit();
                                        }
                                        catch (OracleException ex)
                                        {
                                            // Wrapped like the other LOB updates, so this error
                                            // bypasses the OracleException catch and lands in the
                                            // outer one.
                                            throw new Exception("Erro na atualização do xml no cte ", ex);
                                        }
                                        finally
                                        {
                                            oraCommand.Dispose();
                                            oraTransaction.Dispose();
                                            oraConnection.Close();
                                        }
                                    }
                                    catch (OracleException ex)
                                    {
                                        // The leading digits in the messages of this path differ
                                        // from one failure point to another, so a message shows
                                        // where it came from.
                                        MessageBox.Show(ex.Message + "3 Não foi possível efetuar a atualização do Conhecimento na base de dados.",
                                            "cte Belvebex",
                                            MessageBoxButtons.OK,
                                            MessageBoxIcon.Asterisk);
                                        _formErroNF.dadosGradeResumo(cteNumero, cteSerie, reciboRetorno, xMotivo, "");
                                        _formErroNF.ShowDialog();
                                    }
                                    finally
                                    {
                                        oraConnection.Close();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    MessageBox.Show(ex.Message + "1 Não foi possível efetuar a atualização do Conhecimento na base de dados.",
                                        "cte Belvebex",
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Asterisk);
                                    _formErroNF.dadosGradeResumo(cteNumero, cteSerie, "Carta Correção NFe: Não foi possível efetuar a atualização do Conhecimento na base de dados.", ex.Message, "");
                                    _formErroNF.ShowDialog();
                                }
                                //------------------------------------

                                MessageBox.Show("2 Não foi possível enviar o Lote de Conhecimentos.\n" +
                                                "Verifique as observações listadas e tente novamente.",
                                                "cte Belvebex",
                                                MessageBoxButtons.OK,
                                                MessageBoxIcon.Warning);

                                // The error form gets this document's receipt and reason again and
                                // is shown before returning. The outer finally still closes the
                                // cursor connection.
                                _formErroNF.dadosGradeResumo(cteNumero, cteSerie, reciboRetorno, xMotivo, "");
                                _formErroNF.ShowDialog();

                                return;
                            }
                            else
                            {
                                // Reached only for status 100. It runs inside the loop, so the
                                // batch success message appears once for each authorized document.
                                if (flagLote == false)
                                {
                                    MessageBox.Show("Lote Enviado com Sucesso.",
                                                    "cte Belvebex",
                                                    MessageBoxButtons.OK,
                                                    MessageBoxIcon.Asterisk);
                                }
                                else
                                {
                                    MessageBox.Show("4 Falha na Validação do lote.\nExistem Conhecimentos com inconsistências.",
                                                    "cte Belvebex",
                                                    MessageBoxButtons.OK,
                                                    MessageBoxIcon.Asterisk);

                                    _formErroNF.ShowDialog();
                                }
                            }
                        }
                    }
                    // Cleared at the end of every row, whether the document was skipped or sent.
                    xmlValidado = string.Empty;
                }
            }
            catch (Exception ex)
            {
                // Any exception not handled inside the loop ends the batch here, for example from
                // the reader, the file write or the web service call. The finally below runs after
                // this return as well.
                Comando_retorno.Dispose();
                Conexao_retorno.Close();
                Conexao_retorno.Dispose();

                MessageBox.Show(ex.Message + "\nNão foi possível buscar Lote de Conhecimentos.",
                                "cte Belvebex",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                return;
            }
            finally
            {
                // Restoring the default cursor here covers every return inside the try, including
                // the ones from the loop.
                Comando_retorno.Dispose();
                Conexao_retorno.Close();
                Conexao_retorno.Dispose();
                Cursor.Current = Cursors.Default;
            }

            // Reached only when the cursor was read to the end without a return, including when
            // the range returned no rows.
            intervaloNotas();
        }
        #endregion gera arquivo cte
    }
}
