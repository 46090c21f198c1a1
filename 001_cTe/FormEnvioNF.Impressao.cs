/*
 * Prints the checked documents in the summary grid and produces PDFs for them. The print button
 * walks the grid rows and joins the checked document numbers into a comma-separated list. For rows
 * whose boleto box is checked, it calls ImprimirBoleto and then opens the boleto PDF. It then
 * marks the listed documents as printed in coml_cteos and starts the external report runner twice:
 * once to print and once to write a PDF. ImprimirBoleto reads the shared fields _selecionarconta
 * and GerarPDF, which the caller sets before each call, and passes the chosen account and document
 * data to FormBoleto.
 */
using ClasseBelvebex;
using System;
using System.Windows.Forms;
using Belvebex;
using C1.Win.C1FlexGrid;
using System.Data.OracleClient;
using System.Diagnostics;
using System.Timers;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;

namespace QuavoVex
{
    public partial class FormEnvioNF : Form
    {
        #region Impressão de DANFE
        private void btImprimir_Click(System.Object sender, System.EventArgs e)
        {
            // gerarBoleto only triggers the PDF-folder message. It is reset right after the
            // message is shown, so the message appears once for each row whose boleto box is
            // checked.
            bool gerarBoleto = false;
            string local_reporte = "rel_danfe_cteos.rep";
            char aspas;
            // Character 34 is a double quote. It wraps paths passed to Process.Start and the
            // report runner so folders with spaces stay one argument.
            aspas = Convert.ToChar(34);
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                #region  Imprimir Nota
                string selecionado = string.Empty;
                string conhecimentos = string.Empty;
                string impressas = string.Empty;
                string tipo_nf = string.Empty;
                string boletoSelecionado = string.Empty;
                string titulo = string.Empty;
                // Row 0 is skipped. Column 3 holds the print check, column 6 the boleto check,
                // column 0 the document number and column 7 the title.
                for (int i = 1; i < _gridResumo.Rows.Count; i++)
                {
                    selecionado = _gridResumo.GetCellCheck(i, 3).ToString();
                    boletoSelecionado = _gridResumo.GetCellCheck(i, 6).ToString();
                    // tipo_nf is set to "N" on every row, so the branch below always runs and
                    // impressas always ends up equal to conhecimentos. For example, if rows
                    // holding 101 and 105 are checked, both lists become "101,105".
                    tipo_nf = "N";
                    if (selecionado == "Checked")
                    {

                        if (conhecimentos != string.Empty)
                        {
                            conhecimentos = conhecimentos + ",";
                        }
                        conhecimentos = conhecimentos + _gridResumo.GetData(i, 0).ToString();

                        if (tipo_nf == "N")
                        {
                            if (impressas != string.Empty)
                            {
                                impressas = impressas + ",";
                            }
                            impressas = impressas + _gridResumo.GetData(i, 0).ToString();
                        }
                    }
                    if (boletoSelecionado == "Checked")
                    {
                        // ImprimirBoleto does nothing unless _selecionarconta is "S", so the flag
                        // is raised only around this call and lowered afterwards.
                        _selecionarconta = "S";
                        gerarBoleto = true;
                        titulo = _gridResumo.GetData(i, 7).ToString();
                        GerarPDF = true;
                        ImprimirBoleto(titulo, _gridResumo.GetData(i, 0).ToString(), _numeroSerie);
                        _selecionarconta = "N";
                    }
                    if (gerarBoleto == true)
                    {
                        MessageBox.Show("Os Arquivos PDF estão sendo gerados na pasta " + _pastaNFE + ".\nAguarde a finalização do processo.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        gerarBoleto = false;
                    }
                    if (boletoSelecionado == "Checked")
                    {
                        string conhecimento = _gridResumo.GetData(i, 0).ToString();
                        try
                        {
                            // The file name must match the localPDF path built in ImprimirBoleto,
                            // including the space before ".pdf". If opening the file throws, for
                            // example because no PDF was written, the error message is shown and
                            // the loop goes on to the next row.
                            Process.Start(aspas + _pastaNFE + conhecimento + "_" + _numeroSerie + "_BoletoNF .pdf" + aspas);
                        }
                        catch (Exception)
                        {
                            MessageBox.Show("Você deve gerar o PDF do boleto antes de selecionar o boleto para impressão.", "ERRO: ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                }
                    // This return skips the database update and both report runs, but any boleto
                    // work already done in the loop stays done.
                    if (conhecimentos == "")
                    {
                        MessageBox.Show("Selecione pelo menos uma nota para a Impressão.", "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    string exec_reporte = "rwrun60.exe";
                    // The whole list goes into p_nota_fiscal as one quoted value. This print run
                    // passes P_ORIGEM=3004, while the PDF run below passes 3000.
                    string param_reporte = " module='" + Classe.PathBelvebex() + local_reporte + "' USERID='" + _StringConexao + "'" +
                        "  p_empresa=" + _empresa + " p_filial=" + _filial + " p_login=" + _usuarioAmbiente +
                    " p_nota_fiscal='" + conhecimentos + "' P_ORIGEM=3004 p_serie='" + _numeroSerie + "'";
                    param_reporte += " PARAMFORM='NO' ";

                    if (impressas != "")
                    {
                        Classe.Sessao = _sessaoAmbiente;
                        var conn = Classe.ConexaoBanco();

                        // The list is placed directly inside the IN clause, for example
                        // "conhecimento in( 101,105)". If the update fails, only a warning is
                        // shown and printing still goes ahead.
                        string sqlImpressa = "update coml_cteos  set impressa = 'S' " +
                                                    " where empresa = " + _empresa +
                                                    " and filial = " + _filial +
                                                    " and conhecimento in( " + impressas + ") " +
                                                    " and serie = '" + _numeroSerie + "'";
                        bool alterouImpressa = Classe.ExecutaDML(conn, sqlImpressa);
                        if (!alterouImpressa)
                        {
                            MessageBox.Show("Erro na atualização do conhecimento como impressa = sim." + "\n\n" + sqlImpressa,
                                            "Cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        conn.Close();
                    }

                    // Dispose only releases the Process object; it does not wait for the runner to
                    // finish, so the PDF run starts right after.
                    Process.Start(exec_reporte, param_reporte).Dispose();

                    string param_reporte_pdf = " module='" + Classe.PathBelvebex() + local_reporte + "' USERID='" + _StringConexao + "'" +
                        "  p_empresa=" + _empresa + " p_filial=" + _filial + " p_login=" + _usuarioAmbiente +
                    " p_nota_fiscal='" + conhecimentos + "' P_ORIGEM=3000 p_serie='" + _numeroSerie + "'";
                    // DESTYPE=FILE with DESFORMAT=PDF sends the output to a file instead of a
                    // printer. One file is named after the whole list, so documents 101 and 105
                    // with series 1 give "101,105_1.pdf".
                    param_reporte_pdf = param_reporte_pdf + " DESTYPE=FILE  DESFORMAT=PDF MODE=DEFAULT  " +
                    "PRINTJOB=NO DESNAME=" + aspas + _pastaNFE + conhecimentos + "_" + _numeroSerie + ".pdf" + aspas;
                    param_reporte_pdf += " PARAMFORM='NO' ";

                    Process.Start(exec_reporte, param_reporte_pdf).Dispose();
                    // The UI thread blocks here for 8000 ms with the wait cursor still showing;
                    // the finally block restores the cursor only after this wait.
                    System.Threading.Thread.Sleep(8000);

                #endregion Imprimir Nota
            } 
                
            catch (Exception ex)
            { 
                // Any exception ends the whole batch, so rows after the failing one are not
                // processed.
                MessageBox.Show(ex.Message, "ERRO: ", MessageBoxButtons.OK, MessageBoxIcon.Error); 
            } 
            finally 
              {
                 Cursor.Current = Cursors.Default; 
              }
        }

        #endregion Impressão de DANFE

        #region Impressão de Boleto
        private void ImprimirBoleto(string tituloPadrao, string nota_fiscal, string serie)
        {

            // If the title or document number is empty, or the flag is not "S", the method returns
            // without showing anything.
            if (tituloPadrao.Length > 0 && nota_fiscal.Length > 0 && _selecionarconta == "S")
            {
                string valor;
                string sql;
                string contaPadrao;
                
                sql = "select valor from sist_parametro_item where empresa = " + _empresa + " and filial = " + _filial + " and campo = 998";
                // Parameter 998 being empty is treated as "S". With "S", the grid lists active
                // accounts with nonzero cnb from every filial of the empresa; otherwise it lists
                // only the current filial's accounts.
                valor = Classe.DBRetornaValor(sql);

                if (valor == string.Empty)
                {
                    valor = "S";
                }

                if (valor == "S")
                {
                    FormGrade.sql = "select codigo, nome descricao, Filial from cont_conta_banco where empresa = " + _empresa + " and cnb <> 0  and data_inativo is null";
                }
                else
                {
                    FormGrade.sql = "select codigo, nome descricao, Filial from cont_conta_banco where empresa = " + _empresa + " and  filial = " + _filial + " and cnb <> 0  and data_inativo is null";
                }

                string vl_sql;
                vl_sql = "select f_sist_valor_parametrodef(" + _empresa + "," + _filial + ", 1035, 0) from dual";
                // Parameter 1035 holds a default account, where "0" means none and the question is
                // skipped. Answering Yes narrows the grid to that one code in the current filial.
                contaPadrao = Classe.DBRetornaValor(vl_sql);

                if (contaPadrao != "0")
                {

                    DialogResult Opcao = MessageBox.Show("Usar conta padrão para boleto?", "QuavoVex - Gerar Boleto", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                    if (Opcao.ToString().ToUpper() == "YES")
                    {
                        FormGrade.sql = "select codigo, nome descricao, Filial from cont_conta_banco where empresa = " + _empresa + " and filial = " + _filial + " and codigo = " + contaPadrao + " and cnb <> 0  and data_inativo is null";
                    }
                }


                FormGrade.Sessao = Classe.Sessao;
                FormGrade._empresa = _empresa;
                FormGrade._filial = _filial;
                FormGrade.ShowDialog();

                // With no selection no boleto is made. The caller still tries to open the PDF,
                // which then shows its own error message.
                if (FormGrade._codigoSelecionado.Length == 0)
                {
                    MessageBox.Show("Nenhuma conta selecionada");
                    return;
                }

                // Convert.ToInt32 throws on a non-numeric code, and that exception reaches the
                // catch in btImprimir_Click.
                FormBoleto._contaCorrente = Convert.ToInt32(FormGrade._codigoSelecionado);
                FormBoleto._filialConta = FormGrade._filialSelecionada;
                FormBoleto._empresa = _empresa;
                FormBoleto._filial = _filial;
                FormBoleto.Sessao = Classe.Sessao;
                FormBoleto._notaFiscal = nota_fiscal;
                FormBoleto._serienotaFiscal = serie;
                FormBoleto.gerarPDF = GerarPDF;
                // This path must match the one btImprimir_Click opens after this method returns.
                FormBoleto.localPDF = Convert.ToChar(34) + _pastaNFE + nota_fiscal + @"_" + serie + @"_BoletoNF .pdf" + Convert.ToChar(34);
                FormBoleto.ImprimeBackground();
            }
        }
        #endregion Impressão de Boleto

        #region Botões Imprimir e Novo Lote
        private void btNovoLote_Click(object sender, EventArgs e)
        {
            // Printing and XML/DANFE export are switched off before intervaloNotas runs for the
            // new batch.
            btImprimir.Enabled = false;
            btXMLDanfe.Enabled = false;
            intervaloNotas();
        }
        #endregion Botões Imprimir e Novo Lote
    }
}
