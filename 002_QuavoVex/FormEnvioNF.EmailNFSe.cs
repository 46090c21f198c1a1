/*
 * Emails service invoices (NFS-e) for the rows ticked in the summary grid, and also refreshes
 * NFS-e status and prints correction letters. For each ticked row the click handler checks that
 * the note's PDF, and the boleto PDF when that box is ticked, already exist. It then zips them,
 * loads the recipient from Oracle and sends one HTML message per note. Each row's outcome is
 * written to gridEmail. The helpers share the form-level `email` message and pass failure text
 * back through `resumoEmail`, and enviarEmailNFSe reads recipient fields that
 * dadosDestinatarioEmailNFSe fills, so the order zip, then recipient, then send must be kept.
 */
namespace QuavoVex
{
    using ClasseBelvebex;
    using ICSharpCode.SharpZipLib.Core;
    using ICSharpCode.SharpZipLib.Zip;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using NFe_Util_2G;
    using NFSe_Util;
    using System;
    using System.Linq;
    using System.Data;
    using System.IO;
    using System.Diagnostics;
    using System.Net;
    using System.Windows.Forms;
    using System.Data.OleDb;
    using System.Net.Http;
    using System.Windows;
    using C1.Win.C1FlexGrid;
    using C1.Win.C1Command;
    using C1.Win.C1Input;
    using C1.Win.C1Ribbon;
    using System.Data.OracleClient;
    using System.Net.Mail;
    using System.Net.Security;
    using System.Security.Cryptography.X509Certificates;

