/*
 * Runs the startup of a CT-e sending form. It reads session, user, company and branch from
 * command-line switches, connects through Classe, and loads emission parameters from the stored
 * procedure pkgNFE.NFE_SERVER into the form's fields. It then compares the program version with
 * the one recorded in sist_empresa, prepares the XML output folder and its ErroXML subfolder, and
 * finally calls intervaloNotas. The many private fields hold the parameters that the form's other
 * methods read later. Default hands out one shared instance, and Resumo rebuilds the summary grid
 * whose columns those methods fill.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using C1.Win.C1FlexGrid;
using System.Windows.Forms;
using System.Data;
using System.Data.OracleClient;
using System.Drawing;
using System.Drawing.Imaging;
using Belvebex;
using System.Net.Mail;
using MessagingToolkit.QRCode.Codec;

namespace QuavoVex
{
    public partial class FormEnvioNF : Form
    {
        /// <summary>
        /// Supplies the session, connection string, connections, commands, readers and single-value
        /// queries used by every database step in this form.
        /// </summary>
        readonly ClasseBelvebex.ClasseBelvebex Classe            = new ClasseBelvebex.ClasseBelvebex();
        readonly Belvebex.FormGrade          FormGrade         = new Belvebex.FormGrade();
        /// <summary>
        /// Built with conhecimento already set to true, so every use of this boleto form from here
        /// starts in that mode.
        /// </summary>
        readonly Belvebex.FormBoleto         FormBoleto        = new Belvebex.FormBoleto { conhecimento = true };
         
        readonly NFSe_Util.Util NFServicoUtil        = new NFSe_Util.Util();
        readonly CTe_Util.Util         CTeUtil         = new CTe_Util.Util();
        readonly DataSet               dsServico       = new DataSet();
        readonly NFe_Util_2G.Util      util2G          = new NFe_Util_2G.Util();
        readonly SmtpClient            smtp            = new SmtpClient();
         
        /// <summary>
        /// Accumulates selected service records as text; starts empty.
        /// </summary>
        string RegistrosServicos = "";
         
        string _CNPJEmpresaPrestadora = "";
        string _StringConexao = "";
        string _chaveNFE = string.Empty;
        string _codigoMunicipioIBGE = "";
        string _codigoseguranca = "Belvebex";
        string _empresaAmbiente = "";
        string _filialAmbiente = "";
        bool   _flagSelecao = true;
        bool   _flagErroNota;
        FormErroNF _formErroNF;
        C1FlexGrid _gridResumo;
        string _inscricaoMunicipal = "";
        string _licenca_bibl_servico = "";
        string _licenca_biblioteca = "";
        string _licenca_bibl_cte = "";
        string _modeloNFE = "";
        string _motivoCancelamento = "";
        string _nomeCertificadoEmpresa = "";
        string _numeroSerie = string.Empty;
        string _pastaNFE = "";
        string _permiteUsoBoleto3000 = "N";
        string _proxy = "";
        string _senha = "";
        string _sessaoAmbiente = "";
        string _siglaUF = "SC";
        string _siglaWS = "SVRS";
        /// <summary>
        /// Starts at 2 and is replaced by cte_tipo_ambiente when the parameter row is read; the
        /// value 2 adds "Ambiente: TESTES." to the title.
        /// </summary>
        int    _tipoAmbiente = 2;
        int    _tipoAmbienteServicos = 2;
        int    _tipoLayout = 1;
        string _titularCertificado = string.Empty;
        string _usuario = "";
        string _usuarioAmbiente = "";
        string chaveDestinatario = string.Empty;
        string cnpjDestinatario = string.Empty;
        string cnpjEmpresaRemetente = string.Empty;
        string emailDestinatario = string.Empty;
        string emailRemetente = string.Empty;
        string emi_CNPJ = "";
        string foneEmpresaRemetente = string.Empty;
        string hostEmail = string.Empty;
        int    ide_cUF;
        /// <summary>
        /// Keeps 55 unless _modeloNFE converts to an integer during load.
        /// </summary>
        int    ide_mode = 55;
        int    ide_nNF;
        int    ide_serie;
        string ide_verProc = "1.10";
        string loginEmail = string.Empty;
        string nomeDestinatario = string.Empty;
        string nomeFantasiaRemetente = string.Empty;
        string nomeRazaoRemetente = string.Empty;
        public bool imprimiuPDF;
        string pathArquivo = "";
        string portaEmail = string.Empty;
        string resumoEmail = string.Empty;
        System.Data.OracleClient.OracleDataAdapter adapter;
        string segurancaEmail = string.Empty;
        string senhaEmail = string.Empty;
        string infPercurso_Grupo_Opc = "";
        Boolean GerarPDF = false;
        int _empresa;
        int _filial;
        /// <summary>
        /// Backing field for Default; set back to null when that instance closes.
        /// </summary>
        private static FormEnvioNF defaultInstance;

        private string TAF = "";
        private string NroRegEstadual = "";
        public string chave_cte = "";
        public string qrcode_img = "";
        string _selecionarconta = "N";
        int _idLote;
        int _notaFinal;
        int _notaInicial;
        System.Net.Mail.MailMessage email;
        C1FlexGrid gridEmail;
         
        bool houveErroServico;
         
        double valorFaturado;

        public FormEnvioNF()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Creates the form on first access and hooks FormClosed, so after the shared instance is
        /// closed the next access builds a fresh one instead of returning a disposed form.
        /// </summary>
        public static FormEnvioNF Default
        {
            get
            {
                if (defaultInstance == null)
                {
                    defaultInstance = new FormEnvioNF();
                    defaultInstance.FormClosed += new FormClosedEventHandler(defaultInstance_FormClosed);
                }
                return defaultInstance;
            }
        }

        static void defaultInstance_FormClosed(object sender, FormClosedEventArgs e)
        {
            defaultInstance = null;
        }

        /// <summary>
        /// Scans the installed image encoders in order and returns the first whose MimeType equals
        /// the argument exactly (case-sensitive string comparison), for example "image/jpeg";
        /// returns null when none matches.
        /// </summary>
        private static ImageCodecInfo GetEncoderInfo(string mimeType)
        {
            ImageCodecInfo[] encoders = ImageCodecInfo.GetImageEncoders();
            for (int i = 0; i < encoders.Length; i++)
            {
                if (encoders[i].MimeType == mimeType)
                {
                    return encoders[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Resolves _pastaNFE for this company and branch, falls back to a fixed default, forces a
        /// trailing backslash and creates the folder if needed. A failure to create only shows a
        /// warning, and _pastaNFE keeps the path anyway.
        /// </summary>
        private void AlimentaParametroNFe()
        {

            string par_cte = "select pasta_xml_nfe from sist_empresa where empresa = " + _empresa + " and filial = " + _filial;
            _pastaNFE = Classe.DBRetornaValor(par_cte);
            // The fallback also guarantees a non-empty string, which the Substring on the last
            // character below depends on.
            if (_pastaNFE.Length < 1)
            {
                _pastaNFE = @"c:\Belvebex\NFe\";
            }

            if (_pastaNFE.Substring(_pastaNFE.Length - 1, 1) != "\\")
            {
                _pastaNFE += "\\";
            }

            try
            {
                if (!Directory.Exists(_pastaNFE))
                {
                    Directory.CreateDirectory(_pastaNFE);
                }
            }
            catch
            {
                MessageBox.Show("Não foi possível criar a pasta: " + _pastaNFE + ". Favor criar manualmente", "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Startup sequence: parse switches, validate them, build the connection, load parameters,
        /// check the version, prepare folders, then call intervaloNotas. Each early return skips
        /// all later steps, including intervaloNotas.
        /// </summary>
        private void FormEnvioNF_Load(object sender, System.EventArgs e)
        {
            btImprimir.Enabled = false;
            btXMLDanfe.Enabled = false;
            string novaVersaoNFe = string.Empty;
            cbTpEmissao.SelectedIndex = 0;
            GuiaNFe.SelectedTab = guiaNFeLote;

            this.Text = this.Text + "     Versão " + Application.ProductVersion.Trim();

            Classe.VariaveisAmbiente();
            string[] CommandLineArgs = Environment.GetCommandLineArgs();

            try
            {
                // Each argument is matched by its first two characters and the rest is the value,
                // so "-s123" gives "123". Argument 0 is the executable path and matches no switch.
                // An argument shorter than two characters makes Substring throw; the empty catch
                // then ends parsing, leaving later switches unread.
                for (int count = 0; count < CommandLineArgs.Length; count++)
                {
                    if (CommandLineArgs[count].Substring(0, 2) == "-s")
                    {
                        _sessaoAmbiente = CommandLineArgs[count].Substring(2, CommandLineArgs[count].Length - 2);
                    }
                    else if (CommandLineArgs[count].Substring(0, 2) == "-u")
                    {
                        _usuarioAmbiente = CommandLineArgs[count].Substring(2, CommandLineArgs[count].Length - 2);
                    }
                    else if (CommandLineArgs[count].Substring(0, 2) == "-e")
                    {
                        _empresaAmbiente = CommandLineArgs[count].Substring(2, CommandLineArgs[count].Length - 2);
                    }
                    else if (CommandLineArgs[count].Substring(0, 2) == "-f")
                    {
                        _filialAmbiente = CommandLineArgs[count].Substring(2, CommandLineArgs[count].Length - 2);
                    }
                }
            }
            catch
            {
                // ignored
            }
            try
            {
                // All four switches are required; if any is missing the form is disposed and the
                // application exits before any database access.
                if ((_sessaoAmbiente.Length < 1) || (_usuarioAmbiente.Length < 1) || (_empresaAmbiente.Length < 1) || (_filialAmbiente.Length < 1))
                {
                    MessageBox.Show("Houve Violação nos Parâmetros.", "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Dispose();
                    Application.Exit();
                    return;
                }

                // Non-numeric company or branch text throws here and lands in the outer catch,
                // which shows an error and returns.
                _empresa = Convert.ToInt32(_empresaAmbiente);
                _filial = Convert.ToInt32(_filialAmbiente);

                Classe.Sessao = _sessaoAmbiente;
                Classe.ConexaoString();
                // Oracle-style user/password@database text built from the credentials Classe
                // resolved for the session.
                _StringConexao = Classe.DBUsuario + "/" + Classe.DBSenha + "@" + Classe.DBBanco;

                int codigoUsuario;
                // A non-numeric user switch leaves codigoUsuario at 0 rather than throwing.
                int.TryParse(_usuarioAmbiente, out codigoUsuario);

                // Returns the company fantasy name and user login already formatted as a title
                // suffix, appended to the window caption.
                string cmdTexto = "select '     Empresa: '||E.FANTASIA||'     Usuário: '||U.LOGIN from sist_empresa e, sist_usuario u " +
                                  " where e.empresa = " + _empresa +
                                  " and e.filial = " + _filial +
                                  " and U.CODIGO = " + codigoUsuario;

                string usuarioSistema = Classe.DBRetornaValor(cmdTexto);
                Text += usuarioSistema;
                OracleConnection ctnPesquisa = Classe.ConexaoBanco();

                AlimentaParametroNFe();

                // If _modeloNFE is empty or not numeric the conversion throws, the empty catch
                // swallows it and ide_mode keeps its current value.
                try
                {
                    ide_mode = Convert.ToInt32(_modeloNFE);
                }
                catch
                {
                }

                
                // The procedure returns its rows through the output cursor parameter cur_nfe, read
                // below with ExecuteReader.
                OracleCommand cmd = Classe.ConexaoComando("pkgNFE.NFE_SERVER");
                cmd.Connection = ctnPesquisa;
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add("p_empresa", OracleType.Number, 5).Value = _empresa;
                cmd.Parameters.Add("p_filial", OracleType.Number, 5).Value = _filial;
                cmd.Parameters.Add("cur_nfe", OracleType.Cursor).Direction = ParameterDirection.Output;
                // Cleared so the emptiness check after the read shows whether a parameter row was
                // actually loaded; a missing row or a read error both leave it empty.
                _siglaUF = "";
                try
                {
                    ctnPesquisa.Open();
                    OracleDataReader rsNFe = Classe.DBReader();
                    rsNFe = cmd.ExecuteReader();
                    // If the cursor returns several rows, each overwrites the fields and the last
                    // row's values are the ones kept.
                    while (rsNFe.Read() == true)
                    {
                        _tipoAmbiente = Convert.ToInt32(rsNFe["cte_tipo_ambiente"].ToString());
                        // 2- Homolagaçao  1- Produão
                        _tipoLayout = Convert.ToInt32(rsNFe["nfe_tipo_layout"].ToString());
                        _nomeCertificadoEmpresa = rsNFe["nfe_certificado"].ToString();
                        _siglaWS = rsNFe["nfe_sigla_ws"].ToString();
                        // The value just read from nfe_sigla_ws is replaced by "RS" on every row.
                        _siglaWS = "RS";
                        _siglaUF = rsNFe["nfe_estado"].ToString();
                        _proxy = rsNFe["nfe_proxy"].ToString();
                        _usuario = rsNFe["nfe_usuario_proxy"].ToString();
                        _senha = rsNFe["nfe_senha_proxy"].ToString();
                        _licenca_bibl_cte = rsNFe["NFE_LICENCA_cte"].ToString();
                        _CNPJEmpresaPrestadora = rsNFe["cnpj_empresa_prestadora"].ToString();
                        _inscricaoMunicipal = rsNFe["insc_municipal"].ToString();
                        // The emitter CNPJ is the same value as the provider company CNPJ.
                        emi_CNPJ = _CNPJEmpresaPrestadora;
                        ide_cUF = Convert.ToInt32(rsNFe["CODIGO_IBGE_ESTADO"].ToString());
                        _codigoMunicipioIBGE = rsNFe["CODIGO_IBGE_EMPRESA"].ToString();
                        var xx = rsNFe["VERSAO_LICENCA"].ToString();
                        novaVersaoNFe = rsNFe["VERSAO_cte"].ToString();
                        // Fixed at "3.00" whenever a row is read, regardless of the licence and
                        // version columns.
                        ide_verProc = "3.00";
                    }

                    if (_tipoAmbiente == 2)
                    {
                        Text += "     Ambiente: TESTES.";
                    }
                }
                catch (System.Exception erro)
                {
                    MessageBox.Show("Não foi possível realizar a leitura dos parâmetros." + "\n\n" + erro.Message, "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                // No state code means no usable parameters for this company/branch; the user is
                // sent to register them and the application exits.
                if (_siglaUF.Length < 1)
                {
                    MessageBox.Show("Não foi possível ler os dados para a empresa " + _empresa + "/" + _filial + ". Utilize o programa 2 para cadastrar as informações para cte", "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    cmd.Dispose();
                    ctnPesquisa.Dispose();
                    ctnPesquisa.Close();
                    Application.Exit();
                    return;
                }
                cmd.Dispose();
                ctnPesquisa.Dispose();
                ctnPesquisa.Close();
            }
            catch (System.Exception erro)
            {
                // Any failure outside the inner read, such as bad switch numbers or a connection
                // error, ends the load here without the version check, folders or intervaloNotas.
                MessageBox.Show("Não foi possível executar o programa zenthicte.exe" + "\n\n" + erro.Message, "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The folder is read again here without normalisation; the fallback and
            // trailing-backslash steps below repeat the work of AlimentaParametroNFe.
            string par_cte = "select pasta_xml_nfe from sist_empresa where empresa = " + _empresa + " and filial = " + _filial + "";
            _pastaNFE = Classe.DBRetornaValor(par_cte);

            if (novaVersaoNFe.Length < 2)
            {
                novaVersaoNFe = "1.0.0.0";
            }
            Version vrsEscolhida = new Version(novaVersaoNFe);
            Version vrsPrograma = new Version(Application.ProductVersion.Trim());
            if (vrsPrograma > vrsEscolhida)
            {
                OracleConnection ctn = Classe.ConexaoBanco();

                string sql = "UPDATE sist_empresa SET versao_cte = '" + vrsPrograma +
                              "' WHERE empresa = " + _empresa + " AND filial = " + _filial;

                // If the version cannot be recorded the application is told to exit.
                Boolean reg = Classe.ExecutaDML(ctn, sql);
                if (reg == false)
                {
                    MessageBox.Show("Não foi possível registrar a nova versão do programa cte Belvebex.", "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Application.Exit();
                }
            
            }
            else if (vrsPrograma < vrsEscolhida)
            {

                MessageBox.Show("Esta versão do cte Belvebex está desatualizada." + "\nO cte Belvebex encontra-se na versão " + novaVersaoNFe + "." +
                                         "\nPara realizar o envio de Notas Fiscais é necessário atualizar o programa.", "cte Belvebex",
                                         MessageBoxButtons.OK, MessageBoxIcon.Information);
                System.Diagnostics.Process.Start("http://www.fornecedor.example/download/");
                Dispose();
                Application.Exit();
            }

            if (_pastaNFE.Length < 1)
            {
                _pastaNFE = @"c:\Belvebex\NFe\";
            }

            if (_pastaNFE.Substring(_pastaNFE.Length - 1, 1) != "\\")
            {
                _pastaNFE += "\\";
            }

            try
            {
                // _pastaNFE already ends with a backslash, so this path contains a doubled
                // separator, which Windows path handling accepts.
                if (!Directory.Exists(_pastaNFE + @"\ErroXML"))
                {
                    Directory.CreateDirectory(_pastaNFE + @"\ErroXML");
                }
            }
            catch
            {
                // Failing to create ErroXML returns before intervaloNotas runs.
                MessageBox.Show("Não foi possível criar a pasta: " + _pastaNFE + "." + "\nFavor criar manualmente.", "cte Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            intervaloNotas();
        }

        /// <summary>
        /// Binds pCombo to the rows of StrSql: pChave and pDescricao must be column names in that
        /// result, used for SelectedValue and the displayed text. Errors are shown in a message
        /// box, and the finally block closes and disposes the connection and command in every case.
        /// </summary>
        public void PreencherCbo(ComboBox pCombo, string pChave, string pDescricao, string StrSql)
        {
            OracleConnection ctn = Classe.ConexaoBanco();
            OracleCommand Comando = Classe.ConexaoComando(StrSql);
            Comando.Connection = ctn;
            Comando.CommandType = CommandType.Text;
            try
            {
                ctn.Open();
                OracleDataAdapter da = Classe.DBDataAdapter(Comando);
                DataTable dt = new DataTable();
                da.Fill(dt);
                pCombo.ValueMember = pChave;
                pCombo.DisplayMember = pDescricao;
                pCombo.DataSource = dt;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ERRO: ", MessageBoxButtons.OK, MessageBoxIcon.Error);

            }
            finally
            {
                ctn.Close();
                ctn.Dispose();
                Comando.Dispose();
            }
        }

        /// <summary>
        /// Disposes the form as soon as it closes, which also triggers the Default reset when this
        /// is the shared instance.
        /// </summary>
        private void FormEnvioNF_FormClosed(object sender, FormClosedEventArgs e)
        {
            Dispose();
        }

        /// <summary>
        /// Enter moves focus forward to the next control, including controls without TabStop,
        /// descending into containers and wrapping after the last one. The cast assumes the event
        /// was raised by a Form.
        /// </summary>
        private void FormEnvioNF_KeyDown(object sender, KeyEventArgs e)
        {
            var frm = (Form)sender;
            if (e.KeyCode == Keys.Enter)
                SelectNextControl(frm.ActiveControl, true, false, true, true);

        }


        /// <summary>
        /// Disposes any previous summary grid and builds a new one with 8 columns and only its
        /// header row, so callers add data rows afterwards. Finally it enables the print and XML
        /// buttons, which the load handler disabled.
        /// </summary>
        private void Resumo()
        {
            try
            {
                if (_gridResumo != null) _gridResumo.Dispose();
            }
            catch
            {
                // ignored
            }

            // The initial Size is overwritten below, and once the grid sits in a container Dock
            // Fill overrides both Location and Size.
            _gridResumo = new C1FlexGrid
                              {
                                  Size = new Size(400, 200),
                                  VisualStyle = VisualStyle.Office2007Blue,
                                  Cols = { Count = 8 },
                                  Rows = { Count = 1 }
                              };
            _gridResumo.Cols.Fixed = 0;
            _gridResumo.Dock = DockStyle.Fill;
            _gridResumo.Location = new Point(9, 36);
            _gridResumo.Size = new Size(724, 433);
            

            // Only column 3 (Dacte) is explicitly editable; column 6 (Gerar Boleto) is left with
            // the grid default, and the remaining columns are read-only.
            _gridResumo.Cols[0].Width = 80;
            _gridResumo.Cols[0].AllowEditing = false;
            _gridResumo.Cols[1].Width = 100;
            _gridResumo.Cols[1].AllowEditing = false;
            _gridResumo.Cols[2].Width = 300;
            _gridResumo.Cols[2].AllowEditing = false;
            _gridResumo.Cols[3].Width = 80;
            _gridResumo.Cols[3].AllowEditing = true;
            _gridResumo.Cols[4].Width = 400;
            _gridResumo.Cols[4].AllowEditing = false;
            _gridResumo.Cols[5].Width = 80;
            _gridResumo.Cols[5].AllowEditing = false;
            _gridResumo.Cols[5].AllowSorting = false;
            _gridResumo.Cols[6].Width = 100;
            _gridResumo.Cols[7].Width = 100;
            _gridResumo.Cols[7].AllowEditing = false;
            
            _gridResumo.Cols[0].Caption = "Conhecimento";
            _gridResumo.Cols[1].Caption = "Data Emissão";
            _gridResumo.Cols[2].Caption = "Chave cte";
            _gridResumo.Cols[3].Caption = "Dacte";
            _gridResumo.Cols[4].Caption = "Observações";
            _gridResumo.Cols[5].Caption = "Impresso";
            _gridResumo.Cols[6].Caption = "Gerar Boleto";
            _gridResumo.Cols[7].Caption = "Título";

            // Places the cursor on the first cell of the header row.
            _gridResumo.Select(0, 0);

            // The handler is attached to each newly built grid; the previous grid was disposed
            // above, so handlers do not pile up on one instance.
            _gridResumo.Click += _gridResumo_Click;
            
            btImprimir.Enabled = true;
            btXMLDanfe.Enabled = true;
        }

        
    }
}
