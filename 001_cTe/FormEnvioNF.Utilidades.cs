/*
 * Loads e-mail recipient and sender settings from Oracle and sets up the form's shared message and
 * SMTP client, formats CPF/CNPJ numbers, builds the e-mail summary grid, and handles the batch
 * panel buttons. dadosDestinatarioEmail and dadosRemetenteEmail write into form fields, `email`
 * and `smtp`, and report failure by returning false with the reason in resumoEmail. The batch
 * search fills _gridResumo with authorized records in a number range. The PDF and XML buttons then
 * walk the checked rows of that grid, starting one external report process per record or calling
 * geraXml. Every database method sets Classe.Sessao before asking Classe.ConexaoBanco for a
 * connection.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using MessagingToolkit.QRCode.Codec;
using System.Data;
using System.Net;
using System.Xml;
using System.Net.Mail;
using ClasseBelvebex;
using System.Data.OracleClient;

using C1.Win.C1Input;
using C1.Win.C1FlexGrid;

namespace QuavoVex
{
    public partial class FormEnvioNF : Form
    {
        /// <summary>
        /// Finds the tomador of one record, keyed by number, series and the form's
        /// _empresa/_filial, by joining correntista, cliente and cteos. It stores that party's
        /// formatted document, name, e-mail, total value and key in form fields and makes that
        /// e-mail the only recipient of `email`. Returns false with a reason in resumoEmail when
        /// the e-mail is blank or anything throws.
        /// </summary>
        private bool dadosDestinatarioEmail(string nota, string serie)
        {
            // The session is assigned before the connection is requested, the same order used by
            // every database method in this file.
            Classe.Sessao = _sessaoAmbiente;
            OracleConnection Conn = Classe.ConexaoBanco();
            var da = new OracleDataAdapter();
            var ds = new DataSet();
            da.SelectCommand = new OracleCommand("SELECT a.cpf_cnpj cnpj, a.nome nome, b.email_nfe email, c.VALOR_TOTAL_CARGA valor, c.chave_cte chave FROM sist_correntista a, coml_cliente b, coml_cteos c WHERE a.codigo = b.codigo AND a.codigo = c.tomador AND c.conhecimento = :p_nota AND c.serie = :p_serie AND c.empresa = :p_empresa AND c.filial = :p_filial", Conn);

            try
            {
                // Convert.ToInt32 throws on a non-numeric or out-of-range nota; the catch below
                // turns that into a resumoEmail message.
                da.SelectCommand
                  .Parameters
                  .Add(":p_nota", OracleType.Number, 10)
                  .Value = Convert.ToInt32(nota);
                da.SelectCommand
                  .Parameters
                  .Add(":p_serie", OracleType.VarChar, 2)
                  .Value = serie;
                da.SelectCommand
                  .Parameters
                  .Add(":p_empresa", OracleType.Number, 3)
                  .Value = _empresa;
                da.SelectCommand
                  .Parameters
                  .Add(":p_filial", OracleType.Number, 3)
                  .Value = _filial;
                // When the connection is closed, Fill opens it and closes it again, so no explicit
                // Open is needed here.
                da.Fill(ds, "Dest");

                // Only the first row is read. An empty result makes Rows[0] throw, which ends in
                // the catch with "could not obtain recipient data".
                cnpjDestinatario = ds.Tables["Dest"].Rows[0]["cnpj"].ToString();
                // Under 12 characters is treated as a CPF (11 digits, Tipo 1) and anything longer
                // as a CNPJ (Tipo 0). For example, "12345678901" becomes "123.456.789-01".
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
                valorFaturado = Convert.ToDouble(ds.Tables["Dest"].Rows[0]["valor"].ToString());
                chaveDestinatario = ds.Tables["Dest"].Rows[0]["chave"].ToString();
                // The shared message keeps its recipients between calls, so the list is cleared
                // first. Without this, addresses from earlier records would pile up.
                email.To.Clear();
                // A null e-mail column turns into "" via ToString, so it also takes this error
                // branch.
                if (emailDestinatario != "")
                {
                    email.To.Add(emailDestinatario);
                }
                else
                {
                    resumoEmail = "Endereço de E-mail do Destinatário não definido. Informe o e-mail no campo 'E-mail para NFe' do programa 203.";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                resumoEmail = "Não foi possível obter os dados do destinatário do E-mail. " + ex.Message;
                return false;
            }
            finally
            {
                // Runs on every exit, including the early returns, so the dataset, adapter and
                // connection are always released.
                ds.Dispose();
                da.Dispose();
                Conn.Dispose();
            }
        }

        /// <summary>
        ///     Estabelece os dados do remetente do e-mail automaticamente
        /// </summary>
        /// <returns></returns>
        private bool dadosRemetenteEmail()
        {
            // Reads the logged-in user's mail settings by matching sist_usuario.email to a
            // sist_chat_contatos contact, and reads the company's name, CNPJ and phone. It then
            // configures `smtp` and `email.From`. The checks run in order: host, port, SSL flag,
            // sender address, login and password. The first one that fails sets resumoEmail and
            // returns false, and settings applied before it stay on `smtp`.
            Classe.Sessao = _sessaoAmbiente;
            OracleConnection Conn = Classe.ConexaoBanco();
            var daRemetente = new OracleDataAdapter();
            var daEmpresa = new OracleDataAdapter();
            var ds = new DataSet();

            daRemetente.SelectCommand = new OracleCommand("SELECT a.email email, b.usuario_email login, b.senha_email senha, b.smtp_email smtp, b.ssl_email ssl, b.porta_smtp porta FROM sist_usuario a, sist_chat_contatos b WHERE a.codigo = :p_usuario AND a.email = b.contato ", Conn);
            daEmpresa.SelectCommand = new OracleCommand("SELECT razao_social, fantasia, cnpj, ddd_fone ddd, fone FROM sist_empresa WHERE empresa = :p_empresa AND filial = :p_filial ", Conn);

            try
            {
                // _usuarioAmbiente must be numeric; otherwise this throws and the catch reports
                // it.
                daRemetente.SelectCommand
                  .Parameters
                  .Add(":p_usuario", OracleType.Number, 7)
                  .Value = Convert.ToInt32(_usuarioAmbiente);
                daEmpresa.SelectCommand
                  .Parameters
                  .Add(":p_empresa", OracleType.Number, 3)
                  .Value = _empresa;
                daEmpresa.SelectCommand
                  .Parameters
                  .Add(":p_filial", OracleType.Number, 3)
                  .Value = _filial;
                // Both queries fill the same DataSet under different table names. An empty result
                // in either makes a later Rows[0] throw into the catch.
                daRemetente.Fill(ds, "Remetente");
                daEmpresa.Fill(ds, "Empresa");

                emailRemetente = ds.Tables["Remetente"].Rows[0]["email"].ToString();
                loginEmail = ds.Tables["Remetente"].Rows[0]["login"].ToString();
                senhaEmail = ds.Tables["Remetente"].Rows[0]["senha"].ToString();
                hostEmail = ds.Tables["Remetente"].Rows[0]["smtp"].ToString();
                segurancaEmail = ds.Tables["Remetente"].Rows[0]["ssl"].ToString();
                portaEmail = ds.Tables["Remetente"].Rows[0]["porta"].ToString();

                nomeRazaoRemetente = ds.Tables["Empresa"].Rows[0]["razao_social"].ToString();
                nomeFantasiaRemetente = ds.Tables["Empresa"].Rows[0]["fantasia"].ToString();
                cnpjEmpresaRemetente = ds.Tables["Empresa"].Rows[0]["cnpj"].ToString();

                // Same length rule as the recipient: under 12 characters is formatted as a CPF,
                // otherwise as a CNPJ.
                if (cnpjEmpresaRemetente.Length < 12)
                {
                    cnpjEmpresaRemetente = FormataCPFeCNPJ(cnpjEmpresaRemetente, 1);
                }
                else
                {
                    cnpjEmpresaRemetente = FormataCPFeCNPJ(cnpjEmpresaRemetente, 0);
                }
                
                // Builds the phone text as "(ddd) fone"; for example, ddd 11 and fone 5551234 give
                // "(11) 5551234".
                foneEmpresaRemetente = "(" + ds.Tables["Empresa"].Rows[0]["ddd"] + ") " + ds.Tables["Empresa"].Rows[0]["fone"]; 

                if (hostEmail != "")
                {
                    smtp.Host = hostEmail;
                }
                else
                {
                    resumoEmail = "Endereço do Host SMTP não definido. Informe os dados de E-mail no cadastro de chat.";
                    return false;
                }

                // An empty port falls back to 25. A non-numeric port throws in Convert.ToInt32 and
                // is reported by the catch.
                if (portaEmail != "")
                {
                    smtp.Port = Convert.ToInt32(portaEmail);
                }
                else
                {
                    smtp.Port = 25;
                }

                // Only the exact value "S" turns SSL on and any other non-empty value turns it
                // off. An empty value is treated as missing configuration.
                if (segurancaEmail != "")
                {
                    if (segurancaEmail == "S")
                    {
                        smtp.EnableSsl = true;
                    }
                    else
                    {
                        smtp.EnableSsl = false;
                    }
                }
                else
                {
                    resumoEmail = "Segurança do E-mail (SSL) não definida. Informe os dados de E-mail no cadastro de chat.";
                    return false;
                }

                if (emailRemetente != "")
                {
                    // MailAddress throws on a malformed address, which the catch reports as a
                    // sender-data failure.
                    email.From = new MailAddress(emailRemetente);
                }
                else
                {
                    resumoEmail = "Endereço de E-mail do Remetente não definido. Informe os dados de E-mail no cadastro de chat.";
                    return false;
                }

                // Both login and password must be present; having only one of them is rejected
                // with the same message.
                if (loginEmail != "" && senhaEmail != "")
                {
                    smtp.Credentials = new NetworkCredential(loginEmail, senhaEmail);
                }
                else
                {
                    resumoEmail = "Login e Senha do Remetente não definidos. Informe os dados de E-mail no cadastro de chat.";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                resumoEmail = "Não foi possível obter os dados do remetente do E-mail.\n" + ex.Message;
                return false;
            }
            finally
            {
                ds.Dispose();
                daRemetente.Dispose();
                daEmpresa.Dispose();
                Conn.Dispose();
            }
        }

        /// <summary>
        ///     Dá o formato de CPF ou CNPJ ao número do documento, tem dois modos:
        ///     0 - Formata como CNPJ; e,
        ///     1 - Formata como CPF.
        /// </summary>
        /// <param name="Dado"></param>
        /// <param name="Tipo"></param>
        /// <returns></returns>
        private string FormataCPFeCNPJ(string Dado, int Tipo)
        {
            // Expects bare digits with no punctuation. Tipo 0 needs at least 14 characters; for
            // example, "12345678000199" gives "12.345.678/0001-99". Any other Tipo needs at least
            // 11. Characters past those positions are dropped. Shorter or null input throws inside
            // Substring and the method returns the fixed error text instead of a number.
            string Documento;

            try
            {
                if (Tipo == 0)
                {
                    Documento = string.Format("{0}.{1}.{2}/{3}-{4}", Dado.Substring(0, 2), Dado.Substring(2, 3), Dado.Substring(5, 3), Dado.Substring(8, 4), Dado.Substring(12, 2));
                }
                else
                {
                    Documento = string.Format("{0}.{1}.{2}-{3}", Dado.Substring(0, 3), Dado.Substring(3, 3), Dado.Substring(6, 3), Dado.Substring(9, 2));
                }
            }
            catch
            {
                Documento = "Não foi possível formatar o CNPJ";
            }

            return Documento;
        }

        /// <summary>
        ///     Cria um C1FlexGrid para mostrar o resumo do envio dos e-mails
        /// </summary>
        private void montaGradeEmail()
        {
            // Makes a new grid on each call and docks it to fill tlResumoEmail, so the fixed Size
            // only applies until layout. btFecharResumo disposes this grid, so this method must
            // run again before the grid is reused.
            gridEmail = new C1FlexGrid();
            gridEmail.Size = new Size(600, 200);
            gridEmail.Dock = DockStyle.Fill;
            gridEmail.VisualStyle = C1.Win.C1FlexGrid.VisualStyle.Office2007Blue;
            gridEmail.Styles.Alternate.BackColor = ProfessionalColors.ToolStripGradientMiddle;
            gridEmail.FocusRect = FocusRectEnum.Solid;
            gridEmail.SelectionMode = SelectionModeEnum.Row;
            gridEmail.Cols.Count = 3;
            // With no fixed columns and the default single fixed row, the one row is the header
            // that receives the captions below.
            gridEmail.Rows.Count = 1;
            gridEmail.Cols.Fixed = 0;
            gridEmail.Location = new Point(0, 0);

            //COLUNA 01
            gridEmail.Cols[0].AllowEditing = false;
            gridEmail.Cols[0].AllowDragging = false;
            gridEmail.Cols[0].Width = 80;

            //COLUNA 02
            gridEmail.Cols[1].AllowEditing = false;
            gridEmail.Cols[1].AllowDragging = false;
            gridEmail.Cols[1].Width = 60;

            //COLUNA 03
            gridEmail.Cols[2].AllowEditing = true;
            gridEmail.Cols[2].AllowDragging = true;
            gridEmail.Cols[2].Width = 620;

            gridEmail.Cols[0].Caption = "Nota";
            gridEmail.Cols[1].Caption = "Série";
            gridEmail.Cols[2].Caption = "Status";

            gridEmail.Select(0, 0);
            tlResumoEmail.Controls.Add(gridEmail);
        }

        /// <summary>
        ///     Salva o conteúdo do Grid de Resumo
        /// </summary>
        private void btSalvarConteudo_Click(object sender, EventArgs e)
        {
            try
            {
                // Suggests a default name and an .xls filter. SaveExcel writes the grid's current
                // contents, and any exception is shown as a permission problem.
                DialogoBox.FileName = "ResumoEmail.xls";
                DialogoBox.Filter = "Arquivos de Excel |*.xls";
                if (DialogoBox.ShowDialog() == DialogResult.OK && DialogoBox.FileName.Length > 0)
                {
                    gridEmail.SaveExcel(DialogoBox.FileName);
                    MessageBox.Show("Conteúdo da Grade de Resumo Salvo com Sucesso!");
                }
            }
            catch
            {
                MessageBox.Show("Não foi possível salvar o conteúdo da Grade de Resumo de E-mail.\n" +
                                  "Verifique se você tem permissão para salvar pasta selecionada.");
            }
        }

        /// <summary>
        ///     Evento disparado para fechar o Panel/Resumo de E-mails
        /// </summary>
        private void btFecharResumo_Click(object sender, EventArgs e)
        {
            try
            {
                // Hides the panel, disposes the summary grid and re-enables the batch menu that
                // was disabled while the summary was shown.
                panelResumoEmail.Visible = false;
                gridEmail.Dispose();
                painelMenuNFeLote.Enabled = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Não foi possível fechar o painel de Resumo de E-mails.\n\n" + ex.Message);
            }
        }

        private void btAssinar_Click(object sender, EventArgs e)
        {
        }

        private void btCriarProtNFe_Click(object sender, EventArgs e)
        {
        }

        private void btVersaoBib_Click(object sender, EventArgs e)
        {
            // Shows a static credits box with no other effect.
            MessageBox.Show("NFe_Util:\n.\n\nSilk icon set 1.3:\nhttp://www.famfamfam.com/lab/icons/silk/\nCreative Commons.",
                            "cte Belvebex",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
        }

        /// <summary>
        ///     abre um tela para o usuário verificar o status do serviço na hora
        /// </summary>
        private void btVerificarCon_Click(object sender, EventArgs e)
        {
            // ConsultaStatus2G returns its results through the ref arguments. Only mensagem and
            // the indented XML are shown; cStat is not displayed.
            string xmlRetorno = "";
            var mensagem = "";
            var cStat = "";

            util2G.ConsultaStatus2G(_siglaWS, _siglaUF, _tipoAmbiente, _nomeCertificadoEmpresa, ide_verProc, ref cStat, ref xmlRetorno, ref mensagem, _proxy, _usuario, _senha);
            // Indenting only affects the display. If parsing fails, IndentarXML shows the error
            // and returns an empty string, so the box shows no XML.
            xmlRetorno = IndentarXML(xmlRetorno);

            MessageBox.Show("Status do Serviço de Recepção de NF-e:" + "\n" + mensagem + "\n\n" + "XML de resposta do Web Service:" + "\n\n" + xmlRetorno,
                            "cte Belvebex",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
        }

        /// <summary>
        ///     Inderta o XML retornado do SEFAZ apenas para viabilizar o visual
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        private string IndentarXML(string xml)
        {
            // Parses the text, writes it back indented as UTF-16 into a memory stream, and reads
            // it back as a string. Any failure, including empty or malformed input, shows the
            // exception text and returns an empty string.
            var xmlIndentado = new StringBuilder();
            var writer = new XmlTextWriter(new MemoryStream(), Encoding.Unicode);
            var doc = new XmlDocument();
            // A null resolver stops LoadXml from fetching external DTDs or entities referenced by
            // the response.
            doc.XmlResolver = null;
            try
            {
                //Carrega o xml passado
                doc.LoadXml(xml);
                //Formata o texto com a tabulação desejada
                writer.Formatting = System.Xml.Formatting.Indented; //Necessário para manter o efeito do Indent
                doc.WriteContentTo(writer);
                writer.Flush();

                // Writing leaves the stream position at the end. Without rewinding, ReadToEnd
                // would return an empty string.
                writer.BaseStream.Seek(0, SeekOrigin.Begin);
                xmlIndentado.Append(new StreamReader(writer.BaseStream).ReadToEnd());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return xmlIndentado.ToString();
        }

        private void btCancelarNFe_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        ///     Abre o form para buscar as notas entre o intervalo solicitado pelo usuario
        /// </summary>
        private void btBuscarNFautorizadas_Click(object sender, EventArgs e)
        {
            //AQUI OCORRE O EVENTO DE DEFINIÇÃO DO INTERVALO
            var form = new FormConsultaNFautorizada(this);
            // The range dialog is modal. Resumo() runs whether or not the user confirmed, and
            // flagRetorno false means nothing is queried.
            form.ShowDialog();
            Resumo();
            if (form.flagRetorno == false)
            {
                form.Dispose();
                return;
            }
            var notaInicial = 0;
            var notaFinal = 0;
            notaInicial = form.notaInicial;
            notaFinal = form.notaFinal;
            var lote = form.Lote;
            form.Dispose();

            // Puts the result grid into the batch summary panel before rows are appended to it.
            painelResumoNFeLote.Controls.Add(_gridResumo);
            Classe.Sessao = _sessaoAmbiente;
            OracleConnection Conn = Classe.ConexaoBanco();
            var Cmd = new OracleCommand();
            Cmd.Connection = Conn;
            Cmd.CommandType = CommandType.Text;
            // Selects records of the given series that have a protocol and situacao 0, 1 or 2,
            // ordered by number. A bound of 0 disables that side of the range; for example,
            // initial 100 and final 0 returns every number from 100 up. The obs column is
            // assembled in SQL as lot, status and printed flag, for example "Lote Nº: 5.
            // Autorizado.   Impressa: Sim.".
            Cmd.CommandText = "select n.Conhecimento, n.serie, to_char(n.data_emissao, 'DD/MM/YYYY') emissao, chave_cte," +
                              "'Lote Nº: '||nvl(n.LOTE_NUMERO,0) ||'.   '||decode(n.situacao,0,'Autorizado',1,'Cancelado',2,'Encerrado')||" +
                              "'.   '||Decode(n.impressa,'S', 'Impressa: Sim.', 'Impressa: Não.')obs, " +
                              "nvl(impressa, 'N') impressa, " +
                              "nvl(cte_autorizada, 'N') cte_autorizada, " +
                              "titulo_padrao " +
                              "from coml_cteos n  " +
                              "where n.empresa  = :p_empresa " +
                              "and n.filial   = :p_filial " +
                              "and n.serie    = :p_serie " +
                              "and (n.Conhecimento >= :p_nota_inicial or :p_nota_inicial = 0) " +
                              "and (n.Conhecimento <= :p_nota_final or :p_nota_final = 0) " +
                              "and n.situacao in(0,1,2)  " +
                              "and n.protocolo is not null  " +
                              "order by 1";

            // Parameters are bound by name, so their order here does not matter and each repeated
            // placeholder in the SQL uses one value.
            Cmd.Parameters.Add("p_empresa", OracleType.Number, 3).Value = _empresa;
            Cmd.Parameters.Add("p_filial", OracleType.Number, 3).Value = _filial;
            Cmd.Parameters.Add("p_nota_inicial", OracleType.Number, 10).Value = notaInicial;
            Cmd.Parameters.Add("p_nota_final", OracleType.Number, 10).Value = notaFinal;
            Cmd.Parameters.Add("p_serie", OracleType.VarChar, 2).Value = txtSerieLote.Text;
            try
            {
                try
                {
                    Conn.Open();
                    var Retorno = Classe.DBReader();
                    Retorno = Cmd.ExecuteReader();
                    int linha = 1;
                    while (Retorno.Read())
                    {
                        // The tab-separated text fills the columns in order: 0 number, 1 issue
                        // date, 2 key, 3 empty, 4 obs, 5 printed flag, 6 empty, 7 default title.
                        // The two empty columns are the checkbox cells set just below.
                        _gridResumo.AddItem(Retorno["Conhecimento"] + "\t" +
                                            Retorno["emissao"] + "\t" +
                                            Retorno["chave_cte"] + "\t\t" +
                                            Retorno["obs"] + "\t" +
                                            Retorno["impressa"] + "\t\t" +
                                            Retorno["titulo_padrao"]
                            );
                        linha++;
                        // The new row is the last one, so Rows.Count - 1 addresses it. Columns 3
                        // (select) and 6 (boleto) start unchecked.
                        _gridResumo.SetCellCheck(_gridResumo.Rows.Count - 1, 3, CheckEnum.Unchecked);
                        _gridResumo.SetCellCheck(_gridResumo.Rows.Count - 1, 6, CheckEnum.Unchecked);
                    }
                }
                catch (Exception ex)
                {
                    Cmd.Dispose();
                    Conn.Close();
                    Conn.Dispose();
                    MessageBox.Show("Não foi possível obter o intervalo de Conhecimentos.\n\n" + ex.Message,
                                       "cte Belvebex",
                                       MessageBoxButtons.OK,
                                       MessageBoxIcon.Error);
                }
            }
            finally
            {
                // Closes and releases the command and connection whether the read succeeded or
                // failed.
                Cmd.Dispose();
                Conn.Close();
                Conn.Dispose();
            }
        }

        /// <summary>
        ///     Gera o PDF do Danfe
        /// </summary>
        private void btGerarPDFlote_Click(object sender, EventArgs e)
        {
            // Starts the external report runner once for each selected grid row, each run writing
            // a PDF named after the record and series into _pastaNFE. Only _tipoLayout 1 has a
            // report; any other layout stops with a message.
            var nomeRelatorio = "";
            var cmd = "rwrun60.exe";
            string strCmdLine;
            var chk = false;
            // Character 34 is the double quote, used to wrap DESNAME so a folder path with spaces
            // stays one argument.
            var Aspas = Convert.ToChar(34);

            if (_gridResumo.Rows.Count == 0)
            {
                MessageBox.Show("Informe pelo menos uma nota para Gerar o PDF.", "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }

            if (_tipoLayout == 1)
            {
                nomeRelatorio = "rel_danfe_cteos.rep";
            }
            else
            {
                MessageBox.Show("O layout de impressão precisa ser cadastrado, verifique no cadastro de empresa.", "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }

            try
            {
                Cursor.Current = Cursors.WaitCursor;

                var strCheckSelecionado = string.Empty;
                var strCheckBoleto = string.Empty;
                var strNota = string.Empty;
                var strLote = string.Empty;
                var strIncluir = string.Empty;

                // Starts at 1 so the header row is skipped.
                for (int i = 1; i < _gridResumo.Rows.Count; i++)
                {
                    strCheckSelecionado = _gridResumo.GetCellCheck(i, 3).ToString();
                    strCheckBoleto = _gridResumo.GetCellCheck(i, 6).ToString();
                    strNota = _gridResumo.GetData(i, 0).ToString(); //nota
                    // The record number and the series are passed through LimpaParametro before
                    // being placed inside quoted command-line values.
                    strNota = LimpaParametro(strNota);
                    // A checked boleto column (6) selects the row even when column 3 is unchecked.
                    if (strCheckBoleto == "Checked") strCheckSelecionado = "Checked";
                    if (strCheckSelecionado == "Checked")
                    {
                        chk = true;

                        // For example, record 123 with series "1" writes to
                        // DESNAME="<_pastaNFE>123_1.pdf", and the report receives
                        // p_nota_fiscal='123' and p_serie='1'.
                        strCmdLine = " module='" + Classe.PathBelvebex() + nomeRelatorio + "' " + //caminho
                                        "USERID='" + _StringConexao + "'  " + //sessao
                                        "p_empresa=" + _empresa + " p_filial=" + _filial + //empresa filial
                                        " p_login=" + _usuarioAmbiente + //login
                                        " p_nota_fiscal='" + strNota + "' " + //notas
                                        "P_ORIGEM=3000 p_serie='" + LimpaParametro(_numeroSerie) + "'" + //série
                                        " DESTYPE=FILE " +
                                        " DESFORMAT=PDF " +
                                        "MODE=DEFAULT " +
                                        " PRINTJOB=NO " +
                                        "DESNAME=" + Aspas + _pastaNFE + strNota + "_" + LimpaParametro(_numeroSerie) + ".pdf" + Aspas;

                        strCmdLine = strCmdLine + " PARAMFORM='NO' ";

                        // Process.Start returns as soon as the process starts, and Dispose
                        // releases only the handle, not the process. The sleep then blocks the UI
                        // thread for 8 seconds after each launch, so N selected rows hold the form
                        // for N×8 seconds.
                        Process.Start(cmd, strCmdLine).Dispose();
                        System.Threading.Thread.Sleep(8000);
                    }
                }

                if (chk)
                {
                    // The wording is "being generated" because the report processes may still be
                    // running when this box appears.
                    MessageBox.Show("Os Arquivos PDF estão sendo gerados na pasta " + _pastaNFE + ".\nAguarde a finalização do processo.",
                                       "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
                else
                {
                    MessageBox.Show("Selecione pelo menos uma nota para a criação do Arquivo PDF.",
                                       "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ERRO: ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        ///     Remove aspas e espaços de um valor usado na linha de comando do relatório
        /// </summary>
        private static string LimpaParametro(string valor)
        {
            // Removes single quotes, double quotes and all whitespace and returns the rest; null
            // becomes "". For example, "1 'A'" becomes "1A".
            if (valor == null) return string.Empty;
            var sb = new StringBuilder();
            foreach (char ch in valor)
            {
                if (ch != '\'' && ch != '"' && !char.IsWhiteSpace(ch)) sb.Append(ch);
            }
            return sb.ToString();
        }

        private void btXMLDanfe_Click(object sender, EventArgs e)
        {
            // For each row checked in column 3, calls geraXml with the row's number, the series
            // from txtSerieLote and the output folder, and collects failed numbers. The boleto
            // column is not considered here. One of three messages follows: nothing selected, at
            // least one file written (with any failures listed), or nothing written.
            string pathNFe = _pastaNFE + "\\";
            string arquivosNaoGerados = string.Empty;
            var gerouXml = false;
            var chk = false;
            var strCheck = string.Empty;

            //Cria o subdiretorio caso não exista
            try
            {
                // The folder is created on demand; if that fails the user is told to create it and
                // nothing is generated.
                if (Directory.Exists(pathNFe) == false)
                {
                    Directory.CreateDirectory(pathNFe);
                }
            }
            catch
            {
                MessageBox.Show("Não foi possível criar a pasta: " + _pastaNFE + ".\nFavor criar manualmente.", "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                Cursor.Current = Cursors.WaitCursor;
                for (int i = 1; i < _gridResumo.Rows.Count; i++)
                {
                    strCheck = _gridResumo.GetCellCheck(i, 3).ToString();

                    if (strCheck == "Checked")
                    {
                        chk = true;
                        var nota = _gridResumo.GetData(i, 0).ToString();
                        // The series comes from the text box, not from the grid row, so every row
                        // uses the same series.
                        var serie = txtSerieLote.Text;

                        var sucesso = geraXml(nota, serie, pathNFe);
                        if (sucesso == false)
                        {
                            // Failures build up as "12, 15, ", with a trailing separator that is
                            // cut off when the message is shown.
                            arquivosNaoGerados = arquivosNaoGerados + (nota + ", ");
                        }
                        else gerouXml = true;
                    }
                }
                if (chk == false)
                {
                    MessageBox.Show("Selecione pelo menos uma nota para a criação do Arquivo XML.",
                                       "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
                else if (gerouXml)
                {
                    // For example, "12, 15, " has length 8, so Substring(0, 6) shows "12, 15".
                    if (arquivosNaoGerados.Length >= 1)
                    {
                        MessageBox.Show("Os Arquivos XML estão sendo gerados na pasta " + _pastaNFE + ".\n\n" +
                                            "Porém não foi possível gerar o Arquivo XML da(s) nota(s) " +
                                            arquivosNaoGerados.Substring(0, arquivosNaoGerados.Length - 2) + ".",
                                           "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    else
                    {
                        MessageBox.Show("Arquivo XML gerado na pasta " + _pastaNFE + ".",
                                           "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    }

                }
                else
                {
                    MessageBox.Show("Não foi possível gerar o Arquivo XML.",
                                           "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }
    }
}
