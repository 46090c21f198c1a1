/*
 * Holds the button handlers for electronic correction letters (CCe) and number voiding, plus a
 * routine that polls service-invoice batches. The three CCe handlers share one flow. A FormCCe
 * dialog picks the note number and series, and the handler stops unless the dialog sets
 * flagRetornoCanc. It then builds a fresh FormErroNF error grid and reads one row from the stored
 * procedure pkgnfe.nfe_cce. The handlers continue only when that row's situacao is 9, and then
 * print a report, write the stored XML to _pastaNFE, or hand off to the e-mail helpers. The
 * voiding handler reads header data from pkgnfe.nfe_cancto, validates the typed number range and
 * calls util2G.InutilizaNroNF2G. VerificaNFSEgerado queries each pending batch protocol, writes
 * the returned numbers back to coml_nota_servico, and uses the retornonfse field to decide whether
 * to show summary messages.
 */
namespace QuavoVex
{
    public partial class FormEnvioNF : System.Windows.Forms.Form
    {
        #region Métodos

        //OPÇÃO CARTA CORREÇÃO ELETRÔNICA\\
        //IMPRIMIR
        private void c1Button1_Click(object sender, System.EventArgs e)
        {
            // Report definition file name. It is appended to the folder returned by
            // Classe.PathBelvebex() when the report runner's module argument is built.
            string reportePath = "";
            reportePath = "rel0537.rep";

            // The outer try/catch covers the dialog and command setup and shows any exception's
            // raw message. Its finally restores the cursor even when the method returns early.
            try
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

                // The dialog is modal, so execution waits here until the user closes it. A false
                // flagRetornoCanc means nothing was confirmed, and the dialog is disposed before
                // returning.
                FormCCe formC = new FormCCe(this);
                formC.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
                formC.ShowDialog();
                if (formC.flagRetornoCanc == false)
                {
                    formC.Dispose();
                    return;
                }

                // The error grid is created before any database access so that the inner catch can
                // add a row to it and show it.
                _formErroNF = new FormErroNF(this);
                _formErroNF.paramentros(_empresa, _filial, System.Convert.ToInt32(_usuarioAmbiente), _sessaoAmbiente);
                _formErroNF.montaGradeResumo();

                string sequencia_nfe_cce = string.Empty;
                string ano_cce = string.Empty;
                string sequencia_evento = string.Empty;
                string codigo_ibge = string.Empty;
                string serie_cce = string.Empty;
                string modelo_cce = string.Empty;
                string tipo_evento = string.Empty;
                // Serie and notaFiscal are read from the dialog before formC.Dispose() runs at the
                // end of this block.
                string serie = formC.Serie;
                string cnpj_cce = string.Empty;
                string ambiente_cce = string.Empty;
                string versao_cce = string.Empty;
                string cpf_cce = string.Empty;
                string condicao_uso = string.Empty;
                string nota = string.Empty;
                int notaFiscal = formC.notaFiscal;
                string chave = string.Empty;
                string sigla = string.Empty;
                string data_cce = string.Empty;
                int numero_correcao = 0;
                // Gives 2 only when ide_verProc is exactly "2.00". Any other text, for example
                // "1.10" or an empty string, gives 1.
                int versao = ide_verProc != "2.00" ? 1 : 2;
                formC.Dispose();

                // The session is assigned to Classe before the connection and command are obtained
                // from it.
                Classe.Sessao = _sessaoAmbiente;
                System.Data.OracleClient.OracleConnection Connection = Classe.ConexaoBanco();
                // The procedure takes company, branch, note number (Number size 8) and series
                // (VarChar size 2), and returns its data through the ref cursor output
                // cur_nfe_cce. The parameter names must match the procedure's signature.
                System.Data.OracleClient.OracleCommand oraCommCCe = Classe.ConexaoComando("pkgnfe.nfe_cce");
                oraCommCCe.Connection = Connection;
                oraCommCCe.CommandType = System.Data.CommandType.StoredProcedure;
                oraCommCCe.Parameters.Add("p_empresa", System.Data.OracleClient.OracleType.Number, 3).Value = _empresa;
                oraCommCCe.Parameters.Add("p_filial", System.Data.OracleClient.OracleType.Number, 3).Value = _filial;
                oraCommCCe.Parameters.Add("p_nota_fiscal", System.Data.OracleClient.OracleType.Number, 8).Value = notaFiscal;
                oraCommCCe.Parameters.Add("p_serie", System.Data.OracleClient.OracleType.VarChar, 2).Value = serie;
                oraCommCCe.Parameters.Add("cur_nfe_cce", System.Data.OracleClient.OracleType.Cursor).Direction = System.Data.ParameterDirection.Output;

                try
                {
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                    Connection.Open();
                    System.Data.OracleClient.OracleDataReader dbReadercCCe = Classe.DBReader();
                    // The reader obtained from Classe.DBReader() is replaced at once by the result
                    // of executing the procedure.
                    dbReadercCCe = oraCommCCe.ExecuteReader();
                    // Only the first row is read, and the return value of Read is not checked.
                    // When the cursor is empty, the column reads below throw and the inner catch
                    // reports the error.
                    dbReadercCCe.Read();
                    chave = dbReadercCCe["chave_nfe"].ToString();
                    string descricaoCCe = dbReadercCCe["descricao"].ToString();
                    data_cce = dbReadercCCe["data_cce"].ToString();
                    // Convert.ToInt32 on the string form of the column throws FormatException for
                    // a DB null, because the null becomes "". That also lands in the inner catch.
                    numero_correcao = System.Convert.ToInt32(dbReadercCCe["numero_correcao"].ToString());
                    nota = dbReadercCCe["NOTA_FISCAL"].ToString();
                    int nfStatus = System.Convert.ToInt32(dbReadercCCe["situacao"].ToString());
                    string cnpj_Destinatario = dbReadercCCe["CNPJ"].ToString();

                    // Any situacao other than 9 stops here. The return inside the try still runs
                    // the finally, which closes the connection.
                    if (nfStatus != 9)
                    {
                        System.Windows.Forms.MessageBox.Show("Esta carta de correção não esta autorizada, não pode ser impressa.", "NFe Belvebex", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                        return;
                    }

                    // Builds the runner command line by splicing values into quoted arguments. For
                    // example, company 1, branch 2, note "123", correction 1 and series "1" give
                    // "... p_empresa=1 p_filial=2 ... p_nota_fiscal='123' P_carta_correcao='1'
                    // p_serie='1' PARAMFORM='NO' ".
                    string exe = @"rwrun60.exe";
                    string argumentos = @" module='" + Classe.PathBelvebex() + reportePath + @"' USERID='" + _StringConexao + @"'  p_empresa=" + _empresa + " p_filial=" + _filial + " p_login=" + _usuarioAmbiente + " p_nota_fiscal='" + nota + "' P_carta_correcao='" + numero_correcao + "' p_serie='" + serie + "'";
                    argumentos = argumentos + " PARAMFORM='NO' ";
                    // Process.Start does not wait for the report to finish. The method returns
                    // right after the launch, and the finally closes the connection.
                    System.Diagnostics.Process.Start(exe, argumentos);
                }
                catch (System.Exception erroLeitura)
                {
                    // On a read failure, the handler shows a message box and then adds a row to
                    // the error grid with the note number and series chosen in the dialog. The
                    // grid is shown modally, and the finally below still runs after the return.
                    oraCommCCe.Dispose();
                    Connection.Close();
                    Connection.Dispose();
                    System.Windows.Forms.MessageBox.Show("Não foi possível Recuperar os dados da nota para impressão da carta de correção. ", "NFe Belvebex", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    _formErroNF.dadosGradeResumo(notaFiscal, serie, "Carta de correção: Não foi possivel Fazer a leitura da informações da carta de correção.", erroLeitura.Message, string.Empty);
                    _formErroNF.ShowDialog();
                    return;
                }
                finally
                {
                    // Runs on every exit from the inner try, including the early return for a
                    // non-9 situation and the return from the catch.
                    oraCommCCe.Dispose();
                    Connection.Close();
                    Connection.Dispose();
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                }
            }
            catch (System.Exception erro)
            {
                // Any failure outside the inner try, such as building the dialog or the command,
                // is shown with the exception's own message.
                System.Windows.Forms.MessageBox.Show(erro.Message, "ERRO: ", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
            finally
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            }
        }

        //OBTER XML
        private void btnxmlCCe_Click(object sender, System.EventArgs e)
        {
            // Same dialog gate as the print handler. Only a confirmed dialog continues to the
            // database read.
            FormCCe formCancNfe = new FormCCe(this);
            formCancNfe.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            formCancNfe.ShowDialog();
            if (formCancNfe.flagRetornoCanc == false)
            {
                formCancNfe.Dispose();
                return;
            }

            _formErroNF = new FormErroNF(this);
            _formErroNF.paramentros(_empresa, _filial, System.Convert.ToInt32(_usuarioAmbiente), _sessaoAmbiente);
            _formErroNF.montaGradeResumo();

            string sequencia_nfe_cce = string.Empty;
            string ano_cce = string.Empty;
            string sequencia_evento = string.Empty;
            string codigo_ibge = string.Empty;
            string serie_cce = string.Empty;
            string modelo_cce = string.Empty;
            string tipo_evento = string.Empty;
            string serie = formCancNfe.Serie;
            string cnpj_cce = string.Empty;
            string ambiente_cce = string.Empty;
            string versao_cce = string.Empty;
            string cpf_cce = string.Empty;
            string condicao_uso = string.Empty;
            string nota = string.Empty;
            int notaFiscal = formCancNfe.notaFiscal;
            string chave = string.Empty;
            string sigla = string.Empty;
            // Gives 2 only when ide_verProc is exactly "2.00", otherwise 1.
            int versao = ide_verProc != "2.00" ? 1 : 2;

            formCancNfe.Dispose();

            // Same procedure call and parameters as the print handler, so all three CCe actions
            // see the same row for a given note and series.
            Classe.Sessao = _sessaoAmbiente;
            System.Data.OracleClient.OracleConnection Connection = Classe.ConexaoBanco();
            System.Data.OracleClient.OracleCommand oraCommCCe = Classe.ConexaoComando("pkgnfe.nfe_cce");
            oraCommCCe.Connection = Connection;
            oraCommCCe.CommandType = System.Data.CommandType.StoredProcedure;
            oraCommCCe.Parameters.Add("p_empresa", System.Data.OracleClient.OracleType.Number, 3).Value = _empresa;
            oraCommCCe.Parameters.Add("p_filial", System.Data.OracleClient.OracleType.Number, 3).Value = _filial;
            oraCommCCe.Parameters.Add("p_nota_fiscal", System.Data.OracleClient.OracleType.Number, 8).Value = notaFiscal;
            oraCommCCe.Parameters.Add("p_serie", System.Data.OracleClient.OracleType.VarChar, 2).Value = serie;
            oraCommCCe.Parameters.Add("cur_nfe_cce", System.Data.OracleClient.OracleType.Cursor).Direction = System.Data.ParameterDirection.Output;

            try
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                Connection.Open();
                System.Data.OracleClient.OracleDataReader dbReadercCCe = Classe.DBReader();
                dbReadercCCe = oraCommCCe.ExecuteReader();
                // First row only. An empty cursor makes the column reads throw into the catch
                // below.
                dbReadercCCe.Read();
                chave = dbReadercCCe["chave_nfe"].ToString();
                string descricaoCCe = dbReadercCCe["descricao"].ToString();

                System.DateTime data = System.DateTime.Now;
                data.ToString("yyyy/MM/dd HH:mm:ss");

                // Throws FormatException when the column is null, and the catch then reports the
                // failure.
                int numero_correcao = System.Convert.ToInt32(dbReadercCCe["numero_correcao"].ToString());
                nota = dbReadercCCe["NOTA_FISCAL"].ToString();
                int nfStatus = System.Convert.ToInt32(dbReadercCCe["situacao"].ToString());
                string cnpj_Destinatario = dbReadercCCe["CNPJ"].ToString();

                // Only situacao 9 lets the XML be written. The finally still closes the connection
                // after this return.
                if (nfStatus != 9)
                {
                    System.Windows.Forms.MessageBox.Show("Esta nota não está com situação normal, não pode ser gravado XML da CCe.", "NFe Belvebex", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    return;
                }

                // The trailing backslash makes the existence check and CreateDirectory target the
                // folder itself. Any failure to create it shows a warning and stops.
                string diretorio_xml = _pastaNFE + @"\";
                try
                {
                    if (!System.IO.Directory.Exists(diretorio_xml))
                        System.IO.Directory.CreateDirectory(diretorio_xml);
                }
                catch
                {
                    System.Windows.Forms.MessageBox.Show("Não foi possível criar a pasta: " + _pastaNFE + ".\nFavor criar manualmente.", "NFe Belvebex", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }

                int serieNumero;
                int notaNumero;
                string xml_cce = string.Empty;
                // Both the series and the note number must parse as int. Otherwise no query runs,
                // xml_cce stays empty and the check below returns.
                if (int.TryParse(serie, out serieNumero) && int.TryParse(nota, out notaNumero))
                {
                    // Picks XML_CCE from the row with the highest numero_correcao for the same
                    // company, branch, series and note (nvl gives 0 when no row exists). That row
                    // must also have situacao 9. For example, with corrections 1, 2 and 3 only row
                    // 3 is considered, and if its situacao is not 9 the result is empty.
                    xml_cce = Classe.DBRetornaValor(@"select XML_CCE from fisc_carta_correcao_eletronica n  where n.empresa = " + _empresa + " and n.filial = " + _filial + " and n.nota_fiscal = " + notaNumero + " and n.situacao = 9 and n.serie = " + serieNumero + " and n.numero_correcao = (select nvl(max(numero_correcao),0) from fisc_carta_correcao_eletronica o where o.empresa  = n.empresa and o.filial   = n.filial and o.serie    = n.serie and o.nota_fiscal = n.nota_fiscal)");
                }
                // An empty result ends the method without any message to the user.
                if (xml_cce.Length < 1)
                {
                    diretorio_xml = "";
                    return;
                }

                // The file name is appended directly to _pastaNFE. For example, _pastaNFE
                // "D:\NFE\", note "123" and series "1" give "D:\NFE\123_1-CCe.xml".
                diretorio_xml = _pastaNFE + nota + @"_" + serie + @"-CCe.xml";
                // FileMode.Create overwrites an existing file of the same name. Encoding.UTF8
                // makes the writer emit a byte-order mark before the XML text.
                System.IO.FileStream fs_xml = new System.IO.FileStream(diretorio_xml, System.IO.FileMode.Create);
                System.IO.StreamWriter sw_xml = new System.IO.StreamWriter(fs_xml, System.Text.Encoding.UTF8);
                sw_xml.Write(xml_cce);
                sw_xml.Flush();
                // Closing the writer flushes it and also closes the underlying FileStream, so the
                // later fs_xml.Close() finds it already closed.
                sw_xml.Close();
                fs_xml.Close();

                // The message shows the full file path, not just the folder.
                System.Windows.Forms.MessageBox.Show("XML gravado com sucesso. Na pasta: " + diretorio_xml);
            }
            catch (System.Exception erro)
            {
                oraCommCCe.Dispose();
                Connection.Close();
                Connection.Dispose();
                System.Windows.Forms.MessageBox.Show("Não foi possível Recuperar os dados da nota para gravar XML da carta de correção. ", "NFe Belvebex", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                _formErroNF.dadosGradeResumo(notaFiscal, serie, "Carta de correção: Não foi possivel Fazer a leitura da informações da carta de correção.", erro.Message, string.Empty);
                _formErroNF.ShowDialog();
                return;
            }
            finally
            {
                oraCommCCe.Dispose();
                Connection.Close();
                Connection.Dispose();
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            }
        }

        //ENVIAR EMAIL
        private void btnemailCCe_Click(object sender, System.EventArgs e)
        {
            // Same dialog gate as the other CCe handlers.
            FormCCe formCancNfe = new FormCCe(this);
            formCancNfe.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            formCancNfe.ShowDialog();
            if (formCancNfe.flagRetornoCanc == false)
            {
                formCancNfe.Dispose();
                return;
            }

            _formErroNF = new FormErroNF(this);
            _formErroNF.paramentros(_empresa, _filial, System.Convert.ToInt32(_usuarioAmbiente), _sessaoAmbiente);
            _formErroNF.montaGradeResumo();

            string sequencia_nfe_cce = string.Empty;
            string ano_cce = string.Empty;
            string sequencia_evento = string.Empty;
            string codigo_ibge = string.Empty;
            string serie_cce = string.Empty;
            string modelo_cce = string.Empty;
            string tipo_evento = string.Empty;
            string serie = formCancNfe.Serie;
            string cnpj_cce = string.Empty;
            string ambiente_cce = string.Empty;
            string versao_cce = string.Empty;
            string cpf_cce = string.Empty;
            string condicao_uso = string.Empty;
            string nota = string.Empty;
            int notaFiscal = formCancNfe.notaFiscal;
            string chave = string.Empty;
            string sigla = string.Empty;
            // Gives 2 only when ide_verProc is exactly "2.00", otherwise 1.
            int versao = ide_verProc != "2.00" ? 1 : 2;
            formCancNfe.Dispose();

            // Same pkgnfe.nfe_cce call as the print and XML handlers.
            Classe.Sessao = _sessaoAmbiente;
            System.Data.OracleClient.OracleConnection Connection = Classe.ConexaoBanco();
            System.Data.OracleClient.OracleCommand oraCommCCe = Classe.ConexaoComando("pkgnfe.nfe_cce");
            oraCommCCe.Connection = Connection;
            oraCommCCe.CommandType = System.Data.CommandType.StoredProcedure;
            oraCommCCe.Parameters.Add("p_empresa", System.Data.OracleClient.OracleType.Number, 3).Value = _empresa;
            oraCommCCe.Parameters.Add("p_filial", System.Data.OracleClient.OracleType.Number, 3).Value = _filial;
            oraCommCCe.Parameters.Add("p_nota_fiscal", System.Data.OracleClient.OracleType.Number, 8).Value = notaFiscal;
            oraCommCCe.Parameters.Add("p_serie", System.Data.OracleClient.OracleType.VarChar, 2).Value = serie;
            oraCommCCe.Parameters.Add("cur_nfe_cce", System.Data.OracleClient.OracleType.Cursor).Direction = System.Data.ParameterDirection.Output;

            try
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                Connection.Open();
                System.Data.OracleClient.OracleDataReader dbReadercCCe = Classe.DBReader();
                dbReadercCCe = oraCommCCe.ExecuteReader();
                // First row only. Missing or null columns throw into the catch below.
                dbReadercCCe.Read();
                chave = dbReadercCCe["chave_nfe"].ToString();
                string descricaoCCe = dbReadercCCe["descricao"].ToString();

                System.DateTime data = System.DateTime.Now;
                data.ToString("yyyy/MM/dd HH:mm:ss");

                int numero_correcao = System.Convert.ToInt32(dbReadercCCe["numero_correcao"].ToString());
                nota = dbReadercCCe["NOTA_FISCAL"].ToString();
                int nfStatus = System.Convert.ToInt32(dbReadercCCe["situacao"].ToString());
                string cnpj_Destinatario = dbReadercCCe["CNPJ"].ToString();

                // Only situacao 9 allows the e-mail. The finally still closes the connection after
                // this return.
                if (nfStatus != 9)
                {
                    System.Windows.Forms.MessageBox.Show("Esta nota não está com situação normal, não pode ser enviado E-mail da carta de correção.", "NFe Belvebex", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    return;
                }

                // Ensures the folder exists before geraXmlCCe receives it as its target directory.
                string diretorio_xml = _pastaNFE + @"\";
                try
                {
                    if (!System.IO.Directory.Exists(diretorio_xml))
                        System.IO.Directory.CreateDirectory(diretorio_xml);
                }
                catch
                {
                    System.Windows.Forms.MessageBox.Show("Não foi possível criar a pasta: " + _pastaNFE + ".\nFavor criar manualmente.", "NFe Belvebex", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }

                // A new MailMessage replaces whatever message the email field held from an earlier
                // click.
                email = new System.Net.Mail.MailMessage();
                // The checks run in order: sender data, then recipient data for this note and
                // series, then XML generation into the folder. Each failure shows its own numbered
                // message (1.2, 1.1, 1.0) and stops. The success message appears only after all
                // three return true.
                if (dadosRemetenteEmail())
                {
                    if (dadosDestinatarioEmail(nota, serie))
                    {
                        if (!geraXmlCCe(nota, serie, diretorio_xml))
                        {
                            System.Windows.Forms.MessageBox.Show("1.0 Erro ao enviar XML da carta de correção (XML).", "NFe Belvebex", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                            return;
                        }

                        System.Windows.Forms.MessageBox.Show("E-mail da carta de correção enviado com sucesso!.", "NFe Belvebex", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    }
                    else
                    {
                        System.Windows.Forms.MessageBox.Show("1.1 Erro ao enviar XML da carta de correção (E-mail destinatario inválido).", "NFe Belvebex", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                        return;
                    }
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show("1.2 Erro ao enviar XML da carta de correção (E-mail remetente inválido).", "NFe Belvebex", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    return;
                }
            }
            catch (System.Exception erro)
            {
                oraCommCCe.Dispose();
                Connection.Close();
                Connection.Dispose();
                System.Windows.Forms.MessageBox.Show("Não foi possível Recuperar os dados da nota para envio da carta de correção. ", "NFe Belvebex", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                _formErroNF.dadosGradeResumo(notaFiscal, serie, "Carta de correção: Não foi possivel Fazer a leitura da informações da carta de correção.", erro.Message, string.Empty);
                _formErroNF.ShowDialog();
                return;
            }
            finally
            {
                oraCommCCe.Dispose();
                Connection.Close();
                Connection.Dispose();
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            }
        }

        //INUTILIZAR
        private void btInativar_Click(object sender, System.EventArgs e)
        {
            string resultMsg = string.Empty;
            string motivo_inativar = "";
            string Retorno = "";
            int statusRet = 0;
            string protocolo_retorno = string.Empty;
            string data_retorno = string.Empty;
            string retorno_consulta_protocolo = string.Empty;
            string versao_retorno = string.Empty;
            string cnpj_Remetente = string.Empty;
            string modelo_dest = string.Empty;
            // Series typed in the voiding panel. It is used both for the lookup and for the web
            // service call.
            string serie_inativa = this.tbInativaSerie.Text;
            string serie = string.Empty;
            string ano = string.Empty;
            string cnpj_emitente = string.Empty;
            string cnpj_destinatario = string.Empty;
            string cod_mun_ibge = string.Empty;
            string modelo_nfe = string.Empty;
            string nota_inicial = this.tbInativaIni.Text;
            string nota_final = string.Empty;
            int numero_inicial, numero_final;
            // The lookup note number is one less than the typed initial number, or -1 when the
            // text does not parse. For example, "150" gives 149 and "" gives -1.
            int nota_nova = (int.TryParse(nota_inicial, out numero_inicial) ? numero_inicial : 0) - 1;
            string versao = string.Empty;
            string mensagem_resultado = string.Empty;

            // Version text sent to the voiding service: "1.07" unless ide_verProc is exactly
            // "2.00", in which case "2.00" is sent.
            if (ide_verProc != "2.00")
            {
                versao = "1.07";
            }
            else
            {
                versao = ide_verProc;
            }

            Classe.Sessao = _sessaoAmbiente;
            System.Data.OracleClient.OracleConnection Connection = Classe.ConexaoBanco();
            // pkgnfe.nfe_cancto receives the company, branch, the note just before the range, and
            // the series. Only header fields are taken from its cursor: IBGE code, year, CNPJ and
            // model.
            System.Data.OracleClient.OracleCommand oraCommDest = Classe.ConexaoComando("pkgnfe.nfe_cancto");
            oraCommDest.Connection = Connection;
            oraCommDest.CommandType = System.Data.CommandType.StoredProcedure;
            oraCommDest.Parameters.Add("p_empresa", System.Data.OracleClient.OracleType.Number, 3).Value = _empresa;
            oraCommDest.Parameters.Add("p_filial", System.Data.OracleClient.OracleType.Number, 3).Value = _filial;

            oraCommDest.Parameters.Add("p_nota_fiscal", System.Data.OracleClient.OracleType.Number, 8).Value = nota_nova;
            oraCommDest.Parameters.Add("p_serie", System.Data.OracleClient.OracleType.VarChar, 2).Value = serie_inativa;
            oraCommDest.Parameters.Add("cur_nfe_cancto", System.Data.OracleClient.OracleType.Cursor).Direction = System.Data.ParameterDirection.Output;

            try
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                Connection.Open();
                System.Data.OracleClient.OracleDataReader dbReaderDestCanc = Classe.DBReader();
                dbReaderDestCanc = oraCommDest.ExecuteReader();
                // Only the first row is read. An empty cursor makes the column reads throw into
                // the catch.
                dbReaderDestCanc.Read();

                // Overwrites the shared _motivoCancelamento field with a fixed justification text,
                // which is passed as the voiding reason below. The field keeps this value after
                // the method returns.
                _motivoCancelamento = "ERRO DE DIGITACAO DA SEQUENCIA DAS NOTAS NO SISTEMA";
                cod_mun_ibge = dbReaderDestCanc["CODIGO_IBGE"].ToString();
                ano = dbReaderDestCanc["ano_canc"].ToString();
                cnpj_emitente = dbReaderDestCanc["CNPJ"].ToString();
                modelo_nfe = dbReaderDestCanc["MODELO_NFE"].ToString();
                // The range is re-read from the text boxes here. The validation below works on
                // these strings.
                nota_inicial = this.tbInativaIni.Text;
                nota_final = this.tbInativaFin.Text;
            }
            catch (System.Exception erro)
            {
                // This catch shows a message, adds a row to the _formErroNF grid for note
                // nota_nova and the typed series, and shows the grid.
                oraCommDest.Dispose();
                Connection.Close();
                Connection.Dispose();
                System.Windows.Forms.MessageBox.Show("Não foi possível Recuperar os dados da nota para efetuar o cancelamento. ", "NFe Belvebex", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                _formErroNF.dadosGradeResumo(nota_nova, serie_inativa, "Cancelando/Inutilizando: Não foi possivel Fazer a leitura da informações de cancelamento.", erro.Message, string.Empty);
                _formErroNF.ShowDialog();
                return;
            }
            finally
            {
                oraCommDest.Dispose();
                Connection.Close();
                Connection.Dispose();
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            }

            // Validation happens only after the database lookup. The initial number must parse and
            // be above zero.
            if (!int.TryParse(nota_inicial, out numero_inicial) || numero_inicial <= 0)
            {
                System.Windows.Forms.MessageBox.Show("Informe um numero inicial para inutilização!", "NFe Belvebex", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            // The final number must parse and be at least the initial one. For example, 10..12
            // passes and 12..10 is rejected with the final-number message.
            if (!int.TryParse(nota_final, out numero_final) || numero_inicial > numero_final)
            {
                 System.Windows.Forms.MessageBox.Show("Informe um numero final para inutilização!", "NFe Belvebex", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            // Resolves the certificate from the current name and the emitter's CNPJ. An empty
            // result stops before any service call.
            _nomeCertificadoEmpresa = nomeCertificado(_nomeCertificadoEmpresa, cnpj_emitente);
            if (_nomeCertificadoEmpresa == string.Empty)
            {
                System.Windows.Forms.MessageBox.Show("Não foi possível realizar o envio do Lote por falta de um Certificado válido!", "NFe Belvebex", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            if (System.Convert.ToInt32(nota_inicial) > 0)
            {
                // The range goes out as the text box strings, not the parsed ints. int.TryParse
                // accepts surrounding spaces, so text such as " 10" is passed with its spaces
                // intact. The ref arguments carry the service's results back.
                util2G.InutilizaNroNF2G(
                     _siglaWS
                    , _tipoAmbiente
                    , _nomeCertificadoEmpresa
                    , versao
                    , ref resultMsg
                    , ref Retorno
                    , ref statusRet
                    , ref mensagem_resultado
                    , cod_mun_ibge
                    , ano
                    , cnpj_emitente
                    , modelo_nfe
                    , serie_inativa
                    , nota_inicial
                    , nota_final
                    , _motivoCancelamento
                    , ref protocolo_retorno
                    , ref data_retorno
                    , _proxy
                    , _usuario
                    , _senha
                    , _licenca_biblioteca
                );

                // Only statusRet 102 counts as success. Both branches append mensagem_resultado
                // and Retorno to the message.
                if (statusRet == 102)
                {
                    System.Windows.Forms.MessageBox.Show("Faixa de notas inutilizadas com sucesso!" + mensagem_resultado  + "\n\n" + Retorno, "NFe Belvebex", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show("Não foi possível efetuar a Inutilização.\nVerifique as inconsistencias listadas." + mensagem_resultado + "\n\n" + Retorno, "NFe Belvebex", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                }
                return;
            }
            System.Windows.Forms.MessageBox.Show("Informe um numero inicial para inutilização!", "NFe Belvebex", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        }

        /// <summary>
        /// Scans service invoices with a protocol but no NFS-e number, issued after a fixed cut-off
        /// literal. For each protocol it asks NFServicoUtil.ConsultaLoteRPS for the batch result.
        /// When the status is 5000, it parses the returned XML and writes each NFS-e number,
        /// verification code and issue date onto the matching coml_nota_servico row, collecting RPS
        /// and NFS-e numbers into comma lists for the summary. The summary and completion messages
        /// appear only when retornonfse is 2, and the field is set to 1 at the end.
        /// </summary>
        private void VerificaNFSEgerado()
        {
            int statusProcessamento = 0;
            string resultMsg = "";
            // The same situation value "1" is sent with every batch query.
            string situacao = "1"; //1 - Não Processado; 2 - Processado com Advertência; 3 - Não Processados por Erro; 4 - Processado com Sucesso
            string protocoloLote = "";
            string retornoAdicional = "";
            string retornoNFSEConsultaLote = "";
            string resultConsultaLote = "";
            string nfse_numero="0";
            string nfse_verificacao="0";
            string nfse_data_emissao="0";
            string rps_numero="0";
                string rps_nfse = "";
                string nfse_rps = "";

            // Only the exact value "S" for item 922 widens the update below so that it also
            // matches nota_mista.
            string sqlCmd = "select valor from sist_parametro_item where empresa = " + _empresa + " and filial = " + _filial + " and campo = 922";
            string valorParametro = Classe.DBRetornaValor(sqlCmd);

            string strSql = "";
            // Selects only rows whose nfse_numero is still null, so rows already filled by an
            // earlier run are not queried again.
            strSql = " select protocolo from coml_nota_servico  WHERE empresa = " + _empresa + " AND filial =  " + _filial + " AND nfse_numero is null and emissao > '31/12/2012'";

            System.Data.OracleClient.OracleConnection Connection = Classe.ConexaoBanco();
            System.Data.OracleClient.OracleCommand oraCommTotal = Classe.ConexaoComando(strSql);
            oraCommTotal.Connection = Connection;
            oraCommTotal.CommandType = System.Data.CommandType.Text;

            try
            {
                Connection.Open();
                System.Data.OracleClient.OracleDataReader dbReader = Classe.DBReader();
                dbReader = oraCommTotal.ExecuteReader();
                // One web service call per pending protocol. A single exception anywhere in the
                // loop ends the whole scan through the outer catch.
                while (dbReader.Read())
                {
                    protocoloLote = dbReader["protocolo"].ToString();
                    resultConsultaLote = NFServicoUtil.ConsultaLoteRPS(_codigoMunicipioIBGE
                                                                     , _nomeCertificadoEmpresa
                                                                     , _tipoAmbienteServicos
                                                                     , situacao
                                                                     , ref resultMsg
                                                                     , ref statusProcessamento
                                                                     , ref retornoAdicional
                                                                     , _CNPJEmpresaPrestadora
                                                                     , _inscricaoMunicipal
                                                                     , protocoloLote
                                                                     , ref retornoNFSEConsultaLote
                                                                     , _proxy //string proxy
                                                                     , _usuario
                                                                     , _senha
                                                                     , _licenca_bibl_servico);

                    // Any status other than 5000 skips parsing for this protocol. The variables
                    // are still reset below.
                    if (statusProcessamento == 5000)
                    {
                        // The response is written to a fixed file and then loaded from it, so each
                        // protocol overwrites the previous file's content.
                        System.IO.File.WriteAllText(@"C:\Belvebex\nfse.xml",resultConsultaLote);
                        System.Xml.XmlDocument RetornoXML = new System.Xml.XmlDocument();
                        RetornoXML.Load(@"C:\Belvebex\nfse.xml");

                        // The number of ComplNfse elements drives the loop. Index i is applied to
                        // the InfNfse and IdentificacaoRps lists, so the i-th element of each is
                        // treated as one record.
                        System.Xml.XmlNodeList elemList = RetornoXML.GetElementsByTagName("ComplNfse");

                        for (int i = 0; i < elemList.Count; i++)
                        {
                            System.Xml.XmlNodeList elemListInfNfse = RetornoXML.GetElementsByTagName("InfNfse");
                            // The element indexer returns the first child named Numero. A missing
                            // child yields null, and reading InnerText then throws into the outer
                            // catch.
                            nfse_numero = elemListInfNfse[i]["Numero"].InnerText;
                            nfse_verificacao = elemListInfNfse[i]["CodigoVerificacao"].InnerText;
                            nfse_data_emissao = elemListInfNfse[i]["DataEmissao"].InnerText;

                            System.Xml.XmlNodeList elemListRps = RetornoXML.GetElementsByTagName("IdentificacaoRps");
                            rps_numero = elemListRps[i]["Numero"].InnerText;
                            string rps_serie = elemListRps[i]["Serie"].InnerText;

                            // A separate connection is opened for each NFS-e. The using block ends
                            // with the connection disposed even when the update fails.
                            System.Data.OracleClient.OracleConnection oraConnection = Classe.ConexaoBanco();
                            oraConnection.Open();
                            System.Data.OracleClient.OracleCommand oraCommandInserirNfse = oraConnection.CreateCommand();

                            using (oraConnection)
                            {
                                try
                                {
                                    // The update fills in the numbers only where nfse_numero is
                                    // still null, matching nota_servico to the RPS number. The
                                    // returned values are bound as parameters, while company and
                                    // branch are concatenated into the text.
                                    oraCommandInserirNfse.CommandText = "UPDATE coml_nota_servico  SET nfse_numero = :p_nfse,  nfse_verificacao = :p_verificacao,  nfse_data_emissao = :p_dataemissao,  nota_validada = 'S'  WHERE empresa = " + _empresa + " AND filial =  " + _filial + " AND (nota_servico = :p_rps) and nfse_numero is null";
                                    if (valorParametro=="S"){
                                        // With the parameter set to "S", an RPS number matching
                                        // either nota_mista or nota_servico is updated.
                                        oraCommandInserirNfse.CommandText = "UPDATE coml_nota_servico  SET nfse_numero = :p_nfse,  nfse_verificacao = :p_verificacao,  nfse_data_emissao = :p_dataemissao,  nota_validada = 'S'  WHERE empresa = " + _empresa + " AND filial =  " + _filial + " AND (nota_mista = :p_rps or nota_servico = :p_rps) and nfse_numero is null";
                                    }
                                    oraCommandInserirNfse.Parameters.Add(":p_nfse", System.Data.OracleClient.OracleType.VarChar).Value = nfse_numero;
                                    oraCommandInserirNfse.Parameters.Add(":p_verificacao", System.Data.OracleClient.OracleType.VarChar).Value = nfse_verificacao;
                                    oraCommandInserirNfse.Parameters.Add(":p_dataemissao", System.Data.OracleClient.OracleType.VarChar).Value = nfse_data_emissao;
                                    oraCommandInserirNfse.Parameters.Add(":p_rps", System.Data.OracleClient.OracleType.VarChar).Value = rps_numero;
                                    oraCommandInserirNfse.ExecuteNonQuery();
                                    // Clearing the parameters leaves the command empty, although
                                    // it is disposed in the finally anyway.
                                    oraCommandInserirNfse.Parameters.Clear();
                                }
                                catch (System.Exception)
                                {
                                    // A failed update shows a message and skips the list-building
                                    // below for this entry. The finally still disposes the command
                                    // and connection.
                                    System.Windows.Forms.MessageBox.Show("Erro ao gravar numero da NFSE gerado!");
                                    continue;
                                }
                                finally
                                {
                                    oraCommandInserirNfse.Dispose();
                                    oraConnection.Close();
                                    oraConnection.Dispose();
                                }
                            }

                            // Builds the NFS-e list for the summary. For example, "101" and then
                            // "102" give "101,102".
                            if (nfse_numero.Length > 0)
                            {
                                if (nfse_rps.Length > 0)
                                {
                                    nfse_rps = nfse_rps + "," + nfse_numero;
                                }
                                else
                                {
                                    nfse_rps = nfse_numero;
                                }
                            }
                            // The RPS list grows on every successful update, whether or not an
                            // NFS-e number was appended.
                            if (rps_nfse.Length > 0)
                            {
                                rps_nfse = rps_nfse + "," + rps_numero;
                            }
                            else
                            {
                                rps_nfse = rps_numero;
                            }
                            
                        }
                    }
                    // Resets the per-protocol values to "0" before the next row is read.
                    nfse_numero = "0";
                    nfse_verificacao = "0";
                    nfse_data_emissao = "0";
                    rps_numero = "0";
                }

                // The summary appears only when retornonfse is 2 and at least one NFS-e number was
                // collected.
                if (retornonfse == 2 && nfse_rps.Length > 0)
                {
                    System.Windows.Forms.MessageBox.Show("RPS: " + rps_nfse + " validado com sucesso! Gerado a NFSE: " + nfse_rps, "Consulta lotes de NFSe", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                }
            }
            catch (System.Exception erro)
            {
                // Shows the full exception text. Execution then continues past the catch to the
                // cleanup and final status message below.
                System.Windows.Forms.MessageBox.Show("Erro: " + erro);
                oraCommTotal.Dispose();
                Connection.Dispose();
                Connection.Close();
            }

            oraCommTotal.Dispose();
            Connection.Dispose();
            Connection.Close();
            // The completion message depends only on retornonfse. Setting the field to 1
            // afterwards keeps later calls quiet unless it is set back to 2.
            if (retornonfse == 2)
            {
                System.Windows.Forms.MessageBox.Show("Consulta de retorno de notas de serviço realizado com sucesso!", "Consulta lotes de NFSe", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
            retornonfse = 1;
        }

        #endregion Métodos
    }
}