    public partial class FormEnvioNF : Form
    {
        #region Methods
        /// <summary>
        /// Runs the whole send loop. A note that fails any step gets its error in column 2 of
        /// gridEmail and the loop moves on, so one bad note never stops the rest.
        /// </summary>
        private void btEnvioEmailNfse_Click(object sender, System.EventArgs e)
        {
            string controleNFSe = string.Empty;
            string controleBoleto = string.Empty;
            bool notaSelecionada = false;
            string caminhoXML = _pastaNFE + @"\";
            // Counts only the notes actually processed, so it tracks the gridEmail row just
            // appended by AddItem and SetData(row, 2, ...) updates that note's status.
            int row = 0;
            // The zip step writes into an ArquivosZip subfolder of the NF-e folder, so nothing is
            // attempted if that folder cannot be created.
            if (!criaPastaArquivosZip())
            {
                MessageBox.Show("Não foi possível criar a pasta 'ArquivosZip' em " + caminhoXML + "\nCrie a pasta manualmente no endereço indicado e repita o processo.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            else
            {
                try
                {
                    Cursor.Current = Cursors.WaitCursor;
                    // One MailMessage is reused for every note; recipients and attachments are
                    // reset per note and the finally block disposes it, which also disposes its
                    // attachments.
                    email = new MailMessage();
                    lbMensagemStatus.Text = "Buscando Dados do Remetente...";
                    // When the sender data cannot be loaded, resumoEmail holds the reason shown in
                    // the message box of the else branch.
                    if (dadosRemetenteEmail())
                    {
                        montaGradeEmail();
                        // Starts at 1 because row 0 of the flex grid is its header row.
                        for (int i = 1; i < _gridResumo.Rows.Count; i++)
                        {
                            // Column 6 is the NFS-e check box and column 9 the boleto check box;
                            // GetCellCheck returns a check state whose ToString is "Checked" when
                            // ticked.
                            controleNFSe = _gridResumo.GetCellCheck(i, 6).ToString();
                            controleBoleto = _gridResumo.GetCellCheck(i, 9).ToString();
                            // A boleto travels inside the NFS-e email, so ticking only the boleto
                            // still sends the note.
                            if (controleBoleto == "Checked")
                            {
                                controleNFSe = "Checked";
                            }
                            if (controleNFSe == "Checked")
                            {
                                notaSelecionada = true;
                                string nota = _gridResumo.GetData(i, 0).ToString();
                                string serie = _gridResumo.GetData(i, 1).ToString();
                                // Incremented before the try so that even an exception is reported
                                // on this note's own row.
                                row++;
                                try
                                {
                                    gridEmail.AddItem(nota + "\t" + serie + "\tAguarde, Processando E-mail...");
                                    lbMensagemStatus.Text = "Preparando Arquivos para o E-mail...";
                                    // The PDFs are not generated here; they must already be in the
                                    // folder as nota_serie_nfse.pdf, e.g. "123_1_nfse.pdf" for
                                    // note 123, series 1.
                                    if (!File.Exists(caminhoXML + @"\" + nota + "_" + serie + "_nfse.pdf"))
                                    {
                                        gridEmail.SetData(row, 2, "Falha no Envio. É necessária a geração do arquivo PDF desta nota para o envio do E-mail.");
                                        continue;
                                    }
                                    if (controleBoleto == "Checked")
                                    {
                                        if (!File.Exists(caminhoXML + @"\" + nota + "_" + serie + "_BoletoNF .pdf"))
                                        {
                                            gridEmail.SetData(row, 2, "Falha no Envio. É necessária a geração do arquivo PDF deste boleto para o envio do E-mail.");
                                            continue;
                                        }
                                    }
                                    // On failure criarArquivoZipNFSe has already put the reason in
                                    // resumoEmail.
                                    if (!criarArquivoZipNFSe(nota, serie, caminhoXML, controleBoleto))
                                    {
                                        gridEmail.SetData(row, 2, ("2 - Falha no Envio. " + resumoEmail));
                                        continue;
                                    }
                                    lbMensagemStatus.Text = "Buscando Dados do Destinatário...";
                                    // Clears the previous note's recipient so a failed lookup
                                    // cannot reuse the last address.
                                    emailDestinatario = string.Empty;
                                    
                                    email.To.Clear();
                                    email.CC.Clear();
                                    if (!dadosDestinatarioEmailNFSe(nota, serie))
                                    {
                                        gridEmail.SetData(row, 2, resumoEmail);
                                        continue;
                                    }
                                    lbMensagemStatus.Text = "Enviando o E-mail...";
                                    // Builds and sends the message; recipient name, CNPJ and value
                                    // come from the lookup just above.
                                    if (!enviarEmailNFSe(nota, serie, controleBoleto))
                                    {
                                        gridEmail.SetData(row, 2, ("3 - Falha no Envio. " + resumoEmail));
                                        continue;
                                    }
                                    // The email has already gone at this point, so a failure to
                                    // record the send date still reports success, followed by the
                                    // text in resumoEmail.
                                    if (salvaDataEnvioEmail(nota, serie))
                                    {
                                        gridEmail.SetData(row, 2, "E-mail enviado com Sucesso!");
                                    }
                                    else
                                    {
                                        gridEmail.SetData(row, 2, ("E-mail enviado com sucesso, " + resumoEmail));
                                    }
                                }
                                catch (System.Exception ex)
                                {
                                    // Any unexpected error for this note is shown on its row and
                                    // the loop continues with the next one.
                                    gridEmail.SetData(row, 2, ex.Message);
                                }
                            }
                        }
                        // With nothing ticked the result grid is discarded; otherwise the menu is
                        // locked and the results panel shown until the user closes it.
                        if (!notaSelecionada)
                        {
                            gridEmail.Dispose();
                            MessageBox.Show("Selecione as Notas que deseja enviar por E-mail.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        }
                        else
                        {
                            painelMenuNFeLote.Enabled = false;
                            panelResumoEmail.Visible = true;
                        }
                    }
                    else
                    {
                        MessageBox.Show("1 - Não é possível o Envio de E-mails!\n\n" + resumoEmail, "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    }
                }
                catch (System.Exception ex)
                {
                    MessageBox.Show(ex.Message, "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                finally
                {
                    // Runs on every path, so the cursor and status label are always restored.
                    email.Dispose();
                    lbMensagemStatus.Text = "";
                    Cursor.Current = Cursors.Default;
                }
            }
        }

        /// <summary>
        /// Creates the zip for one note, named nota_serie + "nfse.zip", e.g. "123_1nfse.zip". It
        /// returns false with the reason in resumoEmail when any step throws.
        /// </summary>
        private bool criarArquivoZipNFSe(string nota, string serie, string caminhoXML, string EnviaBoleto)
        {
            ZipFile file = ZipFile.Create(caminhoXML + @"\ArquivosZip\" + nota + "_" + serie + "nfse.zip");
            try
            {
                // Entries queued after BeginUpdate are written to the archive only when
                // CommitUpdate runs.
                file.BeginUpdate();

                var arquivo = caminhoXML + @"\" + nota + "_" + serie + "_nfse.pdf";
                // Using the file's own directory as the name transform strips the folder, so the
                // entry is stored under the bare file name such as "123_1_nfse.pdf".
                file.NameTransform = new ZipNameTransform (arquivo.Substring (0, arquivo.LastIndexOf(@"\")));
                file.Add(arquivo);

                // The boleto PDF is added only when its box was ticked in the grid, matching the
                // existence check done by the caller.
                if (EnviaBoleto == "Checked")
                {
                    arquivo = caminhoXML + @"\" + nota + "_" + serie + "_BoletoNF .pdf";
                    file.NameTransform = new ZipNameTransform(arquivo.Substring(0, arquivo.LastIndexOf(@"\")));
                    file.Add(arquivo);
                }
                file.CommitUpdate();
                return true;
            }
            catch (System.Exception ex)
            {
                resumoEmail = "Não foi possível criar o arquivo ZIP. " + ex.Message;
                return false;
            }
            finally
            {
                // Closing in finally releases the zip file on both paths, so enviarEmailNFSe can
                // open it later as an attachment.
                file.Close();
            }
        }

        /// <summary>
        /// Loads the note's NFS-e number, RPS, client, contract and month from Oracle. It then
        /// fills the shared message, attaches the zip, the PDF, the optional boleto and the
        /// matching contract files, and sends it. Afterwards it flags those contract files as
        /// invoiced; any failure returns false with the reason in resumoEmail.
        /// </summary>
        private bool enviarEmailNFSe(string nota, string serie, string EnviaBoleto)
        {
            string numeroNfse = "";
            string numeroRps = "";
            string codigoCliente = "";
            string competencia = "";
            string contrato = "";
            // Joins the service note to the general note on number, series, company and branch,
            // and accepts only validated notes. The month of emission comes out as an mm/yyyy
            // string.
            string commandText = @"select a.nota_mista nota_fiscal,
                a.serie_mista serie,
                F_SIST_NOME_CORRENTISTA(a.empresa, a.cliente) cliente,
                trunc(a.emissao) emissao, 
                a.nfse_verificacao chave_nfe,
                'NFS-e: '||a.nfse_numero obs,
                'N' impressa,
                b.titulo_padrao,
                null email,
                a.nota_servico,
                a.nfse_numero,
                b.cliente,
                to_char(b.emissao, 'mm/yyyy') competencia,
                b.emissao,
                nvl(f_sist_tira_char(b.pedido), 0) contrato,
                b.cliente codigo_cliente
            from coml_nota_servico a, coml_nota b
            where a.empresa = :p_empresa
               and a.filial = :p_filial
               and a.nota_mista >= :p_nota_ini
               and a.nota_mista <= :p_nota_fim
               and a.nota_validada = 'S'
               and b.nota_fiscal = a.nota_mista
               and b.serie = a.serie_mista
               and b.empresa = a.empresa
               and b.filial = a.filial";

            OracleConnection connection = Classe.ConexaoBanco(); 
            OracleCommand cmd = Classe.ConexaoComando(commandText);
            cmd.Connection = connection;
            cmd.CommandType = CommandType.Text;
            cmd.Parameters.Add("p_empresa", OracleType.Number, 3).Value = _empresa;
            cmd.Parameters.Add("p_filial", OracleType.Number, 3).Value = _filial;
            // Both bounds get the same note number, so the range query selects just that number.
            cmd.Parameters.Add("p_nota_ini", OracleType.VarChar).Value = nota;
            cmd.Parameters.Add("p_nota_fim", OracleType.VarChar).Value = nota;
            try
            {
                connection.Open();
                OracleDataReader reader = Classe.DBReader();
                reader = cmd.ExecuteReader();
                // If several rows come back the last one's values win; with no rows the fields
                // stay empty and the email still goes out with blank numbers.
                while (reader.Read())
                {
                    numeroNfse = reader["nfse_numero"].ToString();
                    numeroRps = reader["nota_servico"].ToString();
                    codigoCliente = reader["codigo_cliente"].ToString();
                    competencia = reader["competencia"].ToString();
                    string emissao = reader["emissao"].ToString();
                    contrato = reader["contrato"].ToString();
                }
            }
            catch (System.Exception ex)
            {
                cmd.Dispose();
                connection.Close();
                connection.Dispose();
                MessageBox.Show("Não foi possível obter os dados de Notas Fiscais.\n\n" + ex.Message, "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                resumoEmail = ex.Message;
                // The finally block below still runs before this return.
                return false;
            }
            finally
            {
                cmd.Dispose();
                connection.Close();
                connection.Dispose();
            }

            try
            {
                // For note 123, series 1 the subject is "NFSe RPS 123_1 - " followed by the
                // sender's company name.
                email.Subject = "NFSe RPS " + nota + "_" + serie + " - " + nomeRazaoRemetente;
                email.IsBodyHtml = true;
                // Sender fields come from dadosRemetenteEmail and the recipient fields and
                // valorFaturado from dadosDestinatarioEmailNFSe. The value format follows the
                // current culture, e.g. 1234.5 is shown as "1.234,50" under pt-BR.
                email.Body = "<font face='calibri'>Prezado (a)<br><br>Em Anexo segue Nota Fiscal de Serviço Eletrônica (NFSe) da Empresa:<br><b>" + nomeRazaoRemetente + "<br>CNPJ: " + cnpjEmpresaRemetente + "</b><br><br>Para a Empresa:<br><b>" + nomeDestinatario + "<br>CNPJ: " + cnpjDestinatario + "</b><br><br>Número da NFSe: " + numeroNfse + "<br><br>Número da RPS: " + numeroRps + "<br>Série: " + serie + "<br><br>Valor Faturado: R$ " + valorFaturado.ToString("##,###,###,##0.00") + "<br> <b></b><br><br><p align='justify'>Caso não consiga abrir o arquivo pdf, favor descompactar o arquivo " + nota + "_" + serie + "nfse.zip. Caso seja necessário a mudança do e-mail para enviar a NFSe, favor responder este e-mail, informando o novo e-mail para mudança.</p><p align='justify'>Para verificar a validade da assinatura e autenticidade do arquivo PDF o destinatário tem à disposição o website https://e-gov.betha.com.br/e-nota/verificar_autenticidade_rps.faces </p><p>Nota eletrônica gerada por Belvebex® Tecnologia - <a href='www.belvebex.example'>www.belvebex.example</a>.</p><br>Atenciosamente<br><br>___________________________________________<br><b>" + nomeFantasiaRemetente + "</b><br>" + nomeRazaoRemetente + "<br>" + cnpjEmpresaRemetente + "<br>" + foneEmpresaRemetente + "<br><br>EVITE FRAUDE!<br><br>Antes de  efetuar o pagamento certifique-se de que o beneficiario do boleto é " + nomeRazaoRemetente + " portador do CNPJ " + cnpjEmpresaRemetente + ".<br>Havendo divergência, não efetue o pagamento, e acione a nossa empresa de sua localidade para a devida análise..</font>";
                // Attachments left from the previous note are disposed and removed, so each
                // message carries only this note's files and their file handles are released.
                foreach (Attachment anexo in email.Attachments) anexo.Dispose();
                email.Attachments.Clear();
                // Both the zip and the loose PDF are attached, so the recipient can open either
                // one.
                Attachment attachment = new Attachment(_pastaNFE + @"\ArquivosZip\" + nota + "_" + serie + "nfse.zip");
                email.Attachments.Add(attachment);
                attachment = new Attachment(_pastaNFE + @"\" + nota + "_" + serie + "_nfse.pdf");
                email.Attachments.Add(attachment);
                if (EnviaBoleto == "Checked")
                {
                    attachment = new Attachment(_pastaNFE + @"\" + nota + "_" + serie + "_BoletoNF .pdf");
                    email.Attachments.Add(attachment);
                }

                // Lists the client's contract files for this contract that are not yet flagged as
                // invoiced; a null flag counts as not invoiced.
                commandText = @"select a.arquivo,
                                to_char(a.ref, 'mm/yyyy') competencia,
                                a.contrato 
                            from coml_contrato_arquivos a, coml_contrato b
                            where a.empresa = :p_empresa
                                and a.filial = :p_filial
                                and b.cliente = :p_cliente
                                and a.contrato = :p_contrato
                                and a.contrato = b.contrato 
                                and a.filial = b.filial 
                                and a.empresa = b.empresa 
                                and nvl(a.faturado, 'N') = 'N'
                            ";

                connection = Classe.ConexaoBanco();
                cmd = Classe.ConexaoComando(commandText);
                cmd.Connection = connection;
                cmd.CommandType = CommandType.Text;
                cmd.Parameters.Add("p_empresa", OracleType.Number, 3).Value = _empresa;
                cmd.Parameters.Add("p_filial", OracleType.Number, 3).Value = _filial;
                cmd.Parameters.Add("p_cliente", OracleType.VarChar).Value = codigoCliente;
                cmd.Parameters.Add("p_contrato", OracleType.VarChar).Value = contrato;
                try
                {
                    connection.Open();
                    OracleDataReader readerArquivos = Classe.DBReader();
                    readerArquivos = cmd.ExecuteReader();
                    while (readerArquivos.Read())
                    {
                        // Attaches a file only if it exists on disk and its reference month equals
                        // the note's month. Both values are compared as the same mm/yyyy text.
                        if (File.Exists(readerArquivos["arquivo"].ToString()) && (readerArquivos["competencia"].ToString() == competencia))
                        {
                            attachment = new Attachment(readerArquivos["arquivo"].ToString());
                            email.Attachments.Add(attachment);
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    cmd.Dispose();
                    connection.Close();
                    connection.Dispose();
                    MessageBox.Show("Não foi possível obter os arquivos de Contratos.\n\n" + ex.Message, "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    resumoEmail = ex.Message;
                    return false;
                }
                finally
                {
                    cmd.Dispose();
                    connection.Close();
                    connection.Dispose();
                }


                // This callback is process-wide and accepts a server certificate only when SSL
                // validation reported no policy errors.
                ServicePointManager.ServerCertificateValidationCallback = (remetente, certificado, cadeia, errosPolitica) => errosPolitica == SslPolicyErrors.None;
                // The smtp client is a form field set up outside this method; the contract files
                // are flagged only after Send returns without throwing.
                smtp.Send(email);
                connection = Classe.ConexaoBanco();

                // Marks as invoiced every still-open contract file of this contract whose
                // reference month matches, so the next email for the same month does not attach
                // them again.
                string cmdText = @" update coml_contrato_arquivos a
                                        set A.FATURADO  = 'S'
                                    where a.empresa = "+_empresa+@"
                                        and a.filial    = "+_filial+@"
                                        and a.contrato  = "+contrato+@"
                                        and nvl(a.faturado, 'N') = 'N'
                                        and to_char(a.ref, 'mm/yyyy') = '"+competencia+@"'";

                bool atualizou = Classe.ExecutaDML(connection, cmdText);
                // The email has already been sent, so a failed update only warns and the method
                // still returns true.
                if (!atualizou)
                {
                    MessageBox.Show("Não foi possível alterar a situação dos arquivos de contrato.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                return true;
            }
            catch (System.Exception ex)
            {
                resumoEmail = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Loads the recipient's CPF/CNPJ, name, NFS-e email, note value and key into form fields
        /// and sets To and an optional CC on the shared message. It returns false with the reason
        /// in resumoEmail.
        /// </summary>
        private bool dadosDestinatarioEmailNFSe(string nota, string serie)
        {
            resumoEmail = "";
            // The shared session is set before a connection is requested from Classe.
            Classe.Sessao = _sessaoAmbiente;
            OracleConnection conexao = Classe.ConexaoBanco();
            OracleDataAdapter adapter = new OracleDataAdapter();
            DataSet ds = new DataSet();

            adapter.SelectCommand = new OracleCommand("SELECT a.cpf_cnpj cnpj, a.nome nome, b.email_nfse email, c.valor_nota valor, c.chave_nfe chave FROM sist_correntista a, coml_cliente b, coml_nota c WHERE a.codigo = b.codigo AND a.codigo = c.cliente AND c.nota_fiscal = :p_nota AND c.serie = :p_serie AND c.empresa = :p_empresa AND c.filial = :p_filial", conexao);

            try
            {
                // A non-numeric note number throws here and is reported by the catch below as a
                // recipient lookup failure.
                adapter.SelectCommand.Parameters.Add(":p_nota", OracleType.Number, 10).Value = Convert.ToInt32(nota);
                adapter.SelectCommand.Parameters.Add(":p_serie", OracleType.VarChar, 2).Value = serie;
                adapter.SelectCommand.Parameters.Add(":p_empresa", OracleType.Number, 3).Value = _empresa;
                adapter.SelectCommand.Parameters.Add(":p_filial", OracleType.Number, 3).Value = _filial;
                adapter.Fill(ds, "Dest");

                // Rows[0] throws when the note has no client row, which also ends in the catch;
                // with several rows the first one is used.
                cnpjDestinatario = ds.Tables["Dest"].Rows[0]["cnpj"].ToString ();
                
                email.To.Clear();
                email.CC.Clear();
                // Documents shorter than 12 characters use format mode 1 and longer ones mode 0,
                // so an 11-digit CPF gets 1 and a 14-digit CNPJ gets 0.
                if (cnpjDestinatario.Length < 12)
                {
                    cnpjDestinatario = FormataCPFeCNPJ(cnpjDestinatario, 1);
                }
                else
                {
                    cnpjDestinatario = FormataCPFeCNPJ(cnpjDestinatario, 0);
                }
                nomeDestinatario = ds.Tables["Dest"].Rows[0]["nome"].ToString();
                emailDestinatario = ds.Tables["Dest"].Rows[0]["email"].ToString();
                // The value goes through a string and is parsed with the current culture's decimal
                // separator.
                valorFaturado = Convert.ToDouble(ds.Tables["Dest"].Rows[0]["valor"].ToString());
                chaveDestinatario = ds.Tables["Dest"].Rows[0]["chave"].ToString();

                // The parameter function is given '-1' as its fallback, and a "-1" result leaves
                // the message without a CC.
                string copia = @" select f_sist_valor_parametrodef("+_empresa+","+_filial+@", 962, '-1') from dual";

                string copia_email = Classe.DBRetornaValor(copia);

                if (copia_email != "-1")
                {
                    email.CC.Add(copia_email);
                }

                email.To.Clear();
                // An empty NFS-e email on the client record stops the send for this note with a
                // message telling where to fill it in.
                if (emailDestinatario != "")
                {
                    email.To.Add(emailDestinatario);
                }
                else
                {
                    resumoEmail = "Endereço de E-mail do Destinatário não definido. Informe o e-mail no campo 'E-mail para NFSe' do programa 203.";
                    return false;
                }
                return true;
            }
            catch (System.Exception ex)
            {
                resumoEmail = "Não foi possível obter os dados do destinatário do E-mail. " + ex.Message;
                return false;
            }
            finally
            {
                // Runs on every path, including the early false return.
                ds.Dispose();
                adapter.Dispose();
                conexao.Dispose();
            }
        }

        /// <summary>
        /// Sets retornonfse to 2 before checking. Emitter type "1" runs both RPS checks, type "2"
        /// the Focus check, and any other value runs neither. The list is refreshed with
        /// NotasServicoIntervalo in every case.
        /// </summary>
        private void btConsultaNfse_Click(object sender, System.EventArgs e)
        {
            retornonfse = 2;
            if (tipo_emissor_nfse == "1")
            {
                VerificaNFSEgerado();
                VerificaNFSEgeradoRPS();
            }
            if (tipo_emissor_nfse == "2")
            {
                VerificaNFSEgeradoFocus();
            }
            NotasServicoIntervalo();
        }
        
        /// <summary>
        /// Prints a correction letter (CC-e) to PDF. It asks for the note in FormCCe, reads the
        /// letter from the pkgnfe.nfe_cce procedure and starts the external report runner with
        /// rel0537.rep.
        /// </summary>
        private void btnPdfCCe_Click(object sender, System.EventArgs e)
        {
            string strFileName = "rel0537.rep";
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                FormCCe loCce = new FormCCe(this);
                loCce.StartPosition = FormStartPosition.CenterScreen;
                loCce.ShowDialog();
                // A cancelled dialog ends the action before any database work is done.
                if (!loCce.flagRetornoCanc)
                {
                    loCce.Dispose();
                    return;
                }
                // The error form is prepared first so a failed read can be listed and shown in the
                // catch below.
                _formErroNF = new FormErroNF(this);
                _formErroNF.paramentros(_empresa, _filial, Convert.ToInt32(_usuarioAmbiente), _sessaoAmbiente);
                _formErroNF.montaGradeResumo();
                
                string numeroArquivo = string.Empty;
                string serie = loCce.Serie;
                int notaFiscal = loCce.notaFiscal;
                bool gerouPdf = false;
                // Character 34 is the double quote, used to wrap the output path so a folder with
                // spaces stays one argument.
                char Aspa = Convert.ToChar(34);
                int numeroCorrecao = 0;

                // Serie and notaFiscal are copied out above, so the dialog can be disposed now.
                loCce.Dispose();
                Classe.Sessao = _sessaoAmbiente;
                OracleConnection connection = Classe.ConexaoBanco();
                OracleCommand cmd = Classe.ConexaoComando("pkgnfe.nfe_cce");
                cmd.Connection = connection;
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add("p_empresa", OracleType.Number, 3).Value = _empresa;
                cmd.Parameters.Add("p_filial", OracleType.Number, 3).Value = _filial;
                cmd.Parameters.Add("p_nota_fiscal", OracleType.Number, 8).Value = notaFiscal;
                cmd.Parameters.Add("p_serie", OracleType.VarChar, 2).Value = serie;
                // The procedure returns its rows through this output cursor, which ExecuteReader
                // then reads.
                cmd.Parameters.Add("cur_nfe_cce", OracleType.Cursor).Direction = ParameterDirection.Output;
                try
                {
                    Cursor.Current = Cursors.WaitCursor;
                    connection.Open();
                    OracleDataReader reader = Classe.DBReader();
                    reader = cmd.ExecuteReader();
                    // Only the first row is read; if there is none, the field access below throws
                    // and the catch reports it.
                    reader.Read();
                    string chaveNFe = reader["chave_nfe"].ToString(); //chave_nfe
                    string xMotivo = reader["descricao"].ToString();
                    string dhEvento = reader["data_cce"].ToString();
                    numeroCorrecao = Convert.ToInt32(reader["numero_correcao"].ToString ());
                    numeroArquivo = reader["NOTA_FISCAL"].ToString();
                    int situacao = Convert.ToInt32(reader["situacao"].ToString());
                    string cnpj = reader["CNPJ"].ToString();

                    // Any situacao other than 9 is rejected with the not-authorised message; the
                    // finally block still closes the connection.
                    if (situacao != 9)
                    {
                        MessageBox.Show("Esta carta de correção não esta autorizada, não pode ser impressa.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        return;
                    }

                    string executavel = "rwrun60.exe";
                    gerouPdf = true;
                    
                    // Builds the runner's command line. For note 123, series 1 the output is
                    // written to _pastaNFE + "123_1_cce.pdf" as a PDF file, with company, branch,
                    // login and letter number passed as report parameters.
                    string command = " module=" + '\'' + Classe.PathBelvebex() + strFileName + '\'' + " USERID=" + '\'' + _StringConexao + '\'' +
                        "  p_empresa=" + _empresa + " p_filial=" + _filial + " p_login=" + _usuarioAmbiente +
                        " p_nota_fiscal=" + '\'' + numeroArquivo + '\'' + " P_carta_correcao=" + '\'' + numeroCorrecao + '\'' +
                        " p_serie=" + '\'' + serie + '\'' + " DESTYPE=FILE " +
                        " DESFORMAT=PDF MODE=DEFAULT " +
                        " PRINTJOB=NO DESNAME=" + Aspa + _pastaNFE + numeroArquivo + "_" + serie + "_cce.pdf" + Aspa;

                        // PARAMFORM=NO keeps the runner from prompting for parameters.
                        command += " PARAMFORM=" + '\'' + "NO" + '\'' + " ";
                    
                    // Process.Start does not wait for the report, so the fixed 8-second sleep only
                    // gives it time to begin and the message says the files are still being
                    // generated.
                    Process.Start(executavel, command);
                    System.Threading.Thread.Sleep(8000);
                    if (gerouPdf)
                    {
                        MessageBox.Show("Os Arquivos PDF estão sendo gerados na pasta " + _pastaNFE + ".\nAguarde a finalização do processo.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    }
                }
                catch (System.Exception ex)
                {
                    // The read failure is logged against this note in the error form, which is
                    // shown modally before returning.
                    cmd.Dispose();
                    connection.Close();
                    connection.Dispose();
                    MessageBox.Show("Não foi possível Recuperar os dados da nota para impressão da carta de correção. ", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    _formErroNF.dadosGradeResumo(notaFiscal, serie, "Carta de correção: Não foi possivel Fazer a leitura da informações da carta de correção.", ex.Message, string.Empty);
                    _formErroNF.ShowDialog();
                    return;
                }
                finally
                {
                    cmd.Dispose();
                    connection.Close();
                    connection.Dispose();
                    Cursor.Current = Cursors.Default;
                }
            }
            catch (System.Exception ex)
            {
                // Catches failures outside the database block, such as building the error form or
                // the dialog.
                MessageBox.Show(ex.Message, "ERRO: ", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }
        #endregion
    }
}
