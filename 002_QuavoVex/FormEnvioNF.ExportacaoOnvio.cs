/*
 * Reads fiscal documents and company settings from Oracle through the shared Classe helper and
 * acts on them in four ways. It renders a DANFE PDF from stored NF-e XML with util2G, and wraps
 * enviaLote output in an enviNFe batch header. It exports authorized NF-e XML to the services
 * configured as OnvioTokenUrl and OnvioBatchUrl, using OAuth tokens kept in sist_empresa, and
 * downloads NFS-e XML from stored URLs. It also looks up the first and last note numbers in a date
 * range for BuscarNFautorizadas_data and BuscarNFSeAutorizadas, and sends a CT-e disagreement
 * event. The handlers share form fields such as _empresa, _filial, _pastaNFE and url_envio, and
 * RetornaValorPeriodo is the common scalar helper that binds the two date bounds.
 */
using ClasseBelvebex;
using NFe_Util_2G;
using System;
using System.Net;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Data;
using System.Data.OracleClient;
using ICSharpCode.SharpZipLib.Zip;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Schema;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using RestSharp;
using Newtonsoft.Json.Linq;

namespace QuavoVex
{
    public partial class FormEnvioNF : Form
    {
        #region Botões  
        /// <summary>
        /// Gera o PDF do DANFE da nota fiscal e abre o arquivo gerado
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            // The company, branch, note number and series are fixed literals, so this button
            // always renders the same stored note; the Convert calls on literals just yield those
            // constants.
            int empresa = Convert.ToInt32("1");
            int filial = Convert.ToInt32("0");
            int notaFiscal = Convert.ToInt32("10374");
            string serie = Convert.ToString("5");
            string xml = "";
            // Output folder for the PDF; it needs its trailing backslash because the file name is
            // appended directly to it both in sParametros and in the Process.Start call below.
            string caminho_pdf = @"c:\Belvebex\";

            // Numeric keys are concatenated bare while serie is wrapped in quotes because the
            // column is compared as text; if no row matches, xml stays empty and that empty string
            // is what reaches geraPdfDANFE.
            string pSql =
                "SELECT a.xml_nfe nota_fiscal " +
                " from coml_nota a " +
                " where a.empresa    =  " + empresa +
                " and a.filial       =  " + filial +
                " and a.nota_fiscal  =  " + notaFiscal +
                " and a.serie        = '" + serie + "'";

            OracleConnection conn = this.Classe.ConexaoBanco();
            OracleCommand cmd = this.Classe.ConexaoComando(pSql);
            cmd.Connection = conn;
            cmd.CommandType = CommandType.Text;

            try
            {
                conn.Open();
                // The reader returned by Classe.DBReader is replaced at once by the command's own
                // reader, so only the ExecuteReader result is read.
                OracleDataReader dr = Classe.DBReader();
                dr = cmd.ExecuteReader();
                // If several rows match, each pass overwrites xml, so the last row read wins.
                while (dr.Read())
                {
                    xml = dr["nota_fiscal"].ToString();
                }
                cmd.Dispose();
                conn.Dispose();
                conn.Close();
            }
            catch (Exception ex)
            {
                // On any database error the message is shown and the handler returns before the
                // PDF step, so no file is generated or opened.
                MessageBox.Show(ex.Message, "ERRO: ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                cmd.Dispose();
                conn.Dispose();
                conn.Close();
                return;
            }

            string arquivo_xml = xml;
            string sLogotipo = "";
            string sMensagemCteSimplificado = "S";
            string sImpressaIcmsSt = "S";
            string sSalvarArquivo = "S";
            string sSalvarLogotipo = "";
            string sConvertePDF_Jpg_Bmp = "T";
            // Bracketed KEY=value options for util2G: ARQUIVO sets the file name as
            // note-series_NF.pdf, PASTA the folder, and MOSTRARICMSST is a bare flag with no
            // value. For note 10374 and series 5 this gives 10374-5_NF.pdf inside caminho_pdf.
            string sParametros = "[ARQUIVO=" + notaFiscal + "-" + serie + "_NF.pdf][PASTA=" + caminho_pdf + "][MOSTRARICMSST]";
            string retorno = "";

            // retorno is filled by the library through ref and shown to the user unchanged.
            util2G.geraPdfDANFE(arquivo_xml, sLogotipo, sMensagemCteSimplificado, sImpressaIcmsSt, sSalvarArquivo, sSalvarLogotipo, sConvertePDF_Jpg_Bmp, sParametros, ref retorno);
            MessageBox.Show(retorno);
            // The path is rebuilt with the same pattern used in sParametros, so the two must
            // change together or the opened file will not be the one generated.
            System.Diagnostics.Process.Start(caminho_pdf + notaFiscal + "-" + serie + "_NF.pdf");
        }

