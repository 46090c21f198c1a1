// Parte de designer do emissor de CT-e OS (zenthicte.exe): os controles que o código do programa usa,
// com layout, textos e tipos do designer do QuavoVex; "Cancelar" aponta para o cancelamento de CT-e.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using C1.Win.C1Command;
using C1.Win.C1FlexGrid;
using C1.Win.C1Input;
using C1.Win.C1Ribbon;
using QuavoVex.Properties;

namespace QuavoVex
{
    public partial class FormEnvioNF
    {
        private IContainer components;
        private SaveFileDialog DialogoBox;
        private C1DockingTab GuiaNFe;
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
        private ToolTip toolTipLote;
        private C1BarCode codBarraLote;
        private PictureBox ImgBarra;
        private C1StatusBar c1StatusBar1;
        private RibbonLabel lbMensagemStatus;
        private Panel panelResumoEmail;
        private TableLayoutPanel tlResumoEmail;
        private RibbonButton btVerificarCon;
        private RibbonButton btVersaoBib;
        private C1Button btCancelarNFe;
        private C1Button btEncerrarcte;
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
        private GroupBox groupBox8;

        private void InitializeComponent()
        {
            components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(QuavoVex.FormEnvioNF));
            this.DialogoBox = new SaveFileDialog();
            this.GuiaNFe = new C1DockingTab();
            this.guiaNFeLote = new C1DockingTabPage();
            this.c1StatusBar1 = new C1StatusBar();
            this.lbMensagemStatus = new RibbonLabel();
            this.btCertificadoDigital = new RibbonButton();
            this.btVerificarCon = new RibbonButton();
            this.btVersaoBib = new RibbonButton();
            this.painelResumoNFeLote = new Panel();
            this.panelResumoEmail = new Panel();
            this.toolStrip1 = new ToolStrip();
            this.toolStripLabel1 = new ToolStripLabel();
            this.toolStripSeparator1 = new ToolStripSeparator();
            this.btSalvarResumoEmail = new ToolStripButton();
            this.toolStripSeparator2 = new ToolStripSeparator();
            this.btFecharResumoEmail = new ToolStripButton();
            this.tlResumoEmail = new TableLayoutPanel();
            this.painelMenuNFeLote = new Panel();
            this.groupBox8 = new GroupBox();
            this.btImprimir = new C1Button();
            this.btXMLDanfe = new C1Button();
            this.btGerarPDFlote = new C1Button();
            this.btEnviarEmail = new C1Button();
            this.btGerarXMLCancelamento = new C1Button();
            this.btBuscarNFautorizadas = new C1Button();
            this.btCancelarNFe = new C1Button();
            this.btEncerrarcte = new C1Button();
            this.btNovoLote = new C1Button();
            this.ImgBarra = new PictureBox();
            this.codBarraLote = new C1BarCode();
            this.gbLotesSemValidacao = new GroupBox();
            this.btConsultaLote = new C1Button();
            this.groupBox1 = new GroupBox();
            this.cbTpEmissao = new ComboBox();
            this.gbNFeLote = new GroupBox();
            this.txtNFinicial = new C1TextBox();
            this.txtSerieLote = new C1TextBox();
            this.txtNFfinal = new C1TextBox();
            this.btGerarNFeLote = new C1Button();
            this.lbSerieLote = new Label();
            this.lbNFfinal = new Label();
            this.lbNFinicial = new Label();
            this.toolTipLote = new ToolTip(this.components);
            ((ISupportInitialize)(this.GuiaNFe)).BeginInit();
            this.GuiaNFe.SuspendLayout();
            this.guiaNFeLote.SuspendLayout();
            ((ISupportInitialize)(this.c1StatusBar1)).BeginInit();
            this.painelResumoNFeLote.SuspendLayout();
            this.panelResumoEmail.SuspendLayout();
            this.toolStrip1.SuspendLayout();
            this.painelMenuNFeLote.SuspendLayout();
            this.groupBox8.SuspendLayout();
            ((ISupportInitialize)(this.ImgBarra)).BeginInit();
            this.gbLotesSemValidacao.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.gbNFeLote.SuspendLayout();
            ((ISupportInitialize)(this.txtNFinicial)).BeginInit();
            ((ISupportInitialize)(this.txtSerieLote)).BeginInit();
            ((ISupportInitialize)(this.txtNFfinal)).BeginInit();
            this.SuspendLayout();
            // 
            // GuiaNFe
            // 
            this.GuiaNFe.Controls.Add(this.guiaNFeLote);
            this.GuiaNFe.Dock = DockStyle.Fill;
            this.GuiaNFe.Location = new System.Drawing.Point(0, 0);
            this.GuiaNFe.Name = "GuiaNFe";
            this.GuiaNFe.Size = new System.Drawing.Size(1322, 535);
            this.GuiaNFe.TabIndex = 2;
            this.GuiaNFe.TabsSpacing = 5;
            this.GuiaNFe.TabStyle = TabStyleEnum.Office2007;
            this.GuiaNFe.VisualStyle = VisualStyle.Office2010Blue;
            this.GuiaNFe.VisualStyleBase = VisualStyle.Office2010Blue;
            // 
            // guiaNFeLote
            // 
            this.guiaNFeLote.Controls.Add(this.c1StatusBar1);
            this.guiaNFeLote.Controls.Add(this.painelResumoNFeLote);
            this.guiaNFeLote.Controls.Add(this.painelMenuNFeLote);
            this.guiaNFeLote.Location = new System.Drawing.Point(1, 24);
            this.guiaNFeLote.Name = "guiaNFeLote";
            this.guiaNFeLote.Size = new System.Drawing.Size(1320, 510);
            this.guiaNFeLote.TabIndex = 1;
            this.guiaNFeLote.Text = "NFe Lote";
            // 
            // c1StatusBar1
            // 
            this.c1StatusBar1.LeftPaneItems.Add(this.lbMensagemStatus);
            this.c1StatusBar1.Name = "c1StatusBar1";
            this.c1StatusBar1.RightPaneItems.Add(this.btCertificadoDigital);
            this.c1StatusBar1.RightPaneItems.Add(this.btVerificarCon);
            this.c1StatusBar1.RightPaneItems.Add(this.btVersaoBib);
            // 
            // lbMensagemStatus
            // 
            this.lbMensagemStatus.ID = "lbMensagemStatus";
            // 
            // btCertificadoDigital
            // 
            this.btCertificadoDigital.ID = "btCertificadoDigital";
            this.btCertificadoDigital.SmallImage = ((Image)(resources.GetObject("btCertificadoDigital.SmallImage")));
            this.btCertificadoDigital.Text = "Certificado";
            this.btCertificadoDigital.ToolTip = "Informações do certificado";
            this.btCertificadoDigital.Click += new EventHandler(this.btCertificadoDigital_Click);
            // 
            // btVerificarCon
            // 
            this.btVerificarCon.ID = "btVerificarCon";
            this.btVerificarCon.SmallImage = Resources.server_connect;
            this.btVerificarCon.Text = "Conexão";
            this.btVerificarCon.ToolTip = "Verificar Conexão com o Serviço de Recepção de NF-e";
            this.btVerificarCon.Click += new EventHandler(this.btVerificarCon_Click);
            // 
            // btVersaoBib
            // 
            this.btVersaoBib.ID = "btVersaoBib";
            this.btVersaoBib.SmallImage = Resources.book_open;
            this.btVersaoBib.Text = "Bibliotecas";
            this.btVersaoBib.ToolTip = "Verificar a Versão da Biblioteca";
            this.btVersaoBib.Click += new EventHandler(this.btVersaoBib_Click);
            // 
            // painelResumoNFeLote
            // 
            this.painelResumoNFeLote.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) 
            | AnchorStyles.Left) 
            | AnchorStyles.Right)));
            this.painelResumoNFeLote.AutoSize = true;
            this.painelResumoNFeLote.BackColor = Color.Silver;
            this.painelResumoNFeLote.Controls.Add(this.panelResumoEmail);
            this.painelResumoNFeLote.Location = new System.Drawing.Point(0, 208);
            this.painelResumoNFeLote.Name = "painelResumoNFeLote";
            this.painelResumoNFeLote.Size = new System.Drawing.Size(1305, 258);
            this.painelResumoNFeLote.TabIndex = 3;
            // 
            // panelResumoEmail
            // 
            this.panelResumoEmail.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) 
            | AnchorStyles.Left) 
            | AnchorStyles.Right)));
            this.panelResumoEmail.BackColor = Color.WhiteSmoke;
            this.panelResumoEmail.Controls.Add(this.toolStrip1);
            this.panelResumoEmail.Controls.Add(this.tlResumoEmail);
            this.panelResumoEmail.Location = new System.Drawing.Point(0, 3);
            this.panelResumoEmail.Name = "panelResumoEmail";
            this.panelResumoEmail.Size = new System.Drawing.Size(1303, 254);
            this.panelResumoEmail.TabIndex = 4;
            this.panelResumoEmail.Visible = false;
            // 
            // toolStrip1
            // 
            this.toolStrip1.ImageScalingSize = new Size(20, 20);
            this.toolStrip1.Items.AddRange(new ToolStripItem[] {
            this.toolStripLabel1,
            this.toolStripSeparator1,
            this.btSalvarResumoEmail,
            this.toolStripSeparator2,
            this.btFecharResumoEmail});
            this.toolStrip1.Location = new System.Drawing.Point(0, 0);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Size = new System.Drawing.Size(1303, 27);
            this.toolStrip1.TabIndex = 150;
            this.toolStrip1.Text = "toolStrip1";
            // 
            // toolStripLabel1
            // 
            this.toolStripLabel1.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            this.toolStripLabel1.Name = "toolStripLabel1";
            this.toolStripLabel1.Size = new System.Drawing.Size(161, 24);
            this.toolStripLabel1.Text = "Resumo de Envios de E-mail";
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(6, 27);
            // 
            // btSalvarResumoEmail
            // 
            this.btSalvarResumoEmail.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.btSalvarResumoEmail.Image = Resources.disk;
            this.btSalvarResumoEmail.ImageTransparentColor = Color.Magenta;
            this.btSalvarResumoEmail.Name = "btSalvarResumoEmail";
            this.btSalvarResumoEmail.Size = new System.Drawing.Size(24, 24);
            this.btSalvarResumoEmail.Text = "Salvar Conteúdo da Grade de Resumo";
            this.btSalvarResumoEmail.Click += new EventHandler(this.btSalvarResumoEmail_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(6, 27);
            // 
            // btFecharResumoEmail
            // 
            this.btFecharResumoEmail.DisplayStyle = ToolStripItemDisplayStyle.Image;
            this.btFecharResumoEmail.Image = Resources.cross;
            this.btFecharResumoEmail.ImageTransparentColor = Color.Magenta;
            this.btFecharResumoEmail.Name = "btFecharResumoEmail";
            this.btFecharResumoEmail.Size = new System.Drawing.Size(24, 24);
            this.btFecharResumoEmail.Text = "Fechar Grade de Resumo";
            this.btFecharResumoEmail.Click += new EventHandler(this.btFecharResumoEmail_Click);
            // 
            // tlResumoEmail
            // 
            this.tlResumoEmail.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) 
            | AnchorStyles.Left) 
            | AnchorStyles.Right)));
            this.tlResumoEmail.ColumnCount = 1;
            this.tlResumoEmail.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tlResumoEmail.Location = new System.Drawing.Point(3, 28);
            this.tlResumoEmail.Name = "tlResumoEmail";
            this.tlResumoEmail.RowCount = 1;
            this.tlResumoEmail.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tlResumoEmail.RowStyles.Add(new RowStyle(SizeType.Absolute, 223F));
            this.tlResumoEmail.Size = new System.Drawing.Size(1283, 223);
            this.tlResumoEmail.TabIndex = 149;
            // 
            // painelMenuNFeLote
            // 
            this.painelMenuNFeLote.BackColor = Color.White;
            this.painelMenuNFeLote.Controls.Add(this.btEncerrarcte);
            this.painelMenuNFeLote.Controls.Add(this.groupBox8);
            this.painelMenuNFeLote.Controls.Add(this.btNovoLote);
            this.painelMenuNFeLote.Controls.Add(this.ImgBarra);
            this.painelMenuNFeLote.Controls.Add(this.codBarraLote);
            this.painelMenuNFeLote.Controls.Add(this.gbLotesSemValidacao);
            this.painelMenuNFeLote.Controls.Add(this.groupBox1);
            this.painelMenuNFeLote.Controls.Add(this.gbNFeLote);
            this.painelMenuNFeLote.Dock = DockStyle.Top;
            this.painelMenuNFeLote.Location = new System.Drawing.Point(0, 0);
            this.painelMenuNFeLote.Name = "painelMenuNFeLote";
            this.painelMenuNFeLote.Size = new System.Drawing.Size(1320, 205);
            this.painelMenuNFeLote.TabIndex = 0;
            // 
            // groupBox8
            // 
            this.groupBox8.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Bottom) 
            | AnchorStyles.Left)));
            this.groupBox8.Controls.Add(this.btImprimir);
            this.groupBox8.Controls.Add(this.btXMLDanfe);
            this.groupBox8.Controls.Add(this.btGerarPDFlote);
            this.groupBox8.Controls.Add(this.btEnviarEmail);
            this.groupBox8.Controls.Add(this.btGerarXMLCancelamento);
            this.groupBox8.Controls.Add(this.btBuscarNFautorizadas);
            this.groupBox8.Controls.Add(this.btCancelarNFe);
            this.groupBox8.Location = new System.Drawing.Point(650, 6);
            this.groupBox8.Name = "groupBox8";
            this.groupBox8.Size = new System.Drawing.Size(160, 196);
            this.groupBox8.TabIndex = 152;
            this.groupBox8.TabStop = false;
            this.groupBox8.Text = "Nota Fiscal Eletrônica - NFe";
            // 
            // btImprimir
            // 
            this.btImprimir.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.btImprimir.Image = Resources.printer;
            this.btImprimir.ImageAlign = ContentAlignment.MiddleLeft;
            this.btImprimir.Location = new System.Drawing.Point(7, 20);
            this.btImprimir.Name = "btImprimir";
            this.btImprimir.Size = new System.Drawing.Size(147, 22);
            this.btImprimir.TabIndex = 30;
            this.btImprimir.Text = "Imprimir";
            this.btImprimir.UseVisualStyleBackColor = true;
            this.btImprimir.Click += new EventHandler(this.btImprimir_Click);
            // 
            // btXMLDanfe
            // 
            this.btXMLDanfe.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.btXMLDanfe.Image = Resources.script_code;
            this.btXMLDanfe.ImageAlign = ContentAlignment.MiddleLeft;
            this.btXMLDanfe.Location = new System.Drawing.Point(7, 44);
            this.btXMLDanfe.Name = "btXMLDanfe";
            this.btXMLDanfe.Size = new System.Drawing.Size(147, 22);
            this.btXMLDanfe.TabIndex = 40;
            this.btXMLDanfe.Text = "Gerar XML Danfe";
            this.btXMLDanfe.UseVisualStyleBackColor = true;
            this.btXMLDanfe.Click += new EventHandler(this.btXMLDanfe_Click);
            // 
            // btGerarPDFlote
            // 
            this.btGerarPDFlote.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.btGerarPDFlote.Image = Resources.pdf;
            this.btGerarPDFlote.ImageAlign = ContentAlignment.MiddleLeft;
            this.btGerarPDFlote.Location = new System.Drawing.Point(7, 68);
            this.btGerarPDFlote.Name = "btGerarPDFlote";
            this.btGerarPDFlote.Size = new System.Drawing.Size(147, 22);
            this.btGerarPDFlote.TabIndex = 50;
            this.btGerarPDFlote.Text = "Gerar PDF";
            this.btGerarPDFlote.UseVisualStyleBackColor = true;
            this.btGerarPDFlote.Click += new EventHandler(this.btGerarPDFlote_Click);
            // 
            // btEnviarEmail
            // 
            this.btEnviarEmail.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.btEnviarEmail.Image = Resources.email;
            this.btEnviarEmail.ImageAlign = ContentAlignment.MiddleLeft;
            this.btEnviarEmail.Location = new System.Drawing.Point(7, 92);
            this.btEnviarEmail.Name = "btEnviarEmail";
            this.btEnviarEmail.Size = new System.Drawing.Size(147, 22);
            this.btEnviarEmail.TabIndex = 60;
            this.btEnviarEmail.Text = "Enviar E-mail NFe";
            this.btEnviarEmail.UseVisualStyleBackColor = true;
            this.btEnviarEmail.Click += new EventHandler(this.btEnviarEmail_Click);
            // 
            // btGerarXMLCancelamento
            // 
            this.btGerarXMLCancelamento.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.btGerarXMLCancelamento.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.btGerarXMLCancelamento.Image = Resources.xml;
            this.btGerarXMLCancelamento.ImageAlign = ContentAlignment.MiddleLeft;
            this.btGerarXMLCancelamento.Location = new System.Drawing.Point(7, 164);
            this.btGerarXMLCancelamento.Name = "btGerarXMLCancelamento";
            this.btGerarXMLCancelamento.Size = new System.Drawing.Size(147, 28);
            this.btGerarXMLCancelamento.TabIndex = 81;
            this.btGerarXMLCancelamento.Text = "Gerar XML / E-mail de Cancel./Inutilização";
            this.toolTipLote.SetToolTip(this.btGerarXMLCancelamento, "Gerar XML de Cancelamento");
            this.btGerarXMLCancelamento.UseVisualStyleBackColor = true;
            this.btGerarXMLCancelamento.Click += new EventHandler(this.btGerarXMLCancelamento_Click);
            // 
            // btBuscarNFautorizadas
            // 
            this.btBuscarNFautorizadas.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.btBuscarNFautorizadas.Image = Resources.page_find;
            this.btBuscarNFautorizadas.ImageAlign = ContentAlignment.MiddleLeft;
            this.btBuscarNFautorizadas.Location = new System.Drawing.Point(7, 116);
            this.btBuscarNFautorizadas.Name = "btBuscarNFautorizadas";
            this.btBuscarNFautorizadas.Size = new System.Drawing.Size(147, 22);
            this.btBuscarNFautorizadas.TabIndex = 70;
            this.btBuscarNFautorizadas.Text = "Consultar NFs Aut.";
            this.toolTipLote.SetToolTip(this.btBuscarNFautorizadas, "Consultar Notas Fiscais Autorizadas");
            this.btBuscarNFautorizadas.UseVisualStyleBackColor = true;
            this.btBuscarNFautorizadas.Click += new EventHandler(this.btBuscarNFautorizadas_Click);
            // 
            // btCancelarNFe
            // 
            this.btCancelarNFe.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.btCancelarNFe.Image = Resources.page_delete;
            this.btCancelarNFe.ImageAlign = ContentAlignment.MiddleLeft;
            this.btCancelarNFe.Location = new System.Drawing.Point(7, 140);
            this.btCancelarNFe.Name = "btCancelarNFe";
            this.btCancelarNFe.Size = new System.Drawing.Size(147, 22);
            this.btCancelarNFe.TabIndex = 80;
            this.btCancelarNFe.Text = "Cancelar / Inutilizar NFe";
            this.btCancelarNFe.TextAlign = ContentAlignment.MiddleRight;
            this.btCancelarNFe.UseVisualStyleBackColor = true;
            this.btCancelarNFe.Click += new EventHandler(this.btCancelarNFe_Click_1);
            // 
            // btEncerrarcte
            // 
            this.btEncerrarcte.ImageAlign = ContentAlignment.MiddleLeft;
            this.btEncerrarcte.Location = new System.Drawing.Point(816, 26);
            this.btEncerrarcte.Name = "btEncerrarcte";
            this.btEncerrarcte.Size = new System.Drawing.Size(147, 22);
            this.btEncerrarcte.TabIndex = 81;
            this.btEncerrarcte.Text = "Encerrar cte";
            this.btEncerrarcte.TextAlign = ContentAlignment.MiddleRight;
            this.btEncerrarcte.UseVisualStyleBackColor = true;
            this.btEncerrarcte.Click += new EventHandler(this.btEncerrarcte_Click);
            // 
            // btNovoLote
            // 
            this.btNovoLote.Image = Resources.novolote;
            this.btNovoLote.ImageAlign = ContentAlignment.MiddleLeft;
            this.btNovoLote.Location = new System.Drawing.Point(446, 71);
            this.btNovoLote.Name = "btNovoLote";
            this.btNovoLote.Size = new System.Drawing.Size(24, 23);
            this.btNovoLote.TabIndex = 90;
            this.toolTipLote.SetToolTip(this.btNovoLote, "Novo Lote");
            this.btNovoLote.UseVisualStyleBackColor = true;
            this.btNovoLote.Click += new EventHandler(this.btNovoLote_Click);
            // 
            // ImgBarra
            // 
            this.ImgBarra.BackgroundImageLayout = ImageLayout.None;
            this.ImgBarra.Location = new System.Drawing.Point(11, 184);
            this.ImgBarra.Name = "ImgBarra";
            this.ImgBarra.Size = new System.Drawing.Size(19, 11);
            this.ImgBarra.TabIndex = 141;
            this.ImgBarra.TabStop = false;
            this.ImgBarra.Visible = false;
            // 
            // codBarraLote
            // 
            this.codBarraLote.CodeType = CodeTypeEnum.Code128B;
            this.codBarraLote.Location = new System.Drawing.Point(451, 20);
            this.codBarraLote.Name = "codBarraLote";
            this.codBarraLote.Size = new System.Drawing.Size(47, 6);
            this.codBarraLote.TabIndex = 41;
            this.codBarraLote.Visible = false;
            // 
            // gbLotesSemValidacao
            // 
            this.gbLotesSemValidacao.Controls.Add(this.btConsultaLote);
            this.gbLotesSemValidacao.ForeColor = Color.MidnightBlue;
            this.gbLotesSemValidacao.Location = new System.Drawing.Point(233, 6);
            this.gbLotesSemValidacao.Name = "gbLotesSemValidacao";
            this.gbLotesSemValidacao.Size = new System.Drawing.Size(210, 55);
            this.gbLotesSemValidacao.TabIndex = 10;
            this.gbLotesSemValidacao.TabStop = false;
            this.gbLotesSemValidacao.Text = " Lotes sem validação";
            // 
            // btConsultaLote
            // 
            this.btConsultaLote.Location = new System.Drawing.Point(129, 21);
            this.btConsultaLote.Name = "btConsultaLote";
            this.btConsultaLote.Size = new System.Drawing.Size(67, 22);
            this.btConsultaLote.TabIndex = 12;
            this.btConsultaLote.Text = "Consultar";
            this.btConsultaLote.UseVisualStyleBackColor = true;
            this.btConsultaLote.Click += new EventHandler(this.btConsultaLote_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.cbTpEmissao);
            this.groupBox1.ForeColor = Color.MidnightBlue;
            this.groupBox1.Location = new System.Drawing.Point(11, 6);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(216, 55);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = " Tipo de Emissão de NFe ";
            // 
            // cbTpEmissao
            // 
            this.cbTpEmissao.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.cbTpEmissao.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbTpEmissao.Enabled = false;
            this.cbTpEmissao.FormattingEnabled = true;
            this.cbTpEmissao.Items.AddRange(new object[] {
            "1 - Normal",
            "2 - Contingência FS",
            "3 - Contingência SCAN",
            "4 - DPEC",
            "5 - Contigência FS-DA"});
            this.cbTpEmissao.Location = new System.Drawing.Point(26, 21);
            this.cbTpEmissao.Name = "cbTpEmissao";
            this.cbTpEmissao.Size = new System.Drawing.Size(164, 21);
            this.cbTpEmissao.TabIndex = 1;
            // 
            // gbNFeLote
            // 
            this.gbNFeLote.Controls.Add(this.txtNFinicial);
            this.gbNFeLote.Controls.Add(this.txtSerieLote);
            this.gbNFeLote.Controls.Add(this.txtNFfinal);
            this.gbNFeLote.Controls.Add(this.btGerarNFeLote);
            this.gbNFeLote.Controls.Add(this.lbSerieLote);
            this.gbNFeLote.Controls.Add(this.lbNFfinal);
            this.gbNFeLote.Controls.Add(this.lbNFinicial);
            this.gbNFeLote.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.gbNFeLote.ForeColor = Color.MidnightBlue;
            this.gbNFeLote.Location = new System.Drawing.Point(11, 63);
            this.gbNFeLote.Name = "gbNFeLote";
            this.gbNFeLote.Size = new System.Drawing.Size(432, 45);
            this.gbNFeLote.TabIndex = 20;
            this.gbNFeLote.TabStop = false;
            this.gbNFeLote.Text = " Lote 0 ";
            // 
            // txtNFinicial
            // 
            this.txtNFinicial.BorderStyle = BorderStyle.FixedSingle;
            this.txtNFinicial.Enabled = false;
            this.txtNFinicial.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.txtNFinicial.Location = new System.Drawing.Point(60, 16);
            this.txtNFinicial.MaxLength = 8;
            this.txtNFinicial.Name = "txtNFinicial";
            this.txtNFinicial.Size = new System.Drawing.Size(74, 18);
            this.txtNFinicial.TabIndex = 21;
            this.txtNFinicial.Tag = null;
            this.txtNFinicial.TextAlign = HorizontalAlignment.Right;
            this.txtNFinicial.TextDetached = true;
            // 
            // txtSerieLote
            // 
            this.txtSerieLote.BorderStyle = BorderStyle.FixedSingle;
            this.txtSerieLote.Enabled = false;
            this.txtSerieLote.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.txtSerieLote.Location = new System.Drawing.Point(309, 16);
            this.txtSerieLote.MaxLength = 2;
            this.txtSerieLote.Name = "txtSerieLote";
            this.txtSerieLote.Size = new System.Drawing.Size(19, 18);
            this.txtSerieLote.TabIndex = 23;
            this.txtSerieLote.Tag = null;
            this.txtSerieLote.TextAlign = HorizontalAlignment.Right;
            this.txtSerieLote.TextDetached = true;
            // 
            // txtNFfinal
            // 
            this.txtNFfinal.BorderStyle = BorderStyle.FixedSingle;
            this.txtNFfinal.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.txtNFfinal.Location = new System.Drawing.Point(192, 16);
            this.txtNFfinal.MaxLength = 8;
            this.txtNFfinal.Name = "txtNFfinal";
            this.txtNFfinal.Size = new System.Drawing.Size(74, 18);
            this.txtNFfinal.TabIndex = 22;
            this.txtNFfinal.Tag = null;
            this.txtNFfinal.TextAlign = HorizontalAlignment.Right;
            this.txtNFfinal.TextDetached = true;
            this.txtNFfinal.KeyPress += new KeyPressEventHandler(this.txtNFfinal_KeyPress);
            // 
            // btGerarNFeLote
            // 
            this.btGerarNFeLote.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.btGerarNFeLote.Location = new System.Drawing.Point(334, 11);
            this.btGerarNFeLote.Name = "btGerarNFeLote";
            this.btGerarNFeLote.Size = new System.Drawing.Size(91, 31);
            this.btGerarNFeLote.TabIndex = 24;
            this.btGerarNFeLote.Text = "Gerar NFe Lote";
            this.btGerarNFeLote.UseVisualStyleBackColor = true;
            this.btGerarNFeLote.Click += new EventHandler(this.btGerarNFeLote_Click);
            // 
            // lbSerieLote
            // 
            this.lbSerieLote.AutoSize = true;
            this.lbSerieLote.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lbSerieLote.Location = new System.Drawing.Point(272, 18);
            this.lbSerieLote.Name = "lbSerieLote";
            this.lbSerieLote.Size = new System.Drawing.Size(31, 13);
            this.lbSerieLote.TabIndex = 34;
            this.lbSerieLote.Text = "Série";
            // 
            // lbNFfinal
            // 
            this.lbNFfinal.AutoSize = true;
            this.lbNFfinal.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lbNFfinal.Location = new System.Drawing.Point(140, 18);
            this.lbNFfinal.Name = "lbNFfinal";
            this.lbNFfinal.Size = new System.Drawing.Size(46, 13);
            this.lbNFfinal.TabIndex = 32;
            this.lbNFfinal.Text = "NF Final";
            // 
            // lbNFinicial
            // 
            this.lbNFinicial.AutoSize = true;
            this.lbNFinicial.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lbNFinicial.Location = new System.Drawing.Point(3, 18);
            this.lbNFinicial.Name = "lbNFinicial";
            this.lbNFinicial.Size = new System.Drawing.Size(51, 13);
            this.lbNFinicial.TabIndex = 31;
            this.lbNFinicial.Text = "NF Inicial";
            // 
            // toolTipLote
            // 
            this.toolTipLote.AutoPopDelay = 5000;
            this.toolTipLote.InitialDelay = 100;
            this.toolTipLote.ReshowDelay = 100;
            // 
            // FormEnvioNF
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.AutoValidate = AutoValidate.Disable;
            this.ClientSize = new System.Drawing.Size(1322, 535);
            this.Controls.Add(this.GuiaNFe);
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.KeyPreview = true;
            this.Name = "FormEnvioNF";
            this.Text = "NFe Belvebex";
            this.WindowState = FormWindowState.Maximized;
            this.FormClosed += new FormClosedEventHandler(this.FormEnvioNF_FormClosed);
            this.Load += new EventHandler(this.FormEnvioNF_Load);
            this.KeyDown += new KeyEventHandler(this.FormEnvioNF_KeyDown);
            ((ISupportInitialize)(this.GuiaNFe)).EndInit();
            this.GuiaNFe.ResumeLayout(false);
            this.guiaNFeLote.ResumeLayout(false);
            this.guiaNFeLote.PerformLayout();
            ((ISupportInitialize)(this.c1StatusBar1)).EndInit();
            this.painelResumoNFeLote.ResumeLayout(false);
            this.panelResumoEmail.ResumeLayout(false);
            this.panelResumoEmail.PerformLayout();
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            this.painelMenuNFeLote.ResumeLayout(false);
            this.painelMenuNFeLote.PerformLayout();
            this.groupBox8.ResumeLayout(false);
            ((ISupportInitialize)(this.ImgBarra)).EndInit();
            this.gbLotesSemValidacao.ResumeLayout(false);
            this.gbLotesSemValidacao.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.gbNFeLote.ResumeLayout(false);
            this.gbNFeLote.PerformLayout();
            ((ISupportInitialize)(this.txtNFinicial)).EndInit();
            ((ISupportInitialize)(this.txtSerieLote)).EndInit();
            ((ISupportInitialize)(this.txtNFfinal)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
