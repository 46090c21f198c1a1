/*
 * Sends two kinds of outgoing documents from the form. The first is a batch of service records: it
 * is built, sent, polled for status and then saved. The second is a correction event for an issued
 * note, which is sent and its stored XML mailed. GerarXMLServico reserves a batch number in
 * sist_empresa, passes RegistrosServicos to NFServicoUtil to build and send, and polls the batch
 * status. It then writes the returned XML for each note through GravarXMLServicoNoBanco and
 * refreshes the note range with NotasServicoIntervalo. btnCCE_Click reads the correction data from
 * a stored procedure and sends it with util2G; on status 135 it stores the protocol, then the sent
 * XML as a CLOB in FISC_CARTA_CORRECAO_ELETRONICA. Most failures become rows in _formErroNF, shown
 * modally, and houveErroServico carries send failures into the save step.
 */
using System;
using System.Data;
using System.Data.OracleClient;
using System.Linq;
using System.Windows.Forms;
using C1.Win.C1Input;
using C1.Win.C1FlexGrid;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.IO;
using System.Text;
using Belvebex;
using NFe_Util_2G;
using NFSe_Util;
using ICSharpCode.SharpZipLib.Zip;
using C1.Win.C1Command;
using ClasseBelvebex;

namespace QuavoVex
{
    public partial class FormEnvioNF : Form
    {
        #region Submits Serv
        /// <summary>
        /// Runs the whole service batch cycle on the UI thread: reserve a number, build, send,
        /// poll, fetch the result, save, refresh. The external calls report through ref arguments
        /// and numeric codes rather than exceptions. The branches below therefore key on retorno,
        /// retornoWS, situacao and the first three characters of the returned messages.
        /// </summary>
        private void GerarXMLServico()
        {
            int retorno = 0;
            int retornoWS = 0;
            string mensagem = "";
            string mensagemErroESquema = "";
            // Version string passed unchanged to every NFServicoUtil call in this method.
            string versao = "1";
            string loteEnvio = "";
            string xml_retorno_envio = "";
            string xml_consulta_lote = "";
            string resultado_env = "";
            string xml_envio_lote = "";
            string numeroLote = "";
            string protocolo = "";
            string proximoLoteEnvio = "";
            string dataRecebimento = "";
            string mensagemWS = "";
            string resultado_consulta = "";
            string resultado_situacao = "";
            // Reads the last stored batch number and adds one; nvl makes a missing or null value
            // start at 1. The stored value carries a two-digit year prefix, so the increment acts
            // on the whole 15-digit number.
            String s = @"select to_char(nvl(max(to_number(proximo_lote_servico)),0) + 1) from sist_empresa "
              + @" where empresa = " + _empresa + @" and filial = " + _filial;
            proximoLoteEnvio = Classe.DBRetornaValor(s);            
            // Keeps the 13 digits after the first two of the 15-digit padded value, dropping the
            // year prefix. Example: a stored "240000000000042" plus one gives "240000000000043",
            // which becomes "0000000000043". On a first run, "1" pads to "000000000000001" and
            // becomes "0000000000001".
            proximoLoteEnvio = proximoLoteEnvio.PadLeft(15, '0').Substring(2, 13);
            // Prefixes the last two digits of the current year, giving a 15-character batch
            // number: the two year digits followed by, for example, "0000000000043".
            loteEnvio = DateTime.Now.Year.ToString().Substring(2,2) + proximoLoteEnvio.PadLeft(13, '0');
            // The number is written back before the batch is built or sent, so a failed build or
            // send still consumes it and the next run gets a new one.
            s = "update sist_empresa set proximo_lote_servico = '" + loteEnvio + "' where empresa = " + _empresa + " and filial = " + _filial;
            Classe.DBdml(s);

            // Builds the batch from RegistrosServicos. retorno, mensagem and mensagemErroESquema
            // come back by reference and are shown in the else branch if the build does not return
            // 5800.
            resultado_env = NFServicoUtil.geraLoteRPS(RegistrosServicos, loteEnvio,
                _nomeCertificadoEmpresa, _codigoMunicipioIBGE,
                ref retorno, ref mensagem, ref mensagemErroESquema, _licenca_bibl_servico);

            // Only a build code of 5800 lets the batch be sent. Any other code shows the build and
            // schema messages and then falls through to the refresh calls at the end.
            if (retorno == 5800)
            {
                // Sends the built batch. The protocol, batch number and receipt date filled in
                // here are what the status polling and the save step use afterwards.
                xml_envio_lote = NFServicoUtil.EnviaLoteRPS(_codigoMunicipioIBGE, _nomeCertificadoEmpresa,
                _tipoAmbienteServicos, versao,
                ref resultado_env, ref retornoWS, ref xml_retorno_envio,
                _CNPJEmpresaPrestadora, ref numeroLote, ref dataRecebimento, ref protocolo, ref mensagemWS,
                _proxy, _usuario, _senha, _licenca_bibl_servico);

                // Any send code other than 5000 goes to the else branch, which logs the error and
                // returns before the refresh calls.
                if (retornoWS == 5000)
                {
                    if (mensagemWS.Length > 0)
                    {
                        MessageBox.Show("Mensagem: " + mensagemWS);
                    }
                    String situacao = "";
                    string mensagemConsulta = String.Empty;
                    int contador = 1;
                    // The progress form is repainted by explicit Update calls because the polling
                    // loop blocks the UI thread with Thread.Sleep and no window messages are
                    // processed meanwhile.
                    FormMensagem formMensagem = new FormMensagem();
                    formMensagem.LblMensagem.Text = " Por favor aguarde, processando [" + contador.ToString() + "]";
                    formMensagem.Visible = true;
                    formMensagem.Show();
                    bool consultaConcluida = false;
                    // Polls the batch status by protocol and stops when situacao is "3" or "4", or
                    // after the tenth query. contador starts at 1 and reaches 11 on the tenth
                    // pass. That allows at most ten queries with nine 3-second pauses, about 27
                    // seconds.
                    while (!consultaConcluida)
                    {
                        formMensagem.Update();
                        resultado_situacao = NFServicoUtil.ConsultaSituacaoLoteRPS(_codigoMunicipioIBGE, _nomeCertificadoEmpresa,
                            _tipoAmbienteServicos, versao,
                            ref resultado_consulta, ref retorno, ref mensagem,
                            _CNPJEmpresaPrestadora, _inscricaoMunicipal, protocolo,
                            ref numeroLote, ref situacao, ref mensagemConsulta, _proxy, _usuario, _senha, _licenca_bibl_servico);
                        contador++;
                        if (situacao == "3" || situacao == "4" || contador > 10)
                        {
                            consultaConcluida = true;
                        }
                        formMensagem.LblMensagem.Text = " Por favor aguarde, processando [" + contador.ToString() + "]";
                        formMensagem.Update();
                        // An empty situacao means the query returned no status. The loop is left
                        // at once without sleeping, and codigoErro below is taken from whatever
                        // mensagemConsulta holds.
                        if (situacao == "")
                        {
                            formMensagem.Visible = false;
                            break;
                        }
                        // No pause follows the final query, so a finished or exhausted poll
                        // continues without an extra 3-second delay.
                        if (!consultaConcluida)
                            System.Threading.Thread.Sleep(3000);
                    }
                    formMensagem.Visible = false;
                    formMensagem.Dispose();

                    // codigoErro holds the first three characters of the status message, such as
                    // "E10" or "E92". It stays empty when there is no message, which routes to the
                    // generic error branch unless situacao is "4".
                    String codigoErro = String.Empty;
                    if (mensagemConsulta.Length > 0)
                    {
                        codigoErro = mensagemConsulta.Substring(0, 3);
                    }

                    // Status "4" and code E10 both lead to fetching the batch result.
                    // ConsultaLoteRPS reuses retorno and mensagem, overwriting the values left by
                    // the build and polling steps.
                    if (situacao == "4" || codigoErro == "E10")
                    {
                        xml_consulta_lote = NFServicoUtil.ConsultaLoteRPS(_codigoMunicipioIBGE, _nomeCertificadoEmpresa,
                            _tipoAmbienteServicos, versao,
                            ref resultado_consulta, ref retorno, ref mensagem,
                            _CNPJEmpresaPrestadora, _inscricaoMunicipal, protocolo,
                            ref mensagemWS, _proxy, _usuario, _senha, _licenca_bibl_servico);

                        // A result code of 5000 shows the batch number, protocol and message. Any
                        // other code logs the query error in the grid and sets houveErroServico.
                        if (retorno == 5000)
                        {
                            MessageBox.Show("Lote enviado com sucesso sob o número: " + numeroLote + " Protocolo: " + protocolo + " Mensagem WS:" + mensagemWS);
                            // A result message starting with E10 is treated like status "4", so
                            // the save step below stores the notes as validated.
                            if (mensagemWS.Length > 0)
                            {
                                codigoErro = mensagemWS.Substring(0, 3);
                            }
                            if (codigoErro == "E10")
                            {
                                situacao = "4";
                            }
                        }
                        else
                        {
                            _formErroNF.dadosGradeResumo(0, String.Empty, "Houve ERRO na consulta do lote",
                                "É preciso verificar a mensagem abaixo e corrigir se necessário", String.Empty);
                            _formErroNF.dadosGradeResumo(0, String.Empty, "Consulta lote: " + mensagem,
                                 "Lote: " + numeroLote + " Protocolo: " + protocolo + " Msg retorno: " + mensagemWS, String.Empty);
                            // houveErroServico is read later by GravarXMLServicoNoBanco, which
                            // then shows the error grid even when all its own updates succeed.
                            houveErroServico = true;
                        }
                    }
                    else if (codigoErro == "E92")
                    {
                        // For code E92 the batch was received but not yet processed. The user is
                        // told to query later, and the raw status XML is logged in the grid.
                        MessageBox.Show("Esse RPS foi enviado para a base de dados, mas ainda não foi processado. Faça uma nova consulta mais tarde, através do botão CONSULTAR RETORNO "
                          + numeroLote + " Protocolo: " + protocolo + " Mensagem WS:" + mensagemWS);
                        _formErroNF.dadosGradeResumo(0, string.Empty, "Houve ERRO na consulta do lote",
                                 "É preciso verificar a mensagem abaixo e corrigir se necessário", string.Empty);
                        _formErroNF.dadosGradeResumo(0, string.Empty, "Consulta lote: " + mensagem,
                             "Lote: " + numeroLote + " Protocolo: " + protocolo + " Msg retorno: " + mensagemWS, string.Empty);
                        _formErroNF.dadosGradeResumo(0, string.Empty, "XML: " + resultado_situacao,
                            string.Empty, string.Empty);
                        houveErroServico = true;
                    }
                    else
                    {
                        // Any other outcome is logged as a processing error that needs a corrected
                        // resend. This includes a poll that ran out of attempts or got no status
                        // at all.
                        _formErroNF.dadosGradeResumo(0, String.Empty, "Houve ERRO no processamento do lote",
                            "É preciso corrigir e enviar o lote novamente", String.Empty);
                        _formErroNF.dadosGradeResumo(0, String.Empty, "EnviaLote: " + xml_retorno_envio,
                             "Lote: " + numeroLote + " Protocolo: " + protocolo + " Msg retorno: " + mensagemWS + " Resultado situação: " + codigoErro, String.Empty);
                        _formErroNF.dadosGradeResumo(0, String.Empty, "Consulta situação lote: " + mensagem,
                        " Resultado consulta: " + retorno + "XML" + resultado_situacao, String.Empty);
                        houveErroServico = true;
                    }
                    // The batch number and protocol are shown on the form after every successful
                    // send, whatever the polling outcome, so the batch can be queried later.
                    TxtLoteServico.Text = numeroLote;
                    TxtProtocoloServico.Text = protocolo;
                    // E10 routes to GravarXMLConsultaServicoNoBanco. Every other outcome of this
                    // branch, errors included, still saves the XML through
                    // GravarXMLServicoNoBanco, which marks notes validated only for status "4".
                    if (codigoErro == "E10")
                    {
                        GravarXMLConsultaServicoNoBanco(numeroLote, protocolo, dataRecebimento, xml_envio_lote, xml_consulta_lote,
                            situacao);
                    }
                    else
                    {
                        GravarXMLServicoNoBanco(numeroLote, protocolo, dataRecebimento, xml_envio_lote, xml_consulta_lote,
                            situacao);
                    }
                }
                else
                {
                    // A failed send is logged, shown and ends the method early. This skips the
                    // checks and range refresh below, which the other paths reach.
                    _formErroNF.dadosGradeResumo(0, String.Empty, "Houve ERRO no processamento do lote",
                        "É preciso enviar o lote novamente Resultado: " + retornoWS, String.Empty);
                    _formErroNF.dadosGradeResumo(0, String.Empty, "EnviaLote: " + xml_retorno_envio,
                        "Lote: " + numeroLote + " Protocolo: " + protocolo + " Resultado: " + retornoWS
                        + " Msg retorno: "+mensagemWS, String.Empty);
                    MessageBox.Show("Erro no envio do lote:  Resultado: " + retornoWS + " Mensagem: " + xml_retorno_envio);
                    houveErroServico = true;
                    
                    return;
                }
            }
            else
            {
                MessageBox.Show("Erro na montagem da estrutura do arquivo RPS:  Resultado: " + retorno + " Mensagem: " + mensagem + " Erros: " + mensagemErroESquema);
            }
            // Reached after a build failure or after a completed send-and-poll. These calls
            // refresh the form's view of generated notes and the note range.
            VerificaNFSEgerado();
            VerificaNFSEgeradoRPS();
            NotasServicoIntervalo();
        }
        /// <summary>
        /// Stores the batch data on each note in dsServico's nota_servico table, with one UPDATE
        /// per row. A failure on one note is logged in the error grid and the loop moves on to the
        /// next. Returns false if any row failed.
        /// </summary>
        private Boolean GravarXMLServicoNoBanco(string _loteControle, string _protocolo,
            String _dataRecebimento, string _xml_envio_lote,
            String _xml_consulta_lote, String _situacao)
        {
            bool retornoFuncao = true;
            int nota_servico = 0;
            String serie_nota = "";
            string situacao = "";
            if (_loteControle.Length == 0)
            {
                _loteControle = "";
            }
            // Status "4" from the polling step is stored as "S" in nota_validada; any other
            // status, including an empty one, is stored as "N".
            if (_situacao == "4")
            {
                situacao = "S";
            }
            else
            {
                situacao = "N";
            }
      
            try
            {
                for (int i = 0; i <= dsServico.Tables["nota_servico"].Rows.Count - 1; i++)
                {
                    // Each note uses its own connection, and no transaction is shared between
                    // them. Notes already updated stay updated when a later one fails.
                    OracleConnection conn = Classe.ConexaoBanco();
                    conn.Open();
                    OracleCommand cmd = conn.CreateCommand();
                    try
                    {
                        nota_servico = Convert.ToInt32(dsServico.Tables["nota_servico"].Rows[i]["nota_servico"].ToString());
                        serie_nota = dsServico.Tables["nota_servico"].Rows[i]["serie"].ToString();

                        // The company, branch and note key are placed in the SQL text, while the
                        // XML, batch data, user and series are bound as parameters.
                        cmd.CommandText = @"UPDATE coml_nota_servico "
                        + @" SET xml_envio_lote = :p_xml_envio, "
                        + @" xml_consulta_lote = :p_xml_consulta, "
                        + @" lote_controle = :p_lote_controle, "
                        + @" protocolo = :p_protocolo, "
                        + @" data_recebimento = :p_data_recebimento, "
                        + @" login_nfe = :p_login_nfe, "
                        + @" nota_validada = :p_situacao "
                        + @" WHERE empresa = " + _empresa
                        + @" AND filial =  " + _filial
                        + @" AND nota_servico = " + nota_servico + " And serie = :p_serie";

                        cmd.Parameters.Add(":p_xml_envio", OracleType.VarChar).Value = _xml_envio_lote;
                        cmd.Parameters.Add(":p_xml_consulta", OracleType.VarChar).Value = _xml_consulta_lote;
                        cmd.Parameters.Add(":p_lote_controle", OracleType.VarChar).Value = _loteControle;
                        cmd.Parameters.Add(":p_protocolo", OracleType.VarChar).Value = _protocolo;
                        cmd.Parameters.Add(":p_data_recebimento", OracleType.VarChar).Value = _dataRecebimento;
                        cmd.Parameters.Add(":p_login_nfe", OracleType.VarChar).Value = _usuarioAmbiente;
                        cmd.Parameters.Add(":p_situacao", OracleType.VarChar).Value = situacao;
                        cmd.Parameters.Add(":p_serie", OracleType.VarChar).Value = serie_nota;
                        cmd.ExecuteNonQuery();
                        cmd.Parameters.Clear();
                    }

                    catch (Exception exc)
                    {
                        retornoFuncao = false;
                        _formErroNF.dadosGradeResumo(nota_servico, serie_nota, "Atualizando NFe Serviço: Não foi possível efetuar a atualização da nota fiscal na base de dados.", exc.Message, string.Empty);
                    }
                    finally
                    {
                        cmd.Dispose();
                        conn.Close();
                        conn.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                // The outer catch covers errors outside the per-row handling, such as a missing
                // nota_servico table in dsServico. It leaves retornoFuncao unchanged.
                MessageBox.Show("Houve um erro ao fazer atualização na nota de serviço: " + e);
            }
            // The error grid is shown modally if an update failed here or if the sending steps set
            // houveErroServico, so send errors and save errors appear together.
            if (!retornoFuncao || houveErroServico)
            {
                //Trava o error na tela
                _formErroNF.ShowDialog();
            }
            return retornoFuncao;
        }
        /// <summary>
        /// Calls pkgNFE.NFE_SERVICO_INTERVALO for the company, branch and the series typed in
        /// TxtSerieNFS, then reads the first and last note numbers. Returns true only when the
        /// cursor has at least one row; with several rows, the last one fills the text boxes.
        /// </summary>
        private Boolean NotasServicoIntervalo()
        {
            bool retornoFuncao = false;
            string NFSCInicial = "";
            string NFSCFinal = "";
            OracleConnection conn = Classe.ConexaoBanco();
            OracleCommand cmd = new OracleCommand("pkgNFE.NFE_SERVICO_INTERVALO", conn);
            cmd.Connection = conn;
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add("p_empresa", OracleType.Number, 5).Value = _empresa;
            cmd.Parameters.Add("p_filial", OracleType.Number, 5).Value = _filial;
            cmd.Parameters.Add("p_serie", OracleType.VarChar, 2).Value = TxtSerieNFS.Text;
            // The procedure returns its rows through a ref cursor output parameter, which
            // ExecuteReader exposes as the data reader.
            cmd.Parameters.Add("cur_nfe", OracleType.Cursor).Direction = ParameterDirection.Output;
            try
            {
                conn.Open();
                OracleDataReader dr = Classe.DBReader();
                dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    NFSCInicial = dr["nota_inicial"].ToString();
                    NFSCFinal = dr["nota_final"].ToString();
                    TxtNFSInicial.Text = NFSCInicial;
                    TxtNFSFinal.Text = NFSCFinal;
                    retornoFuncao = true;
                }
            }
            catch (Exception erro)
            {
                // Errors are shown and swallowed. The method then returns false and the text boxes
                // keep their previous values.
                MessageBox.Show("Não foi possível obter o intervalo das notas de serviço.\n\n" + erro.Message, "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
            }
            return retornoFuncao;
        }
        #endregion
        #region Subs Services
        /// <summary>
        /// Sends a correction event for one issued note. FormCCe supplies the note and series.
        /// pkgnfe.nfe_cce then supplies the key, text, correction number, CNPJ and current
        /// situation. Situation 0 goes on to send; 9 offers to mail the stored XML instead; any
        /// other value stops. On status 135 the protocol and reply are written first, then the sent
        /// XML as a CLOB.
        /// </summary>
        private void btnCCE_Click(object sender, EventArgs e)
        {
            FormCCe formCCe = new FormCCe(this);
            formCCe.StartPosition = FormStartPosition.CenterScreen;
            formCCe.ShowDialog();

            // When the dialog's flagRetornoCanc converts to false, the handler disposes the dialog
            // and stops before anything is queried.
            if (!Convert.ToBoolean(formCCe.flagRetornoCanc))
            {
                formCCe.Dispose();
                return;
            }

            // A new error grid is created on each click, so rows from earlier clicks do not carry
            // over.
            _formErroNF = new FormErroNF(this);
            _formErroNF.paramentros(_empresa, _filial, Convert.ToInt32(_usuarioAmbiente), _sessaoAmbiente);
            _formErroNF.montaGradeResumo();

            string xmlRetorno = "";
            string mensagem = "";
            int cStat = 0;
            string motivo = string.Empty;
            string dataProtocolo = string.Empty;
            string numeroProtocolo = string.Empty;
            string descEvento = string.Empty;
            string Chave = string.Empty;
            // Serie and notaFiscal are copied out here because the dialog is disposed a few lines
            // below.
            string serie = formCCe.Serie;
            string _nota = string.Empty;
            int _notaFiscal = formCCe.notaFiscal;
            string CNPJEmpresa = string.Empty;
            int numeroCorrecao = 0;
            formCCe.Dispose();
            // Sets the session on Classe before any connection is opened; the CLOB step sets it
            // again before its own connection.
            Classe.Sessao = _sessaoAmbiente;

            OracleConnection conn = Classe.ConexaoBanco();
            OracleCommand cmd = Classe.ConexaoComando("pkgnfe.nfe_cce");
            cmd.Connection = conn;
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Parameters.Add("p_empresa", OracleType.Number, 3).Value = _empresa;
            cmd.Parameters.Add("p_filial", OracleType.Number, 3).Value = _filial;
            cmd.Parameters.Add("p_nota_fiscal", OracleType.Number, 8).Value = _notaFiscal;
            cmd.Parameters.Add("p_serie", OracleType.VarChar, 2).Value = serie;
            cmd.Parameters.Add("cur_nfe_cce", OracleType.Cursor).Direction = ParameterDirection.Output;
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                conn.Open();
                OracleDataReader dr = Classe.DBReader();
                dr = cmd.ExecuteReader();
                // Only the first cursor row is read, and all the columns below come from it.
                dr.Read();

                Chave = dr["chave_nfe"].ToString();
                descEvento = dr["descricao"].ToString();
                numeroCorrecao = Convert.ToInt32(dr["numero_correcao"].ToString());
                _nota = dr["NOTA_FISCAL"].ToString();
                int situacao = Convert.ToInt32(dr["situacao"].ToString());
                CNPJEmpresa = dr["CNPJ"].ToString();
                // situacao chooses the path. 9 marks an already-sent correction, 0 continues to
                // sending after the finally block, and any other value stops with a message.
                switch (situacao)
                {
                    // The return statements inside this case still run the finally block, so the
                    // connection is closed whichever way the try is left.
                    case 9:
                        DialogResult msg;
                        msg = MessageBox.Show("Carta de correção já enviada para esta nota! Deseja enviar o XML da CCe para o cliente?", "NFe Belvebex", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                        if (msg == DialogResult.Yes)
                        {
                            string pasta = _pastaNFE + @"\";
                            try
                            {
                                if (!Directory.Exists(pasta))
                                    Directory.CreateDirectory(pasta);
                            }
                            catch
                            {
                                MessageBox.Show("Não foi possível criar a pasta: " + _pastaNFE + ".\nFavor criar manualmente.", "NFe Belvebex",
                                  MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                return;
                            }
                            // A new MailMessage is needed for each send because geraXmlCCe
                            // disposes email in its finally block. The three helpers run in this
                            // order, and each failure gets its own numbered message.
                            email = new MailMessage();
                            if (!dadosRemetenteEmail())
                            {
                                MessageBox.Show("1.2 Erro ao enviar XML da carta de correção.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                return;
                            }
                            if (!dadosDestinatarioEmail(_nota, serie))
                            {
                                MessageBox.Show("1.1 Erro ao enviar XML da carta de correção.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                return;
                            }
                            if (!geraXmlCCe(_nota, serie, pasta))
                            {
                                MessageBox.Show("1.0 Erro ao enviar XML da carta de correção.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                return;
                            }
                            MessageBox.Show("E-mail da carta de correção enviado com sucesso!.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                        return;
                    case 0:
                        break;
                    default:
                        MessageBox.Show("Esta nota não está com situação normal, não pode ser enviado carta de correção.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                }
            }
            catch (Exception ex)
            {
                // Any read failure is logged in the grid and shown modally before returning.
                // Examples are an empty cursor or a non-numeric numero_correcao or situacao.
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
                MessageBox.Show(@"Não foi possível Recuperar os dados da nota para envio da carta de correção. ", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                _formErroNF.dadosGradeResumo(_notaFiscal, serie, "Carta de correção: Não foi possivel Fazer a leitura da informações da carta de correção.", ex.Message, string.Empty);
                _formErroNF.ShowDialog();
                return;
            }
            finally
            {
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
                Cursor.Current = Cursors.Default;
            }
            /////////////////////Acha o certificado somente para quem vai utilizar////////////
            _nomeCertificadoEmpresa = nomeCertificado(_nomeCertificadoEmpresa, CNPJEmpresa);
            // An empty certificate name from the lookup by CNPJ stops the send before the web
            // service is contacted.
            if (_nomeCertificadoEmpresa == String.Empty)
            {
                MessageBox.Show(@"Não foi possível realizar o envio por falta de um Certificado válido!", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;

            }
            //////////////////////////////////////////////////////////////////////////////////
            string xmlCCe = util2G.EnviaCCe2G(_siglaWS, _tipoAmbiente, _nomeCertificadoEmpresa, "4.00",
                ref xmlRetorno, ref mensagem, ref cStat, ref motivo, Chave, descEvento, 1, numeroCorrecao, "",
                ref numeroProtocolo, ref dataProtocolo, _proxy, _usuario, _senha, _licenca_biblioteca);

            // The signed event XML comes back as xmlCCe, and the reply fills xmlRetorno, cStat,
            // motivo, numeroProtocolo and dataProtocolo. Only cStat 135 takes the storing path;
            // any other value goes to the else branch, which saves the reply to a file and logs
            // it.
            if (cStat == 135)
            {
                OracleConnection conn_2 = Classe.ConexaoBanco();
                conn_2.Open();
                OracleCommand cmd_2 = conn_2.CreateCommand();
                // The 'T' between date and time in the protocol timestamp is replaced by a space
                // before Convert.ToDateTime parses it with the current culture.
                DateTime dt = Convert.ToDateTime(dataProtocolo.Replace("T", " "));
                try
                {
                    // Marks the correction row, keyed by company, branch, note, series and
                    // correction number, as sent with situacao 9. This is the value the situation
                    // check above and the query in geraXmlCCe look for.
                    cmd_2.CommandText = @"UPDATE FISC_CARTA_CORRECAO_ELETRONICA "
                        + @" SET numero_protocolo = :p_protocolo, "
                        + @" data_protocolo = :p_data_cce, "
                        + @" XML_retorno = :p_msgDados, "
                        + @" situacao = 9 "
                        + @" WHERE empresa = " + _empresa
                        + @" AND filial =  " + _filial
                        + @" AND nota_fiscal = :p_nota_fiscal"
                        + @" And serie = :p_serie"
                        + @" and numero_correcao = :p_numero_correcao";
                    cmd_2.Parameters.Add(":p_protocolo", OracleType.VarChar).Value = numeroProtocolo;
                    cmd_2.Parameters.Add(":p_msgDados", OracleType.VarChar).Value = xmlRetorno;
                    cmd_2.Parameters.Add(":p_data_cce", OracleType.DateTime).Value = dt;
                    cmd_2.Parameters.Add(":p_nota_fiscal", OracleType.VarChar).Value = _notaFiscal;
                    cmd_2.Parameters.Add(":p_serie", OracleType.VarChar).Value = serie;
                    cmd_2.Parameters.Add(":p_numero_correcao", OracleType.VarChar).Value = numeroCorrecao;

                    cmd_2.ExecuteNonQuery();
                    cmd_2.Parameters.Clear();
                }
                catch (Exception exc)
                {
                    MessageBox.Show(exc.Message + "Não foi possível efetuar a atualização da nota fiscal na base de dados.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    _formErroNF.dadosGradeResumo(_notaFiscal, serie, "Carta Correção NFe: Não foi possível efetuar a atualização da nota fiscal na base de dados.", exc.Message, string.Empty);
                    _formErroNF.ShowDialog();
                }
                finally
                {
                    cmd_2.Dispose();
                    conn_2.Close();
                    conn_2.Dispose();
                }
                // The sent XML is stored in a second step on its own connection and transaction,
                // after the protocol update above has already run.
                try
                {
                    Classe.Sessao = _sessaoAmbiente;
                    OracleConnection cnn = Classe.ConexaoBanco();
                    OracleCommand cmdClob = new OracleCommand();
                    OracleLob clb = null;
                    try
                    {
                        cnn.Open();
                        cmdClob = cnn.CreateCommand();
                        OracleTransaction txn = cnn.BeginTransaction();

                        cmdClob.Transaction = txn;
                        // An anonymous PL/SQL block creates a temporary CLOB and hands it back
                        // through the output parameter. It is created inside the transaction,
                        // which OracleLob writes require.
                        cmdClob.CommandText = "declare xx clob; begin dbms_lob.createtemporary(xx, false, 0); :tempclob := xx;   end;";
                        cmdClob.Parameters.Add(new OracleParameter("tempclob", OracleType.Clob)).Direction = ParameterDirection.Output;
                        cmdClob.ExecuteNonQuery();

                        // copy a string to a byte[]
                        byte[] bytes = Encoding.Unicode.GetBytes(xmlCCe);

                        // The bytes come from Encoding.Unicode because System.Data.OracleClient
                        // writes CLOB data as UTF-16. BeginBatch and EndBatch wrap the single
                        // write.
                        clb = (OracleLob)cmdClob.Parameters[0].Value;
                        clb.BeginBatch(OracleLobOpenMode.ReadWrite);
                        clb.Write(bytes, 0, bytes.Length);
                        clb.EndBatch();

                        // The same command is reused: parameters are cleared and it switches to a
                        // text UPDATE that binds the filled CLOB by name with the row keys.
                        cmdClob.Parameters.Clear();
                        cmdClob.CommandType = CommandType.Text;
                        cmdClob.CommandText = @"UPDATE FISC_CARTA_CORRECAO_ELETRONICA "
                            + @" SET xml_cce = :clb "
                            + @" WHERE empresa = " + _empresa
                            + @" AND filial =  " + _filial
                            + @" AND nota_fiscal = :p_nota_fiscal"
                            + @" And serie = :p_serie"
                            + @" and numero_correcao = :p_numero_correcao";
                        cmdClob.Parameters.Add(":p_nota_fiscal", OracleType.VarChar).Value = _notaFiscal;
                        cmdClob.Parameters.Add(":p_serie", OracleType.VarChar).Value = serie;
                        cmdClob.Parameters.Add(":p_numero_correcao", OracleType.VarChar).Value = numeroCorrecao;
                        cmdClob.Parameters.Add(new OracleParameter("clb", OracleType.Clob)).Value = clb;

                        try
                        {
                            cmdClob.ExecuteNonQuery();
                            txn.Commit();
                        }
                        catch (OracleException ex)
                        {
                            // The wrapper is a plain Exception, so the OracleException catch below
                            // does not take it and the outermost catch logs it. Commit runs only
                            // when the UPDATE succeeded.
                            throw new Exception(@"Erro na atualização do xml na carta de correção ", ex);
                        }
                        finally
                        {
                            cmdClob.Dispose();
                            txn.Dispose();
                            cnn.Close();
                        }
                    }
                    catch (OracleException exc)
                    {
                        MessageBox.Show(exc.Message + "Não foi possível efetuar a atualização da nota fiscal na base de dados.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        _formErroNF.dadosGradeResumo(_notaFiscal, serie, "Carta Correção NFe: Não foi possível efetuar a atualização da nota fiscal na base de dados.", exc.Message, string.Empty);
                        _formErroNF.ShowDialog();
                    }
                    finally
                    {
                        cnn.Dispose();
                    }
                }
                catch (Exception exc)
                {
                    MessageBox.Show(exc.Message + "Não foi possível efetuar a atualização da nota fiscal na base de dados.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    _formErroNF.dadosGradeResumo(_notaFiscal, serie, "Carta Correção NFe: Não foi possível efetuar a atualização da nota fiscal na base de dados.", exc.Message, string.Empty);
                    _formErroNF.ShowDialog();
                }
                MessageBox.Show("Carta correção enviada com sucesso!", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                // The rejection reply is written through criaArquivo to a file named after the
                // note and series. The returned path is stored as the last column of the error
                // row.
                MessageBox.Show("Não foi possível enviar a Carta de Correção.\nVerifique as inconsistencias listadas.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                string path = string.Empty;
                path = criaArquivo(_notaFiscal.ToString() + "-" + serie, xmlRetorno);
                _formErroNF.dadosGradeResumo(_notaFiscal, serie, "Carta Correção NFe: Não foi possível enviar a Carta de Correção " + mensagem, motivo, path);
                _formErroNF.ShowDialog();
            }
        }
        /// <summary>
        /// Reads the stored XML of the latest correction for a note and series and writes it to
        /// _pastaNFE. It then mails that file and the matching PDF through the email and smtp
        /// fields. Returns false when no XML is stored, when the PDF cannot be attached, or when
        /// sending fails.
        /// </summary>
        private bool geraXmlCCe(string pNotaFiscal, string pSerie, string pCaminho)
        {
            string xContents = string.Empty;
            OracleConnection connCCe = Classe.ConexaoBanco();
            OracleCommand cmdCCe = connCCe.CreateCommand();
            try
            {
                connCCe.Open();
                // The subquery picks the highest numero_correcao for the note, and the outer
                // filter also requires situacao 9. If the latest correction is not marked sent, no
                // row comes back. nvl gives 0 when the note has no corrections.
                cmdCCe.CommandText = @"select XML_CCE"
                + @" from fisc_carta_correcao_eletronica n "
                + @" where n.empresa = " + _empresa
                + @" and n.filial = " + _filial
                + @" and n.nota_fiscal = :p_nota_fiscal"
                + @" and n.situacao = 9"
                + @" and n.serie = :p_serie"
                + @" and n.numero_correcao = (select nvl(max(numero_correcao),0) from fisc_carta_correcao_eletronica o where o.empresa  = n.empresa"
                + @" and o.filial   = n.filial"
                + @" and o.serie    = n.serie"
                + @" and o.nota_fiscal = n.nota_fiscal)";
                cmdCCe.Parameters.Add(":p_nota_fiscal", OracleType.VarChar).Value = pNotaFiscal;
                cmdCCe.Parameters.Add(":p_serie", OracleType.VarChar).Value = pSerie;
                // ExecuteScalar gives null when no row matches, and Convert.ToString turns that or
                // DBNull into an empty string, which the length check below catches.
                xContents = Convert.ToString(cmdCCe.ExecuteScalar());
                cmdCCe.Parameters.Clear();
            }
            finally
            {
                cmdCCe.Dispose();
                connCCe.Close();
                connCCe.Dispose();
            }
            if (xContents.Length < 1)
            {
                pCaminho = "";
                return false;
            }
            // Example: note "123" and series "1" give _pastaNFE\123_1-CCe.xml. FileMode.Create
            // replaces an existing file of that name.
            pCaminho = _pastaNFE + @"\" + pNotaFiscal + "_" + pSerie + "-CCe.xml";
            FileStream myFile = new FileStream(pCaminho, FileMode.Create);
            // Encoding.UTF8 makes the StreamWriter write a UTF-8 byte-order mark before the XML.
            StreamWriter arquivoTexto = new StreamWriter(myFile, Encoding.UTF8);
            arquivoTexto.Write(xContents);
            arquivoTexto.Flush();
            arquivoTexto.Close();
            myFile.Close();
            try
            {
                email.Subject = "NFe - CCe " + pNotaFiscal + "_" + pSerie + " - " + nomeRazaoRemetente;
                email.IsBodyHtml = true;
                // valorFaturado is formatted with the current culture's separators. For example,
                // 1234.5 becomes "1.234,50" under pt-BR and "1,234.50" under en-US.
                email.Body =
                "<font face='calibri'>Prezado (a)<br><br>" +
                "Em Anexo segue Carta de Correção eletrônica (NFe-CCe) da Empresa:<br>" +
                "<b>" +
                nomeRazaoRemetente +
                "<br>" +
                "CNPJ: " + cnpjEmpresaRemetente +
                "</b>" +
                "<br><br>" +
                "Para a Empresa:<br>" +
                "<b>" +
                nomeDestinatario +
                "<br>" +
                "CNPJ: " + cnpjDestinatario +
                "</b>" +
                "<br><br>" +
                "Número da NFe: " + pNotaFiscal + "<br>" +
                "Série da NFe: " + pSerie + "<br>" +
                "Valor Faturado: R$ " + valorFaturado.ToString("##,###,###,##0.00") + "<br>" +
                "Chave de Acesso: " + "<b>" + chaveDestinatario + "</b>" + "<br><br>" +
                "<p align='justify'> Caso seja necessário a mudança do e-mail para enviar a NFe, favor " +
                "responder este e-mail, informando o novo e-mail para mudança.</p>" +
                "<p align='justify'>Para verificar a validade da assinatura e autenticidade do arquivo XML o destinatário tem à disposição o aplicativo " +
                "\"visualizador\", desenvolvido pela Receita Federal do Brasil - disponível na opção \"download\" do Portal Nacional da NF-e (" +
                "<a href='www.nfe.fazenda.gov.br'>www.nfe.fazenda.gov.br</a>). Tanto o emitente, quanto o destinatário da NF-e deverão conservar a NF-e e CCe em arquivo XML " +
                "pelo prazo previsto na legislação, para apresentação ao fisco quando solicitado, e utilizar o código \"55\" na escrituração da NF-e para identificar o modelo.</p>" +
                "<p>Nota eletrônica gerada por " +
                "Belvebex® Tecnologia" +
                " - <a href='www.belvebex.example'>www.belvebex.example</a>." +
                "</p>" +
                "<br>" +
                "Atenciosamente" +
                "<br>" +
                "<br>" +
                "______________________________" +
                "_____________" +
                "<br>" +
                "<b>" +
                nomeFantasiaRemetente + "</b>" + "<br>" +
                nomeRazaoRemetente + "<br>" +
                cnpjEmpresaRemetente +
                "<br>" +
                foneEmpresaRemetente + "." +
                "</font>";

                // Clearing first drops attachments left on the shared email object before this
                // message's files are added.
                email.Attachments.Clear();
                Attachment anexo = new Attachment(_pastaNFE + @"\" + pNotaFiscal + "_" + pSerie + "-CCe.xml");
                email.Attachments.Add(anexo);
                try
                {
                    // The PDF named <note>_<series>_cce.pdf must already exist in _pastaNFE; the
                    // Attachment constructor throws when it cannot open the file. The message then
                    // asks for the PDF to be generated, and the method returns false without
                    // sending.
                    anexo = new Attachment(_pastaNFE + @"\" + pNotaFiscal + "_" + pSerie + "_cce.pdf");
                    email.Attachments.Add(anexo);
                }
                catch (Exception ex)
                {
                    resumoEmail = "Gerar PDF da CCe antes de enviar o email.\n" + ex.Message;
                    MessageBox.Show("Gerar PDF da CCe antes de enviar o email.\n" + ex.Message, "Erro E-mail CCe");
                    return false;
                }
                // Definindo os dados do SMTP
                ServicePointManager.ServerCertificateValidationCallback = (remetente, certificado, cadeia, errosPolitica) => errosPolitica == SslPolicyErrors.None;
                // Just before this send, the process-wide certificate callback is set to accept a
                // server certificate only when there are no SSL policy errors. It stays in effect
                // for later connections in the process.
                smtp.Send(email);
                return true;
            }
            catch (Exception ex)
            {
                resumoEmail = ex.Message;
                MessageBox.Show(ex.Message);
                return false;
            }
            finally
            {
                // Disposing email also releases the attachment file handles, after success or
                // failure. The caller must create a new MailMessage before the next call.
                email.Dispose();
            }
        }
        #endregion
    }
}
