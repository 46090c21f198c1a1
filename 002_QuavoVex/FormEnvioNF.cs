/*
 * Startup screen for sending electronic invoices. It reads session, user, company and branch from
 * the command line, then loads that company's invoice parameters from Oracle through SQL lookups
 * and a stored procedure that returns a cursor. It also prepares the XML folders, the
 * service-invoice endpoints and token, a certificate expiry warning and a program-version check.
 * The load handler fills fields in a fixed order that later handlers read: arguments, connection,
 * company combo, folder and model lookup, procedure parameters, version check, folder checks,
 * certificate, note ranges, then service-invoice options. The Default property hands out one
 * shared instance, which is cleared when that form closes.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.OracleClient;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Mail;
using System.Net.Security;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Xml.XPath;
using Newtonsoft;
using Newtonsoft.Json;
using RestSharp;
using System.Linq;
using C1.Win.C1Command;
using C1.Win.C1FlexGrid;
using C1.Win.C1Input;
using C1.Win.C1Ribbon;

using ClasseBelvebex;
using NFe_Util_2G;
using NFSe_Util;

namespace QuavoVex
{
    public partial class FormEnvioNF : Form
    {
        /// <summary>
        /// Backing field for Default; it is null until the first access and is set back to null by
        /// defaultInstance_FormClosed, so the next access builds a fresh form.
        /// </summary>
        private static FormEnvioNF defaultInstance;
        private bool GerarPDF;
        private int _empresa;
        private int _filial;
        private bool _flagErroNota;
        private FormErroNF _formErroNF;
        private C1FlexGrid _gridResumo;
        private int _idLote;
        private int _notaFinal;
        private int _notaInicial;

        private OracleDataAdapter adapter;
        private MailMessage email;
        private C1FlexGrid gridEmail;
        private bool houveErroServico;
        private int ide_cUF;
        private int ide_nNF;
        private int ide_serie;
        public bool imprimiuPDF;
        private double valorFaturado;

        /// <summary>
        /// Built in the load handler from the same connection string that Classe.ConexaoString
        /// returns; it stays null if loading stops before that step.
        /// </summary>
        private BancoDados _db;
        private int rps_consulta;

        private IContainer components;
        private SaveFileDialog DialogoBox;
        private C1DockingTab GuiaNFe;
        private C1DockingTabPage GuiaXml;
        private Panel painelBackupXML;
        internal Label LblPeriodoFinal;
        public ProgressBar BarraProgresso;
        private C1DockingTabPage guiaNFeLote;
        private Panel painelResumoNFeLote;
        private Panel painelMenuNFeLote;
        private GroupBox gbNFeLote;
        private Label lbSerieLote;
        private Label lbNFfinal;
        private Label lbNFinicial;
        private ComboBox cbTpEmissao;
        private GroupBox groupBox1;
        private GroupBox gbLotesSemValidacao;
        private Label label8;
        private ToolTip toolTipLote;
        private ComboBox cbConsultaLote;
        private C1BarCode codBarraLote;
        private PictureBox ImgBarra;
        private GroupBox groupBox2;
        private Button btProcessar;
        internal Label LblPeriodo;
        private DateTimePicker DataFinal_1;
        private DateTimePicker DataInicial_1;
        internal Label LblEmpresa;
        internal ComboBox CbEmpresa;
        private GroupBox groupBox3;
        internal Label label1;
        private Button btGerarLoteBackup;
        private TextBox txtNotaFinal;
        private TextBox txtNotaInicial;
        private FolderBrowserDialog folderDialog;
        private C1StatusBar c1StatusBar1;
        private RibbonLabel lbMensagemStatus;
        private Panel panelResumoEmail;
        private TableLayoutPanel tlResumoEmail;
        private C1DockingTabPage guiaAssinatura;
        private GroupBox groupBox4;
        private C1TextBox txtSerieAssinatura;
        private C1TextBox txtNFassinatura;
        private C1Button btAssinar;
        private C1Button btCriarProtNFe;
        private RibbonButton btVerificarCon;
        private RibbonButton btVersaoBib;
        private C1Button btCancelarNFe;
        private C1Button btBuscarNFautorizadas;
        private C1Button btEnviarEmail;
        private C1Button btGerarPDFlote;
        private C1Button btXMLDanfe;
        private C1Button btImprimir;
        private C1Button btNovoLote;
        private C1Button btGerarNFeLote;
        private C1TextBox txtNFfinal;
        private C1TextBox txtSerieLote;
        private C1TextBox txtNFinicial;
        private C1Button btConsultaLote;
        private C1Button btGerarXMLCancelamento;
        private ToolStrip toolStrip1;
        private ToolStripLabel toolStripLabel1;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripButton btSalvarResumoEmail;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripButton btFecharResumoEmail;
        private RibbonButton btCertificadoDigital;
        private GroupBox GrupoServico;
        private C1TextBox TxtNFSInicial;
        private C1TextBox TxtSerieNFS;
        private C1TextBox TxtNFSFinal;
        private C1Button btGerarLoteNFS;
        private Label label2;
        private Label label3;
        private Label label4;
        private C1TextBox TxtProtocoloServico;
        private Label LblProtocolo;
        private C1TextBox TxtLoteServico;
        private Label LblLoteServico;
        private C1Button btnCCE;
        private C1Button c1Button1;
        private C1Button btnxmlCCe;
        private C1Button btnemailCCe;
        private TextBox tbCliente;
        internal Label label5;
        private GroupBox groupBox5;
        private C1TextBox tbInativaIni;
        private C1TextBox tbInativaSerie;
        private C1TextBox tbInativaFin;
        private C1Button btInativar;
        private Label label6;
        private Label label7;
        private Label label9;
        private C1Button c1Button2;
        private C1Button btBuscarNFSeAutorizadas;
        private C1Button btImprimirNfse;
        private C1Button btGerarPdfNfse;
        private GroupBox groupBox7;
        private GroupBox groupBox6;
        private GroupBox groupBox8;
        private C1Button btEnvioEmailNfse;
        private C1Button btConsultaNfse;
        private C1Button btnPdfCCe;
        private C1Button btCancelarNFSe;
        private GroupBox groupBox9;
        private Button btBackupXmlNfse;
        private TextBox tbXmlNfse;
        private TextBox tbRepres;
        internal Label label10;
        private Button btPDFbackup;
        private Button button1;
        private C1Button btMontarXML;
        private Button btOnvio;
        private TextBox tbCodeOnvio;
        internal Label label11;
        internal Label label12;
        private RichTextBox rtbOnvio;
        private C1Button consultaNfsedata;
        private C1Button consultaNfsData;
        private Label label14;
        private DateTimePicker date_datafinal;
        private Label label13;
        private DateTimePicker date_datainicio;
        private Button btExportaNFSe;
        private GroupBox groupBox10;
        private C1Button btEfetivarDesacordo;
        private C1TextBox tbChaveCTe;
        private Label label15;

        private readonly ClasseBelvebex.ClasseBelvebex Classe = new ClasseBelvebex.ClasseBelvebex();

        private readonly Belvebex.FormBoleto FormBoleto = new Belvebex.FormBoleto();

        private readonly Belvebex.FormGrade FormGrade = new Belvebex.FormGrade();

        private readonly NFSe_Util.Util NFServicoUtil = new NFSe_Util.Util();

        private readonly DataSet dsServico = new DataSet();

        private readonly SmtpClient smtp = new SmtpClient();

        private readonly NFe_Util_2G.Util util2G = new NFe_Util_2G.Util();

        private string RegistrosServicos = "";

        private string _CNPJEmpresaPrestadora = "";
        private string _StringConexao = "";
        private string _chaveNFE = string.Empty;
        private string _codigoMunicipioIBGE = "";
        private string _codigoseguranca = "Belvebex";
        private string _empresaAmbiente = "";
        private string _filialAmbiente = "";
        private bool _flagSelecao = true;
        private bool _flagSelecaoBoleto = true;
        private bool _flagSelecaoRepres = true;
        private bool _flagSelecaoTransp = true;
        private string _inscricaoMunicipal = "";
        private string _licenca_bibl_servico = "";
        private string _licenca_biblioteca = "";
        private string _modeloNFE = "";
        private string _motivoCancelamento = "";
        private string _nomeCertificadoEmpresa = "";
        private string _numeroSerie = string.Empty;
        private string _numeroSerieServico = string.Empty;
        private string _pastaNFE = "";
        /// <summary>
        /// The default "N" only holds until load, which replaces an empty parameter 921 with "S"
        /// rather than keeping "N".
        /// </summary>
        private string _permiteUsoBoleto3000 = "N";
        private string _proxy = "";
        private string _senha = "";
        private string _sessaoAmbiente = "";
        /// <summary>
        /// Cleared to an empty string just before the parameter cursor is read, so an empty value
        /// after reading means no row came back.
        /// </summary>
        private string _siglaUF = "SC";
        private string _siglaWS = "SVRS";
        /// <summary>
        /// Value 2 adds a tests-environment marker to the window title; it is overwritten by the
        /// nfe_tipo_ambiente column.
        /// </summary>
        private int _tipoAmbiente = 2;
        /// <summary>
        /// Selects the base URL for service invoices: 1 uses the FocusUrl setting and 2 uses
        /// FocusHomologacaoUrl. Any other value leaves the three URLs empty.
        /// </summary>
        private int _tipoAmbienteServicos = 2;
        private int _tipoLayout = 1;
        private string _titularCertificado = string.Empty;
        private string _usuario = "";
        private string _usuarioAmbiente = "";
        private string chaveDestinatario = string.Empty;
        private string cnpjDestinatario = string.Empty;
        private string cnpjEmpresaRemetente = string.Empty;
        private string emailDestinatario = string.Empty;
        private string emailRemetente = string.Empty;
        private string emi_CNPJ = "";
        private string foneEmpresaRemetente = string.Empty;
        private string hostEmail = string.Empty;
        /// <summary>
        /// Replaced by the numeric model read from sist_empresa; if that text does not convert, the
        /// conversion error is swallowed and 55 remains.
        /// </summary>
        private int ide_mode = 55;
        /// <summary>
        /// Only replaced when the licence version column is exactly "2.00", "3.10" or "4.00"; any
        /// other text keeps "1.10".
        /// </summary>
        private string ide_verProc = "1.10";
        private string loginEmail = string.Empty;
        private string nomeDestinatario = string.Empty;
        private string nomeFantasiaRemetente = string.Empty;
        private string nomeRazaoRemetente = string.Empty;
        private string pathArquivo = "";
        private string portaEmail = string.Empty;
        private string resumoEmail = string.Empty;
        private string segurancaEmail = string.Empty;
        private string senhaEmail = string.Empty;

        private int retornonfse = 1;

        private string NfeRepresSelecionado = string.Empty;
        private string NfeTranspSelecionado = string.Empty;
        private string obsemail = string.Empty;
        private string ide_dEmi310 = string.Empty;
        private string _selecionarconta = "N";
        /// <summary>
        /// Changed only when parameter 1179 is exactly "1" or "2"; any other value, including
        /// empty, leaves "1".
        /// </summary>
        private string tipo_emissor_nfse = "1";
        /// <summary>
        /// Filled with the service-invoice licence value read during load, so the token and that
        /// licence are the same string.
        /// </summary>
        private string token = "";
        /// <summary>
        /// The send URL ends in "?ref=" so that a reference can be appended as a query value. The
        /// return and cancel URLs end in "/" so that an identifier can be appended as a path
        /// segment.
        /// </summary>
        private string url_envio = "";
        private string url_retorno = "";
        private string url_cancelamento = "";

        //methods

        #region [Form Fields]
        public FormEnvioNF()
        {
            InitializeComponent();
        }

        #region [Properties]
        /// <summary>
        /// Lazily creates one form and hooks its FormClosed event, so callers share a single open
        /// window until it is closed.
        /// </summary>
        public static FormEnvioNF Default
        {
            get
            {
                if (defaultInstance == null)
                {
                    defaultInstance = new FormEnvioNF();
                    defaultInstance.FormClosed += defaultInstance_FormClosed;
                }
                return defaultInstance;
            }
        }
        #endregion

        #endregion

        #region [Methods]

        /// <summary>
        /// Static handler, so the reset clears the shared slot even though it is attached to the
        /// instance.
        /// </summary>
        private static void defaultInstance_FormClosed(object sender, FormClosedEventArgs e)
        {
            defaultInstance = null;
        }

        /// <summary>
        /// Linear search over the installed image encoders using an exact, case-sensitive MIME
        /// match such as "image/jpeg". It returns the first match, or null when none matches.
        /// </summary>
        private static ImageCodecInfo GetEncoderInfo(string mimeType)
        {
            ImageCodecInfo[] allEncoders = ImageCodecInfo.GetImageEncoders();
            int i = 0;
            while (i < allEncoders.Length)
            {
                if (allEncoders[i].MimeType == mimeType)
                {
                    return allEncoders[i];
                }
                i++;
            }
            return null;
        }

        /// <summary>
        /// Loads the XML folder and invoice model for the current company and branch, and must run
        /// after _empresa and _filial are set. For example, a folder "d:\xml" becomes "d:\xml\",
        /// and an empty value becomes the fixed default under c:\.
        /// </summary>
        private void AlimentaParametroNFe()
        {
            string StrSql = string.Concat("select pasta_xml_nfe from sist_empresa where empresa = ", _empresa, " and filial = ", _filial);
            _pastaNFE = Classe.DBRetornaValor(StrSql);
            // The empty check must come first, because Substring(Length - 1, 1) on an empty string
            // would throw.
            if (_pastaNFE.Length < 1)
            {
                _pastaNFE = "c:\\Belvebex\\NFe\\";
            }
            if (_pastaNFE.Substring(_pastaNFE.Length - 1, 1) != "\\")
            {
                _pastaNFE = string.Concat(_pastaNFE, "\\");
            }
            try
            {
                if (!Directory.Exists(_pastaNFE))
                {
                    Directory.CreateDirectory(_pastaNFE);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Concat("Não foi possível criar a pasta: ", _pastaNFE, ". Favor criar manualmente"), "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                // Returning here skips the model lookup, so _modeloNFE keeps its earlier value and
                // the caller's numeric conversion of it may fail and leave ide_mode at 55.
                return;
            }
            StrSql = string.Concat("select modelo_nfe from sist_empresa where empresa = ", _empresa, " and filial = ", _filial);
            _modeloNFE = Classe.DBRetornaValor(StrSql);
            if (_modeloNFE.Length < 1)
            {
                _modeloNFE = "55";
            }
        }

        /// <summary>
        /// Load sequence; each later step depends on fields set by earlier ones, so reordering
        /// breaks it. Several failures end the application or return early, which skips the
        /// remaining steps.
        /// </summary>
        private void FormEnvioNF_Load(object sender, EventArgs e)
        {
            // These buttons start disabled and are enabled elsewhere once there is something to
            // print, export or mail.
            btImprimir.Enabled = false;
            btXMLDanfe.Enabled = false;
            btGerarPDFlote.Enabled = false;
            btEnviarEmail.Enabled = false;
            string resultado_licenca_versao_nfe = string.Empty;

            Text = string.Concat(Text, "     Versão ", Application.ProductVersion.Trim());
            Classe.VariaveisAmbiente();
            string[] argumentos = Environment.GetCommandLineArgs();
            int i;
            try
            {
                // Each argument is matched on its first two characters, so "-s123" gives session
                // "123". Element 0 is the program path. An argument shorter than two characters
                // makes Substring throw, and the empty catch then ends the loop, leaving later
                // arguments unread.
                for (i = 0; i < argumentos.Length; i++)
                {
                    if (argumentos[i].Substring(0, 2) == "-s")
                    {
                        _sessaoAmbiente = argumentos[i].Substring(2, argumentos[i].Length - 2);
                    }
                    else if (argumentos[i].Substring(0, 2) == "-u")
                    {
                        _usuarioAmbiente = argumentos[i].Substring(2, argumentos[i].Length - 2);
                    }
                    else if (argumentos[i].Substring(0, 2) == "-e")
                    {
                        _empresaAmbiente = argumentos[i].Substring(2, argumentos[i].Length - 2);
                    }
                    else if (argumentos[i].Substring(0, 2) == "-f")
                    {
                        _filialAmbiente = argumentos[i].Substring(2, argumentos[i].Length - 2);
                    }
                }
            }
            catch
            {
            }
            try
            {
                // All four values are required; if any is missing, the form is disposed and the
                // application exits before touching the database.
                if (_sessaoAmbiente.Length < 1 || _usuarioAmbiente.Length < 1 || _empresaAmbiente.Length < 1 || _filialAmbiente.Length < 1)
                {
                    MessageBox.Show("Houve Violação nos Parâmetros.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    base.Dispose();
                    Application.Exit();
                    return;
                }
                // A non-numeric company or branch throws here and is caught by the outer handler,
                // which shows a message and returns, skipping the rest of load.
                _empresa = Convert.ToInt32(_empresaAmbiente);
                _filial = Convert.ToInt32(_filialAmbiente);
                int usuarioCodigo;
                // TryParse leaves 0 when the user text is not numeric, so the combo query below
                // then looks up user 0.
                int.TryParse(_usuarioAmbiente, out usuarioCodigo);

                // Compares the raw argument text, so "025" does not match "25" and the signature
                // tab is blanked and disabled.
                if (_usuarioAmbiente != "25")
                {
                    guiaAssinatura.Text = "";
                    guiaAssinatura.Enabled = false;
                }
                Classe.Sessao = _sessaoAmbiente;
                Classe.ConexaoString();
                // Builds a user/password@database text from the values ConexaoString has just
                // loaded into Classe.
                _StringConexao = string.Concat(Classe.DBUsuario, "/", Classe.DBSenha, "@", Classe.DBBanco);
                _db = new BancoDados(Classe.ConexaoString());

                #region [apresenta empresas no combo]                
                // The code column is company and branch each left-padded to three digits, for
                // example 1/2 gives "001002". A "TODAS" row is added for all companies, and the
                // list is ordered by the display name.
                string StrSql1 = "select lpad(b.empresa,3,'0')||lpad(b.filial,3,'0') codigo_empresa, b.fantasia||' ('||b.empresa||'/'||b.filial||' )' nome_empresa from sist_empresa_usuario a, sist_empresa b where(a.empresa = b.empresa) and a.filial = b.filial and a.usuario = " + usuarioCodigo + " union all select 'TODAS' codigo_empresa, 'Todas empresas' nome_empresa from dual  order by 2";
                PreencherCbo(CbEmpresa, "codigo_empresa", "nome_empresa", StrSql1);
                #endregion

                StrSql1 = "select '     Empresa: '||E.FANTASIA||'     Usuário: '||U.LOGIN from sist_empresa e, sist_usuario u  where e.empresa = " + _empresa + " and e.filial = " + _filial + " and U.CODIGO = " + usuarioCodigo;
                Text = string.Concat(Text, Classe.DBRetornaValor(StrSql1));
                // Moves back to day 1 of the current month: on the 17th it adds -17 + 1 = -16
                // days.
                DataInicial_1.Text = DateTime.Now.AddDays(-DateTime.Now.Day + 1.0).ToShortDateString();
                // From day 1, adding a month and subtracting a day gives the last day of the
                // month; for example 1 Feb becomes 1 Mar and then 28 or 29 Feb.
                DataFinal_1.Text = DateTime.Now.AddDays(-DateTime.Now.Day + 1.0).AddMonths(1).AddDays(-1.0).ToShortDateString();
                OracleConnection odbConn = Classe.ConexaoBanco();
                // Must precede the ide_mode conversion, which reads the model loaded here.
                AlimentaParametroNFe();
                try
                {
                    ide_mode = Convert.ToInt32(_modeloNFE);
                }
                catch
                {
                }
                // Calls the package procedure with company and branch; its cursor output parameter
                // is what ExecuteReader enumerates.
                OracleCommand cmd = Classe.ConexaoComando("pkgNFE.NFE_SERVER");
                cmd.Connection = odbConn;
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add("p_empresa", OracleType.Number, 5).Value = _empresa;
                cmd.Parameters.Add("p_filial", OracleType.Number, 5).Value = _filial;
                cmd.Parameters.Add("cur_nfe", OracleType.Cursor).Direction = ParameterDirection.Output;
                _siglaUF = "";
                try
                {
                    odbConn.Open();
                    // The reader from DBReader is immediately replaced by the command's reader.
                    var _rtReader = Classe.DBReader();
                    _rtReader = cmd.ExecuteReader();
                    // Every row overwrites the same fields, so if the cursor returns several rows
                    // the last one wins.
                    while (_rtReader.Read())
                    {
                        _tipoAmbiente = Convert.ToInt32(_rtReader["nfe_tipo_ambiente"].ToString());
                        _tipoLayout = Convert.ToInt32(_rtReader["nfe_tipo_layout"].ToString());
                        _nomeCertificadoEmpresa = _rtReader["nfe_certificado"].ToString();
                        _siglaWS = _rtReader["nfe_sigla_ws"].ToString();
                        _siglaUF = _rtReader["nfe_estado"].ToString();
                        _proxy = _rtReader["nfe_proxy"].ToString();
                        _usuario = _rtReader["nfe_usuario_proxy"].ToString();
                        _senha = _rtReader["nfe_senha_proxy"].ToString();
                        _licenca_biblioteca = _rtReader["nfe_licenca_biblioteca"].ToString();
                        _licenca_bibl_servico = _rtReader["NFE_LICENCA_NOTA_SERVICO"].ToString();
                        _numeroSerieServico = _rtReader["SERIE_NF_SERVICO"].ToString();
                        _CNPJEmpresaPrestadora = _rtReader["cnpj_empresa_prestadora"].ToString();
                        _inscricaoMunicipal = _rtReader["insc_municipal"].ToString();
                        // An empty or non-numeric column makes this throw. The catch below reports
                        // it, and fields assigned before this point in the row keep their new
                        // values.
                        _tipoAmbienteServicos = Convert.ToInt32(_rtReader["nfe_ambiente_servicos"].ToString());

                        if (_tipoAmbienteServicos == 1)
                        {
                            url_envio = System.Configuration.ConfigurationManager.AppSettings["FocusUrl"] + "v2/nfse?ref=";
                            url_retorno = System.Configuration.ConfigurationManager.AppSettings["FocusUrl"] + "v2/nfse/";
                            url_cancelamento = System.Configuration.ConfigurationManager.AppSettings["FocusUrl"] + "v2/nfse/";
                        }

                        if (_tipoAmbienteServicos == 2)
                        {
                            url_envio = System.Configuration.ConfigurationManager.AppSettings["FocusHomologacaoUrl"] + "v2/nfse?ref=";
                            url_retorno = System.Configuration.ConfigurationManager.AppSettings["FocusHomologacaoUrl"] + "v2/nfse/";
                            url_cancelamento = System.Configuration.ConfigurationManager.AppSettings["FocusHomologacaoUrl"] + "v2/nfse/";
                        }

                        // The service licence text is reused as the API token for the
                        // service-invoice URLs.
                        token = _licenca_bibl_servico;

                        ide_cUF = Convert.ToInt32(_rtReader["CODIGO_IBGE_ESTADO"].ToString());
                        _codigoMunicipioIBGE = _rtReader["CODIGO_IBGE_EMPRESA"].ToString();
                        obsemail = _rtReader["obs_email"].ToString();

                        string versao_licenca = _rtReader["VERSAO_LICENCA"].ToString();
                        resultado_licenca_versao_nfe = _rtReader["VERSAO_NFE"].ToString();
                        if (versao_licenca == "2.00")
                        {
                            ide_verProc = versao_licenca;
                        }
                        if (versao_licenca == "3.10")
                        {
                            ide_verProc = versao_licenca;
                        }
                        if (versao_licenca == "4.00")
                        {
                            ide_verProc = versao_licenca;
                        }
                    }
                    // The service-invoice group is usable only when a service licence exists. In
                    // that case the series box is filled first and then NotasServicoIntervalo
                    // runs.
                    if (_licenca_bibl_servico.Length == 0)
                    {
                        GrupoServico.Enabled = false;
                    }
                    else
                    {
                        TxtSerieNFS.Text = _numeroSerieServico;
                        GrupoServico.Enabled = true;
                        NotasServicoIntervalo();
                    }
                    if (_tipoAmbiente == 2)
                    {
                        Text = string.Concat(Text, "     Ambiente: TESTES.");
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(string.Concat("Não foi possível realizar a leitura dos parâmetros.\n\n", ex.Message), "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                // An empty UF means the procedure returned no row (or failed before setting it),
                // so the program cannot continue and exits.
                if (_siglaUF.Length < 1)
                {
                    MessageBox.Show(string.Concat(new string[] { "Não foi possível ler os dados para a empresa ", _empresa.ToString(), "/", _filial.ToString(), ". Utilize o programa 2 para cadastrar as informações para NFe" }), "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    cmd.Dispose();
                    odbConn.Dispose();
                    odbConn.Close();
                    Application.Exit();
                    return;
                }
                cmd.Dispose();
                odbConn.Dispose();
                odbConn.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Concat("Não foi possível executar o programa quavovex.exe\n\n", ex.Message), "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }

            // Reads the folder again, overwriting the value AlimentaParametroNFe normalised; the
            // default and trailing-backslash rules are reapplied further down.
            string StrSql = string.Concat("select pasta_xml_nfe from sist_empresa where empresa = ", _empresa, " and filial = ", _filial);
            _pastaNFE = Classe.DBRetornaValor(StrSql);
            // Parameter 921 fills the boleto flag, which defaults to "S" when the parameter has no
            // value.
            string strRetorno = string.Concat("select valor from sist_parametro_item where empresa = ", _empresa, " and filial = ", _filial, " and campo = 921");
            this._permiteUsoBoleto3000 = Classe.DBRetornaValor(strRetorno);
            if (_permiteUsoBoleto3000.Length == 0)
            {
                _permiteUsoBoleto3000 = "S";
            }
            if (resultado_licenca_versao_nfe.Length < 2)
            {
                resultado_licenca_versao_nfe = "1.0.0.0";
            }

            Version versao_banco = new Version(resultado_licenca_versao_nfe);
            Version versao_programa = new Version(Application.ProductVersion.Trim());

            // A newer program records its version in sist_empresa for the company and branch; if
            // the update fails, the application exits.
            if (versao_programa > versao_banco)
            {
                OracleConnection odbConn = Classe.ConexaoBanco();
                var StrSql_59 = string.Concat("UPDATE sist_empresa SET versao_nfe = '", versao_programa, "' WHERE empresa = ", _empresa, " AND filial = ", _filial);
                var ret = Classe.ExecutaDML(odbConn, StrSql_59);
                if (!ret)
                {
                    MessageBox.Show("Não foi possível registrar a nova versão do programa NFe Belvebex.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    Application.Exit();
                }
            }
            else if (versao_programa < versao_banco)
            {
                MessageBox.Show(string.Concat("Esta versão do NFe Belvebex está desatualizada.\nO NFe Belvebex encontra-se na versão ", resultado_licenca_versao_nfe, ".\nPara realizar o envio de Notas Fiscais é necessário atualizar o programa."), "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                Process.Start("http://www.belvebex.example/download/");
                base.Dispose();
                Application.Exit();
                return;
            }

            if (_pastaNFE.Length < 1)
            {
                _pastaNFE = "c:\\Belvebex\\NFe\\";
            }
            if (_pastaNFE.Substring(_pastaNFE.Length - 1, 1) != "\\")
            {
                _pastaNFE = string.Concat(_pastaNFE, "\\");
            }
            try
            {
                // The ErroXML subfolder is created under the configured folder. If that fails, the
                // code falls back to the default c:\ folder and tries once more, and it stops load
                // if the second attempt also fails.
                if (!Directory.Exists(string.Concat(_pastaNFE, "\\ErroXML")))
                {
                    Directory.CreateDirectory(string.Concat(_pastaNFE, "\\ErroXML"));
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Concat("Não foi possível criar a pasta: ", _pastaNFE, ".\nFavor criar manualmente."), "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                _pastaNFE = "c:\\Belvebex\\NFe\\";
                try
                {
                    if (!Directory.Exists(string.Concat(_pastaNFE, "\\ErroXML")))
                    {
                        Directory.CreateDirectory(string.Concat(_pastaNFE, "\\ErroXML"));
                    }
                }
                catch (Exception excecao)
                {
                    MessageBox.Show(string.Concat("Não foi possível criar a pasta: ", _pastaNFE, ".\nFavor criar manualmente."), "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return;
                }
            }

            try
            {
                // Only runs when a certificate name was configured. Any failure in the lookup or
                // date parsing is swallowed, and then no warning is shown.
                if (_nomeCertificadoEmpresa.Length > 0)
                {
                    string _issuerName = null, _issuerFriendlyName = null, _serialNumber = null, _subjectName = null, _subjectFriendlyName = null, _dataEmissao = null, _dataVencimento = null;
                    util2G.PegaDadosCertificado(ref _nomeCertificadoEmpresa, ref _issuerName, ref _issuerFriendlyName, ref _serialNumber, ref _subjectName, ref _subjectFriendlyName, ref _dataEmissao, ref _dataVencimento);
                    // Uses only the first ten characters of the expiry text as a date.
                    // Convert.ToInt32 rounds the day count, so 9.6 days becomes 10 and still
                    // triggers the warning.
                    int numero_dias = Convert.ToInt32((Convert.ToDateTime(_dataVencimento.Substring(0, 10)) - DateTime.Now).TotalDays);
                    if (numero_dias <= 10)
                    {
                        MessageBox.Show(string.Concat(new object[] { "Seu certificado irá expirar em ", numero_dias, " dias\n", _issuerFriendlyName, "\nInicio Validade: ", _dataEmissao, "\nFim Validade: ", _dataVencimento }), "Expiração Certificado Digital", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    }
                }
            }
            catch
            {
            }

            // Called only after the folder and parameter fields are in place.
            intervaloNotas();

            //Lote Serviços

            string verificar_tipo_emissao_nfse = string.Concat("select to_char(valor) from sist_parametro_item where empresa = ", _empresa, " and filial = ", _filial, " and campo = 1179");
            string tipo_emissao_nfse = Classe.DBRetornaValor(verificar_tipo_emissao_nfse);

            if (tipo_emissao_nfse == "1")
            {
                tipo_emissor_nfse = "1";
            }
            if (tipo_emissao_nfse == "2")
            {
                tipo_emissor_nfse = "2";
            }

            // When parameter 923 is "S", the user is warned if the initial service note box is
            // still empty after load.
            string StrSqlAvisoSemNfse = string.Concat("select valor from sist_parametro_item where empresa = ", _empresa, " and filial = ", _filial, " and campo = 923");
            string avisoSemNfse = Classe.DBRetornaValor(StrSqlAvisoSemNfse);

            if (avisoSemNfse == "S")
            {
                if (TxtNFSInicial.TextLength <= 0)
                {
                    MessageBox.Show("Não existem Notas Fiscais a serem enviadas para a Prefeitura Municipal.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
        }

        /// <summary>
        /// Disposes the form once it has closed; for the shared instance, the static handler has
        /// already cleared the Default slot.
        /// </summary>
        private void FormEnvioNF_FormClosed(object sender, FormClosedEventArgs e)
        {
            base.Dispose();
        }

        private void FormEnvioNF_KeyDown(object sender, KeyEventArgs e)
        {
            // The cast means this handler only works when attached to a Form.
            Form tela = (Form)sender;

            // ESSE TRECHO PEGA O QUE O USUÁRIO ESTA DIGITANDO E RESPONDE APÓS O 'KEYDOWN'
            if (e.KeyCode == Keys.Return)
            {
                // Enter moves focus forward through all controls, including nested ones and those
                // that are not tab stops, and wraps from the last control to the first.
                SelectNextControl(tela.ActiveControl, true, false, true, true);
            }
        }

        #endregion

        /// <summary>
        /// Runs the query into a DataTable and binds it to the combo. ValueMember and DisplayMember
        /// are set before DataSource so the first binding already uses those columns. On error the
        /// message is shown and the combo keeps its previous data; the finally block always
        /// releases the connection and command.
        /// </summary>
        public void PreencherCbo(ComboBox pCombo, string pChave, string pDescricao, string StrSql)
        {
            OracleConnection odbConn = Classe.ConexaoBanco();
            OracleCommand cmd = Classe.ConexaoComando(StrSql);
            cmd.Connection = odbConn;
            cmd.CommandType = CommandType.Text;
            try
            {
                odbConn.Open();
                OracleDataAdapter da = Classe.DBDataAdapter(cmd);
                DataTable dt = new DataTable();
                da.Fill(dt);
                pCombo.ValueMember = pChave;
                pCombo.DisplayMember = pDescricao;
                pCombo.DataSource = dt;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ERRO: ", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            finally
            {
                odbConn.Close();
                odbConn.Dispose();
                cmd.Dispose();
            }
        }
    }
}
