/*
 * Cancels, checks and backs up municipal service invoices (NFSe) and batch-prints invoice PDFs,
 * all as handlers on one form. The cancel handler reads a note's state through a stored procedure.
 * It then cancels the note either with the certificate-based NFServicoUtil library or with an HTTP
 * DELETE, chosen by tipo_emissor_nfse, and stamps the row canceled only after a success reply.
 * VerificaNFSEgeradoRPS and btBackupXmlNfse_Click send RPS numbers to ConsultaNFSeRPS and parse
 * the returned XML; they share the retornonfse field as a one-run success flag. btPDFbackup_Click
 * counts the notes with retornaNumeroPeriodo to size the progress bar, then launches one external
 * report process per note.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Data.OracleClient;
using ICSharpCode.SharpZipLib.Zip;
using Belvebex;
using NFe_Util_2G;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Xml;
using NFSe_Util;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Net.Security;
using System.Security.Cryptography;

namespace QuavoVex
{
  public partial class FormEnvioNF : Form
  {
        /// <summary>
        /// Reads the chosen note's number and series from a modal dialog and loads its state from
        /// pkgnfe.nfse_cancto. It refuses normal or already-canceled notes and asks for
        /// confirmation. Only after that does it send the cancellation through the path
        /// tipo_emissor_nfse selects. The local row in coml_nota_servico is marked canceled only
        /// when the reply counts as success: code E79 for the library path, or status "cancelado" /
        /// codigo "nfe_cancelada" for the HTTP path. Every failure adds a row to _formErroNF and
        /// shows it.
        /// </summary>
        private void btCancelarNFSe_Click(object sender, EventArgs e)
        {
            // codigo_cancelamento, data_hora and later erro_completo are ref outputs of
            // CancelaNFSe; codigoMensagem stays empty unless erro_completo comes back with text.
            string codigo_cancelamento = "";
            string data_hora = "";
            string codigoMensagem = "";

            FormCancelarNF telacancelar = new FormCancelarNF(this);

            telacancelar.ShowDialog();
            // A false flagRetornoCanc means the dialog was left without choosing a note, so the
            // method returns before opening any connection or resolving the certificate.
            if (!telacancelar.flagRetornoCanc)
            {
                telacancelar.Dispose();
                return;
            }

            // The error form is built and its summary grid prepared up front, so that every later
            // failure branch can just append a row and show it.
            _formErroNF = new FormErroNF(this);
            _formErroNF.paramentros(_empresa, _filial, Convert.ToInt32(_usuarioAmbiente), _sessaoAmbiente);
            _formErroNF.montaGradeResumo();

            _nomeCertificadoEmpresa = nomeCertificado(_nomeCertificadoEmpresa, _CNPJEmpresaPrestadora);

            string numero_RPS = string.Empty;
            string xmlResposta = "";
            string msgRetorno = "";
            int codigoRetorno = 0;

            string statusFocus = string.Empty;
            string mensagemErro = string.Empty;
            string nota_validada = string.Empty;
            string Serie = telacancelar.Serie;
            int ln_notafiscal = telacancelar.notaFiscal;
            // orig is passed unchanged as the origin argument of every NFServicoUtil call in this
            // handler.
            string orig = "1";
            string erro_completo = "";

            string inscricaoMunicipal;
            string numeroNfse = string.Empty;

            telacancelar.Dispose();

            Classe.Sessao = _sessaoAmbiente;
            OracleConnection conexaoOracleCidade = Classe.ConexaoBanco();

            // The stored procedure takes company, branch, note and series and returns its row
            // through the ref cursor cur_nfse_cancto. The sizes 3, 3, 8 and 2 set the declared
            // precision and length of each bound value.
            OracleCommand queryCidade = Classe.ConexaoComando("pkgnfe.nfse_cancto");
            queryCidade.Connection = conexaoOracleCidade;
            queryCidade.CommandType = System.Data.CommandType.StoredProcedure;

            queryCidade.Parameters.Add("p_empresa", OracleType.Number, 3).Value = _empresa;
            queryCidade.Parameters.Add("p_filial", OracleType.Number, 3).Value = _filial;
            queryCidade.Parameters.Add("p_nota_fiscal", OracleType.Number, 8).Value = ln_notafiscal;
            queryCidade.Parameters.Add("p_serie", OracleType.VarChar, 2).Value = Serie;
            // The cursor parameter has to be Output so that ExecuteReader can read the rows the
            // procedure opens on it.
            queryCidade.Parameters.Add("cur_nfse_cancto", OracleType.Cursor).Direction = System.Data.ParameterDirection.Output;


            try
            {
                Cursor.Current = Cursors.WaitCursor;
                conexaoOracleCidade.Open();
                // The reader from Classe.DBReader is replaced by ExecuteReader at once; only the
                // second assignment is used.
                OracleDataReader readerCidade = Classe.DBReader();
                readerCidade = queryCidade.ExecuteReader();
                // Only the first row is read. If the cursor returns no row, the column access
                // below throws and the catch reports that the cancellation data couldn't be read.
                readerCidade.Read();

                nota_validada = readerCidade["nota_validada"].ToString();
                // situacao must parse as an integer. nfse_numero, insc_municipal and rps read here
                // are the values later sent to the municipality or used in the URL.
                int situacao = Convert.ToInt32(readerCidade["situacao"].ToString());
                inscricaoMunicipal = readerCidade["insc_municipal"].ToString();
                numeroNfse = readerCidade["nfse_numero"].ToString();

                string cliente = readerCidade["cliente"].ToString();

                string dataCancelamento = readerCidade["data_cancelamento"].ToString();

                numero_RPS = readerCidade["rps"].ToString();

                // Returning inside the try still runs the finally block, so each early exit
                // (normal note, already canceled, user says No) closes the connection and restores
                // the cursor.
                if (situacao == 0)
                {
                    MessageBox.Show("Esta nota está com situação normal e não pode ser cancelada.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return;
                }

                // Any non-empty data_cancelamento means the cancellation was already recorded, so
                // the note isn't sent a second time.
                if (dataCancelamento.Length > 0)
                {
                    MessageBox.Show("Esta nota já está cancelada na prefeitura.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return;
                }

                // Button2 (No) is the default, so pressing Enter on this prompt does not cancel
                // the note.
                DialogResult confirmacao = MessageBox.Show("O cancelamento da NOTA: " + ln_notafiscal + " RPS: " + numero_RPS + " irá cancelar a \nNFSe: " + numeroNfse + " - Cliente: " + cliente + " na prefeitura.\nConfirma?", "NFe Belvebex",
                                    MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                                    MessageBoxDefaultButton.Button2);

                if (confirmacao == DialogResult.No)
                    return;
            }
            catch (Exception ex)
            {
                // This catch releases the command and connection, shows the failure and fills the
                // error grid with the exception text; the finally block then runs its own release
                // as well.
                queryCidade.Dispose();
                conexaoOracleCidade.Close();
                conexaoOracleCidade.Dispose();

                MessageBox.Show("Não foi possível Recuperar os dados da nota para efetuar o cancelamento. ", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Hand);


                _formErroNF.dadosGradeResumo(ln_notafiscal, Serie, "Cancelando: Não foi possivel Fazer a leitura da informações de cancelamento.", ex.Message, String.Empty);
                _formErroNF.ShowDialog();

                return;
            }
            finally
            {
                queryCidade.Dispose();
                conexaoOracleCidade.Close();
                conexaoOracleCidade.Dispose();
                Cursor.Current = Cursors.Default;
            }

            // With no usable certificate nothing is sent on either path, including the HTTP one.
            if (_nomeCertificadoEmpresa == String.Empty)
            {
                MessageBox.Show("Não foi possível realizar o envio do Lote por falta de um Certificado válido!", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // "1" selects the certificate-based library and "2" the HTTP API. These are separate
            // ifs on the same variable, so at most one runs, and any other value ends the method
            // silently after the lookup.
            if (tipo_emissor_nfse == "1")
            {
                // Cancellation is only attempted when the row's nota_validada is "S"; otherwise
                // only the error message and grid row are shown.
                if (nota_validada == "S")
                {

                    // The first call's result code and message are always shown to the user,
                    // whether or not it succeeded.
                    NFServicoUtil.CancelaNFSe(_codigoMunicipioIBGE, _nomeCertificadoEmpresa, _tipoAmbienteServicos, orig, ref xmlResposta, ref codigoRetorno, ref msgRetorno, _CNPJEmpresaPrestadora, inscricaoMunicipal, numeroNfse, _codigoMunicipioIBGE, "1", "Erro Emissao", ref codigo_cancelamento, ref data_hora, ref erro_completo, _proxy, _usuario, _senha, _licenca_bibl_servico);
                    MessageBox.Show("Resultado: " + codigoRetorno + "\nMensagem: " + msgRetorno, "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    if (codigoRetorno == 5000)//SUCESSO NA TRANSMISSÃO
                    {
                        // On 5000 the same call is made again with the same arguments. It
                        // overwrites xmlResposta, codigoRetorno, msgRetorno and erro_completo, and
                        // only this second erro_completo decides the outcome.
                        NFServicoUtil.CancelaNFSe(_codigoMunicipioIBGE, _nomeCertificadoEmpresa, _tipoAmbienteServicos, orig, ref xmlResposta, ref codigoRetorno, ref msgRetorno, _CNPJEmpresaPrestadora, inscricaoMunicipal, numeroNfse, _codigoMunicipioIBGE, "1", "Erro Emissao", ref codigo_cancelamento, ref data_hora, ref erro_completo, _proxy, _usuario, _senha, _licenca_bibl_servico);

                        // The leading three characters of erro_completo are taken as the reply
                        // code; for example "E79 ..." gives "E79", the only code treated as a
                        // successful cancellation.
                        if (erro_completo.Length > 0) codigoMensagem = erro_completo.Substring(0, 3);

                        if (codigoMensagem == "E79")
                        {
                            MessageBox.Show("Retorno: " + codigoMensagem + " Nota fiscal Cancelada com sucesso!\nMensagem: " + erro_completo, "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        else
                        {
                            MessageBox.Show("Não foi possível consultar o cancelamento da nota fiscal, tente novamente.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            _formErroNF.dadosGradeResumo(ln_notafiscal, Serie, "Cancelando NFe: Não foi possível efetuar a consulta do cancelamento da nota fiscal.", erro_completo, String.Empty);
                            _formErroNF.ShowDialog();
                        }
                    }
                    else
                    {
                        MessageBox.Show("Não foi possível realizar o cancelamento da nota fiscal, tente novamente.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        _formErroNF.dadosGradeResumo(ln_notafiscal, Serie, "Cancelando NFe: Não foi possível efetuar a consulta do cancelamento da nota fiscal.", erro_completo, String.Empty);
                        _formErroNF.ShowDialog();
                    }
                    if (codigoMensagem == "E79")
                    {

                        OracleConnection conexaoOracle = Classe.ConexaoBanco();
                        conexaoOracle.Open();
                        OracleCommand command = conexaoOracle.CreateCommand();

                        try
                        {
                            command.CommandText = "UPDATE coml_nota_servico  SET cancelada = 'S',  data_cancelamento = sysdate  WHERE empresa = " + _empresa + " AND filial =  " + _filial + " AND nota_mista = :p_nota_fiscal And serie = :p_serie and data_cancelamento is null";
                            command.Parameters.Add(":p_nota_fiscal", OracleType.VarChar).Value = ln_notafiscal;
                            command.Parameters.Add(":p_serie", OracleType.VarChar).Value = Serie;
                            command.ExecuteNonQuery();
                            // Parameters are cleared after execution, and the command is disposed
                            // in the finally block whether or not the update succeeded.
                            command.Parameters.Clear();
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(ex.Message + "Não foi possível efetuar a atualização da nota fiscal na base de dados.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            _formErroNF.dadosGradeResumo(ln_notafiscal, Serie, "Cancelando NFe: Não foi possível efetuar a atualização da nota fiscal na base de dados.", ex.Message, String.Empty);
                            _formErroNF.ShowDialog();
                        }
                        finally
                        {
                            command.Dispose();
                            conexaoOracle.Close();
                            conexaoOracle.Dispose();
                        }
                    }
                    else
                    {
                        MessageBox.Show("Não foi possível efetuar o cancelamento.\nVerifique as inconsistencias listadas.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        // criaArquivo is given a name like "1234-1" (note-series) plus the reply
                        // XML; the name it returns is attached to the grid row so the user can
                        // open the reply.
                        string nomeArquivo = criaArquivo(ln_notafiscal.ToString() + "-" + Serie, xmlResposta);
                        _formErroNF.dadosGradeResumo(ln_notafiscal, Serie, "Cancelando NFe: Não foi possível efetuar o cancelamento " + mensagemErro, msgRetorno, nomeArquivo);
                        _formErroNF.ShowDialog();
                    }
                }
                else
                {
                    MessageBox.Show("Não foi possível realizar o cancelamento da nota fiscal, a nota precisa estar cancelada no Belvebex.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    _formErroNF.dadosGradeResumo(ln_notafiscal, Serie, "Cancelando NFe: Não foi possível efetuar a consulta do cancelamento da nota fiscal.", erro_completo, String.Empty);
                    _formErroNF.ShowDialog();
                }
            }
            if (tipo_emissor_nfse == "2")
            {
                if (nota_validada == "S")
                {
                    var plainTextBytes = System.Text.Encoding.ASCII.GetBytes(token);

                    // A cancelamento object carrying a fixed justification text is serialized with
                    // JsonConvert and sent as the UTF-8 JSON body of the DELETE request.
                    cancelamento dadosCancelamento = new cancelamento();
                    dadosCancelamento.justificativa = "Cancelado devido ao preenchimento incorreto.";
                    String json = JsonConvert.SerializeObject(dadosCancelamento);

                    HttpContent conteudo = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                    String codigoFocus = "";

                    HttpClient _client;
                    using (_client = new HttpClient())
                    {
                        _client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                        _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", System.Convert.ToBase64String(plainTextBytes));
                        // ServicePointManager.SecurityProtocol is process-wide, so allowing TLS
                        // 1.0, 1.1 and 1.2 here affects every later connection the application
                        // opens. It is set before SendAsync so it applies to this request.
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        // The target is url_cancelamento followed by the RPS number, e.g. ".../" +
                        // "1234". Reading .Result blocks the UI thread until the reply arrives.
                        Task<HttpResponseMessage> responseTask = _client.SendAsync(new HttpRequestMessage(HttpMethod.Delete, url_cancelamento + numero_RPS) { Content = conteudo });

                        // The body is read and shown raw whatever the HTTP status, and success is
                        // judged only from its JSON fields.
                        string respostaFocus = responseTask.Result.Content.ReadAsStringAsync().Result;

                        MessageBox.Show("Resultado: " + respostaFocus, "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        try
                        {
                            retorno retornoFocus = JsonConvert.DeserializeObject<retorno>(respostaFocus);

                            // status is stored before codigo is checked. If codigo is missing, the
                            // resulting exception is swallowed by the empty catch but statusFocus
                            // still holds the status. A body that isn't valid JSON leaves both
                            // values empty, which leads to the failure branch.
                            statusFocus = retornoFocus.status;
                            if (retornoFocus.codigo.Length > 0)
                            {
                                codigoFocus = retornoFocus.codigo;
                            }


                        }
                        catch
                        { }
                    }


                    // Either status "cancelado" or codigo "nfe_cancelada" counts as success, so a
                    // note the API reports as already canceled is also stamped locally.
                    if (statusFocus == "cancelado" || codigoFocus == "nfe_cancelada")//nota cancelada com sucesso
                    {

                        OracleConnection conexaoOracle = Classe.ConexaoBanco();
                        conexaoOracle.Open();
                        OracleCommand command = conexaoOracle.CreateCommand();

                        try
                        {
                            // decode picks the column compared to the note number per row. When
                            // f_sist_valor_parametro for the row's company and branch and
                            // parameter 922 is null or 'N', it uses nota_Servico; any other value
                            // uses nota_mista.
                            command.CommandText = "UPDATE coml_nota_servico  SET cancelada = 'S',  data_cancelamento = sysdate  WHERE empresa = " + _empresa + " AND filial =  " + _filial + " AND decode(nvl(f_sist_valor_parametro(empresa,filial,922),'N'), 'N', nota_Servico, nota_mista) = :p_nota_fiscal And serie = :p_serie and data_cancelamento is null";
                            command.Parameters.Add(":p_nota_fiscal", OracleType.VarChar).Value = ln_notafiscal;
                            command.Parameters.Add(":p_serie", OracleType.VarChar).Value = Serie;
                            command.ExecuteNonQuery();
                            command.Parameters.Clear();
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(ex.Message + "Não foi possível efetuar a atualização da nota fiscal na base de dados.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            _formErroNF.dadosGradeResumo(ln_notafiscal, Serie, "Cancelando NFe: Não foi possível efetuar a atualização da nota fiscal na base de dados.", ex.Message, String.Empty);
                            _formErroNF.ShowDialog();
                        }
                        finally
                        {
                            command.Dispose();
                            conexaoOracle.Close();
                            conexaoOracle.Dispose();
                        }
                    }
                    else
                    {
                        MessageBox.Show("Não foi possível efetuar o cancelamento.\nVerifique as inconsistencias listadas.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        // On the HTTP path the grid row carries no detail text or file name, since
                        // no reply file is saved.
                        _formErroNF.dadosGradeResumo(ln_notafiscal, Serie, "Cancelando NFe: Não foi possível efetuar o cancelamento ", "", "");
                        _formErroNF.ShowDialog();
                    }
                }
                else
                {
                    MessageBox.Show("Não foi possível realizar o cancelamento da nota fiscal, a nota precisa estar cancelada no Belvebex.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    _formErroNF.dadosGradeResumo(ln_notafiscal, Serie, "Cancelando NFe: Não foi possível efetuar a consulta do cancelamento da nota fiscal.", erro_completo, String.Empty);
                    _formErroNF.ShowDialog();
                }
            }

        }

        /// <summary>
        /// For every service note since a fixed emission cutoff that still has no nfse_numero, the
        /// method asks the municipal service by RPS and writes back the NFSe number, verification
        /// code and emission date, setting nota_validada to 'S'. It sets the shared retornonfse to
        /// 1 on entry and to 2 after each successful update, and resets it to 1 before returning.
        /// The final messages depend on that flag.
        /// </summary>
        private void VerificaNFSEgeradoRPS()
        {
            var codigoRetorno = 0;
            var msgRetorno = string.Empty;
            var dataHora = string.Empty;
            string orig = "1";
            string protocolo_Envio = string.Empty;
            string resposta = string.Empty;
            string xmlEnvio = string.Empty;
            string numeroNfse = "0";
            string codigoVerificacao = "0";
            string dataEmissao = "0";
            string numero_RPS = "0";
            string chave_numero = string.Empty;
            string chave_rps = string.Empty;

            string sqlParametro = "select valor from sist_parametro_item where empresa = " + _empresa + " and filial = " + _filial + " and campo = 922";
            string Referencia = Classe.DBRetornaValor(sqlParametro);

            // ValorReferencia is '1' when the parameter is null or 'N' and '2' otherwise; it is
            // passed to ConsultaNFSeRPS as-is.
            string sqlReferencia = "select decode(nvl(f_sist_valor_parametro(" + _empresa + "," + _filial + ",922),'N'), 'N', '1', '2') from dual";
            string ValorReferencia = Classe.DBRetornaValor(sqlReferencia);

            string consulta_nfse = "";
            retornonfse = 1;

            consulta_nfse = " select decode(nvl(f_sist_valor_parametro(empresa,filial,922),'N'), 'N', nota_Servico, nota_mista) protocolo "
            + " from coml_nota_servico "
                + " WHERE empresa = " + _empresa + " AND filial =  " + _filial + " AND nfse_numero is null and emissao > '31/12/2016'";

            OracleConnection conexaoOracleCidade = Classe.ConexaoBanco();
            OracleCommand queryCidade = Classe.ConexaoComando(consulta_nfse);
            queryCidade.Connection = conexaoOracleCidade;
            queryCidade.CommandType = System.Data.CommandType.Text;

            try
            {
                conexaoOracleCidade.Open();
                OracleDataReader readerCidade = Classe.DBReader();
                readerCidade = queryCidade.ExecuteReader();


                while (readerCidade.Read())
                {
                    protocolo_Envio = readerCidade["protocolo"].ToString();

                    // Company, certificate and series come from the form (TxtSerieNFS.Text) and
                    // are the same for every row; only protocolo_Envio changes per call.
                    resposta = NFServicoUtil.ConsultaNFSeRPS(_codigoMunicipioIBGE, _nomeCertificadoEmpresa, _tipoAmbienteServicos, orig, ref dataHora, ref codigoRetorno, ref msgRetorno, _CNPJEmpresaPrestadora, _inscricaoMunicipal, protocolo_Envio, TxtSerieNFS.Text, ValorReferencia, ref xmlEnvio, _proxy, _usuario, _senha, _licenca_bibl_servico);
                    
                    try
                    {
                        if (codigoRetorno == 5000)
                        {
                            // Each reply overwrites the same fixed file, which is then loaded
                            // back. Setting XmlResolver to null keeps the load from fetching
                            // external DTDs or entities.
                            File.WriteAllText("C:\\Belvebex\\nfse.xml", resposta); //Cria o arquivo
                            //Cria um objato XmlDocument e carrega o arquivo XML nele                      
                            XmlDocument documento = new XmlDocument();
                            documento.XmlResolver = null;
                            documento.Load("C:\\Belvebex\\nfse.xml");
                            //Chama os nós principais do XML
                            XmlNodeList xmlNodeListPrincipal = documento.GetElementsByTagName("ComplNfse");

                            for (int registro = 0; registro < xmlNodeListPrincipal.Count; registro++) //Segue por todos os nós gerados até acabar as tags principais
                            {

                                XmlNodeList infNfse = documento.GetElementsByTagName("InfNfse");
                                numeroNfse = infNfse[registro]["Numero"].InnerText;
                                codigoVerificacao = infNfse[registro]["CodigoVerificacao"].InnerText;
                                dataEmissao = infNfse[registro]["DataEmissao"].InnerText;

                                XmlNodeList rps = documento.GetElementsByTagName("IdentificacaoRps");
                                numero_RPS = rps[registro]["Numero"].InnerText;
                                string serieRps = rps[registro]["Serie"].InnerText;

                                var conexaoOracle = Classe.ConexaoBanco();
                                conexaoOracle.Open();

                                var command = conexaoOracle.CreateCommand();

                                try
                                {

                                    // By default the row is matched on nota_servico; with
                                    // Referencia "S" either nota_mista or nota_servico may equal
                                    // the RPS. "nfse_numero is null" keeps a number already
                                    // recorded from being overwritten.
                                    command.CommandText = "UPDATE coml_nota_servico  SET nfse_numero = :p_nfse,  nfse_verificacao = :p_verificacao,  nfse_data_emissao = :p_dataemissao,  nota_validada = 'S'  WHERE empresa = " + _empresa + " AND filial =  " + _filial + " AND (nota_servico = :p_rps) and nfse_numero is null";
                                    if (Referencia == "S")//R47076
                                    {
                                        command.CommandText = "UPDATE coml_nota_servico  SET nfse_numero = :p_nfse,  nfse_verificacao = :p_verificacao,  nfse_data_emissao = :p_dataemissao,  nota_validada = 'S'  WHERE empresa = " + _empresa + " AND filial =  " + _filial + " AND (nota_mista = :p_rps or nota_servico = :p_rps) and nfse_numero is null";
                                    }
                                    command.Parameters.Add(":p_nfse", OracleType.VarChar).Value = numeroNfse;
                                    command.Parameters.Add(":p_verificacao", OracleType.VarChar).Value = codigoVerificacao;
                                    command.Parameters.Add(":p_dataemissao", OracleType.VarChar).Value = dataEmissao;
                                    // The RPS number must be numeric. For example, "1234" binds as
                                    // 1234, while non-numeric text throws, shows the save error
                                    // and skips to the next ComplNfse.
                                    command.Parameters.Add(":p_rps", OracleType.Number).Value = Convert.ToDecimal(numero_RPS);

                                    command.ExecuteNonQuery();
                                    command.Parameters.Clear();

                                }
                                catch (Exception ex)
                                {
                                    MessageBox.Show("Erro ao gravar numero da NFSE gerado!");
                                    // continue moves to the next ComplNfse without adding this RPS
                                    // to the summary lists, and the finally block still closes
                                    // this update's connection.
                                    continue;
                                }
                                finally
                                {

                                    command.Dispose();
                                    conexaoOracle.Close();
                                    conexaoOracle.Dispose();
                                }

                                // CA48751 um / Arquivo RPS ok               
                                retornonfse = 2;
                                // The lists grow comma-separated: after NFSe 501 and 502
                                // chave_numero is "501,502". RPS numbers are appended even when
                                // the NFSe number is empty.
                                if (numeroNfse.Length > 0)
                                {
                                    if (chave_numero.Length > 0)
                                    {
                                        chave_numero = chave_numero + "," + numeroNfse;
                                    }
                                    else
                                    {
                                        chave_numero = numeroNfse;
                                    }
                                }
                                if (chave_rps.Length > 0)
                                {
                                    chave_rps = chave_rps + "," + numero_RPS;
                                }
                                else
                                {
                                    chave_rps = numero_RPS;
                                }
                            }
                        }


                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Erro na consulta da RPS: " + protocolo_Envio + "\n" + ex.Message);
                    }

                    numeroNfse = "0";
                    codigoVerificacao = "0";
                    dataEmissao = "0";
                    numero_RPS = "0";

                }

                if (retornonfse == 2 && chave_numero.Length > 0)
                {
                    MessageBox.Show("RPS: " + chave_rps + " validado com sucesso! Gerado a NFSE: " + chave_numero, "Consulta lotes de NFSe", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

            }
            catch (Exception erro)
            {
                MessageBox.Show("Erro: " + erro);
                queryCidade.Dispose();
                conexaoOracleCidade.Dispose();
                conexaoOracleCidade.Close();
            }

            queryCidade.Dispose();
            conexaoOracleCidade.Dispose();
            conexaoOracleCidade.Close();

            //CA48751
            if (retornonfse == 2)
            {
                MessageBox.Show("Consulta de retorno de notas de serviço realizado com sucesso!", "Consulta lotes de NFSe", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            retornonfse = 1;
        }

       
        /// <summary>
        /// Queries a single RPS typed in tbXmlNfse and saves the municipal reply as
        /// nfse_&lt;text&gt;.xml, reporting the NFSe number it contains. It uses retornonfse as a
        /// local success flag (set to 1 here, 2 on a found number) and writes nothing to the
        /// database.
        /// </summary>
        private void btBackupXmlNfse_Click(object sender, EventArgs e)
        {
            var codigoRetorno = 0;
            var msgRetorno = string.Empty;
            var dataHora = string.Empty;
            string orig = "1";
            string protocolo_Envio = string.Empty;
            string resposta = string.Empty;
            string xmlEnvio = string.Empty;
            string numeroNfse = "0";

            string sqlParametro = "select valor from sist_parametro_item where empresa = " + _empresa + " and filial = " + _filial + " and campo = 922";
            string Referencia = Classe.DBRetornaValor(sqlParametro);

            string sqlReferencia = "select decode(nvl(f_sist_valor_parametro(" + _empresa + "," + _filial + ",922),'N'), 'N', '1', '2') from dual";
            string ValorReferencia = Classe.DBRetornaValor(sqlReferencia);

            string consulta_nfse = "";
            retornonfse = 1;

            // Selecting from dual always yields exactly one row. to_number makes the database
            // reject non-numeric input, which is reported by the outer catch, and it normalizes
            // the text: "00123" is sent as protocolo 123.
            consulta_nfse = "select to_number(:p_protocolo) protocolo from dual";

            OracleConnection conexaoOracleCidade = Classe.ConexaoBanco();
            OracleCommand queryCidade = Classe.ConexaoComando(consulta_nfse);
            queryCidade.Connection = conexaoOracleCidade;
            queryCidade.CommandType = System.Data.CommandType.Text;
            queryCidade.Parameters.Add(":p_protocolo", OracleType.VarChar).Value = tbXmlNfse.Text;

            try
            {
                conexaoOracleCidade.Open();
                OracleDataReader readerCidade = Classe.DBReader();
                readerCidade = queryCidade.ExecuteReader();


                while (readerCidade.Read())
                {
                    protocolo_Envio = readerCidade["protocolo"].ToString();

                    resposta = NFServicoUtil.ConsultaNFSeRPS(_codigoMunicipioIBGE, _nomeCertificadoEmpresa, _tipoAmbienteServicos, orig, ref dataHora, ref codigoRetorno, ref msgRetorno, _CNPJEmpresaPrestadora, _inscricaoMunicipal, protocolo_Envio, TxtSerieNFS.Text, ValorReferencia, ref xmlEnvio, _proxy, _usuario, _senha, _licenca_bibl_servico);

                    try
                    {
                        if (codigoRetorno == 5000)
                        {
                            // The file name uses the raw text, so input "00123" is saved as
                            // nfse_00123.xml even though 123 was queried. A later query for the
                            // same text overwrites the file.
                            File.WriteAllText("C:\\Belvebex\\nfse_" + tbXmlNfse.Text + ".xml", resposta); //Cria o arquivo
                            //Cria um objato XmlDocument e carrega o arquivo XML nele                      
                            XmlDocument documento = new XmlDocument();
                            documento.XmlResolver = null;
                            documento.Load("C:\\Belvebex\\nfse_" + tbXmlNfse.Text + ".xml");
                            //Chama os nós principais do XML
                            XmlNodeList xmlNodeListPrincipal = documento.GetElementsByTagName("ComplNfse");

                            // Each pass overwrites numeroNfse, so after the loop it holds the last
                            // InfNfse number. The flag becomes 2 if any number was non-empty.
                            for (int registro = 0; registro < xmlNodeListPrincipal.Count; registro++) //Segue por todos os nós gerados até acabar as tags principais
                            {

                                XmlNodeList infNfse = documento.GetElementsByTagName("InfNfse");
                                numeroNfse = infNfse[registro]["Numero"].InnerText;

                                // CA48751 um / Arquivo RPS ok             
                                if (numeroNfse.Length > 0)
                                {
                                    retornonfse = 2;
                                }
                            }
                        }
                        else
                        {
                            // A code other than 5000 shows both the library message and the raw
                            // web-service reply, and nothing is saved.
                            MessageBox.Show("mensagem " + msgRetorno + " Mensagem WS:" + resposta);
                        }


                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Erro: " + ex.Message);
                    }



                }

                // The success message names the last NFSe number read, and the file stays in
                // C:\Belvebex\.
                if (retornonfse == 2 && numeroNfse.Length > 0)
                {
                    MessageBox.Show("XML da RPS: " + tbXmlNfse.Text + " NFSe: " + numeroNfse + " gerado com sucesso! Consultar pasta C:\\Belvebex\\", "Consulta lotes de NFSe", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

            }
            catch (Exception erro)
            {
                MessageBox.Show("Erro: " + erro);
                queryCidade.Dispose();
                conexaoOracleCidade.Dispose();
                conexaoOracleCidade.Close();
            }

            queryCidade.Dispose();
            conexaoOracleCidade.Dispose();
            conexaoOracleCidade.Close();

        }

        /// <summary>
        /// Generates one DANFE PDF per note of the selected company and branch within the date
        /// range, optionally filtered by client and representative. Each PDF comes from a separate
        /// external report process. A count query sizes the progress bar first, and the processing
        /// query then walks the notes.
        /// </summary>
        private void btPDFbackup_Click(object sender, EventArgs e)
        {
            // The connection returned here is discarded.
            Classe.ConexaoBanco();
            var empresa = 0;
            var filial = 0;
            string pastaNFE = string.Empty;
            int cliente = 0;
            int repres = 0;

            // A blank field becomes -1, meaning "no filter". Any other text must be numeric,
            // because Convert.ToInt32 runs before any try block.
            if (tbCliente.Text.Length == 0)
            {
                cliente = -1;
            }
            else { cliente = Convert.ToInt32(tbCliente.Text); }


            if (tbRepres.Text.Length == 0)
            {
                repres = -1;
            }
            else { repres = Convert.ToInt32(tbRepres.Text); }

            RichTextBox richTextBox1 = new RichTextBox();

            // "TODAS" is refused. Otherwise the value's first three characters give the company
            // and the next three the branch; for example "001002" gives empresa 1 and filial 2.
            if (CbEmpresa.SelectedValue.ToString() == "TODAS") { MessageBox.Show("Selecione uma empresa para gerar os PDF.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            empresa = int.Parse(CbEmpresa.SelectedValue.ToString().Substring(0, 3));
            filial = int.Parse(CbEmpresa.SelectedValue.ToString().Substring(3, 3));

            // With _pastaNFE "C:\NFE\" and the example above, PDFs go to "C:\NFE\Emp1_2_Backup\",
            // which is created if missing.
            pastaNFE = _pastaNFE + "Emp" + empresa + "_" + filial + "_Backup\\";

            try
            {
                if (!Directory.Exists(pastaNFE))
                {
                    Directory.CreateDirectory(pastaNFE);
                }
            }
            catch
            {
                MessageBox.Show("Não foi possível criar a pasta: " + pastaNFE + ". Favor comunicar pessoal de informática");
                return;
            }

            string sqlProgresso = string.Empty;
            if (empresa == -1)
            {
                sqlProgresso = "select count(*)  FROM COML_NOTA A  WHERE trunc(a.emissao) between :p_data_inicial and :p_data_final  and length(a.xml_protocolo_nfe) > 0 ";
            }
            else
            {
                if (cliente == -1)
                {
                    if (repres == -1)
                    {
                        sqlProgresso = "select nvl(count(*),0)  FROM COML_NOTA A  WHERE trunc(a.emissao) between :p_data_inicial and :p_data_final  and a.empresa = " + empresa + " and a.filial = " + filial + " and length(a.xml_protocolo_nfe) > 0 ";
                    }
                    else
                    {
                        sqlProgresso = "select nvl(count(*),0)  FROM COML_NOTA A  WHERE trunc(a.emissao) between :p_data_inicial and :p_data_final  and a.empresa = " + empresa + " and a.filial = " + filial + " and a.repres = " + repres + " and length(a.xml_protocolo_nfe) > 0 ";
                    }

                }
                else
                {
                    if (repres == -1)
                    {
                        sqlProgresso = "select nvl(count(*),0)  FROM COML_NOTA A  WHERE trunc(a.emissao) between :p_data_inicial and :p_data_final  and a.empresa = " + empresa + " and a.filial = " + filial + " and a.cliente = " + cliente + " and length(a.xml_protocolo_nfe) > 0 ";
                    }
                    else
                    {
                        sqlProgresso = "select nvl(count(*),0)  FROM COML_NOTA A  WHERE trunc(a.emissao) between :p_data_inicial and :p_data_final  and a.empresa = " + empresa + " and a.filial = " + filial + " and a.cliente = " + cliente + " and a.repres = " + repres + " and length(a.xml_protocolo_nfe) > 0 ";
                    }

                }

            }


            decimal totalNotas = retornaNumeroPeriodo(sqlProgresso);
            BarraProgresso.Maximum = (int)totalNotas;
            BarraProgresso.Value = 0;

            //Variáveis referente ao tipo de chamada para imprimir
            //Danfe Normal/Danfe 1/Danfe Simples
            richTextBox1.Text = "";
            string Relatorio = "";
            string Executavel = "rwrun60.exe";
            string strParametro;
            bool gerouPdf = false;

            // aspas is the double-quote character (byte 34). It wraps the output path so a folder
            // with spaces stays one argument.
            char aspas = Convert.ToChar((byte)34);

            // _tipoLayout 1 uses rel_danfe_lote.rep and 2 uses rel_danfe_2.rep; any other value
            // stops before the database is queried.
            if (_tipoLayout == 1)
                Relatorio = "rel_danfe_lote.rep";
            else if (_tipoLayout == 2)
                Relatorio = "rel_danfe_2.rep";
            else
            {
                MessageBox.Show("O layout de impressão precisa ser do tipo 1 ou 2, verifique no cadastro de empresa.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }



            // The optional filters are appended as text, e.g. " and a.repres = 7 and a.cliente =
            // 42".
            string selectRepres = "";
            if (repres != -1)
            {
                selectRepres = " and a.repres = " + repres;
            }

            if (cliente != -1)
            {
                selectRepres = selectRepres + " and a.cliente = " + cliente;
            }

            string sqlProcesso = "SELECT a.nota_fiscal" +
                                "                            from coml_nota a" +
                                "                            where a.empresa    =  " + empresa + " and a.filial       =  " + filial + " " + selectRepres + " and trunc(a.emissao) between :p_data_inicial and :p_data_final ";


            OracleConnection conexaoOracleEmpresa = Classe.ConexaoBanco();
            OracleCommand queryEmpresa = Classe.ConexaoComando(sqlProcesso);
            queryEmpresa.Connection = conexaoOracleEmpresa;
            queryEmpresa.CommandType = System.Data.CommandType.Text;
            // Both dates are bound as the controls' text, so they must be in a form the database
            // accepts when comparing with trunc(a.emissao).
            queryEmpresa.Parameters.Add(":p_data_inicial", OracleType.VarChar).Value = DataInicial_1.Text;
            queryEmpresa.Parameters.Add(":p_data_final", OracleType.VarChar).Value = DataFinal_1.Text;

            try
            {
                conexaoOracleEmpresa.Open();
                OracleDataReader readerEmpresa = Classe.DBReader();
                readerEmpresa = queryEmpresa.ExecuteReader();

                // CA43070 - parametros


                while (readerEmpresa.Read())
                {
                    string nota_fiscal = readerEmpresa["nota_fiscal"].ToString();


                    try
                    {
                        Cursor.Current = Cursors.WaitCursor;
                        gerouPdf = true;

                        // The command line names the report module, the connection string,
                        // company, branch, login, note and series. It asks for a PDF named like
                        // "1234_1_NF.pdf" in pastaNFE, and PARAMFORM='NO' suppresses the runner's
                        // parameter screen.
                        strParametro = " module='" + Classe.PathBelvebex() + Relatorio + "' USERID='" + _StringConexao + "'  p_empresa=" + empresa + " p_filial=" + filial + " p_login=" + _usuarioAmbiente + " p_nota_fiscal='" + nota_fiscal + "'" + " P_ORIGEM=3000" + " p_serie='" + _numeroSerie + "' DESTYPE=FILE " + " DESFORMAT=PDF MODE=DEFAULT " + " PRINTJOB=NO DESNAME=" + aspas + pastaNFE + nota_fiscal + "_" + _numeroSerie + "_NF.pdf" + aspas;
                        strParametro += " PARAMFORM='NO' ";

                        // Process.Start returns without waiting, so the fixed 8-second sleep paces
                        // the launches on the UI thread; 100 notes take at least about 800
                        // seconds.
                        System.Diagnostics.Process.Start(Executavel, strParametro);
                        System.Threading.Thread.Sleep(8000);

                        if (BarraProgresso.Value + 1 <= BarraProgresso.Maximum)
                            BarraProgresso.Value = BarraProgresso.Value + 1;

                        // Update repaints the form so the progress bar visibly advances while the
                        // UI thread is otherwise blocked by the sleeps.
                        Update();
                    }
                    catch (Exception err)
                    {
                        MessageBox.Show(err.Message, "ERRO: ", MessageBoxButtons.OK, MessageBoxIcon.Hand);

                        queryEmpresa.Dispose();
                        conexaoOracleEmpresa.Dispose();
                        conexaoOracleEmpresa.Close();
                    }
                    finally
                    {
                        Cursor.Current = Cursors.Default;
                    }
                }
                queryEmpresa.Dispose();
                conexaoOracleEmpresa.Dispose();
                conexaoOracleEmpresa.Close();
            }
            catch (Exception err)
            {

                MessageBox.Show(err.Message, "ERRO: ", MessageBoxButtons.OK, MessageBoxIcon.Hand);

                queryEmpresa.Dispose();
                conexaoOracleEmpresa.Dispose();
                conexaoOracleEmpresa.Close();
            }



            // gerouPdf becomes true once any launch was attempted; it does not confirm that the
            // PDF files exist.
            if (gerouPdf)
                MessageBox.Show("Os Arquivos PDF foram gerados na pasta " + pastaNFE + " ", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Runs a single-value query with the same two date parameters bound from DataInicial_1 and
        /// DataFinal_1 as text, and returns it as a decimal. The finally block releases the command
        /// and connection even when the query throws, leaving the exception to the caller.
        /// </summary>
        private decimal retornaNumeroPeriodo(string sql)
        {
            OracleConnection conexao = Classe.ConexaoBanco();
            OracleCommand comando = Classe.ConexaoComando(sql);
            comando.Connection = conexao;
            comando.CommandType = System.Data.CommandType.Text;
            comando.Parameters.Add(":p_data_inicial", OracleType.VarChar).Value = DataInicial_1.Text;
            comando.Parameters.Add(":p_data_final", OracleType.VarChar).Value = DataFinal_1.Text;
            try
            {
                conexao.Open();
                object valor = comando.ExecuteScalar();
                // A null or DBNull result becomes 0; for example, an empty period gives a progress
                // bar maximum of 0.
                return (valor == null || valor == DBNull.Value) ? 0 : Convert.ToDecimal(valor);
            }
            finally
            {
                comando.Dispose();
                conexao.Close();
                conexao.Dispose();
            }
        }

    }
}
