/*
 * Looks up, records and outputs service invoices (NFS-e) for the invoice-sending form.
 * VerificaNFSEgeradoFocus reads pending notes from coml_nota_servico and asks a remote HTTP
 * endpoint about each RPS. For each note reported as "autorizado" it writes the number,
 * verification code, issue date and XML/PDF links back to the database, and it keeps the highest
 * numeric RPS in the shared field rps_consulta. The two listing routines fill the shared grid
 * _gridResumo with authorized notes in a number range. The print and PDF handlers then read that
 * grid's check columns (6 for NFS-e, 9 for boleto) and start the external report runner
 * rwrun60.exe with command-line parameters. GravarXMLConsultaServicoNoBanco stores batch XML and a
 * validation flag for each row of the dsServico "nota_servico" table.
 */
using System;
using System.Data;
using System.Data.OracleClient;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows.Forms;
using C1.Win.C1Command;
using C1.Win.C1FlexGrid;
using ClasseBelvebex;
using Newtonsoft.Json;
using NFSe_Util;
using NFe_Util_2G;
using Belvebex;

namespace QuavoVex
{
    public partial class FormEnvioNF : Form
    {
        /// <summary>
        /// Checks every pending service note against the remote endpoint, one synchronous request
        /// per note, and records the ones that come back authorized. At the end it may offer to
        /// list the latest notes, and it sets retornonfse to 1.
        /// </summary>
        private void VerificaNFSEgeradoFocus()
        {
            string rps = "";
            // These hold the values written for the current row and are put back to "0" at the end
            // of each loop pass, so one row's data never carries into the next.
            string nfse_numero_gerado = "0";
            string nfse_verificacao_gerado = "0";
            string nfse_emissao_gerado = "0";
            string nota = "0";

            // Reset so that only notes authorized in this run raise it. A value above zero at the
            // end is what triggers the question about consulting the latest notes.
            rps_consulta = 0;

            // Branch parameter 922. A value of "S" widens the UPDATE below so it matches the note
            // in either the nota_mista or the nota_servico column.
            String sqlParametro = "select valor from sist_parametro_item where empresa = " + _empresa + " and filial = " + _filial + " and campo = 922";
            string permite_uso_ambos_nfse = Classe.DBRetornaValor(sqlParametro);

            string query;

            // The same parameter 922 decides which number is sent as the RPS: 'N' or a null value
            // selects nota_servico, anything else selects nota_mista. Only notes with no NFS-e
            // number yet, situacao other than 1 and issued after the fixed cutoff are read.
            query = " select decode(nvl(f_sist_valor_parametro(a.empresa,a.filial,922),'N'), 'N', a.nota_Servico, a.nota_mista) nota  " +
                    " from coml_nota_servico a " +
                    " WHERE a.empresa = " + _empresa +
                    " AND   a.filial =  " + _filial +
                    " AND   a.nfse_numero is null " +
                    " and   a.situacao <> 1 " +
                    " and   a.emissao > '01/04/2020'";

            OracleConnection cn = Classe.ConexaoBanco();
            OracleCommand cm = Classe.ConexaoComando(query);
            cm.Connection = cn;
            cm.CommandType = CommandType.Text;

            try
            {
                cn.Open();

                // The reader from DBReader is replaced at once by the one from ExecuteReader, so
                // only the query's reader is iterated.
                OracleDataReader drt = Classe.DBReader();
                drt = cm.ExecuteReader();

                while (drt.Read())
                {
                    string status = "";
                    string numero = "";
                    string codigo_verificacao = "";
                    string data_emissao = "";
                    string url = "";
                    string caminho_xml_nota_fiscal = "";
                    string url_xml = "";

                    rps = drt["nota"].ToString();

                    // The whole token string is encoded as it is and sent Base64 as the Basic
                    // credential. No "user:password" pair is built here, so the token must already
                    // have the form the endpoint expects.
                    byte[] passwordBytes = System.Text.Encoding.ASCII.GetBytes(token);
                    // A fresh client is made for each note and disposed in the finally block, even
                    // when the request throws.
                    HttpClient client = new HttpClient();
                    try
                    {
                        // SecurityProtocol is process-wide, so this setting also applies to any
                        // later HTTPS connection in the application.
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", System.Convert.ToBase64String(passwordBytes));

                        // Reading .Result blocks the UI thread until the full response body
                        // arrives. A network failure throws out to the outer catch, which ends the
                        // whole loop.
                        Task<HttpResponseMessage> resultTaskUrlRetorno = client.GetAsync(url_retorno + rps);
                        string resultJSONURLRetorno = resultTaskUrlRetorno.Result.Content.ReadAsStringAsync().Result;
                        try
                        {
                            // Any failure here leaves status empty, and the note is then treated
                            // as not authorized. This covers malformed JSON, an empty body that
                            // deserializes to null, and a missing FocusUrl setting. So without the
                            // FocusUrl app setting, no note is ever recorded.
                            retorno _retorno = Newtonsoft.Json.JsonConvert.DeserializeObject<retorno>(resultJSONURLRetorno);
                            status = _retorno.status;
                            numero = _retorno.numero;
                            codigo_verificacao = _retorno.codigo_verificacao;
                            data_emissao = _retorno.data_emissao;
                            url = _retorno.url;
                            caminho_xml_nota_fiscal = _retorno.caminho_xml_nota_fiscal;
                            // TrimEnd removes the trailing slash so the path is not doubled. For
                            // example, a setting "A/" and a path "/n.xml" give "A/n.xml".
                            url_xml = System.Configuration.ConfigurationManager.AppSettings["FocusUrl"].TrimEnd('/') + caminho_xml_nota_fiscal;
                        }
                        catch
                        {
                            status = "";
                        }

                        // For a note that is not authorized, the body is parsed again only to read
                        // "codigo". A "nao_encontrado" reply is ignored silently, any other reply
                        // is shown raw, and a body that cannot be parsed is shown together with
                        // its RPS.
                        if (status != "autorizado")
                        {
                            try
                            {
                               
                                retorno _retorno = Newtonsoft.Json.JsonConvert.DeserializeObject<retorno>(resultJSONURLRetorno);
                                string codigo = _retorno.codigo;

                                if (codigo != "nao_encontrado")
                                {
                                    MessageBox.Show(resultJSONURLRetorno);
                                }
                            }

                            catch {
                                MessageBox.Show("RPS: " + rps + "\n" + resultJSONURLRetorno);
                            }
                        }
                    }
                    finally
                    {
                        if (client != null)
                            client.Dispose();
                    }
                        
                    if (status == "autorizado")
                    {
                        nfse_numero_gerado = numero;
                        nfse_verificacao_gerado = codigo_verificacao;
                        nfse_emissao_gerado = data_emissao;
                        nota = rps;

                        int rpsAux;

                        // Keeps the highest numeric RPS authorized in this run. For example,
                        // authorized RPS 105 and then 98 leave rps_consulta at 105. A non-numeric
                        // RPS is skipped and is still recorded.
                        try
                        {
                            rpsAux = Convert.ToInt32(nota);

                            if (rpsAux > rps_consulta)
                            {
                                rps_consulta = rpsAux;
                            }
                        }
                        catch
                        {
                            ;
                        }

                        // A second connection is used while cn's reader is still being iterated.
                        // cm is reassigned here, so from this point it refers to the update
                        // command, including when it is disposed after the loop.
                        OracleConnection cn2 = Classe.ConexaoBanco();
                        cn2.Open();
                        cm = cn2.CreateCommand();
                        try
                        {
                            // Matches on nota_servico only. The "nfse_numero is null" condition
                            // keeps a note that already has a number from being overwritten if it
                            // shows up again.
                            cm.CommandText = "UPDATE coml_nota_servico " +
                                        " SET nfse_numero = :p_nfse, " +
                                        " nfse_verificacao = :p_verificacao, " +
                                        " nfse_data_emissao = :p_dataemissao, " +
                                        " nota_validada = 'S', " +
                                        " url_xml = :p_xml," +
                                        " url_pdf = :p_pdf " +
                                        " WHERE empresa = " + _empresa +
                                        " AND filial =  " + _filial +
                                        " AND (nota_servico = :p_nota)" +
                                        " and nfse_numero is null";
                            // Mirrors the select: with parameter "S" the RPS may be a nota_mista
                            // value, so both columns are matched.
                            if (permite_uso_ambos_nfse == "S")
                            {
                                cm.CommandText = "UPDATE coml_nota_servico " +
                                        " SET nfse_numero = :p_nfse, " +
                                        " nfse_verificacao = :p_verificacao, " +
                                        " nfse_data_emissao = :p_dataemissao, " +
                                        " nota_validada = 'S', " +
                                        " url_xml = :p_xml," +
                                        " url_pdf = :p_pdf" +
                                        " WHERE empresa = " + _empresa +
                                        " AND filial =  " + _filial +
                                        " AND (nota_mista = :p_nota or nota_servico = :p_nota)" +
                                        " and nfse_numero is null";
                            }
                            // Every value is bound as text. The issue date is stored exactly as
                            // the endpoint returned it.
                            cm.Parameters.Add(":p_nfse", OracleType.VarChar).Value = nfse_numero_gerado;
                            cm.Parameters.Add(":p_verificacao", OracleType.VarChar).Value = nfse_verificacao_gerado;
                            cm.Parameters.Add(":p_dataemissao", OracleType.VarChar).Value = nfse_emissao_gerado;
                            cm.Parameters.Add(":p_xml", OracleType.VarChar).Value = url_xml;
                            cm.Parameters.Add(":p_pdf", OracleType.VarChar).Value = url;
                            cm.Parameters.Add(":p_nota", OracleType.VarChar).Value = nota;
                            cm.ExecuteNonQuery();
                            cm.Parameters.Clear();

                            MessageBox.Show("RPS: " + rps + " validado com sucesso! Gerado a NFSE: " + nfse_numero_gerado, "Consulta lotes de NFSe", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        catch (Exception e) 
                        {
                            MessageBox.Show("Erro ao gravar numero da NFSE gerado!");
                        }
                        finally
                        {
                            cm.Dispose();
                            cn2.Close();
                            cn2.Dispose();
                        }
                    }
                    nfse_numero_gerado = "0";
                    nfse_verificacao_gerado = "0";
                    nfse_emissao_gerado = "0";
                    nota = "0";
                }
               
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro: " + ex);
                cm.Dispose();
                cn.Dispose();
                cn.Close();
            }
            cm.Dispose();
            cn.Dispose();
            cn.Close();

            // The question defaults to No. Only an explicit Yes starts consultaNfsedata_cons.
            if (rps_consulta > 0)
            {
                DialogResult botaoConsultaNotas = System.Windows.Forms.DialogResult.No;

                botaoConsultaNotas = MessageBox.Show("Deseja consultar as últimas notas de serviço?", "NFe Belvebex",
                                                      MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);

                if (botaoConsultaNotas == System.Windows.Forms.DialogResult.Yes)
                {
                    consultaNfsedata_cons();
                }

            }

            // Set once the pass ends, whether or not any note was authorized.
            retornonfse = 1;

        }
        /// <summary>
        /// Writes the batch XML sent, the batch-consult XML, the login and the validation flag for
        /// every note in dsServico's "nota_servico" table. It uses a new connection per row. It
        /// returns false if any row failed, and opens the error form when a row failed or
        /// houveErroServico was already set.
        /// </summary>
        private bool GravarXMLConsultaServicoNoBanco(string _loteControle, string _protocolo, string _dataRecebimento, string _xml_envio_lote, string _xml_consulta_lote, string _situacao)
        {
            bool retorno = true;
            int _notaServ = 0;
            string _serieNota = "";
            string _atuSituacao = "";

            if (_loteControle.Length == 0)
            {
                _loteControle = "";
            }

            // Situation "4" marks the notes as validated ('S'); any other value, such as "3",
            // stores 'N'.
            if (_situacao == "4")
            {
                _atuSituacao = "S";
            }
            else
            {
                _atuSituacao = "N";
            }

            try
            {
                for (int i = 0; i <= dsServico.Tables["nota_servico"].Rows.Count - 1; i++)
                {
                    OracleConnection cn = Classe.ConexaoBanco();
                    cn.Open();
                    OracleCommand cm = cn.CreateCommand();

                    try
                    {
                        // A non-numeric note number throws here and is handled by the per-row
                        // catch like a failed update.
                        _notaServ = Convert.ToInt32(dsServico.Tables["nota_servico"].Rows[i]["nota_servico"].ToString());
                        _serieNota = dsServico.Tables["nota_servico"].Rows[i]["serie"].ToString();

                        cm.CommandText = "UPDATE coml_nota_servico " +
                                            " SET xml_envio_lote = :p_xml_envio, " +
                                            " xml_consulta_lote = :p_xml_consulta, " +
                                            " login_nfe =  " + _usuarioAmbiente + ", " +
                                            " nota_validada = :p_situacao " +
                                            " WHERE empresa = " + _empresa +
                                            " AND filial =  " + _filial +
                                            " AND nota_servico = " + _notaServ +
                                            " And serie = :p_serie";


                        cm.Parameters.Add(":p_xml_envio", OracleType.VarChar).Value = _xml_envio_lote;
                        cm.Parameters.Add(":p_xml_consulta", OracleType.VarChar).Value = _xml_consulta_lote;
                        cm.Parameters.Add(":p_situacao", OracleType.VarChar).Value = _atuSituacao;
                        cm.Parameters.Add(":p_serie", OracleType.VarChar).Value = _serieNota;
                        cm.ExecuteNonQuery();
                        cm.Parameters.Clear();

                    }
                    catch (Exception err)
                    {
                        // A failed row is logged in the error form's summary grid, and the
                        // remaining rows are still processed.
                        retorno = false;
                        _formErroNF.dadosGradeResumo(_notaServ, _serieNota, "Atualizando NFe Serviço: Não foi possível efetuar a atualização da nota fiscal na base de dados.", err.Message, string.Empty);
                    }
                    finally
                    {
                        cm.Dispose();
                        cn.Close();
                        cn.Dispose();
                    }
                }
            }
            catch (Exception erro)
            {
                MessageBox.Show("Houve um erro ao fazer atualização na nota de serviço: " + erro);
            }

            // The error form is modal, so this method returns only after the user closes it.
            if (retorno == false || houveErroServico == true)
            {
                _formErroNF.ShowDialog();
            }

            return retorno;
        }

        private void c1Button2_Click(object sender, EventArgs e)
        {
            NotasServicoIntervalo();
        }

        /// <summary>
        /// Asks for a number range in a dialog, then rebuilds the summary grid with the authorized
        /// notes in that range. Cancelling the dialog leaves the grid unchanged.
        /// </summary>
        private void btBuscarNFSeAutorizadas_Click(object sender, EventArgs e)
        {
            string query;

            rps_consulta = 0;

            int notaFinal = 0, notaInicial = 0;
            FormConsultaNFautorizada _reIntervalo = new FormConsultaNFautorizada(this);

            _reIntervalo.ShowDialog();

            // Any result other than a confirmed range disposes the dialog and stops here.
            if (_reIntervalo.flagRetorno != true)
            {
                _reIntervalo.Dispose();
                return;
            }

            notaInicial = _reIntervalo.notaInicial;
            notaFinal = _reIntervalo.notaFinal;

            _reIntervalo.Dispose();

            // The grid is rebuilt and attached to the panel before captions and rows are set.
            montaGradeResumo();
            painelResumoNFeLote.Controls.Add(_gridResumo);

            // The range is applied to nota_mista, and coml_nota is joined on the mixed note and
            // series to get titulo_padrao. The obs column reads, for example, "RPS:120 NFS-e: 45".
            // email is always selected as null.
            query = "select a.nota_mista nota_fiscal, a.serie_mista serie, F_SIST_NOME_CORRENTISTA(a.empresa, a.cliente) cliente, a.emissao emissao, "+
                    "a.nfse_verificacao chave_nfe,'RPS:'||a.nota_servico||' NFS-e: '||a.nfse_numero obs, 'N' impressa, b.titulo_padrao, null email, " +
                    "a.nota_servico "+
                    "from coml_nota_servico a, coml_nota b where a.empresa = " + _empresa + " and a.filial = " + _filial + " and a.nota_mista >= " + notaInicial + " and a.nota_mista <= " + notaFinal + 
                    " and a.nota_validada = 'S' " +
                    " and b.nota_fiscal = a.nota_mista " +
                    " and b.serie = a.serie_mista " +
                    " and b.empresa = a.empresa " +
                    " and b.filial = a.filial";

            OracleConnection cn = Classe.ConexaoBanco();
            OracleCommand cm = Classe.ConexaoComando(query);
            cm.Connection = cn;
            cm.CommandType = CommandType.Text;

            // Only the first seven captions are set here; the other columns keep those given by
            // montaGradeResumo.
            _gridResumo.Cols[0].Caption = "Nota";
            _gridResumo.Cols[1].Caption = "Série";
            _gridResumo.Cols[2].Caption = "Cliente";
            _gridResumo.Cols[3].Caption = "Data Emissão";
            _gridResumo.Cols[4].Caption = "Cód. Verificação";
            _gridResumo.Cols[5].Caption = "RPS / Número NFSe";
            _gridResumo.Cols[6].Caption = "Danfe";

            try
            {
                cn.Open();

                OracleDataReader drt = Classe.DBReader();
                drt = cm.ExecuteReader();

                // Data rows start at index 1, which matches the print and PDF loops that also
                // start at 1.
                int count = 1;

                while (drt.Read())
                {
                    // The tab-separated fields fill columns 0–5 with note, series, client, issue
                    // date, verification code and obs, then leave 6 blank and put impressa in 7.
                    // Column 8 gets titulo_padrao only when _permiteUsoBoleto3000 is "S", and the
                    // PDF handler later reads it as the boleto title.
                    if (_permiteUsoBoleto3000 == "S")
                    {
                        _gridResumo.AddItem(drt["nota_fiscal"] + "\t" + drt["serie"] + "\t" + drt["cliente"] + "\t" + drt["emissao"] + "\t" + drt["chave_nfe"] + "\t" + drt["obs"] + "\t" + "" + "\t" + drt["impressa"] + "\t" + drt["titulo_padrao"] + "\t" + "" + "\t" + "");
                    }
                    else
                    {
                        _gridResumo.AddItem(drt["nota_fiscal"] + "\t" + drt["serie"] + "\t" + drt["cliente"] + "\t" + drt["emissao"] + "\t" + drt["chave_nfe"] + "\t" + drt["obs"] + "\t" + "" + "\t" + drt["impressa"] + "\t" + "" + "\t" + "" + "\t" + "" + "\t" + "");
                    }
                    // Because email is selected as null, this check always picks the nao_enviado
                    // image.
                    if (drt["email"].ToString() == "")
                    {
                        _gridResumo.SetCellImage(count, 5, QuavoVex.Properties.Resources.nao_enviado);
                    }
                    else
                    {
                        _gridResumo.SetCellImage(count, 5, QuavoVex.Properties.Resources.enviado);
                    }
                    count++;

                    // Ticks columns 6, 9, 10 and 11 on the row just added, so every listed note
                    // starts out selected for NFS-e and boleto output.
                    _gridResumo.SetCellCheck(_gridResumo.Rows.Count - 1, 6, C1.Win.C1FlexGrid.CheckEnum.Checked);
                    _gridResumo.SetCellCheck(_gridResumo.Rows.Count - 1, 9, C1.Win.C1FlexGrid.CheckEnum.Checked);
                    _gridResumo.SetCellCheck(_gridResumo.Rows.Count - 1, 10, C1.Win.C1FlexGrid.CheckEnum.Checked);
                    _gridResumo.SetCellCheck(_gridResumo.Rows.Count - 1, 11, C1.Win.C1FlexGrid.CheckEnum.Checked);
                }
            }
            catch (Exception erro)
            {
                cm.Dispose();
                cn.Close();
                cn.Dispose();

                MessageBox.Show("Não foi possível obter o intervalo de Notas Fiscais.\n\n" + erro.Message, "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                cm.Dispose();
                cn.Close();
                cn.Dispose();
            }
        }
        /// <summary>
        /// Does the same as the range button, but takes the range from its arguments and orders the
        /// rows by note number.
        /// </summary>
        private void BuscarNFSeAutorizadas(int notainicial, int notafinal)
        {
            string query;

            rps_consulta = 0;

            int notaFinal = 0, notaInicial = 0;

            notaInicial = notainicial;
            // A start of zero means "the last ten before the end". For example, (0, 250) lists
            // notes 240 to 250 inclusive.
            if(notainicial == 0)
            {
                notaInicial = notafinal - 10;
            }
            notaFinal = notafinal;


            montaGradeResumo();
            painelResumoNFeLote.Controls.Add(_gridResumo);

            query = "select a.nota_mista nota_fiscal, a.serie_mista serie, F_SIST_NOME_CORRENTISTA(a.empresa, a.cliente) cliente, a.emissao emissao, " +
                    "a.nfse_verificacao chave_nfe,'RPS:'||a.nota_servico||' NFS-e: '||a.nfse_numero obs, 'N' impressa, b.titulo_padrao, null email, " +
                    "a.nota_servico " +
                    "from coml_nota_servico a, coml_nota b where a.empresa = " + _empresa + " and a.filial = " + _filial + " and a.nota_mista >= " + notaInicial + " and a.nota_mista <= " + notaFinal +
                    " and a.nota_validada = 'S' " +
                    " and b.nota_fiscal = a.nota_mista " +
                    " and b.serie = a.serie_mista " +
                    " and b.empresa = a.empresa " +
                    " and b.filial = a.filial order by 1";

            OracleConnection cn = Classe.ConexaoBanco();
            OracleCommand cm = Classe.ConexaoComando(query);
            cm.Connection = cn;
            cm.CommandType = CommandType.Text;

            _gridResumo.Cols[0].Caption = "Nota";
            _gridResumo.Cols[1].Caption = "Série";
            _gridResumo.Cols[2].Caption = "Cliente";
            _gridResumo.Cols[3].Caption = "Data Emissão";
            _gridResumo.Cols[4].Caption = "Cód. Verificação";
            _gridResumo.Cols[5].Caption = "RPS / Número NFSe";
            _gridResumo.Cols[6].Caption = "Danfe";

            try
            {
                cn.Open();

                OracleDataReader drt = Classe.DBReader();
                drt = cm.ExecuteReader();

                int count = 1;

                while (drt.Read())
                {
                    if (_permiteUsoBoleto3000 == "S")
                    {
                        _gridResumo.AddItem(drt["nota_fiscal"] + "\t" + drt["serie"] + "\t" + drt["cliente"] + "\t" + drt["emissao"] + "\t" + drt["chave_nfe"] + "\t" + drt["obs"] + "\t" + "" + "\t" + drt["impressa"] + "\t" + drt["titulo_padrao"] + "\t" + "" + "\t" + "" + "\t" + "");
                    }
                    else
                    {
                        _gridResumo.AddItem(drt["nota_fiscal"] + "\t" + drt["serie"] + "\t" + drt["cliente"] + "\t" + drt["emissao"] + "\t" + drt["chave_nfe"] + "\t" + drt["obs"] + "\t" + "" + "\t" + drt["impressa"] + "\t" + "" + "\t" + "" + "\t" + "" + "\t" + "" + "\t" + "");
                    }
                    if (drt["email"].ToString() == "")
                    {
                        _gridResumo.SetCellImage(count, 5, QuavoVex.Properties.Resources.nao_enviado);
                    }
                    else
                    {
                        _gridResumo.SetCellImage(count, 5, QuavoVex.Properties.Resources.enviado);
                    }
                    count++;
                    _gridResumo.SetCellCheck(_gridResumo.Rows.Count - 1, 6, C1.Win.C1FlexGrid.CheckEnum.Checked);
                    _gridResumo.SetCellCheck(_gridResumo.Rows.Count - 1, 9, C1.Win.C1FlexGrid.CheckEnum.Checked);
                    _gridResumo.SetCellCheck(_gridResumo.Rows.Count - 1, 10, C1.Win.C1FlexGrid.CheckEnum.Checked);
                    _gridResumo.SetCellCheck(_gridResumo.Rows.Count - 1, 11, C1.Win.C1FlexGrid.CheckEnum.Checked);
                }
            }
            catch (Exception erro)
            {
                cm.Dispose();
                cn.Close();
                cn.Dispose();

                MessageBox.Show("Não foi possível obter o intervalo de Notas Fiscais.\n\n" + erro.Message, "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                cm.Dispose();
                cn.Close();
                cn.Dispose();
            }
        }

        /// <summary>
        /// Prints the checked NFS-e through the external report runner. It marks unprinted notes as
        /// printed, both in the grid and in coml_nota, and opens any existing boleto PDF for rows
        /// whose boleto box is ticked.
        /// </summary>
        private void btImprimirNfse_Click(object sender, EventArgs e)
        {

            string nomerel = "";
            nomerel = "rel_danfe_nfse.rep";

            try
            {
                Cursor.Current = Cursors.WaitCursor;

                string controleNFSe = string.Empty;
                string notaparam = string.Empty;
                string serie = string.Empty;
                string notaupdate = string.Empty;
                string impressa = string.Empty;
                string controleBoleto = string.Empty;
                string arquivoCompleto = string.Empty;

                for (int i = 1; i < _gridResumo.Rows.Count; i++)
                {
                    controleNFSe = _gridResumo.GetCellCheck(i, 6).ToString();
                    impressa = _gridResumo.GetData(i, 7).ToString();
                    controleBoleto = _gridResumo.GetCellCheck(i, 9).ToString();

                    // Each row checked in column 6 is added to a comma list. For example, rows 101
                    // and 102 give "101,102". serie keeps the value from the last checked row, and
                    // the report and the update use that one series for all listed notes.
                    if (controleNFSe == "Checked")
                    {

                        if (notaparam != string.Empty)
                        {
                            notaparam = notaparam + ",";
                        }

                        notaparam = notaparam + _gridResumo.GetData(i, 0).ToString();
                        serie = _gridResumo.GetData(i, 1).ToString();

                        // Only notes still marked "N" go into the update list. The grid is set to
                        // 'S' at once, so pressing the button again does not list them a second
                        // time.
                        if (impressa.Equals("N"))
                        {
                            if (notaupdate != string.Empty)
                            {
                                notaupdate = notaupdate + ",";
                            }

                            notaupdate = notaupdate + _gridResumo.GetData(i, 0).ToString();
                            _gridResumo.SetData(i, 7, 'S');
                        }

                        if (controleBoleto == "Checked" )
                        {
                            string notaBoletoAux = _gridResumo.GetData(i, 0).ToString();

                            // The expected file name includes a space before ".pdf". For example,
                            // note 101 with series 1 gives "101_1_BoletoNF .pdf" in _pastaNFE.
                            arquivoCompleto = _pastaNFE + notaBoletoAux + "_" + serie + "_BoletoNF .pdf";
                            try
                            {
                                // The quoted path opens the file with its associated program. A
                                // missing file throws and only shows the message asking the user
                                // to generate the boleto PDF first.
                                Process.Start(Convert.ToChar(34) + arquivoCompleto + Convert.ToChar(34));
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show("Você deve gerar o PDF do boleto antes de selecionar o boleto para impressão.", "ERRO: ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }

                          }
                    }
                }


                // With no checked row, nothing is updated or launched.
                if (notaparam == "")
                {
                    MessageBox.Show("Selecione pelo menos uma nota para a Impressão.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                string exeRel = "rwrun60.exe";

                // Runtime parameters for the report: the module path comes from PathBelvebex plus
                // the report name, the connection comes from _StringConexao, and the note list is
                // passed quoted as a single value.
                string paramRel = " module='" + Classe.PathBelvebex() + nomerel + "' USERID='" + _StringConexao + "'" +
                                  "  p_empresa=" + _empresa + " p_filial=" + _filial + " p_login=" + _usuarioAmbiente +
                                  " p_nota_fiscal='" + notaparam + "' P_ORIGEM=3000 p_serie='" + serie + "'";

                paramRel += " PARAMFORM='NO' ";

                string queryModeloNfe = "select modelo_nfe from sist_empresa where empresa = " + _empresa + " and filial = " + _filial;

                 _modeloNFE = Classe.DBRetornaValor(queryModeloNfe);

                // An empty modelo_nfe falls back to "55" before it is written into the update.
                if (_modeloNFE.Length < 1)
                {
                    _modeloNFE = "55";
                }
                
                // The update runs only when at least one note was still unprinted. It marks those
                // notes printed and authorized and stamps the model and the login.
                if (notaupdate != "")
                {
                    Classe.Sessao = _sessaoAmbiente;
                    OracleConnection cn = Classe.ConexaoBanco();

                    string sqlImpressa = "update coml_nota " +
                                " set impressa = 'S', nfe_autorizada = 'S',  modelo = " + _modeloNFE + ", login = " + _usuarioAmbiente +
                                " where empresa = " + _empresa + " and filial = " + _filial + " and nota_fiscal in( " + notaupdate + ") " +
                                " and serie = '" + serie + "'";

                    bool update = Classe.ExecutaDML(cn, sqlImpressa);

                    if (!update)
                    {
                        MessageBox.Show("Erro na atualização da nota como impressa = sim.\n\n" + sqlImpressa, "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    }

                    // The boleto batch id is taken from the database clock, so it does not depend
                    // on the workstation's time.
                    FormBoleto._loteBoleto = Classe.DBRetornaValor("select to_char(sysdate,'DDMMYYHH24MISSSSS') FROM DUAL");

                    cn.Close();
                }              

               
                    // The report runs as a separate process and is not waited for; this line runs
                    // even when no coml_nota update was needed.
                    Process.Start(exeRel, paramRel);
                
            }
            catch (Exception ex)
            {


                // Any unexpected error ends in this one generic message.
                MessageBox.Show("Selecione uma nota para impressão!");


            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }


        /// <summary>
        /// Generates one NFS-e PDF per selected row, and a boleto PDF through ImprimirBoleto for
        /// rows with the boleto box ticked. Ticking the boleto box also forces the NFS-e PDF for
        /// that row.
        /// </summary>
        private void btGerarPdfNfse_Click(object sender, EventArgs e)
        {

            string nomerel = "";
            nomerel = "rel_danfe_nfse.rep";

            string exeRel = ("rwrun60.exe");
            string paramRel;

            bool gerar = false;
            char aspas = System.Convert.ToChar(34);

            // Checks only that the grid has rows; a grid with no checked row is reported after the
            // loop.
            if (_gridResumo.Rows.Count == 0)
            {
                MessageBox.Show("Informe pelo menos uma nota para Gerar o PDF.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Set to "S" before the loop and changed to "N" after the first boleto, so only the
            // first ImprimirBoleto call sees "S".
            _selecionarconta = "S";

            try 
            {
                Cursor.Current = Cursors.WaitCursor;

                string situacao = string.Empty;
                string controleNFSe = string.Empty;
                string controleBoleto = string.Empty;
                string notaparam = string.Empty;
                string serie = string.Empty;
                string tituloPadrao = string.Empty;

                for (int i = 1; i < _gridResumo.Rows.Count; i++)
                {
                   
                    controleNFSe = _gridResumo.GetCellCheck(i, 6).ToString();
                    controleBoleto = _gridResumo.GetCellCheck(i, 9).ToString();
                    notaparam = _gridResumo.GetData(i, 0).ToString();
                    serie = _gridResumo.GetData(i, 1).ToString();

                    if (controleBoleto == "Checked")
                        controleNFSe = "Checked"; 

                    if (controleNFSe == "Checked")
                    {
                        gerar = true;

                        // Writes the report to a file instead of printing it. For example, note
                        // 101 with series 1 becomes "101_1_nfse.pdf" in _pastaNFE, and the name is
                        // quoted so the folder path may contain spaces.
                        paramRel = " module='" + Classe.PathBelvebex() + nomerel + "' USERID='" + _StringConexao + "'" +
                                      "  p_empresa=" + _empresa + " p_filial=" + _filial + " p_login=" + _usuarioAmbiente +
                                      " p_nota_fiscal='" + notaparam + "' P_ORIGEM=3000 p_serie='" + serie + "' " +
                                      "DESTYPE=FILE  " +
                                      "DESFORMAT=PDF " +
                                      "MODE=DEFAULT  " +
                                      "PRINTJOB=NO " +
                                      "DESNAME=" + aspas + _pastaNFE + notaparam + "_" + serie + "_nfse.pdf" + aspas;
                                      

                        paramRel += " PARAMFORM='NO' ";

                        
                        Process.Start(exeRel, paramRel);
                        // Waits 8 seconds after each launch on the UI thread, so five selected
                        // notes freeze the form for at least 40 seconds.
                        System.Threading.Thread.Sleep(8000);
                    }

                    if (controleBoleto == "Checked")
                    {
                        gerar = true;
                        // Column 8 holds titulo_padrao only when the grid was filled with
                        // _permiteUsoBoleto3000 equal to "S"; otherwise an empty title is passed.
                        tituloPadrao = _gridResumo.GetData(i, 8).ToString();

                        GerarPDF = true;
                        ImprimirBoleto(tituloPadrao, notaparam, serie);                       
                        _selecionarconta = "N";

                    }
                    

                }

                // The message means the PDFs have been started; the report processes may still be
                // writing them.
                if (gerar)
                {
                    MessageBox.Show("Os Arquivos PDF estão sendo gerados na pasta " + _pastaNFE + ".\nAguarde a finalização do processo.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show("Selecione pelo menos uma nota para a criação do Arquivo PDF.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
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
    }
}