        /// <summary>
        /// Monta o XML de envio do lote de notas fiscais
        /// </summary>
        private void btMontarXML_Click(object sender, EventArgs e)
        {
            string envioLote = string.Empty;
            string saida = "";
            // All three branches emit the same declaration, namespace, versao and idLote; only
            // versions 3.10 and 4.00 add indSinc with value 0, any other version gets no indSinc
            // element.
            if (ide_verProc == "3.10")
            {
                saida = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><enviNFe xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"" + ide_verProc + "\"><idLote>" + _idLote.ToString() + "</idLote><indSinc>0</indSinc>";
            }
            else if (ide_verProc == "4.00")
            {
                saida = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><enviNFe xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"" + ide_verProc + "\"><idLote>" + _idLote.ToString() + "</idLote><indSinc>0</indSinc>";
            }
            else
            {
                saida = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><enviNFe xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"" + ide_verProc + "\"><idLote>" + _idLote.ToString() + "</idLote>";
            }
            int iNumeroNfInicial = 0;

            // A new FormErroNF is created and set up with the form's company, branch, user and
            // session before enviaLote runs, and is shown modally right after it.
            _formErroNF = new FormErroNF(this);
            _formErroNF.paramentros(_empresa, _filial, Convert.ToInt32(_usuarioAmbiente), _sessaoAmbiente);
            _formErroNF.montaGradeResumo();

            try
            {
                // Convert.ToInt32 throws on empty or non-numeric text, which is caught below and
                // reported as a failure to fetch the batch.
                iNumeroNfInicial = Convert.ToInt32(txtNFassinatura.Text);
                
                string sSerieNFIni = txtSerieAssinatura.Text;

                envioLote = enviaLote(iNumeroNfInicial);
                
                // _flagErroNota is checked after enviaLote; when set, the batch body is discarded
                // and the flag is reset so the next click starts clear, leaving saida as just the
                // header and closing tag.
                MessageBox.Show(_flagErroNota.ToString());
                _formErroNF.ShowDialog();
                if (_flagErroNota)
                {
                    _flagErroNota = false;
                }
                else
                {
                    // The XML declaration is removed from the enviaLote result because saida
                    // already starts with one, and a second declaration inside the document would
                    // make it invalid XML.
                    envioLote = envioLote.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "");
                    saida = saida + envioLote;
                }

                envioLote = string.Empty;
                saida = saida + "</enviNFe>";

                // The assembled batch is only displayed here; nothing in this handler sends or
                // saves it.
                MessageBox.Show(saida);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + "\nNão foi possível buscar Lote de Notas Fiscais.", "NFe Belvebex",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Exports the authorized NF-e XML of one company and branch: reads credentials and tokens
        /// from sist_empresa, gets an access token by code exchange or refresh, saves the new
        /// tokens, then writes each note returned by pkgNFE.BACKUP_NFE to disk and uploads it,
        /// counting uploads whose status code is S1.
        /// </summary>
        private void btOnvio_Click(object sender, EventArgs e)
        {
            #region Declare variables and so on
            // Tokens and credentials are stored per company and branch, so the option covering
            // every company cannot be used here.
            if (CbEmpresa.SelectedValue.ToString() == "TODAS") { MessageBox.Show("Selecione uma empresa para enviar os XML.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // SelectedValue holds a six-character code, the first three digits being the company
            // and the next three the branch; for example "001002" gives empresa 1 and filial 2.
            // int.Parse throws if the value is shorter or not numeric.
            int empresa = int.Parse(CbEmpresa.SelectedValue.ToString().Substring(0, 3));
            int filial = int.Parse(CbEmpresa.SelectedValue.ToString().Substring(3, 3));
            string id_onvio = "";
            string senha_onvio = "";
            string refresh_token = "";
            string access_token = "";
            decimal dias_token = new Decimal(0);

            // dias_token is worked out in SQL as days since data_token, rounded to two decimals; a
            // null data_token falls back to sysdate and yields 0.
            string pSql =
                "SELECT id_onvio, senha_onvio, refresh_token, round(sysdate - nvl(data_token, sysdate), 2) dias_token, access_token " +
                " from sist_empresa a " +
                " where a.empresa    =  " + empresa +
                " and a.filial       =  " + filial;
            #endregion
            OracleConnection conn = this.Classe.ConexaoBanco();
            OracleCommand cmd = this.Classe.ConexaoComando(pSql);
            cmd.Connection = conn;
            cmd.CommandType = CommandType.Text;

            #region Buscar ID Onvio
            try
            {
                conn.Open();
                OracleDataReader dr = Classe.DBReader();
                dr = cmd.ExecuteReader();
                // With no matching row all values stay empty, and the id check below stops the
                // handler.
                while (dr.Read())
                {
                    id_onvio = dr["id_onvio"].ToString();
                    senha_onvio = dr["senha_onvio"].ToString();
                    refresh_token = dr["refresh_token"].ToString();
                    dias_token = Convert.ToDecimal(dr["dias_token"].ToString());
                    access_token = dr["access_token"].ToString();
                }
                cmd.Dispose();
                conn.Dispose();
                conn.Close();
            }
            catch (Exception ex)
            {
                // After a read error execution continues; since id_onvio is still empty, the next
                // check shows its own message and returns.
                MessageBox.Show(ex.Message, "ERRO: ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                cmd.Dispose();
                conn.Dispose();
                conn.Close();
            }
            if (id_onvio.Length == 0)
            {
                MessageBox.Show("Informe a ID da Onvio no cadastro da empresa", "ERRO: ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            if (senha_onvio.Length == 0)
            {
                MessageBox.Show("Informe a Senha da Onvio no cadastro da empresa", "ERRO: ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            #endregion
            #region Buscar novo Token
            // A typed code always forces the authorization_code exchange, even when a refresh
            // token is already stored.
            if (tbCodeOnvio.TextLength > 0) { refresh_token = ""; }
            // Tokens older than 90 days are dropped so a new code is required; 90.5 clears both
            // tokens while exactly 90 keeps them.
            if (dias_token > 90) { access_token = ""; refresh_token = ""; }
            // Without a refresh token a code exchange is needed; otherwise the stored refresh
            // token is traded for a new pair in the else branch.
            if (refresh_token.Length == 0)
            {
                if (tbCodeOnvio.TextLength == 0)
                {
                    MessageBox.Show("Informe o Code da Onvio para geração de novo Token", "ERRO: ", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                // ServicePointManager is process-wide, so enabling TLS 1.0, 1.1 and 1.2 here also
                // applies to every later connection made by the application.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                // url_envio is a form field and is overwritten with the token endpoint taken from
                // the application settings.
                url_envio = System.Configuration.ConfigurationManager.AppSettings["OnvioTokenUrl"];
                using (var Client = new HttpClient())
                {
                    #region Montagem do token
                    // Basic credentials are the id and secret joined by a colon, ASCII-encoded and
                    // then Base64-encoded, as the Basic scheme requires.
                    byte[] authBytes = Encoding.ASCII.GetBytes(id_onvio + ":" + senha_onvio);
                    Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(authBytes));
                    Client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/x-www-form-urlencoded"));

                    // OAuth authorization_code grant: sends the code typed by the user together
                    // with the redirect URI it was issued for.
                    Dictionary<string, string> lista = new Dictionary<string, string>(){
                        {"grant_type", "authorization_code"},
                        {"redirect_uri", "http://www.emissor.example"},
                        {"code", tbCodeOnvio.Text},
                    };
                    #endregion
                    
                    var content = new FormUrlEncodedContent(lista);
                    try {
                    // The task is awaited synchronously through Result on the UI thread, so the
                    // form stays frozen until the endpoint answers; request, parsing and database
                    // errors all fall into the catch below, which shows a message and returns.
                    var response = Client.PostAsync(url_envio, content);
                    string responseString = "";
                    responseString = response.Result.Content.ReadAsStringAsync().Result;

                    #region Recebido o Token
                    var retorno = Newtonsoft.Json.JsonConvert.DeserializeObject<onvio_token.Rootobject>(responseString);
                        // Tokens are saved only when a non-empty refresh token comes back;
                        // data_token is set to sysdate, which restarts the age measured by
                        // dias_token.
                        if (retorno.refresh_token.Length > 0)
                        {
                            refresh_token = retorno.refresh_token;
                            access_token = retorno.access_token;
                            OracleConnection conn1 = this.Classe.ConexaoBanco();
                            // Single quotes are doubled so the token text can sit inside SQL
                            // string literals; access_token is null-guarded, while refresh_token
                            // was just checked for length.
                            string pSql1 =
                                "UPDATE sist_empresa SET " +
                                "refresh_token = '" + refresh_token.Replace("'", "''") +
                                "', access_token = '" + (access_token ?? "").Replace("'", "''") +
                                "', data_token = sysdate" +
                                " WHERE empresa = " + empresa +
                                " AND filial = " + filial;
                            // ExecutaDML receives a connection that has not been opened here; a
                            // false result stops the handler before any upload.
                            bool retornoAcao = Classe.ExecutaDML(conn1, pSql1);
                            if (!retornoAcao) { MessageBox.Show("Não foi possível gravar o refresh token.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
                        }
                    }
                    catch { MessageBox.Show("Não foi possível buscar o refresh token. Possivel Code errado", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
                    #endregion
                }
            }
            else
            {
                // Refresh path: same endpoint and Basic credentials as the code exchange, but with
                // the refresh_token grant.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                url_envio = System.Configuration.ConfigurationManager.AppSettings["OnvioTokenUrl"];
                using (var Client = new HttpClient())
                {
                    #region Montagem do token
                    byte[] authBytes = Encoding.ASCII.GetBytes(id_onvio + ":" + senha_onvio);
                    Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(authBytes));
                    Client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/x-www-form-urlencoded"));

                    // Trades the stored refresh token for a new access and refresh token pair.
                    Dictionary<string, string> lista = new Dictionary<string, string>(){
                        {"grant_type", "refresh_token"},
                        {"refresh_token", refresh_token}
                    };
                    #endregion
                    var content = new FormUrlEncodedContent(lista);
                    try
                    {
                    var response = Client.PostAsync(url_envio, content);
                    string responseString = "";
                    responseString = response.Result.Content.ReadAsStringAsync().Result;
                    var retorno = Newtonsoft.Json.JsonConvert.DeserializeObject<onvio_token.Rootobject>(responseString);
                        if (retorno.refresh_token.Length > 0)
                        {
                            access_token = retorno.access_token;
                            refresh_token = retorno.refresh_token;
                            OracleConnection conn1 = this.Classe.ConexaoBanco();
                            // Unlike the code exchange, this update leaves data_token unchanged,
                            // so the 90-day age keeps counting from the last code exchange rather
                            // than from the last refresh.
                            string pSql1 =
                                "UPDATE sist_empresa SET " +
                                "refresh_token = '" + refresh_token.Replace("'", "''") +
                                "', access_token = '" + (access_token ?? "").Replace("'", "''") +
                                "' WHERE empresa = " + empresa +
                                " AND filial = " + filial;
                            bool retornoAcao = Classe.ExecutaDML(conn1, pSql1);
                            if (!retornoAcao) { MessageBox.Show("Não foi possível gravar o  token.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
                        }
                    }
                    catch { MessageBox.Show("Não foi possível buscar o token. Possivel Code errado", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
                }
            }
            #endregion
            // The list of returned ids is cleared at the start of every export run.
            rtbOnvio.Text = "";
            int qtd = 0;
            // access_token is empty only when no exchange produced one and none was stored; in
            // that case the else branch asks for a new code.
            if (access_token.Length > 0)
            {
                var conn_arq = Classe.ConexaoBanco();
                int nEmpresaAnt = 0;
                int nFilialAnt = 0;
                int nEmpresa = 0;
                int nFilial = 0;
                string nota_fiscal = "";
                string serie = "";
                string xml = "";
                string caminhoNome = "";
                int iCliente = 0;
                // An empty client box becomes -1, meaning no client filter in both the procedure
                // call and the count query.
                if (tbCliente.Text.Length == 0)
                {
                    iCliente = -1;
                }
                else
                {
                    iCliente = Convert.ToInt32(tbCliente.Text);
                }
                // Hidden RichTextBox whose text is saved as notas.txt in the target folder and
                // deleted again for each note; errors in that step are ignored.
                System.Windows.Forms.RichTextBox rtb = new System.Windows.Forms.RichTextBox();
                // The stored procedure returns the notes through the output ref cursor cur_nfe,
                // which ExecuteReader reads as a normal result set.
                OracleCommand cmd_arq = Classe.ConexaoComando("pkgNFE.BACKUP_NFE");
                cmd_arq.Connection = conn_arq;
                cmd_arq.CommandType = CommandType.StoredProcedure;

                try
                {
                    empresa = int.Parse(CbEmpresa.SelectedValue.ToString().Substring(0, 3));
                    filial = int.Parse(CbEmpresa.SelectedValue.ToString().Substring(3, 3));
                    cmd_arq.Parameters.Add("p_empresa", OracleType.Number, 5).Value = empresa;
                    cmd_arq.Parameters.Add("p_filial", OracleType.Number, 5).Value = filial;
                    // With no client typed, p_cliente is sent as DBNull instead of a number.
                    if (iCliente == -1) { cmd_arq.Parameters.Add("p_cliente", OracleType.Number, 5).Value = DBNull.Value; } else { cmd_arq.Parameters.Add("p_cliente", OracleType.Number, 5).Value = iCliente; }
                }
                catch { }

                // Date bounds come straight from the pickers' text and are bound as DateTime
                // parameters of the procedure.
                cmd_arq.Parameters.Add("p_data_inicial", OracleType.DateTime).Value = DataInicial_1.Text;
                cmd_arq.Parameters.Add("p_data_final", OracleType.DateTime).Value = DataFinal_1.Text;
                cmd_arq.Parameters.Add("cur_nfe", OracleType.Cursor).Direction = ParameterDirection.Output;

                // The count covers only notes with a non-empty xml_protocolo_nfe; it sizes the
                // progress bar only, while the loop processes whatever rows the procedure returns.
                string pConsultaNFesImportacao = "";
                if (iCliente == -1)
                {
                    pConsultaNFesImportacao = @"select nvl(count(*),0) 
FROM COML_NOTA A 
WHERE trunc(a.emissao) between :p_data_inicial and :p_data_final" +
@"  and a.empresa = " + empresa + " and a.filial = " + filial + " and length(a.xml_protocolo_nfe) > 0 ";
                }
                else
                {
                    pConsultaNFesImportacao = @"select nvl(count(*),0) 
FROM COML_NOTA A 
WHERE trunc(a.emissao) between :p_data_inicial and :p_data_final" +
@"  and a.empresa = " + empresa + " and a.filial = " + filial + " and a.cliente = " + iCliente +
" and length(a.xml_protocolo_nfe) > 0 ";
                }
                // Here the same date text is bound as VarChar by RetornaValorPeriodo, and Oracle
                // converts it for the between comparison.
                string sTotal = RetornaValorPeriodo(pConsultaNFesImportacao, DataInicial_1.Text, DataFinal_1.Text);
                // An empty result, as returned after a query error, becomes 0, which sets a
                // progress bar with no range.
                decimal total = sTotal.Length > 0 ? Convert.ToDecimal(sTotal) : 0;

                BarraProgresso.Maximum = Convert.ToInt32(total);
                BarraProgresso.Value = 0;
                rtb.Text = "";
                try
                {
                    conn_arq.Open();
                    OracleDataReader dr = Classe.DBReader();
                    dr = cmd_arq.ExecuteReader();
                    while (dr.Read())
                    {
                        nEmpresa = Convert.ToInt32(dr["empresa"].ToString());
                        nFilial = Convert.ToInt32(dr["filial"].ToString());
                        int situacao = Convert.ToInt32(dr["situacao"].ToString());
                        nota_fiscal = dr["nota_fiscal"].ToString();
                        serie = dr["serie"].ToString();
                        string xml_distribuicao = dr["xml_nfe"].ToString();
                        string xml_cancelamento = dr["xml_cancelamento"].ToString();
                        xml = dr["xml_nfe"].ToString();
                        string cliente = dr["cliente"].ToString();
                        // A folder is prepared whenever the company and branch pair changes
                        // between rows; an existing folder is deleted with its contents and
                        // recreated, so files from earlier runs are removed, and a pair that
                        // reappears after another one is wiped again.
                        if (nEmpresaAnt != nEmpresa || nFilialAnt != nFilial)
                        {
                            // For empresa 1 and filial 2 this gives _pastaNFE followed by Emp1_2\;
                            // no separator is inserted, so _pastaNFE has to end with one.
                            caminhoNome = _pastaNFE + @"Emp" + nEmpresa + @"_" + nFilial + @"\";
                            nEmpresaAnt = nEmpresa;
                            nFilialAnt = nFilial;
                            try
                            {
                                if (!System.IO.Directory.Exists(caminhoNome))
                                { System.IO.Directory.CreateDirectory(caminhoNome); }
                                else { System.IO.Directory.Delete(caminhoNome, true); System.IO.Directory.CreateDirectory(caminhoNome); }

                            }
                            catch { MessageBox.Show("Não foi possível criar a pasta: " + caminhoNome + ". Favor comunicar pessoal de informática"); dr.Close(); cmd_arq.Dispose(); conn_arq.Close(); return; }
                        }
                        #region Salvar arquivo XML
                        try { rtb.SaveFile(caminhoNome + "notas.txt", RichTextBoxStreamType.PlainText); System.IO.File.Delete(caminhoNome + "notas.txt"); } catch { }
                        string arquivoXML_Nome = "";
                        // For note 10374 and series 5 the file is NFe10374_5.xml in the company
                        // folder.
                        arquivoXML_Nome = caminhoNome + @"NFe" + nota_fiscal + @"_" + serie + @".xml";
                        // FileMode.Create replaces any file of the same name.
                        FileStream arquivoFisico = new FileStream(arquivoXML_Nome, FileMode.Create);
                        // Encoding.UTF8 makes the writer put a byte-order mark at the start of the
                        // file before the stored xml_nfe text.
                        StreamWriter arquivoStreamWriter = new StreamWriter(arquivoFisico, System.Text.Encoding.UTF8);
                        arquivoStreamWriter.Write(xml);
                        arquivoStreamWriter.Flush();
                        
                        arquivoStreamWriter.Close();
                        arquivoFisico.Close();
                        #endregion
                        // A new RestClient and request are built for each note, aimed at the batch
                        // URL from the application settings.
                        var client = new RestClient(System.Configuration.ConfigurationManager.AppSettings["OnvioBatchUrl"]);
                        client.Timeout = -1;
                        var request = new RestRequest(Method.POST);
                        request.AddHeader("Content-Type", "multipart/form-data");
                        // The access token obtained above is sent as a Bearer token on every
                        // upload.
                        request.AddHeader("Authorization", "Bearer " + access_token);
                        // The XML just written is sent in the file[] field, with the query JSON
                        // added as a separate request-body part.
                        request.AddFile("file[]", arquivoXML_Nome);
                        request.AddParameter("query", "{\"boxe/File\": true}", "application/json", ParameterType.RequestBody);
                        IRestResponse responseRes = client.Execute(request);
                        // A reply without status leaves tipo null, counts as a failure and shows
                        // the raw response; content that cannot be parsed throws and ends the
                        // whole loop through the outer catch.
                        var retorno = Newtonsoft.Json.JsonConvert.DeserializeObject<onvio_token.Rootobject_retorno>(responseRes.Content);
                        string tipo = retorno?.status?.code;
                        // Any code other than S1 shows the code and message (or the raw content)
                        // but the loop still goes on to the next note.
                        if (tipo != "S1")
                        {
                            MessageBox.Show(retorno?.status == null ? responseRes.Content : retorno.status.code + " " + retorno.status.message);
                        }
                        if (tipo == "S1")
                        {
                            qtd++;
                            // Each accepted upload appends the returned id on a new line of
                            // rtbOnvio.
                            if (rtbOnvio.Text.Length > 0) { rtbOnvio.Text = rtbOnvio.Text + '\n' + retorno.id; } else { rtbOnvio.Text = retorno.id; }
                        }
                        // The guard keeps Value within Maximum when the procedure returns more
                        // rows than the count query found.
                        if (BarraProgresso.Value + 1 <= BarraProgresso.Maximum) { BarraProgresso.Value++; }
                        // Forces a repaint, since the loop runs on the UI thread and the form
                        // would not otherwise redraw the progress.
                        this.Update();
                    }
                }
                catch (Exception ex) { MessageBox.Show("Houve erro na exportação da nota: " + nota_fiscal + " " + ex.Message); }
                // Reached after the loop and also after the catch, so the command and connection
                // are released on both paths.
                cmd_arq.Dispose();
                conn_arq.Dispose();
                conn_arq.Close();
            }
            else
            {
                MessageBox.Show("Informar Code para geração de novos Tokens", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // qtd counts only S1 responses, so it can be lower than the number of files written;
            // clearing the code box keeps the next run from forcing another code exchange.
            MessageBox.Show(qtd + " arquivos enviados", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            tbCodeOnvio.Text = "";

        }
        private void label12_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Runs a scalar query with :p_data_inicial and :p_data_final bound as VarChar text and
        /// returns the value as a string. It returns an empty string on null, DBNull or error
        /// (after showing the error), and callers read empty as zero. The command and connection
        /// are disposed in finally on every path.
        /// </summary>
        private string RetornaValorPeriodo(string pSql, string dataInicial, string dataFinal)
        {
            string valor = "";
            OracleConnection conn = this.Classe.ConexaoBanco();
            OracleCommand cmd = this.Classe.ConexaoComando(pSql);
            cmd.Connection = conn;
            cmd.CommandType = CommandType.Text;
            cmd.Parameters.Add("p_data_inicial", OracleType.VarChar).Value = dataInicial;
            cmd.Parameters.Add("p_data_final", OracleType.VarChar).Value = dataFinal;
            try
            {
                conn.Open();
                object resultado = cmd.ExecuteScalar();
                // to_char in the callers' SQL makes the scalar already textual; max or min over no
                // rows yields null, which stays as the empty string.
                if (resultado != null && resultado != DBNull.Value) { valor = resultado.ToString(); }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ERRO: ", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                cmd.Dispose();
                conn.Dispose();
            }
            return valor;
        }

        /// <summary>
        /// Finds the highest and lowest NF-e number of the form's company, branch and series within
        /// the date range and hands that range to BuscarNFautorizadas_data.
        /// </summary>
        private void consultaNfsData_Click(object sender, EventArgs e)
        {
            // comandos para buscar primeiro e ultimo numero de nf
            string cNotaFim =
                " select to_char(max(nota_fiscal)) from coml_nota " +
                " where empresa = " + _empresa +
                " and filial = " + _filial +
                " and trunc(emissao) <= :p_data_final" +
                " and trunc(emissao) >= :p_data_inicial" +
                " and serie = '" + _numeroSerie + "'";
            // An empty result, meaning no notes or an error, becomes "0".
            string NFfimConsultar = RetornaValorPeriodo(cNotaFim, date_datainicio.Text, date_datafinal.Text);
            if (NFfimConsultar.Length == 0) { NFfimConsultar = "0"; }
            cNotaFim =
                " select to_char(min(nota_fiscal)) from coml_nota " +
                " where empresa = " + _empresa +
                " and filial = " + _filial +
                " and trunc(emissao) <= :p_data_final" +
                " and trunc(emissao) >= :p_data_inicial" +
                " and serie = '" + _numeroSerie + "'";

            string NFinicioConsultar = RetornaValorPeriodo(cNotaFim, date_datainicio.Text, date_datafinal.Text);
            if (NFinicioConsultar.Length == 0) { NFinicioConsultar = "0"; }
            // Only the maximum is tested, since any note found also gives a minimum; for notes 100
            // to 180 in the range the call receives 100 and 180.
            if (NFfimConsultar != "0")
            {
                BuscarNFautorizadas_data(Convert.ToInt32(NFinicioConsultar), Convert.ToInt32(NFfimConsultar));
            }
        }
        /// <summary>
        /// NFS-e variant: joins coml_nota_servico to coml_nota on note number, series, company and
        /// branch, keeps rows with nota_validada 'S', filters by coml_nota emission date and passes
        /// the range to BuscarNFSeAutorizadas.
        /// </summary>
        private void consultaNfsedata_Click(object sender, EventArgs e)
        {
            // comandos para buscar primeiro e ultimo numero de nfSe
            string cNotaFim =
                "select to_char(max(a.nota_mista)) from coml_nota_servico a, coml_nota b " +
                " where a.empresa = " + _empresa +
                " and a.filial = " + _filial +
                " and trunc(b.emissao) <= :p_data_final" +
                " and trunc(b.emissao) >= :p_data_inicial" +
                " and a.nota_validada = 'S' and b.nota_fiscal = a.nota_mista " +
                " and b.serie = a.serie_mista " +
                " and b.empresa = a.empresa " +
                " and b.filial = a.filial";

            string NFfimConsultar = RetornaValorPeriodo(cNotaFim, date_datainicio.Text, date_datafinal.Text);
            if (NFfimConsultar.Length == 0) { NFfimConsultar = "0"; }

            cNotaFim =
                "select to_char(min(a.nota_mista)) from coml_nota_servico a, coml_nota b " +
                "where a.empresa = " + _empresa +
                " and a.filial = " + _filial +
                " and trunc(b.emissao) <= :p_data_final" +
                " and trunc(b.emissao) >= :p_data_inicial" +
                " and a.nota_validada = 'S' and b.nota_fiscal = a.nota_mista " +
                " and b.serie = a.serie_mista " +
                " and b.empresa = a.empresa " +
                " and b.filial = a.filial";

            string NFinicioConsultar = RetornaValorPeriodo(cNotaFim, date_datainicio.Text, date_datafinal.Text);
            if (NFinicioConsultar.Length == 0) { NFinicioConsultar = "0"; }
            if (NFfimConsultar != "0")
            {
                BuscarNFSeAutorizadas(Convert.ToInt32(NFinicioConsultar), Convert.ToInt32(NFfimConsultar));
            }
        }
        /// <summary>
        /// Runs the same NFS-e range lookup as consultaNfsedata_Click but takes no event arguments,
        /// so it can be called from code.
        /// </summary>
        private void consultaNfsedata_cons()
        {
            // comandos para buscar primeiro e ultimo numero de nfSe
            string cNotaFim =
                "select to_char(max(a.nota_mista)) from coml_nota_servico a, coml_nota b " +
                " where a.empresa = " + _empresa +
                " and a.filial = " + _filial +
                " and trunc(b.emissao) <= :p_data_final" +
                " and trunc(b.emissao) >= :p_data_inicial" +
                " and a.nota_validada = 'S' and b.nota_fiscal = a.nota_mista " +
                " and b.serie = a.serie_mista " +
                " and b.empresa = a.empresa " +
                " and b.filial = a.filial";

            string NFfimConsultar = RetornaValorPeriodo(cNotaFim, date_datainicio.Text, date_datafinal.Text);
            if (NFfimConsultar.Length == 0) { NFfimConsultar = "0"; }

            cNotaFim =
                "select to_char(min(a.nota_mista)) from coml_nota_servico a, coml_nota b " +
                "where a.empresa = " + _empresa +
                " and a.filial = " + _filial +
                " and trunc(b.emissao) <= :p_data_final" +
                " and trunc(b.emissao) >= :p_data_inicial" +
                " and a.nota_validada = 'S' and b.nota_fiscal = a.nota_mista " +
                " and b.serie = a.serie_mista " +
                " and b.empresa = a.empresa " +
                " and b.filial = a.filial";

            string NFinicioConsultar = RetornaValorPeriodo(cNotaFim, date_datainicio.Text, date_datafinal.Text);
            if (NFinicioConsultar.Length == 0) { NFinicioConsultar = "0"; }
            if (NFfimConsultar != "0")
            {
                BuscarNFSeAutorizadas(Convert.ToInt32(NFinicioConsultar), Convert.ToInt32(NFfimConsultar));
            }
        }

        /// <summary>
        /// Downloads the XML of each NFS-e of the chosen company and branch in the date range,
        /// optionally limited to one client, from the URL stored in url_xml into a backup folder.
        /// </summary>
        private void btExportaNFSe_Click(object sender, EventArgs e)
        {
            int empresa = -1;
            int filial = 0;
            int iCliente = 0;
            if (tbCliente.Text.Length == 0)
            {
                iCliente = -1;
            }
            else
            {
                iCliente = Convert.ToInt32(tbCliente.Text);
            }
            // The date filter uses coml_nota_servico.emissao, with both bounds bound as text
            // below.
            string pSqlNfse = " select a.url_xml, a.nota_servico " +
                                " from coml_nota_servico a " +
                                " where trunc(a.emissao) between :p_data_inicial and :p_data_final ";
            // The company filter is required; choosing the all-companies option stops before any
            // query.
            if (CbEmpresa.SelectedValue.ToString() != "TODAS")
            {
                empresa = int.Parse(CbEmpresa.SelectedValue.ToString().Substring(0, 3));
                filial = int.Parse(CbEmpresa.SelectedValue.ToString().Substring(3, 3));
                pSqlNfse += " and a.empresa = " + empresa + " and a.filial = " + filial;
            }
            else { MessageBox.Show("Selecione uma empresa para exportar os XML.", "Exporta XML de NFSe", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (iCliente != -1) { pSqlNfse += " and a.cliente = " + iCliente; }
            // For empresa 1 and filial 2 the folder is _pastaNFE followed by NFSE_bkp_xml\1_2\.
            string diretorio = _pastaNFE + @"\NFSE_bkp_xml\" + empresa + @"_" + filial + @"\";

            OracleConnection conn = this.Classe.ConexaoBanco();
            OracleCommand cmd = this.Classe.ConexaoComando(pSqlNfse);
            cmd.Connection = conn;
            cmd.CommandType = CommandType.Text;
            cmd.Parameters.Add("p_data_inicial", OracleType.VarChar).Value = DataInicial_1.Text;
            cmd.Parameters.Add("p_data_final", OracleType.VarChar).Value = DataFinal_1.Text;
            try
            {
                conn.Open();
                OracleDataReader dr = Classe.DBReader();
                dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    string url_xml = dr["url_xml"].ToString();
                    string nota_servico = dr["nota_servico"].ToString();
                    // Each file is named after nota_servico, so two rows with the same number
                    // share one file and the later download replaces the earlier one.
                    string diretorioXML = diretorio + "NFSe_" + nota_servico + ".xml";
                    string enderecoBaixar = url_xml;
                    if (!Directory.Exists(diretorio))
                    {
                        System.IO.Directory.CreateDirectory(diretorio);
                    }
                    // An existing file is deleted first so the download always writes a fresh
                    // copy.
                    if (File.Exists(diretorioXML))
                    {
                        File.Delete(diretorioXML);
                    }
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    try
                    {
                        // A failed download shows the URL, disposes and closes this form, and
                        // stops the export; files already saved stay on disk.
                        using (System.Net.WebClient myWebClient = new System.Net.WebClient())
                            myWebClient.DownloadFile(new Uri(enderecoBaixar), diretorioXML);
                    }
                    catch { MessageBox.Show("Erro ao buscar xml " + url_xml, "XML"); this.Dispose(); this.Close(); return; }
                }
                // The success message is shown after the loop even when no rows matched and no
                // file was written.
                MessageBox.Show("XML das RPS gerado com sucesso! Consultar pasta " + diretorio, "Exporta XML de NFSe", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro: " + ex);
                cmd.Dispose();
                conn.Dispose();
                conn.Close();
            }
            // Also reached after the catch, so disposal runs again on the error path.
            cmd.Dispose();
            conn.Dispose();
            conn.Close();
        }

        /// <summary>
        /// Envia à SEFAZ o evento de prestação de serviço em desacordo do CT-e informado
        /// </summary>
        private void btEfetivarDesacordo_Click(object sender, EventArgs e)
        {
            string retorno = "";
            string arquivoEnvio = "";
            string xmlProtocolo = "";
            int cStat = 0;
            string chCTe = tbChaveCTe.Text;
            string caminhoErro = "";
            string sErroMSG = "";
            string sRetornoEvento = "";
            // nomeCertificado resolves the certificate name from the current value and the
            // provider CNPJ, and the result is what EnviaPrestDesacordo uses.
            _nomeCertificadoEmpresa = nomeCertificado(_nomeCertificadoEmpresa, _CNPJEmpresaPrestadora);
            string certificado = "";
            string SerialNumber = string.Empty;
            string subName = string.Empty;
            string IssuerName = string.Empty;
            string validadeInicial = string.Empty;
            string validadeFinal = string.Empty;
            string thumbPrint = string.Empty;
            string diasFaltantes = string.Empty;

            string pSqlNFE =
                "select nfe_certificado from sist_empresa " +
                " where empresa = " + _empresa + " and filial = " + _filial;

            // The certificate read from sist_empresa is passed by ref to PegaDadosCertificado,
            // which fills the serial, subject, issuer, validity dates, thumbprint and remaining
            // days.
            certificado = Classe.DBRetornaValor(pSqlNFE);
            util2G.PegaDadosCertificado(ref certificado, ref SerialNumber, ref subName, ref IssuerName, ref validadeInicial, ref validadeFinal, ref thumbPrint, ref diasFaltantes);
             // Sends the event with the fixed "RS" and "3.00" arguments, the CT-e key from the
             // text box, the provider CNPJ and a fixed justification text; cStat, sErroMSG,
             // xmlProtocolo, arquivoEnvio and sRetornoEvento come back by ref.
             retorno = util2G.EnviaPrestDesacordo("RS", _tipoAmbiente, _nomeCertificadoEmpresa,
                 "3.00", ref xmlProtocolo, ref arquivoEnvio, ref cStat, ref sErroMSG,
                 chCTe, _CNPJEmpresaPrestadora, "CT-e emitido com dados incorretos",
                 "", ref caminhoErro, ref sRetornoEvento, _proxy, _usuario, _senha, _licenca_biblioteca);

            arquivoEnvio = IndentarXML(arquivoEnvio);

            // Only cStat 135 is treated as success; any other status shows sErroMSG and writes
            // nothing.
            if (cStat == 135)
            {
                MessageBox.Show("XML Recusa salvo na pasta c:\\Belvebex - Evento informado na CTe" + sErroMSG, "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // The library's return string is written to a file named after the CT-e key inside
                // the fixed folder named in the message; a write failure only shows a short
                // message.
                try { System.IO.StreamWriter myFile = new System.IO.StreamWriter("C:\\Belvebex\\" + chCTe + ".xml");   myFile.WriteLine(retorno);
                    myFile.Close(); }
                catch { MessageBox.Show("Erro ao gravar arquivo"); }
            } else { MessageBox.Show("Erro ao efetuar a recusa de CTe: " + sErroMSG, "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            
        }
#endregion
        /// <summary>
        /// Standard Form disposal: the components container is released only when disposing is
        /// true, then Form releases its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
