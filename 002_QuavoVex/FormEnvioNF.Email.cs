/*
 * Exports stored NFe XML documents to disk and sends NFe e-mails with attachments. The export
 * handler reads rows from an Oracle stored-procedure cursor and writes each XML into a folder for
 * its company and branch. The e-mail helpers share the form's `email` and `smtp` objects and a set
 * of sender and recipient fields. `dadosRemetenteEmail` and `dadosDestinatarioEmail` fill those
 * fields and configure the shared objects, `criarArquivoZip` packs the files, `enviarEmail` builds
 * the body and sends, and `salvaDataEnvioEmail` stamps the send date. Each helper reports failure
 * by returning false and leaving a message in `resumoEmail`.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Data.OracleClient;
using System.IO;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Authenticators;
using System.Net.Security;
using System.Net;
using System.Net.Mail;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using ClasseBelvebex;

namespace QuavoVex
{
    public partial class FormEnvioNF : Form
    {
        /// <summary>
        /// Writes the XML of every note the `pkgNFE.BACKUP_NFE` cursor returns for the chosen
        /// company/branch, client and date range. A separate COUNT query with the same filter sizes
        /// the progress bar. Files go to `_pastaNFE + "Emp{empresa}_{filial}\"`, optionally split
        /// into per-client subfolders. Rows with `situacao` 1 go under a `Canceladas` subfolder.
        /// </summary>
        private void btProcessar_Click(object sender, EventArgs e)
        {
            OracleConnection conn = Classe.ConexaoBanco();
            // `empresaSelecionada` stays -1 when "TODAS" is chosen, and that value later selects
            // the unfiltered count query. `empresaAnterior` and `filialAnterior` start at 0, so
            // the first row with a nonzero company or branch triggers folder setup.
            int empresaSelecionada = -1, filialSelecionada = 0, empresaSalva = 0, filialSalva = 0;
            int empresaAnterior = 0, filialAnterior = 0;
            
            int cliente_selecionado = 0;
            // An empty client box becomes -1, which is later sent to the procedure as a null
            // `p_cliente`. Any other text must parse as an integer.
            if (tbCliente.Text.Length == 0)
            {
                cliente_selecionado = -1;
            }
            else
            {
                cliente_selecionado = Convert.ToInt32(tbCliente.Text);
            }

            String pastaCliente = "S";
            DialogResult salvarCliente = DialogResult.No; 
            // The default button is No, so pressing Enter picks the flat layout with no client
            // subfolders. Only the answer Yes keeps `pastaCliente` at "S".
            salvarCliente = MessageBox.Show("Deseja salvar os XML em pastas por cliente?", "NFe Belvebex", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);

            if (salvarCliente == DialogResult.No)
            {
                pastaCliente = "N";
            }

            // This RichTextBox is never filled. Its only use is the empty `notas.txt` write made
            // inside the row loop.
            RichTextBox file = new RichTextBox();
            OracleCommand cmd = Classe.ConexaoComando("pkgNFE.BACKUP_NFE");
            cmd.Connection = conn;
            cmd.CommandType = CommandType.StoredProcedure;            

            // With "TODAS", company, branch and client are all passed as null. Otherwise the
            // selected value packs three digits of company followed by three of branch, so
            // "001002" gives empresa 1 and filial 2.
            if (CbEmpresa.SelectedValue.ToString() == "TODAS")
            {
                cmd.Parameters.Add("p_empresa", OracleType.Number, 5).Value = System.DBNull.Value;
                cmd.Parameters.Add("p_filial", OracleType.Number, 5).Value = System.DBNull.Value;
                cmd.Parameters.Add("p_cliente", OracleType.Number, 5).Value = System.DBNull.Value;
            }
            else
            {
                try { 
                    // If either parse throws, the empty catch swallows it. The parameters after
                    // the failing line are then never added to the command.
                    empresaSelecionada = int.Parse(CbEmpresa.SelectedValue.ToString().Substring(0, 3));
                    filialSelecionada = int.Parse(CbEmpresa.SelectedValue.ToString().Substring(3, 3));

                    cmd.Parameters.Add("p_empresa", OracleType.Number, 5).Value = empresaSelecionada;
                    cmd.Parameters.Add("p_filial", OracleType.Number, 5).Value = filialSelecionada;

                    if (cliente_selecionado == -1)
                    {
                        cmd.Parameters.Add("p_cliente", OracleType.Number, 5).Value = System.DBNull.Value;
                    }
                    else
                    {
                        cmd.Parameters.Add("p_cliente", OracleType.Number, 5).Value = cliente_selecionado;
                    }
                }
                catch { }
            }

            // The date range is passed as the controls' text. The notes come back through the
            // output cursor `cur_nfe`, which `ExecuteReader` later consumes.
            cmd.Parameters.Add("p_data_inicial", OracleType.DateTime).Value = DataInicial_1.Text;
            cmd.Parameters.Add("p_data_final", OracleType.DateTime).Value = DataFinal_1.Text;
            cmd.Parameters.Add("cur_nfe", OracleType.Cursor).Direction = ParameterDirection.Output;

            string sqlTotNotas = "";
            // Three query shapes mirror the procedure filters: all companies, one company/branch,
            // or one company/branch/client. Each counts only notes whose `xml_protocolo_nfe` is
            // non-empty. The count sizes the progress bar and is the number shown in the final
            // message, not the number of files written.
            if (empresaSelecionada == -1)
            {
                sqlTotNotas = @"select count(*)  FROM COML_NOTA A  WHERE trunc(a.emissao) between " + "'" + DataInicial_1.Text + "'" + " and " + "'" + DataFinal_1.Text + "'" + "  and length(a.xml_protocolo_nfe) > 0 ";
            }
            else if (cliente_selecionado == -1)
            {
                sqlTotNotas = @"select nvl(count(*),0)  FROM COML_NOTA A  WHERE trunc(a.emissao) between " + "'" + DataInicial_1.Text + "'" + " and " + "'" + DataFinal_1.Text + "'" + "  and a.empresa = " + empresaSelecionada + " and a.filial = " + filialSelecionada + " and length(a.xml_protocolo_nfe) > 0 ";
            }
            else
            {
                sqlTotNotas = @"select nvl(count(*),0)  FROM COML_NOTA A  WHERE trunc(a.emissao) between " + "'" + DataInicial_1.Text + "'" + " and " + "'" + DataFinal_1.Text + "'" + "  and a.empresa = " + empresaSelecionada + " and a.filial = " + filialSelecionada + " and a.cliente = " + cliente_selecionado + " and length(a.xml_protocolo_nfe) > 0 ";
            }
            
            decimal TotalNotas = Classe.RetornaNumero(sqlTotNotas);
            // The decimal count is narrowed to int to serve as the bar's Maximum. The bar restarts
            // at 0 on every run.
            BarraProgresso.Maximum = Convert.ToInt32(TotalNotas);
            BarraProgresso.Value = 0;

            file.Text = "";
            String nNota = "";
            String nSerie = ""; 
            String xmlNFe="";
            int nSituacao = 0; 
            String caminho = "";
            String cliente = "";
            try
            {

                // The connection opens only here, after the count query has run through `Classe`.
                // The reader returned by `Classe.DBReader` is immediately replaced by the cursor
                // reader.
                conn.Open(); // abre conexao
                OracleDataReader rd = Classe.DBReader();
                rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    // Each column goes through `ToString` first, so a null in `empresa`, `filial`
                    // or `situacao` would make `Convert.ToInt32` throw. That exception ends the
                    // loop in the outer catch.
                    empresaSalva = Convert.ToInt32(rd["empresa"].ToString());
                    filialSalva = Convert.ToInt32(rd["filial"].ToString());
                    nSituacao =  Convert.ToInt32(rd["situacao"].ToString());
                    nNota = rd["nota_fiscal"].ToString();
                    nSerie = rd["serie"].ToString();
                    xmlNFe =  rd["xml_nfe"].ToString();
                    cliente = rd["cliente"].ToString();

                    // Folder setup runs whenever the company/branch pair differs from the previous
                    // row, so the cursor's ordering decides how often it runs. For example, if
                    // `_pastaNFE` is "C:\NFE\" and a row has empresa 1 and filial 2, `caminho`
                    // becomes "C:\NFE\Emp1_2\". No separator is inserted after `_pastaNFE`.
                    if ((empresaAnterior != empresaSalva) || (filialAnterior != filialSalva) )
                    {
                        caminho = _pastaNFE + @"Emp" + empresaSalva.ToString() + "_" + filialSalva.ToString() + @"\";
                        empresaAnterior = empresaSalva;
                        filialAnterior = filialSalva;

                        try
                        {                            
                            // An existing folder is deleted recursively and recreated, so the
                            // folder holds only files written by this run.
                            if (!System.IO.Directory.Exists(caminho))
                               System.IO.Directory.CreateDirectory(caminho);
                            else
                            {
                                //Deletar caso já exista
                                System.IO.Directory.Delete(caminho, true);
                                System.IO.Directory.CreateDirectory(caminho);
                            }
                        }
                        catch
                        {
                            // On folder failure, the reader, command and connection are closed
                            // here and the handler returns without the summary message.
                            MessageBox.Show("Não foi possível criar a pasta: " + caminho + ". Favor comunicar pessoal de informática");
                            rd.Close(); cmd.Dispose(); conn.Close();
                            return;
                        }
                    }

                    try
                    {
                        // Saves the empty RichTextBox as `notas.txt` in the current folder and
                        // deletes it at once. Any error is ignored, so the loop continues either
                        // way.
                        file.SaveFile(caminho + "notas.txt", RichTextBoxStreamType.PlainText);                        
                        System.IO.File.Delete(caminho + "notas.txt");
                    }
                    catch
                    { }
                    
                    // Rows with `situacao` 1 go under `Canceladas`. Directory-creation errors are
                    // swallowed here, so a missing folder surfaces only when the FileStream below
                    // fails.
                    if (nSituacao == 1)
                    {

                        if (pastaCliente == "S")
                        {
                            try
                            {
                                if (!System.IO.Directory.Exists(caminho + @"Canceladas\" + cliente + @"_Cliente\"))
                                   System.IO.Directory.CreateDirectory(caminho + @"Canceladas\" + cliente + @"_Cliente\");
                            }
                            catch  { }                    
                        } 
                        else
                        {
                           try
                            {
                                if (!System.IO.Directory.Exists(caminho + @"Canceladas\"))
                                   System.IO.Directory.CreateDirectory(caminho + @"Canceladas\");
                            }
                            catch { }                                                                                     
                        }
                        
                        string NfeArq = @"";

                        if (pastaCliente == "S")
                        {
                            // Example: client 123, note 456, series 1 gives
                            // `caminho\Canceladas\123_Cliente\NFe456_1.xml`. With the flat layout
                            // it gives `caminho\Canceladas\NFe456_1.xml`.
                            NfeArq = caminho + @"Canceladas\" + cliente + @"_Cliente\NFe" + nNota + "_" + nSerie + ".xml";
                        }
                        else
                        {                            
                            NfeArq = caminho + @"Canceladas\NFe" + nNota + "_" + nSerie + ".xml";
                        }
                        
                        // `FileMode.Create` overwrites a file of the same name, so two rows with
                        // the same note and series leave only the last XML. `Encoding.UTF8` makes
                        // the StreamWriter write a byte-order mark before the text.
                        FileStream fs = new FileStream(NfeArq, FileMode.Create);
                        StreamWriter sw = new StreamWriter(fs, Encoding.UTF8);
                        sw.Write(xmlNFe);
                        sw.Flush();
                        sw.Close();
                        fs.Close();
                    }
                    else
                    {
                        // Only the per-client layout needs a new directory. The flat layout writes
                        // straight into `caminho`, which folder setup already created.
                        if (pastaCliente == "S")
                        {
                            try
                            {
                                if (!System.IO.Directory.Exists(caminho + cliente + @"_Cliente\"))
                                   System.IO.Directory.CreateDirectory(caminho + cliente + @"_Cliente\");
                            }
                            catch  { }                    
                        } 

                        string NfeArq = @"";

                        if (pastaCliente == "S")
                        {
                            // Example: client 123, note 456, series 1 gives
                            // `caminho\123_Cliente\NFe456_1.xml`. With the flat layout it gives
                            // `caminho\NFe456_1.xml`.
                            NfeArq = caminho + cliente + @"_Cliente\NFe" + nNota + "_" + nSerie + ".xml";
                        }
                        else
                        {                            
                            NfeArq = caminho + @"NFe" + nNota + "_" + nSerie + ".xml";
                        }

                        // A write error here, as with the canceled branch, jumps to the outer
                        // catch. That stops the export and keeps the files already written.
                        FileStream fs = new FileStream(NfeArq, FileMode.Create);
                        StreamWriter sw = new StreamWriter(fs, Encoding.UTF8);
                        sw.Write(xmlNFe);
                        sw.Flush();
                        sw.Close();
                        fs.Close();
                    }

                    // The increment is capped at Maximum because the cursor may return more rows
                    // than the separate count query. `Update` repaints the form, since the loop
                    // runs on the UI thread and would otherwise block painting.
                    if ((BarraProgresso.Value + 1) <= BarraProgresso.Maximum)
                        BarraProgresso.Value = BarraProgresso.Value + 1;
                    this.Update();
                }
                rd.Close();
                // `caminho` holds only the last company/branch folder, so with several companies
                // the message names just one of them.
                MessageBox.Show(TotalNotas.ToString() + " notas do período exportada com sucesso na pasta " + caminho);
            }
            catch (Exception ex)
            {
                // `nNota` holds the last note read before the failure. The error may come from
                // that note's file or from reading the next row.
                MessageBox.Show("Houve erro na exportação da nota: " + nNota + " " + ex.Message); 
            }

            // The command and connection are released here after both success and error. The early
            // return above does its own cleanup.
            cmd.Dispose();
            conn.Dispose();
            conn.Close(); // fecha a conexao
        }


        /// <summary>
        /// Sets `envio_email` to today's short date for `_empresa` and `_filial`, the given series,
        /// and every note listed in `nota`. Because `nota` is placed inside an IN list, it may
        /// carry several comma-separated numbers such as "101,102". `Classe.Sessao` is assigned
        /// before `ConexaoBanco` is called, and the connection is closed and disposed in finally on
        /// every path.
        /// </summary>
        private bool salvaDataEnvioEmail(string nota, string serie)
        {
            Classe.Sessao = _sessaoAmbiente;
            var myConnB = Classe.ConexaoBanco();
            string sqlUpdate;

            try
            {
                sqlUpdate = "UPDATE coml_nota SET envio_email = '" + System.DateTime.Now.ToShortDateString() + "' WHERE empresa = "
                            + _empresa + " AND filial = " + _filial
                            + " AND nota_fiscal in( " + nota + ")  AND serie = '" + serie + "'";

                // A false result from `ExecutaDML` and an exception both leave their message in
                // `resumoEmail` and return false.
                if (!Classe.ExecutaDML(myConnB, sqlUpdate))
                {
                    resumoEmail = "Porém não foi possível salvar a Data de Envio.";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            { 
                resumoEmail = "Porém não foi possível salvar a Data de Envio. " + ex.Message;
                return false;
            }
            finally 
            { 
                myConnB.Close();
                myConnB.Dispose();        
            }
        }

        
        /// <summary>
        /// Creates `caminhoXML\ArquivosZip\{nota}_{serie}.zip` holding the note's XML, its
        /// `_NF.pdf` and, when `EnviaBoleto` is "Checked", the boleto PDF. `ZipFile.Create` needs
        /// the `ArquivosZip` folder to exist already, which `criaPastaArquivosZip` ensures for
        /// `_pastaNFE`. `enviarEmail` attaches the zip from `_pastaNFE`, so it finds this archive
        /// only when `caminhoXML` matches that folder.
        /// </summary>
        bool criarArquivoZip(string nota, string serie, string caminhoXML, string EnviaBoleto)
        {
            ZipFile zip = ZipFile.Create(caminhoXML + @"\ArquivosZip\" + nota + "_" + serie + ".zip");

            try
            {
                // `BeginUpdate` and `CommitUpdate` bracket the additions, and the archive content
                // is written at commit. Finally closes the archive whether or not the commit ran.
                zip.BeginUpdate();

                string arquivo = caminhoXML + @"\" + nota + "_" + serie + ".xml";
                // Each `NameTransform` strips the file's own directory, so entries are stored by
                // bare name. For example, "C:\NFE\123_1.xml" is stored as "123_1.xml".
                zip.NameTransform = new ICSharpCode.SharpZipLib.Zip.ZipNameTransform(arquivo.Substring(0, arquivo.LastIndexOf(@"\")));
                zip.Add(arquivo);

                arquivo = caminhoXML + @"\" + nota + "_" + serie + "_NF.pdf";
                zip.NameTransform = new ICSharpCode.SharpZipLib.Zip.ZipNameTransform(arquivo.Substring(0, arquivo.LastIndexOf(@"\")));
                zip.Add(arquivo);
                
                // "Checked" is compared as text, so callers must pass the checkbox state as that
                // exact string. The boleto file name has a space before ".pdf", and `enviarEmail`
                // attaches the same name.
                if (EnviaBoleto == "Checked")
                {
                    arquivo = caminhoXML + @"\" + nota + "_" + serie + "_BoletoNF .pdf";
                    zip.NameTransform = new ICSharpCode.SharpZipLib.Zip.ZipNameTransform(arquivo.Substring(0, arquivo.LastIndexOf(@"\")));
                    zip.Add(arquivo);
                }

                zip.CommitUpdate();

                return true;
            }
            catch (Exception ex) 
            {
                // A missing input file or an unwritable zip path both end here with the library's
                // message.
                resumoEmail = "Não foi possível criar o arquivo ZIP. " + ex.Message;
                return false; 
            }
            finally { zip.Close(); }
        }
        
        /// <summary>
        /// Ensures `_pastaNFE\ArquivosZip` exists for `criarArquivoZip`. Any error returns false
        /// without setting `resumoEmail`.
        /// </summary>
        bool criaPastaArquivosZip()
        {
            try
            {
                if (!System.IO.Directory.Exists(_pastaNFE + @"\ArquivosZip"))
                    System.IO.Directory.CreateDirectory(_pastaNFE + @"\ArquivosZip");
                return true;
            }
            catch { return false; }
        }


        /// <summary>
        /// Composes and sends the shared `email` message through the shared `smtp` client. It
        /// relies on sender fields from `dadosRemetenteEmail`, recipient fields and To/CC from
        /// `dadosDestinatarioEmail`, and on the XML, PDFs and zip already sitting in `_pastaNFE`.
        /// For note 123 and series 1, the subject is "NFe 123_1 - " followed by the sender's
        /// corporate name.
        /// </summary>
        bool enviarEmail(string nota, string serie, string EnviaBoleto)
        {
            try
            {
                email.Subject = "NFe " + nota + "_" + serie + " - " + nomeRazaoRemetente;
                email.IsBodyHtml = true;
                // The comparison uses the formatted CNPJ, so it matches only that exact punctuated
                // string. That CNPJ gets a body with a contact block, and every other sender gets
                // a body ending with the company phone.
                if (cnpjEmpresaRemetente == "00.000.000/0001-00")
                {
                    email.Body = @"<font face='calibri'>Prezado (a)<br>" +
                                 "<br>" +
                                 "Em Anexo segue Nota Fiscal eletrônica (NFe) da Empresa:<br>" +
                                        "<b>" + nomeRazaoRemetente + "<br>" + "CNPJ: " + cnpjEmpresaRemetente + "</b><br><br>Para a Empresa:<br>" +
                                        "<b>" + nomeDestinatario + "<br>" + "CNPJ: " + cnpjDestinatario + "</b>" +
                                        "<br><br>" +
                                    "Número da NFe: " + nota + "<br>" +
                                    "Série da NFe: " + serie + "<br>" +
                                    "Valor Faturado: R$ " + valorFaturado.ToString("##,###,###,##0.00") + "<br>" +
                                    "Chave de Acesso: <b>" + chaveDestinatario + "</b><br>" +
                                 "<br>" + 
                                @"<p align='justify'>" + "Caso não consiga abrir o arquivo pdf ou xml, favor descompactar o arquivo " + nota + "_" + serie + ".zip. Caso seja necessário a mudança do e-mail para enviar a NFe, favor responder este e-mail, informando o novo e-mail para mudança.</p><p align='justify'>" +
                                 @"Para verificar a validade da assinatura e autenticidade do arquivo XML o destinatário tem à disposição o aplicativo ""visualizador"", desenvolvido pela Receita Federal do Brasil - disponível na opção ""download"" do Portal Nacional da NF-e (<a href='www.nfe.fazenda.gov.br'>www.nfe.fazenda.gov.br</a>). Tanto o emitente, quanto o destinatário da NF-e deverão conservar a NF-e em arquivo XML pelo prazo previsto na legislação, para apresentação ao fisco quando solicitado, e utilizar o código ""55"" na escrituração da NF-e para identificar o modelo." + 
                                 "</p>" + obsemail +"<p>Nota eletrônica gerada por Belvebex® " +
                                 "Tecnologia - <a href='www.belvebex.example'>www.belvebex.example</a>." +
                                 "</p>" +
                                 "<br><br>" +
                                 "EVITE FRAUDE!<br><br>" +
                                 "Antes de  efetuar o pagamento certifique-se de que o beneficiario do boleto é " + nomeRazaoRemetente + " portador do CNPJ " + cnpjEmpresaRemetente + ".<br>" +
                                 "Havendo divergência, não efetue o pagamento, e acione a nossa empresa de sua localidade para a devida análise." +
                                 "<br>" +
                                 "Por favor, note que este é um e-mail automatizado. Favor não responder diretamente a este e-mail, pois a caixa de entrada não é monitorada. Se você tiver alguma dúvida ou precisar de assistência, entre em contato conosco através dos canais apropriados listados abaixo. Agradecemos sua compreensão e cooperação." + "<br><br>" +

                                 "Caso tenha alguma dúvida ou necessite de mais informações, por favor, entre em contato conosco diretamente." + "<br><br>" + "<br>" +
                                 "<b>" + "Departamento Faturamento" + "<br><br>" + "E-mail:   faturamento@cliente.example" + "<br><br>" + "Fone:     +550000000000" + "<br><br>" + "Whatsapp: +550000000000" + "</b><br>" +

                                 "<br><br>" + "Atenciosamente" + "<br><br>" + "___________________________________________" + "<br>" +
                                        "<b>" + nomeFantasiaRemetente + "</b><br>" + nomeRazaoRemetente + "<br>" + cnpjEmpresaRemetente + "<br>." + "</font>";


                }
                else
                {
                    email.Body = @"<font face='calibri'>Prezado (a)<br>" +
                    "<br>" +
                    "Em Anexo segue Nota Fiscal eletrônica (NFe) da Empresa:<br>" +
                                         "<b>" + nomeRazaoRemetente + "<br>" + "CNPJ: " + cnpjEmpresaRemetente + "</b><br><br>Para a Empresa:<br>" +
                                         "<b>" + nomeDestinatario + "<br>" + "CNPJ: " + cnpjDestinatario + "</b>" +
                                         "<br><br>" +
                                     "Número da NFe: " + nota + "<br>" +
                                     "Série da NFe: " + serie + "<br>" +
                                     "Valor Faturado: R$ " + valorFaturado.ToString("##,###,###,##0.00") + "<br>" +
                                     "Chave de Acesso: <b>" + chaveDestinatario + "</b><br>" +
                    "<br>" +
                    @"<p align='justify'>" + "Caso não consiga abrir o arquivo pdf ou xml, favor descompactar o arquivo " + nota + "_" + serie + ".zip. Caso seja necessário a mudança do e-mail para enviar a NFe, favor responder este e-mail, informando o novo e-mail para mudança.</p><p align='justify'>" +
                    @"Para verificar a validade da assinatura e autenticidade do arquivo XML o destinatário tem à disposição o aplicativo ""visualizador"", desenvolvido pela Receita Federal do Brasil - disponível na opção ""download"" do Portal Nacional da NF-e (<a href='www.nfe.fazenda.gov.br'>www.nfe.fazenda.gov.br</a>). Tanto o emitente, quanto o destinatário da NF-e deverão conservar a NF-e em arquivo XML pelo prazo previsto na legislação, para apresentação ao fisco quando solicitado, e utilizar o código ""55"" na escrituração da NF-e para identificar o modelo." +
                    "</p>" + obsemail + "<p>Nota eletrônica gerada por Belvebex® " +
                    "Tecnologia - <a href='www.belvebex.example'>www.belvebex.example</a>." +
                    "</p>" +
                    "<br>" + "Atenciosamente" + "<br><br>" + "___________________________________________" + "<br>" +
                                        "<b>" + nomeFantasiaRemetente + "</b><br>" + nomeRazaoRemetente + "<br>" + cnpjEmpresaRemetente + "<br>" + foneEmpresaRemetente +

                    "<br><br>" +
                    "EVITE FRAUDE!<br><br>" +
                    "Antes de  efetuar o pagamento certifique-se de que o beneficiario do boleto é " + nomeRazaoRemetente + " portador do CNPJ " + cnpjEmpresaRemetente + ".<br>" +
                    "Havendo divergência, não efetue o pagamento, e acione a nossa empresa de sua localidade para a devida análise.." + "</font>";
                }

                // The message object is reused between sends, so attachments from the previous
                // note are disposed and cleared first. Disposing releases the file streams those
                // attachments held.
                foreach (Attachment anexo in email.Attachments) anexo.Dispose();
                email.Attachments.Clear();

                // Attachment order is XML, NF PDF, optional boleto, then zip. A missing file makes
                // the Attachment constructor throw, which ends in the catch with the exception
                // text in `resumoEmail`.
                Attachment arq = new Attachment(_pastaNFE + @"\" + nota + "_" + serie + ".xml");
                email.Attachments.Add(arq);
                arq = new Attachment(_pastaNFE + @"\" + nota + "_" + serie + "_NF.pdf");
                email.Attachments.Add(arq);
                if (EnviaBoleto == "Checked")
                {
                    arq = new Attachment(_pastaNFE + @"\" + nota + "_" + serie + "_BoletoNF .pdf");
                    email.Attachments.Add(arq);
                }

                arq = new Attachment(_pastaNFE + @"\ArquivosZip\" + nota + "_" + serie + ".zip");
                email.Attachments.Add(arq);

                // A database parameter read with default 'S' decides delivery notifications. Only
                // the exact value "S" turns on success, failure and delay notices.
                string sql = @" select f_sist_valor_parametrodef(" + _empresa + "," + _filial + ", 1084, 'S') from dual";
                string comprovante = Classe.DBRetornaValor(sql);

                if (comprovante == "S")
                {
                       email.DeliveryNotificationOptions = DeliveryNotificationOptions.OnSuccess | DeliveryNotificationOptions.OnFailure | DeliveryNotificationOptions.Delay;
                }

                email.Headers.Add("Disposition-Notification-To", emailRemetente);
                // The certificate callback is process-wide in `ServicePointManager`, so it also
                // governs other TLS connections in the application. It accepts a server
                // certificate only when there are no policy errors.
                ServicePointManager.ServerCertificateValidationCallback = (object remetente, System.Security.Cryptography.X509Certificates.X509Certificate certificado, System.Security.Cryptography.X509Certificates.X509Chain cadeia, SslPolicyErrors errosPolitica) => errosPolitica == SslPolicyErrors.None;
                // The send is synchronous, and SMTP or authentication errors end in the catch.
                smtp.Send(email);
                return true;
            }
            catch (Exception ex)
            {
                resumoEmail = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Loads the recipient's CPF/CNPJ, name, NFe e-mail, invoice value and access key for one
        /// note of `_empresa` and `_filial`, then rebuilds the To and CC lists of the shared
        /// message. `nota` must parse as an integer. If the query finds no row, `Rows[0]` throws
        /// and the catch returns false with its message.
        /// </summary>
        bool dadosDestinatarioEmail(string nota, string serie)
        {
            Classe.Sessao = _sessaoAmbiente;
            var myConnB = Classe.ConexaoBanco();
            var da = new OracleDataAdapter();
            var ds = new DataSet();
            da.SelectCommand = new OracleCommand("SELECT a.cpf_cnpj cnpj, a.nome nome, b.email_nfe email, c.valor_nota valor, c.chave_nfe chave FROM sist_correntista a, coml_cliente b, coml_nota c WHERE a.codigo = b.codigo AND a.codigo = c.cliente AND c.nota_fiscal = :p_nota AND c.serie = :p_serie AND c.empresa = :p_empresa AND c.filial = :p_filial", myConnB);

            try
            {
                da.SelectCommand.Parameters.Add(":p_nota", OracleType.Number, 10).Value = Convert.ToInt32(nota);
                da.SelectCommand.Parameters.Add(":p_serie", OracleType.VarChar, 2).Value = serie;
                da.SelectCommand.Parameters.Add(":p_empresa", OracleType.Number, 3).Value = _empresa;
                da.SelectCommand.Parameters.Add(":p_filial", OracleType.Number, 3).Value = _filial;

                da.Fill(ds, "Dest");

                cnpjDestinatario = ds.Tables["Dest"].Rows[0]["cnpj"].ToString();

                // The length selects the layout: under 12 characters is formatted as an 11-digit
                // CPF, anything longer as a 14-digit CNPJ.
                if (cnpjDestinatario.Length < 12)
                    cnpjDestinatario = FormataCPFeCNPJ(cnpjDestinatario, 1);
                else
                    cnpjDestinatario = FormataCPFeCNPJ(cnpjDestinatario, 0);

                nomeDestinatario = ds.Tables["Dest"].Rows[0]["nome"].ToString();
                emailDestinatario = ds.Tables["Dest"].Rows[0]["email"].ToString();
                valorFaturado = Convert.ToDouble(ds.Tables["Dest"].Rows[0]["valor"].ToString());
                chaveDestinatario = ds.Tables["Dest"].Rows[0]["chave"].ToString();

                // The lists are cleared before refilling because the message is reused across
                // notes. An early return below leaves them partly rebuilt.
                email.To.Clear();
                email.CC.Clear();

                if (emailDestinatario != "")
                    email.To.Add(emailDestinatario);
                else
                {
                    resumoEmail = "Endereço de E-mail do Destinatário não definido. Informe o e-mail no campo 'E-mail para NFe' do programa 203.";
                    return false;
                }

                // The parameter defaults to '-1', and that value means no fixed copy address. Any
                // other result is added as CC.
                string sql = @" select f_sist_valor_parametrodef(" + _empresa + "," + _filial + ", 962, '-1') from dual";
                string emailCopia = Classe.DBRetornaValor(sql);
                if (emailCopia != "-1")
                    email.CC.Add(emailCopia);


                // Two results are told apart here. An empty string means no row joined the note to
                // a representative, while '-1' comes from `nvl` and means the row exists but its
                // e-mail is null. Either case aborts the send with its own message.
                if (NfeRepresSelecionado == "Checked")
                {
                    sql = @"SELECT nvl(a.e_mail,'-1') FROM sist_correntista a, coml_nota c WHERE a.codigo = c.repres "
                                + " AND c.nota_fiscal = " + Convert.ToInt32(nota) + " AND c.serie = '" + serie + "' AND c.empresa = " + _empresa + " AND c.filial = " + _filial;
                    emailCopia = Classe.DBRetornaValor(sql);
                    if (emailCopia.Length == 0)
                    {
                        resumoEmail = "Representante não encontrado na nota fiscal. Favor não selecionar e-mail para representante nesta nota.";
                        return false;
                    }
                    if (emailCopia != "-1")
                        email.CC.Add(emailCopia);
                    else
                    {
                        resumoEmail = "Endereço de E-mail do Representante não definido. Informe o e-mail no campo 'E-mail' do programa 233.";
                        return false;
                    }

                }

                // Same rule as for the representative, applied to the note's carrier: empty means
                // no row and '-1' means no e-mail. Either one returns false.
                if (NfeTranspSelecionado == "Checked")
                {
                    sql = @"SELECT nvl(a.e_mail,'-1') FROM sist_correntista a, coml_nota c WHERE a.codigo = c.transp "
                               + " AND c.nota_fiscal = " + Convert.ToInt32(nota) + " AND c.serie = '" + serie + "' AND c.empresa = " + _empresa + " AND c.filial = " + _filial;
                    emailCopia = Classe.DBRetornaValor(sql);
                    if (emailCopia.Length == 0)
                    {
                        resumoEmail = "Transportadora não encontrada na nota fiscal. Favor não selecionar e-mail para transportadora nesta nota.";
                        return false;
                    }
                    if (emailCopia != "-1")
                        email.CC.Add(emailCopia);
                    else
                    {
                        resumoEmail = "Endereço de E-mail da Transportadora não definido. Informe o e-mail no campo 'E-mail' do programa 247.";
                        return false;
                    }
                }

                return true;

            }
            catch (Exception ex) { resumoEmail = "Não foi possível obter os dados do destinatário do E-mail. " + ex.Message; return false; }
            finally { ds.Dispose(); da.Dispose(); myConnB.Dispose(); }
        }

        /// <summary>
        /// Loads the logged-in user's sender address and SMTP settings, plus the company's name,
        /// trade name, CNPJ and phone. It then configures the shared `smtp` client and the message
        /// sender. Checks run in this order: host, SSL, sender, credentials. An early return leaves
        /// the settings applied so far in place. A missing user or company row makes `Rows[0]`
        /// throw into the catch.
        /// </summary>
        bool dadosRemetenteEmail()
        {
            Classe.Sessao = _sessaoAmbiente;
            var myConnB = Classe.ConexaoBanco();
            var daRemetente = new OracleDataAdapter();
            var daEmpresa = new OracleDataAdapter();
            var ds = new DataSet();
            daRemetente.SelectCommand = new OracleCommand("SELECT a.email email, b.usuario_email login, b.senha_email senha, b.smtp_email smtp, b.ssl_email ssl, b.porta_smtp porta FROM sist_usuario a, sist_chat_contatos b WHERE a.codigo = :p_usuario AND a.email = b.contato ", myConnB);
            daEmpresa.SelectCommand = new OracleCommand("SELECT razao_social, fantasia, cnpj, ddd_fone ddd, fone FROM sist_empresa WHERE empresa = :p_empresa AND filial = :p_filial ", myConnB);
            try
            {
                daRemetente.SelectCommand.Parameters.Add(":p_usuario", OracleType.Number, 7).Value = Convert.ToInt32(_usuarioAmbiente); ;
                daEmpresa.SelectCommand.Parameters.Add(":p_empresa", OracleType.Number, 3).Value = _empresa;
                daEmpresa.SelectCommand.Parameters.Add(":p_filial", OracleType.Number, 3).Value = _filial;

                daRemetente.Fill(ds, "Remetente");
                daEmpresa.Fill(ds, "Empresa");

                // The `login` value replaces the `email` value read just before. It is kept only
                // when it contains '@'. For example, a login "nfe" has no '@', so the `email`
                // column is used instead.
                emailRemetente = ds.Tables["Remetente"].Rows[0]["email"].ToString();
                emailRemetente = ds.Tables["Remetente"].Rows[0]["login"].ToString();

                int posicaoArroba = emailRemetente.IndexOf('@');
                if (posicaoArroba == -1)
                    emailRemetente = ds.Tables["Remetente"].Rows[0]["email"].ToString();

                loginEmail = ds.Tables["Remetente"].Rows[0]["login"].ToString();
                senhaEmail = ds.Tables["Remetente"].Rows[0]["senha"].ToString();
                hostEmail = ds.Tables["Remetente"].Rows[0]["smtp"].ToString();
                segurancaEmail = ds.Tables["Remetente"].Rows[0]["ssl"].ToString();
                portaEmail = ds.Tables["Remetente"].Rows[0]["porta"].ToString();

                nomeRazaoRemetente = ds.Tables["Empresa"].Rows[0]["razao_social"].ToString();
                nomeFantasiaRemetente = ds.Tables["Empresa"].Rows[0]["fantasia"].ToString();
                cnpjEmpresaRemetente = ds.Tables["Empresa"].Rows[0]["cnpj"].ToString();

                if (cnpjEmpresaRemetente.Length < 12)
                    cnpjEmpresaRemetente = FormataCPFeCNPJ(cnpjEmpresaRemetente, 1);
                else
                    cnpjEmpresaRemetente = FormataCPFeCNPJ(cnpjEmpresaRemetente, 0);

                // Produces text like "(11) 5555-0000" from the DDD and phone columns without
                // checking for nulls, so missing values leave an empty part.
                foneEmpresaRemetente = "(" + ds.Tables["Empresa"].Rows[0]["ddd"] + ") " + ds.Tables["Empresa"].Rows[0]["fone"];

                if (hostEmail != "")
                    smtp.Host = hostEmail;
                else
                {
                    resumoEmail = "Endereço do Host SMTP não definido. Informe os dados de E-mail no cadastro de chat.";
                    return false;
                }

                // An empty port falls back to 25. A non-numeric port throws and ends in the catch.
                if (portaEmail != "")
                    smtp.Port = Convert.ToInt32(portaEmail);
                else
                    smtp.Port = 25;

                // `SecurityProtocol` is process-wide, so enabling TLS 1.0 through 1.2 here affects
                // every later connection in the application.
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                // "S" enables SSL and any other non-empty value disables it. Only an empty value
                // is treated as missing configuration.
                if (segurancaEmail != "")
                {
                    if (segurancaEmail == "S")
                        smtp.EnableSsl = true;
                    else
                        smtp.EnableSsl = false;
                }
                else
                {
                    resumoEmail = "Segurança do E-mail (SSL) não definida. Informe os dados de E-mail no cadastro de chat.";
                    return false;
                }


                if (emailRemetente != "")
                    email.From = new MailAddress(emailRemetente);
                else
                {
                    resumoEmail = "Endereço de E-mail do Remetente não definido. Informe os dados de E-mail no cadastro de chat.";
                    return false;
                }

                // Both login and password must be non-empty before credentials are set, and a
                // missing one stops the send.
                if (loginEmail != "" && senhaEmail != "")
                    smtp.Credentials = new System.Net.NetworkCredential(loginEmail, senhaEmail);
                else
                {
                    resumoEmail = "Login e Senha do Remetente não definidos. Informe os dados de E-mail no cadastro de chat.";
                    return false;
                }
                return true;
            }
            catch (Exception ex) { resumoEmail = "Não foi possível obter os dados do remetente do E-mail.\n" + ex.Message; return false; }
            finally { ds.Dispose(); daRemetente.Dispose(); daEmpresa.Dispose(); myConnB.Dispose(); }
        }


        /// <summary>
        /// Formats digits as a CNPJ when `Tipo` is 0 or as a CPF otherwise. For example,
        /// "12345678000199" becomes "12.345.678/0001-99" and "12345678901" becomes
        /// "123.456.789-01". Characters beyond 14 or 11 are dropped. A shorter input, such as a
        /// 13-character value that callers route to `Tipo` 0, throws in `Substring` and returns the
        /// error text instead, and that text then appears wherever the CNPJ is shown.
        /// </summary>
        string FormataCPFeCNPJ(string Dado, int Tipo)
        {
            try
            {
                if (Tipo == 0)
                {
                    return String.Format(@"{0}.{1}.{2}/{3}-{4}", Dado.Substring(0, 2), Dado.Substring(2, 3), Dado.Substring(5, 3), Dado.Substring(8, 4), Dado.Substring(12, 2));
                }
                else
                {
                    return String.Format(@"{0}.{1}.{2}-{3}", Dado.Substring(0, 3), Dado.Substring(3, 3), Dado.Substring(6, 3), Dado.Substring(9, 2));
                }
            }
            catch { return "Não foi possível formatar o CNPJ"; }
        }



    }
}
