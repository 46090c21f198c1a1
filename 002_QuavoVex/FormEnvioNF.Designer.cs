#region Imports

using C1.Win.C1Command;
using C1.Win.C1FlexGrid;
using C1.Win.C1Input;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO.Compression;
using System.Windows.Forms;
using System.Threading;


using QuavoVex.Properties;
using System.Runtime.CompilerServices;
using System.Net.Http;
using RestSharp;
using Newtonsoft.Json;
using C1.Win.C1Ribbon;
using Belvebex;
using Timer = System.Windows.Forms.Timer;
using System.Media;

#endregion

namespace QuavoVex {
    public partial class FormEnvioNF : Form  {

        private void InitializeComponent() {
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
            this.consultaNfsedata = new C1Button();
            this.consultaNfsData = new C1Button();
            this.label14 = new Label();
            this.date_datafinal = new DateTimePicker();
            this.label13 = new Label();
            this.date_datainicio = new DateTimePicker();
            this.groupBox8 = new GroupBox();
            this.btImprimir = new C1Button();
            this.btXMLDanfe = new C1Button();
            this.btGerarPDFlote = new C1Button();
            this.btEnviarEmail = new C1Button();
            this.btGerarXMLCancelamento = new C1Button();
            this.btBuscarNFautorizadas = new C1Button();
            this.btCancelarNFe = new C1Button();
            this.groupBox7 = new GroupBox();
            this.btnPdfCCe = new C1Button();
            this.btnCCE = new C1Button();
            this.btnemailCCe = new C1Button();
            this.c1Button1 = new C1Button();
            this.btnxmlCCe = new C1Button();
            this.groupBox6 = new GroupBox();
            this.btCancelarNFSe = new C1Button();
            this.btEnvioEmailNfse = new C1Button();
            this.btBuscarNFSeAutorizadas = new C1Button();
            this.btGerarPdfNfse = new C1Button();
            this.btImprimirNfse = new C1Button();
            this.GrupoServico = new GroupBox();
            this.btConsultaNfse = new C1Button();
            this.c1Button2 = new C1Button();
            this.TxtProtocoloServico = new C1TextBox();
            this.LblProtocolo = new Label();
            this.TxtLoteServico = new C1TextBox();
            this.LblLoteServico = new Label();
            this.TxtNFSInicial = new C1TextBox();
            this.TxtSerieNFS = new C1TextBox();
            this.TxtNFSFinal = new C1TextBox();
            this.btGerarLoteNFS = new C1Button();
            this.label2 = new Label();
            this.label3 = new Label();
            this.label4 = new Label();
            this.btNovoLote = new C1Button();
            this.ImgBarra = new PictureBox();
            this.codBarraLote = new C1BarCode();
            this.gbLotesSemValidacao = new GroupBox();
            this.btConsultaLote = new C1Button();
            this.cbConsultaLote = new ComboBox();
            this.label8 = new Label();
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
            this.GuiaXml = new C1DockingTabPage();
            this.painelBackupXML = new Panel();
            this.label12 = new Label();
            this.rtbOnvio = new RichTextBox();
            this.button1 = new Button();
            this.groupBox9 = new GroupBox();
            this.btBackupXmlNfse = new Button();
            this.tbXmlNfse = new TextBox();
            this.groupBox3 = new GroupBox();
            this.label1 = new Label();
            this.btGerarLoteBackup = new Button();
            this.txtNotaFinal = new TextBox();
            this.txtNotaInicial = new TextBox();
            this.groupBox2 = new GroupBox();
            this.btExportaNFSe = new Button();
            this.tbCodeOnvio = new TextBox();
            this.label11 = new Label();
            this.btOnvio = new Button();
            this.tbRepres = new TextBox();
            this.label10 = new Label();
            this.btPDFbackup = new Button();
            this.tbCliente = new TextBox();
            this.label5 = new Label();
            this.btProcessar = new Button();
            this.LblPeriodo = new Label();
            this.DataFinal_1 = new DateTimePicker();
            this.DataInicial_1 = new DateTimePicker();
            this.LblEmpresa = new Label();
            this.CbEmpresa = new ComboBox();
            this.BarraProgresso = new ProgressBar();
            this.LblPeriodoFinal = new Label();
            this.guiaAssinatura = new C1DockingTabPage();
            this.groupBox10 = new GroupBox();
            this.label15 = new Label();
            this.btEfetivarDesacordo = new C1Button();
            this.tbChaveCTe = new C1TextBox();
            this.btMontarXML = new C1Button();
            this.groupBox5 = new GroupBox();
            this.tbInativaIni = new C1TextBox();
            this.tbInativaSerie = new C1TextBox();
            this.tbInativaFin = new C1TextBox();
            this.btInativar = new C1Button();
            this.label6 = new Label();
            this.label7 = new Label();
            this.label9 = new Label();
            this.btCriarProtNFe = new C1Button();
            this.btAssinar = new C1Button();
            this.groupBox4 = new GroupBox();
            this.txtSerieAssinatura = new C1TextBox();
            this.txtNFassinatura = new C1TextBox();
            this.toolTipLote = new ToolTip(this.components);
            this.folderDialog = new FolderBrowserDialog();
            ((ISupportInitialize)(this.GuiaNFe)).BeginInit();
            this.GuiaNFe.SuspendLayout();
            this.guiaNFeLote.SuspendLayout();
            ((ISupportInitialize)(this.c1StatusBar1)).BeginInit();
            this.painelResumoNFeLote.SuspendLayout();
            this.panelResumoEmail.SuspendLayout();
            this.toolStrip1.SuspendLayout();
            this.painelMenuNFeLote.SuspendLayout();
            this.groupBox8.SuspendLayout();
            this.groupBox7.SuspendLayout();
            this.groupBox6.SuspendLayout();
            this.GrupoServico.SuspendLayout();
            ((ISupportInitialize)(this.TxtProtocoloServico)).BeginInit();
            ((ISupportInitialize)(this.TxtLoteServico)).BeginInit();
            ((ISupportInitialize)(this.TxtNFSInicial)).BeginInit();
            ((ISupportInitialize)(this.TxtSerieNFS)).BeginInit();
            ((ISupportInitialize)(this.TxtNFSFinal)).BeginInit();
            ((ISupportInitialize)(this.ImgBarra)).BeginInit();
            this.gbLotesSemValidacao.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.gbNFeLote.SuspendLayout();
            ((ISupportInitialize)(this.txtNFinicial)).BeginInit();
            ((ISupportInitialize)(this.txtSerieLote)).BeginInit();
            ((ISupportInitialize)(this.txtNFfinal)).BeginInit();
            this.GuiaXml.SuspendLayout();
            this.painelBackupXML.SuspendLayout();
            this.groupBox9.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.guiaAssinatura.SuspendLayout();
            this.groupBox10.SuspendLayout();
            ((ISupportInitialize)(this.tbChaveCTe)).BeginInit();
            this.groupBox5.SuspendLayout();
            ((ISupportInitialize)(this.tbInativaIni)).BeginInit();
            ((ISupportInitialize)(this.tbInativaSerie)).BeginInit();
            ((ISupportInitialize)(this.tbInativaFin)).BeginInit();
            this.groupBox4.SuspendLayout();
            ((ISupportInitialize)(this.txtSerieAssinatura)).BeginInit();
            ((ISupportInitialize)(this.txtNFassinatura)).BeginInit();
            this.SuspendLayout();
            // 
            // GuiaNFe
            // 
            this.GuiaNFe.Controls.Add(this.guiaNFeLote);
            this.GuiaNFe.Controls.Add(this.GuiaXml);
            this.GuiaNFe.Controls.Add(this.guiaAssinatura);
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
            this.painelMenuNFeLote.Controls.Add(this.consultaNfsedata);
            this.painelMenuNFeLote.Controls.Add(this.consultaNfsData);
            this.painelMenuNFeLote.Controls.Add(this.label14);
            this.painelMenuNFeLote.Controls.Add(this.date_datafinal);
            this.painelMenuNFeLote.Controls.Add(this.label13);
            this.painelMenuNFeLote.Controls.Add(this.date_datainicio);
            this.painelMenuNFeLote.Controls.Add(this.groupBox8);
            this.painelMenuNFeLote.Controls.Add(this.groupBox7);
            this.painelMenuNFeLote.Controls.Add(this.groupBox6);
            this.painelMenuNFeLote.Controls.Add(this.GrupoServico);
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
            // consultaNfsedata
            // 
            this.consultaNfsedata.Image = Resources.page_find;
            this.consultaNfsedata.ImageAlign = ContentAlignment.MiddleLeft;
            this.consultaNfsedata.Location = new System.Drawing.Point(495, 85);
            this.consultaNfsedata.MaximumSize = new System.Drawing.Size(133, 22);
            this.consultaNfsedata.MinimumSize = new System.Drawing.Size(133, 22);
            this.consultaNfsedata.Name = "consultaNfsedata";
            this.consultaNfsedata.Size = new System.Drawing.Size(133, 22);
            this.consultaNfsedata.TabIndex = 158;
            this.consultaNfsedata.Text = "Consultar NFS-e Data";
            this.consultaNfsedata.TextAlign = ContentAlignment.MiddleRight;
            this.toolTipLote.SetToolTip(this.consultaNfsedata, "Consultar Notas Fiscais Autorizadas");
            this.consultaNfsedata.UseVisualStyleBackColor = true;
            this.consultaNfsedata.Click += new EventHandler(this.consultaNfsedata_Click);
            // 
            // consultaNfsData
            // 
            this.consultaNfsData.Image = Resources.page_find;
            this.consultaNfsData.ImageAlign = ContentAlignment.MiddleLeft;
            this.consultaNfsData.Location = new System.Drawing.Point(495, 57);
            this.consultaNfsData.MaximumSize = new System.Drawing.Size(133, 22);
            this.consultaNfsData.MinimumSize = new System.Drawing.Size(133, 22);
            this.consultaNfsData.Name = "consultaNfsData";
            this.consultaNfsData.Size = new System.Drawing.Size(133, 22);
            this.consultaNfsData.TabIndex = 157;
            this.consultaNfsData.Text = "Consultar NFe Data";
            this.consultaNfsData.TextAlign = ContentAlignment.MiddleRight;
            this.toolTipLote.SetToolTip(this.consultaNfsData, "Consultar Notas Fiscais Autorizadas");
            this.consultaNfsData.UseVisualStyleBackColor = true;
            this.consultaNfsData.Click += new EventHandler(this.consultaNfsData_Click);
            // 
            // label14
            // 
            this.label14.AutoSize = true;
            this.label14.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.label14.Location = new System.Drawing.Point(475, 36);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(55, 13);
            this.label14.TabIndex = 156;
            this.label14.Text = "Data Final";
            // 
            // date_datafinal
            // 
            this.date_datafinal.Format = DateTimePickerFormat.Short;
            this.date_datafinal.Location = new System.Drawing.Point(534, 32);
            this.date_datafinal.Margin = new Padding(2);
            this.date_datafinal.Name = "date_datafinal";
            this.date_datafinal.Size = new System.Drawing.Size(94, 20);
            this.date_datafinal.TabIndex = 155;
            // 
            // label13
            // 
            this.label13.AutoSize = true;
            this.label13.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.label13.Location = new System.Drawing.Point(471, 12);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(60, 13);
            this.label13.TabIndex = 154;
            this.label13.Text = "Data Inicial";
            // 
            // date_datainicio
            // 
            this.date_datainicio.Format = DateTimePickerFormat.Short;
            this.date_datainicio.Location = new System.Drawing.Point(534, 8);
            this.date_datainicio.Margin = new Padding(2);
            this.date_datainicio.Name = "date_datainicio";
            this.date_datainicio.Size = new System.Drawing.Size(94, 20);
            this.date_datainicio.TabIndex = 153;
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
            this.btCancelarNFe.Click += new EventHandler(this.btCancelarNFe_Click);
            // 
            // groupBox7
            // 
            this.groupBox7.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Bottom) 
            | AnchorStyles.Left)));
            this.groupBox7.Controls.Add(this.btnPdfCCe);
            this.groupBox7.Controls.Add(this.btnCCE);
            this.groupBox7.Controls.Add(this.btnemailCCe);
            this.groupBox7.Controls.Add(this.c1Button1);
            this.groupBox7.Controls.Add(this.btnxmlCCe);
            this.groupBox7.Location = new System.Drawing.Point(981, 8);
            this.groupBox7.Name = "groupBox7";
            this.groupBox7.Size = new System.Drawing.Size(159, 144);
            this.groupBox7.TabIndex = 151;
            this.groupBox7.TabStop = false;
            this.groupBox7.Text = "Carta de Correção - NFe";
            // 
            // btnPdfCCe
            // 
            this.btnPdfCCe.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.btnPdfCCe.Image = Resources.pdf;
            this.btnPdfCCe.ImageAlign = ContentAlignment.MiddleLeft;
            this.btnPdfCCe.Location = new System.Drawing.Point(6, 68);
            this.btnPdfCCe.Name = "btnPdfCCe";
            this.btnPdfCCe.Size = new System.Drawing.Size(147, 22);
            this.btnPdfCCe.TabIndex = 150;
            this.btnPdfCCe.Text = "Gerar PDF CCe";
            this.btnPdfCCe.UseVisualStyleBackColor = true;
            this.btnPdfCCe.Click += new EventHandler(this.btnPdfCCe_Click);
            // 
            // btnCCE
            // 
            this.btnCCE.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.btnCCE.Image = Resources.book_open;
            this.btnCCE.ImageAlign = ContentAlignment.MiddleLeft;
            this.btnCCE.Location = new System.Drawing.Point(6, 20);
            this.btnCCE.Name = "btnCCE";
            this.btnCCE.Size = new System.Drawing.Size(147, 22);
            this.btnCCE.TabIndex = 143;
            this.btnCCE.Text = "Carta Correção CCe";
            this.btnCCE.UseVisualStyleBackColor = true;
            this.btnCCE.Click += new EventHandler(this.btnCCE_Click);
            // 
            // btnemailCCe
            // 
            this.btnemailCCe.Anchor = ((AnchorStyles)(AnchorStyles.Right));
            this.btnemailCCe.Image = Resources.email;
            this.btnemailCCe.ImageAlign = ContentAlignment.MiddleLeft;
            this.btnemailCCe.Location = new System.Drawing.Point(6, 92);
            this.btnemailCCe.Name = "btnemailCCe";
            this.btnemailCCe.Size = new System.Drawing.Size(147, 22);
            this.btnemailCCe.TabIndex = 146;
            this.btnemailCCe.Text = "Enviar E-mail CCe";
            this.btnemailCCe.UseVisualStyleBackColor = true;
            this.btnemailCCe.Click += new EventHandler(this.btnemailCCe_Click);
            // 
            // c1Button1
            // 
            this.c1Button1.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.c1Button1.Image = Resources.printer;
            this.c1Button1.ImageAlign = ContentAlignment.MiddleLeft;
            this.c1Button1.Location = new System.Drawing.Point(6, 116);
            this.c1Button1.Name = "c1Button1";
            this.c1Button1.Size = new System.Drawing.Size(147, 22);
            this.c1Button1.TabIndex = 144;
            this.c1Button1.Text = "Imprimir CCe";
            this.c1Button1.UseVisualStyleBackColor = true;
            this.c1Button1.Click += new EventHandler(this.c1Button1_Click);
            // 
            // btnxmlCCe
            // 
            this.btnxmlCCe.Anchor = ((AnchorStyles)(AnchorStyles.Right));
            this.btnxmlCCe.Image = Resources.xml;
            this.btnxmlCCe.ImageAlign = ContentAlignment.MiddleLeft;
            this.btnxmlCCe.Location = new System.Drawing.Point(6, 44);
            this.btnxmlCCe.Name = "btnxmlCCe";
            this.btnxmlCCe.Size = new System.Drawing.Size(147, 22);
            this.btnxmlCCe.TabIndex = 145;
            this.btnxmlCCe.Text = "Gerar XML CCe";
            this.btnxmlCCe.UseVisualStyleBackColor = true;
            this.btnxmlCCe.Click += new EventHandler(this.btnxmlCCe_Click);
            // 
            // groupBox6
            // 
            this.groupBox6.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Bottom) 
            | AnchorStyles.Left)));
            this.groupBox6.Controls.Add(this.btCancelarNFSe);
            this.groupBox6.Controls.Add(this.btEnvioEmailNfse);
            this.groupBox6.Controls.Add(this.btBuscarNFSeAutorizadas);
            this.groupBox6.Controls.Add(this.btGerarPdfNfse);
            this.groupBox6.Controls.Add(this.btImprimirNfse);
            this.groupBox6.Location = new System.Drawing.Point(816, 8);
            this.groupBox6.Name = "groupBox6";
            this.groupBox6.Size = new System.Drawing.Size(159, 144);
            this.groupBox6.TabIndex = 150;
            this.groupBox6.TabStop = false;
            this.groupBox6.Text = "Nota Serviço Eletrônica";
            // 
            // btCancelarNFSe
            // 
            this.btCancelarNFSe.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.btCancelarNFSe.Image = Resources.page_delete;
            this.btCancelarNFSe.ImageAlign = ContentAlignment.MiddleLeft;
            this.btCancelarNFSe.Location = new System.Drawing.Point(6, 116);
            this.btCancelarNFSe.Name = "btCancelarNFSe";
            this.btCancelarNFSe.Size = new System.Drawing.Size(147, 22);
            this.btCancelarNFSe.TabIndex = 82;
            this.btCancelarNFSe.Text = "Cancelar NFS-e";
            this.btCancelarNFSe.UseVisualStyleBackColor = true;
            this.btCancelarNFSe.Click += new EventHandler(this.btCancelarNFSe_Click);
            // 
            // btEnvioEmailNfse
            // 
            this.btEnvioEmailNfse.Anchor = ((AnchorStyles)(AnchorStyles.Right));
            this.btEnvioEmailNfse.Image = Resources.email;
            this.btEnvioEmailNfse.ImageAlign = ContentAlignment.MiddleLeft;
            this.btEnvioEmailNfse.Location = new System.Drawing.Point(6, 68);
            this.btEnvioEmailNfse.Name = "btEnvioEmailNfse";
            this.btEnvioEmailNfse.Size = new System.Drawing.Size(147, 22);
            this.btEnvioEmailNfse.TabIndex = 147;
            this.btEnvioEmailNfse.Text = "Enviar E-mail NFS-e";
            this.btEnvioEmailNfse.UseVisualStyleBackColor = true;
            this.btEnvioEmailNfse.Click += new EventHandler(this.btEnvioEmailNfse_Click);
            // 
            // btBuscarNFSeAutorizadas
            // 
            this.btBuscarNFSeAutorizadas.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.btBuscarNFSeAutorizadas.Image = Resources.page_find;
            this.btBuscarNFSeAutorizadas.ImageAlign = ContentAlignment.MiddleLeft;
            this.btBuscarNFSeAutorizadas.Location = new System.Drawing.Point(6, 20);
            this.btBuscarNFSeAutorizadas.Name = "btBuscarNFSeAutorizadas";
            this.btBuscarNFSeAutorizadas.Size = new System.Drawing.Size(147, 22);
            this.btBuscarNFSeAutorizadas.TabIndex = 147;
            this.btBuscarNFSeAutorizadas.Text = "Consultar NFS-e Aut.";
            this.toolTipLote.SetToolTip(this.btBuscarNFSeAutorizadas, "Consultar Notas Fiscais Autorizadas");
            this.btBuscarNFSeAutorizadas.UseVisualStyleBackColor = true;
            this.btBuscarNFSeAutorizadas.Click += new EventHandler(this.btBuscarNFSeAutorizadas_Click);
            // 
            // btGerarPdfNfse
            // 
            this.btGerarPdfNfse.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.btGerarPdfNfse.Image = Resources.pdf;
            this.btGerarPdfNfse.ImageAlign = ContentAlignment.MiddleLeft;
            this.btGerarPdfNfse.Location = new System.Drawing.Point(6, 44);
            this.btGerarPdfNfse.Name = "btGerarPdfNfse";
            this.btGerarPdfNfse.Size = new System.Drawing.Size(147, 22);
            this.btGerarPdfNfse.TabIndex = 149;
            this.btGerarPdfNfse.Text = "Gerar PDF NFS-e";
            this.btGerarPdfNfse.UseVisualStyleBackColor = true;
            this.btGerarPdfNfse.Click += new EventHandler(this.btGerarPdfNfse_Click);
            // 
            // btImprimirNfse
            // 
            this.btImprimirNfse.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.btImprimirNfse.Image = Resources.printer;
            this.btImprimirNfse.ImageAlign = ContentAlignment.MiddleLeft;
            this.btImprimirNfse.Location = new System.Drawing.Point(6, 92);
            this.btImprimirNfse.Name = "btImprimirNfse";
            this.btImprimirNfse.Size = new System.Drawing.Size(147, 22);
            this.btImprimirNfse.TabIndex = 148;
            this.btImprimirNfse.Text = "Imprimir NFS-e";
            this.btImprimirNfse.UseVisualStyleBackColor = true;
            this.btImprimirNfse.Click += new EventHandler(this.btImprimirNfse_Click);
            // 
            // GrupoServico
            // 
            this.GrupoServico.Controls.Add(this.btConsultaNfse);
            this.GrupoServico.Controls.Add(this.c1Button2);
            this.GrupoServico.Controls.Add(this.TxtProtocoloServico);
            this.GrupoServico.Controls.Add(this.LblProtocolo);
            this.GrupoServico.Controls.Add(this.TxtLoteServico);
            this.GrupoServico.Controls.Add(this.LblLoteServico);
            this.GrupoServico.Controls.Add(this.TxtNFSInicial);
            this.GrupoServico.Controls.Add(this.TxtSerieNFS);
            this.GrupoServico.Controls.Add(this.TxtNFSFinal);
            this.GrupoServico.Controls.Add(this.btGerarLoteNFS);
            this.GrupoServico.Controls.Add(this.label2);
            this.GrupoServico.Controls.Add(this.label3);
            this.GrupoServico.Controls.Add(this.label4);
            this.GrupoServico.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.GrupoServico.ForeColor = Color.MidnightBlue;
            this.GrupoServico.Location = new System.Drawing.Point(11, 109);
            this.GrupoServico.Name = "GrupoServico";
            this.GrupoServico.Size = new System.Drawing.Size(616, 68);
            this.GrupoServico.TabIndex = 142;
            this.GrupoServico.TabStop = false;
            this.GrupoServico.Text = "Nota de serviços";
            // 
            // btConsultaNfse
            // 
            this.btConsultaNfse.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.btConsultaNfse.Location = new System.Drawing.Point(339, 20);
            this.btConsultaNfse.Name = "btConsultaNfse";
            this.btConsultaNfse.Size = new System.Drawing.Size(104, 31);
            this.btConsultaNfse.TabIndex = 148;
            this.btConsultaNfse.Text = "Consultar Retorno";
            this.btConsultaNfse.UseVisualStyleBackColor = true;
            this.btConsultaNfse.Click += new EventHandler(this.btConsultaNfse_Click);
            // 
            // c1Button2
            // 
            this.c1Button2.Image = Resources.page_find;
            this.c1Button2.Location = new System.Drawing.Point(309, 20);
            this.c1Button2.Name = "c1Button2";
            this.c1Button2.Size = new System.Drawing.Size(24, 23);
            this.c1Button2.TabIndex = 147;
            this.c1Button2.UseVisualStyleBackColor = true;
            this.c1Button2.Click += new EventHandler(this.c1Button2_Click);
            // 
            // TxtProtocoloServico
            // 
            this.TxtProtocoloServico.BorderStyle = BorderStyle.FixedSingle;
            this.TxtProtocoloServico.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.TxtProtocoloServico.Location = new System.Drawing.Point(501, 33);
            this.TxtProtocoloServico.MaxLength = 50;
            this.TxtProtocoloServico.Name = "TxtProtocoloServico";
            this.TxtProtocoloServico.Size = new System.Drawing.Size(112, 18);
            this.TxtProtocoloServico.TabIndex = 37;
            this.TxtProtocoloServico.Tag = null;
            this.TxtProtocoloServico.TextAlign = HorizontalAlignment.Right;
            this.TxtProtocoloServico.TextDetached = true;
            // 
            // LblProtocolo
            // 
            this.LblProtocolo.AutoSize = true;
            this.LblProtocolo.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.LblProtocolo.Location = new System.Drawing.Point(446, 35);
            this.LblProtocolo.Name = "LblProtocolo";
            this.LblProtocolo.Size = new System.Drawing.Size(55, 13);
            this.LblProtocolo.TabIndex = 38;
            this.LblProtocolo.Text = "Protocolo:";
            // 
            // TxtLoteServico
            // 
            this.TxtLoteServico.BorderStyle = BorderStyle.FixedSingle;
            this.TxtLoteServico.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.TxtLoteServico.Location = new System.Drawing.Point(501, 12);
            this.TxtLoteServico.MaxLength = 50;
            this.TxtLoteServico.Name = "TxtLoteServico";
            this.TxtLoteServico.Size = new System.Drawing.Size(112, 18);
            this.TxtLoteServico.TabIndex = 35;
            this.TxtLoteServico.Tag = null;
            this.TxtLoteServico.TextAlign = HorizontalAlignment.Right;
            this.TxtLoteServico.TextDetached = true;
            // 
            // LblLoteServico
            // 
            this.LblLoteServico.AutoSize = true;
            this.LblLoteServico.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.LblLoteServico.Location = new System.Drawing.Point(468, 14);
            this.LblLoteServico.Name = "LblLoteServico";
            this.LblLoteServico.Size = new System.Drawing.Size(31, 13);
            this.LblLoteServico.TabIndex = 36;
            this.LblLoteServico.Text = "Lote:";
            // 
            // TxtNFSInicial
            // 
            this.TxtNFSInicial.BorderStyle = BorderStyle.FixedSingle;
            this.TxtNFSInicial.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.TxtNFSInicial.Location = new System.Drawing.Point(60, 15);
            this.TxtNFSInicial.MaxLength = 8;
            this.TxtNFSInicial.Name = "TxtNFSInicial";
            this.TxtNFSInicial.Size = new System.Drawing.Size(74, 18);
            this.TxtNFSInicial.TabIndex = 21;
            this.TxtNFSInicial.Tag = null;
            this.TxtNFSInicial.TextAlign = HorizontalAlignment.Right;
            this.TxtNFSInicial.TextDetached = true;
            // 
            // TxtSerieNFS
            // 
            this.TxtSerieNFS.BorderStyle = BorderStyle.FixedSingle;
            this.TxtSerieNFS.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.TxtSerieNFS.Location = new System.Drawing.Point(174, 23);
            this.TxtSerieNFS.MaxLength = 2;
            this.TxtSerieNFS.Name = "TxtSerieNFS";
            this.TxtSerieNFS.Size = new System.Drawing.Size(19, 18);
            this.TxtSerieNFS.TabIndex = 23;
            this.TxtSerieNFS.Tag = null;
            this.TxtSerieNFS.TextAlign = HorizontalAlignment.Right;
            this.TxtSerieNFS.TextDetached = true;
            // 
            // TxtNFSFinal
            // 
            this.TxtNFSFinal.BorderStyle = BorderStyle.FixedSingle;
            this.TxtNFSFinal.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.TxtNFSFinal.Location = new System.Drawing.Point(60, 36);
            this.TxtNFSFinal.MaxLength = 8;
            this.TxtNFSFinal.Name = "TxtNFSFinal";
            this.TxtNFSFinal.Size = new System.Drawing.Size(74, 18);
            this.TxtNFSFinal.TabIndex = 22;
            this.TxtNFSFinal.Tag = null;
            this.TxtNFSFinal.TextAlign = HorizontalAlignment.Right;
            this.TxtNFSFinal.TextDetached = true;
            // 
            // btGerarLoteNFS
            // 
            this.btGerarLoteNFS.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.btGerarLoteNFS.Location = new System.Drawing.Point(199, 20);
            this.btGerarLoteNFS.Name = "btGerarLoteNFS";
            this.btGerarLoteNFS.Size = new System.Drawing.Size(104, 31);
            this.btGerarLoteNFS.TabIndex = 24;
            this.btGerarLoteNFS.Text = "Gerar NFSe Lote";
            this.btGerarLoteNFS.UseVisualStyleBackColor = true;
            this.btGerarLoteNFS.Click += new EventHandler(this.btGerarLoteNFS_Click);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(139, 26);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(31, 13);
            this.label2.TabIndex = 34;
            this.label2.Text = "Série";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.label3.Location = new System.Drawing.Point(8, 38);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(46, 13);
            this.label3.TabIndex = 32;
            this.label3.Text = "NF Final";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.label4.Location = new System.Drawing.Point(3, 17);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(51, 13);
            this.label4.TabIndex = 31;
            this.label4.Text = "NF Inicial";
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
            this.gbLotesSemValidacao.Controls.Add(this.cbConsultaLote);
            this.gbLotesSemValidacao.Controls.Add(this.label8);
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
            this.btConsultaLote.Enabled = false;
            this.btConsultaLote.Location = new System.Drawing.Point(129, 21);
            this.btConsultaLote.Name = "btConsultaLote";
            this.btConsultaLote.Size = new System.Drawing.Size(67, 22);
            this.btConsultaLote.TabIndex = 12;
            this.btConsultaLote.Text = "Consultar";
            this.btConsultaLote.UseVisualStyleBackColor = true;
            this.btConsultaLote.Click += new EventHandler(this.btConsultaLote_Click);
            // 
            // cbConsultaLote
            // 
            this.cbConsultaLote.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.cbConsultaLote.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbConsultaLote.Enabled = false;
            this.cbConsultaLote.FormattingEnabled = true;
            this.cbConsultaLote.Location = new System.Drawing.Point(46, 21);
            this.cbConsultaLote.Name = "cbConsultaLote";
            this.cbConsultaLote.Size = new System.Drawing.Size(77, 21);
            this.cbConsultaLote.TabIndex = 11;
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.label8.Location = new System.Drawing.Point(12, 26);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(28, 13);
            this.label8.TabIndex = 32;
            this.label8.Text = "Lote";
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
            // GuiaXml
            // 
            this.GuiaXml.Controls.Add(this.painelBackupXML);
            this.GuiaXml.Location = new System.Drawing.Point(1, 24);
            this.GuiaXml.Name = "GuiaXml";
            this.GuiaXml.Size = new System.Drawing.Size(1320, 510);
            this.GuiaXml.TabIndex = 2;
            this.GuiaXml.Text = "Backup XML";
            // 
            // painelBackupXML
            // 
            this.painelBackupXML.BackColor = Color.White;
            this.painelBackupXML.Controls.Add(this.label12);
            this.painelBackupXML.Controls.Add(this.rtbOnvio);
            this.painelBackupXML.Controls.Add(this.button1);
            this.painelBackupXML.Controls.Add(this.groupBox9);
            this.painelBackupXML.Controls.Add(this.groupBox3);
            this.painelBackupXML.Controls.Add(this.groupBox2);
            this.painelBackupXML.Controls.Add(this.BarraProgresso);
            this.painelBackupXML.Controls.Add(this.LblPeriodoFinal);
            this.painelBackupXML.Dock = DockStyle.Fill;
            this.painelBackupXML.Location = new System.Drawing.Point(0, 0);
            this.painelBackupXML.Name = "painelBackupXML";
            this.painelBackupXML.Size = new System.Drawing.Size(1320, 510);
            this.painelBackupXML.TabIndex = 0;
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Font = new Font("Tahoma", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.label12.ForeColor = Color.Black;
            this.label12.Location = new System.Drawing.Point(549, 26);
            this.label12.Name = "label12";
            this.label12.RightToLeft = RightToLeft.Yes;
            this.label12.Size = new System.Drawing.Size(88, 13);
            this.label12.TabIndex = 44;
            this.label12.Text = "Retorno Onvio";
            this.label12.Click += new EventHandler(this.label12_Click);
            // 
            // rtbOnvio
            // 
            this.rtbOnvio.Location = new System.Drawing.Point(549, 42);
            this.rtbOnvio.Name = "rtbOnvio";
            this.rtbOnvio.Size = new System.Drawing.Size(320, 145);
            this.rtbOnvio.TabIndex = 43;
            this.rtbOnvio.Text = "";
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(11, 446);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(75, 23);
            this.button1.TabIndex = 42;
            this.button1.Text = "button1";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Visible = false;
            this.button1.Click += new EventHandler(this.button1_Click);
            // 
            // groupBox9
            // 
            this.groupBox9.Controls.Add(this.btBackupXmlNfse);
            this.groupBox9.Controls.Add(this.tbXmlNfse);
            this.groupBox9.Location = new System.Drawing.Point(11, 344);
            this.groupBox9.Name = "groupBox9";
            this.groupBox9.Size = new System.Drawing.Size(532, 91);
            this.groupBox9.TabIndex = 41;
            this.groupBox9.TabStop = false;
            this.groupBox9.Text = "Gerar backup XML NFSe pelo número RPS";
            // 
            // btBackupXmlNfse
            // 
            this.btBackupXmlNfse.Location = new System.Drawing.Point(112, 40);
            this.btBackupXmlNfse.Name = "btBackupXmlNfse";
            this.btBackupXmlNfse.Size = new System.Drawing.Size(270, 23);
            this.btBackupXmlNfse.TabIndex = 40;
            this.btBackupXmlNfse.Text = "Processar";
            this.btBackupXmlNfse.UseVisualStyleBackColor = true;
            this.btBackupXmlNfse.Click += new EventHandler(this.btBackupXmlNfse_Click);
            // 
            // tbXmlNfse
            // 
            this.tbXmlNfse.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.tbXmlNfse.Location = new System.Drawing.Point(32, 42);
            this.tbXmlNfse.MaxLength = 8;
            this.tbXmlNfse.Name = "tbXmlNfse";
            this.tbXmlNfse.Size = new System.Drawing.Size(74, 20);
            this.tbXmlNfse.TabIndex = 33;
            this.tbXmlNfse.TextAlign = HorizontalAlignment.Right;
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.label1);
            this.groupBox3.Controls.Add(this.btGerarLoteBackup);
            this.groupBox3.Controls.Add(this.txtNotaFinal);
            this.groupBox3.Controls.Add(this.txtNotaInicial);
            this.groupBox3.Location = new System.Drawing.Point(11, 247);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(532, 91);
            this.groupBox3.TabIndex = 32;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Gerar Lote de Intervalo de Notas Fiscais";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new Font("Tahoma", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.label1.ForeColor = Color.Black;
            this.label1.Location = new System.Drawing.Point(112, 46);
            this.label1.Name = "label1";
            this.label1.RightToLeft = RightToLeft.Yes;
            this.label1.Size = new System.Drawing.Size(14, 13);
            this.label1.TabIndex = 35;
            this.label1.Text = "à";
            // 
            // btGerarLoteBackup
            // 
            this.btGerarLoteBackup.Location = new System.Drawing.Point(209, 43);
            this.btGerarLoteBackup.Name = "btGerarLoteBackup";
            this.btGerarLoteBackup.Size = new System.Drawing.Size(270, 23);
            this.btGerarLoteBackup.TabIndex = 40;
            this.btGerarLoteBackup.Text = "Processar";
            this.btGerarLoteBackup.UseVisualStyleBackColor = true;
            this.btGerarLoteBackup.Click += new EventHandler(this.btGerarLoteBackup_Click);
            // 
            // txtNotaFinal
            // 
            this.txtNotaFinal.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.txtNotaFinal.Location = new System.Drawing.Point(129, 43);
            this.txtNotaFinal.MaxLength = 8;
            this.txtNotaFinal.Name = "txtNotaFinal";
            this.txtNotaFinal.Size = new System.Drawing.Size(74, 20);
            this.txtNotaFinal.TabIndex = 35;
            this.txtNotaFinal.TextAlign = HorizontalAlignment.Right;
            // 
            // txtNotaInicial
            // 
            this.txtNotaInicial.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.txtNotaInicial.Location = new System.Drawing.Point(34, 43);
            this.txtNotaInicial.MaxLength = 8;
            this.txtNotaInicial.Name = "txtNotaInicial";
            this.txtNotaInicial.Size = new System.Drawing.Size(74, 20);
            this.txtNotaInicial.TabIndex = 33;
            this.txtNotaInicial.TextAlign = HorizontalAlignment.Right;
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.btExportaNFSe);
            this.groupBox2.Controls.Add(this.tbCodeOnvio);
            this.groupBox2.Controls.Add(this.label11);
            this.groupBox2.Controls.Add(this.btOnvio);
            this.groupBox2.Controls.Add(this.tbRepres);
            this.groupBox2.Controls.Add(this.label10);
            this.groupBox2.Controls.Add(this.btPDFbackup);
            this.groupBox2.Controls.Add(this.tbCliente);
            this.groupBox2.Controls.Add(this.label5);
            this.groupBox2.Controls.Add(this.btProcessar);
            this.groupBox2.Controls.Add(this.LblPeriodo);
            this.groupBox2.Controls.Add(this.DataFinal_1);
            this.groupBox2.Controls.Add(this.DataInicial_1);
            this.groupBox2.Controls.Add(this.LblEmpresa);
            this.groupBox2.Controls.Add(this.CbEmpresa);
            this.groupBox2.Location = new System.Drawing.Point(11, 14);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(532, 227);
            this.groupBox2.TabIndex = 31;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Gerar Backup do XML";
            // 
            // btExportaNFSe
            // 
            this.btExportaNFSe.Location = new System.Drawing.Point(115, 173);
            this.btExportaNFSe.Name = "btExportaNFSe";
            this.btExportaNFSe.Size = new System.Drawing.Size(169, 23);
            this.btExportaNFSe.TabIndex = 44;
            this.btExportaNFSe.Text = "Processar NFSe";
            this.btExportaNFSe.UseVisualStyleBackColor = true;
            this.btExportaNFSe.Click += new EventHandler(this.btExportaNFSe_Click);
            // 
            // tbCodeOnvio
            // 
            this.tbCodeOnvio.Location = new System.Drawing.Point(331, 145);
            this.tbCodeOnvio.Name = "tbCodeOnvio";
            this.tbCodeOnvio.Size = new System.Drawing.Size(148, 20);
            this.tbCodeOnvio.TabIndex = 43;
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Font = new Font("Tahoma", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.label11.ForeColor = Color.Black;
            this.label11.Location = new System.Drawing.Point(290, 145);
            this.label11.Name = "label11";
            this.label11.RightToLeft = RightToLeft.Yes;
            this.label11.Size = new System.Drawing.Size(35, 13);
            this.label11.TabIndex = 42;
            this.label11.Text = "Code";
            // 
            // btOnvio
            // 
            this.btOnvio.Location = new System.Drawing.Point(115, 144);
            this.btOnvio.Name = "btOnvio";
            this.btOnvio.Size = new System.Drawing.Size(169, 23);
            this.btOnvio.TabIndex = 41;
            this.btOnvio.Text = "Enviar Onvio - Domínio";
            this.btOnvio.UseVisualStyleBackColor = true;
            this.btOnvio.Click += new EventHandler(this.btOnvio_Click);
            // 
            // tbRepres
            // 
            this.tbRepres.Location = new System.Drawing.Point(375, 90);
            this.tbRepres.Name = "tbRepres";
            this.tbRepres.Size = new System.Drawing.Size(104, 20);
            this.tbRepres.TabIndex = 40;
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Font = new Font("Tahoma", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.label10.ForeColor = Color.Black;
            this.label10.Location = new System.Drawing.Point(277, 93);
            this.label10.Name = "label10";
            this.label10.RightToLeft = RightToLeft.Yes;
            this.label10.Size = new System.Drawing.Size(92, 13);
            this.label10.TabIndex = 39;
            this.label10.Text = "Representante";
            // 
            // btPDFbackup
            // 
            this.btPDFbackup.Location = new System.Drawing.Point(290, 116);
            this.btPDFbackup.Name = "btPDFbackup";
            this.btPDFbackup.Size = new System.Drawing.Size(189, 23);
            this.btPDFbackup.TabIndex = 38;
            this.btPDFbackup.Text = "Gerar PDF";
            this.btPDFbackup.UseVisualStyleBackColor = true;
            this.btPDFbackup.Click += new EventHandler(this.btPDFbackup_Click);
            // 
            // tbCliente
            // 
            this.tbCliente.Location = new System.Drawing.Point(115, 90);
            this.tbCliente.Name = "tbCliente";
            this.tbCliente.Size = new System.Drawing.Size(104, 20);
            this.tbCliente.TabIndex = 37;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Font = new Font("Tahoma", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.label5.ForeColor = Color.Black;
            this.label5.Location = new System.Drawing.Point(59, 93);
            this.label5.Name = "label5";
            this.label5.RightToLeft = RightToLeft.Yes;
            this.label5.Size = new System.Drawing.Size(46, 13);
            this.label5.TabIndex = 36;
            this.label5.Text = "Cliente";
            // 
            // btProcessar
            // 
            this.btProcessar.Location = new System.Drawing.Point(115, 116);
            this.btProcessar.Name = "btProcessar";
            this.btProcessar.Size = new System.Drawing.Size(169, 23);
            this.btProcessar.TabIndex = 35;
            this.btProcessar.Text = "Processar";
            this.btProcessar.UseVisualStyleBackColor = true;
            this.btProcessar.Click += new EventHandler(this.btProcessar_Click);
            // 
            // LblPeriodo
            // 
            this.LblPeriodo.AutoSize = true;
            this.LblPeriodo.Font = new Font("Tahoma", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.LblPeriodo.ForeColor = Color.Black;
            this.LblPeriodo.Location = new System.Drawing.Point(59, 67);
            this.LblPeriodo.Name = "LblPeriodo";
            this.LblPeriodo.RightToLeft = RightToLeft.Yes;
            this.LblPeriodo.Size = new System.Drawing.Size(50, 13);
            this.LblPeriodo.TabIndex = 34;
            this.LblPeriodo.Text = "Período";
            // 
            // DataFinal_1
            // 
            this.DataFinal_1.Format = DateTimePickerFormat.Short;
            this.DataFinal_1.Location = new System.Drawing.Point(247, 63);
            this.DataFinal_1.Name = "DataFinal_1";
            this.DataFinal_1.Size = new System.Drawing.Size(104, 20);
            this.DataFinal_1.TabIndex = 33;
            // 
            // DataInicial_1
            // 
            this.DataInicial_1.Format = DateTimePickerFormat.Short;
            this.DataInicial_1.Location = new System.Drawing.Point(115, 63);
            this.DataInicial_1.Name = "DataInicial_1";
            this.DataInicial_1.Size = new System.Drawing.Size(104, 20);
            this.DataInicial_1.TabIndex = 32;
            // 
            // LblEmpresa
            // 
            this.LblEmpresa.AutoSize = true;
            this.LblEmpresa.Font = new Font("Tahoma", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.LblEmpresa.ForeColor = Color.Black;
            this.LblEmpresa.Location = new System.Drawing.Point(22, 39);
            this.LblEmpresa.Name = "LblEmpresa";
            this.LblEmpresa.RightToLeft = RightToLeft.Yes;
            this.LblEmpresa.Size = new System.Drawing.Size(87, 13);
            this.LblEmpresa.TabIndex = 31;
            this.LblEmpresa.Text = "Empresa/Filial";
            // 
            // CbEmpresa
            // 
            this.CbEmpresa.BackColor = Color.White;
            this.CbEmpresa.DropDownStyle = ComboBoxStyle.DropDownList;
            this.CbEmpresa.Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.CbEmpresa.ForeColor = Color.Black;
            this.CbEmpresa.FormattingEnabled = true;
            this.CbEmpresa.Location = new System.Drawing.Point(115, 36);
            this.CbEmpresa.MaxDropDownItems = 14;
            this.CbEmpresa.Name = "CbEmpresa";
            this.CbEmpresa.Size = new System.Drawing.Size(383, 21);
            this.CbEmpresa.TabIndex = 30;
            // 
            // BarraProgresso
            // 
            this.BarraProgresso.Dock = DockStyle.Bottom;
            this.BarraProgresso.Location = new System.Drawing.Point(0, 481);
            this.BarraProgresso.Name = "BarraProgresso";
            this.BarraProgresso.Size = new System.Drawing.Size(1320, 29);
            this.BarraProgresso.TabIndex = 30;
            // 
            // LblPeriodoFinal
            // 
            this.LblPeriodoFinal.AutoSize = true;
            this.LblPeriodoFinal.Font = new Font("Tahoma", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.LblPeriodoFinal.ForeColor = Color.Black;
            this.LblPeriodoFinal.Location = new System.Drawing.Point(265, 70);
            this.LblPeriodoFinal.Name = "LblPeriodoFinal";
            this.LblPeriodoFinal.RightToLeft = RightToLeft.Yes;
            this.LblPeriodoFinal.Size = new System.Drawing.Size(14, 13);
            this.LblPeriodoFinal.TabIndex = 28;
            this.LblPeriodoFinal.Text = "à";
            // 
            // guiaAssinatura
            // 
            this.guiaAssinatura.BackColor = Color.White;
            this.guiaAssinatura.Controls.Add(this.groupBox10);
            this.guiaAssinatura.Controls.Add(this.btMontarXML);
            this.guiaAssinatura.Controls.Add(this.groupBox5);
            this.guiaAssinatura.Controls.Add(this.btCriarProtNFe);
            this.guiaAssinatura.Controls.Add(this.btAssinar);
            this.guiaAssinatura.Controls.Add(this.groupBox4);
            this.guiaAssinatura.Location = new System.Drawing.Point(1, 24);
            this.guiaAssinatura.Name = "guiaAssinatura";
            this.guiaAssinatura.Size = new System.Drawing.Size(1320, 510);
            this.guiaAssinatura.TabBackColor = Color.White;
            this.guiaAssinatura.TabBackColorSelected = Color.LightSteelBlue;
            this.guiaAssinatura.TabIndex = 3;
            this.guiaAssinatura.Text = "Utilidades NFe";
            // 
            // groupBox10
            // 
            this.groupBox10.BackColor = Color.White;
            this.groupBox10.Controls.Add(this.label15);
            this.groupBox10.Controls.Add(this.btEfetivarDesacordo);
            this.groupBox10.Controls.Add(this.tbChaveCTe);
            this.groupBox10.ForeColor = Color.MidnightBlue;
            this.groupBox10.Location = new System.Drawing.Point(14, 201);
            this.groupBox10.Name = "groupBox10";
            this.groupBox10.Size = new System.Drawing.Size(432, 66);
            this.groupBox10.TabIndex = 2;
            this.groupBox10.TabStop = false;
            this.groupBox10.Text = "CTe - Serviço em Desacordo ";
            // 
            // label15
            // 
            this.label15.AutoSize = true;
            this.label15.Location = new System.Drawing.Point(9, 30);
            this.label15.Name = "label15";
            this.label15.Size = new System.Drawing.Size(38, 13);
            this.label15.TabIndex = 36;
            this.label15.Text = "Chave";
            // 
            // btEfetivarDesacordo
            // 
            this.btEfetivarDesacordo.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.btEfetivarDesacordo.Location = new System.Drawing.Point(334, 25);
            this.btEfetivarDesacordo.Name = "btEfetivarDesacordo";
            this.btEfetivarDesacordo.Size = new System.Drawing.Size(91, 22);
            this.btEfetivarDesacordo.TabIndex = 35;
            this.btEfetivarDesacordo.Text = "Efetivar";
            this.btEfetivarDesacordo.UseVisualStyleBackColor = true;
            this.btEfetivarDesacordo.Click += new EventHandler(this.btEfetivarDesacordo_Click);
            // 
            // tbChaveCTe
            // 
            this.tbChaveCTe.BorderStyle = BorderStyle.FixedSingle;
            this.tbChaveCTe.Location = new System.Drawing.Point(53, 29);
            this.tbChaveCTe.MaxLength = 200;
            this.tbChaveCTe.Name = "tbChaveCTe";
            this.tbChaveCTe.Size = new System.Drawing.Size(275, 18);
            this.tbChaveCTe.TabIndex = 0;
            this.tbChaveCTe.Tag = null;
            this.tbChaveCTe.TextAlign = HorizontalAlignment.Right;
            // 
            // btMontarXML
            // 
            this.btMontarXML.Location = new System.Drawing.Point(243, 81);
            this.btMontarXML.Name = "btMontarXML";
            this.btMontarXML.Size = new System.Drawing.Size(108, 23);
            this.btMontarXML.TabIndex = 22;
            this.btMontarXML.Text = "Gerar XML";
            this.btMontarXML.UseVisualStyleBackColor = true;
            this.btMontarXML.Click += new EventHandler(this.btMontarXML_Click);
            // 
            // groupBox5
            // 
            this.groupBox5.BackColor = SystemColors.ButtonHighlight;
            this.groupBox5.Controls.Add(this.tbInativaIni);
            this.groupBox5.Controls.Add(this.tbInativaSerie);
            this.groupBox5.Controls.Add(this.tbInativaFin);
            this.groupBox5.Controls.Add(this.btInativar);
            this.groupBox5.Controls.Add(this.label6);
            this.groupBox5.Controls.Add(this.label7);
            this.groupBox5.Controls.Add(this.label9);
            this.groupBox5.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.groupBox5.ForeColor = Color.MidnightBlue;
            this.groupBox5.Location = new System.Drawing.Point(14, 140);
            this.groupBox5.Name = "groupBox5";
            this.groupBox5.Size = new System.Drawing.Size(432, 45);
            this.groupBox5.TabIndex = 21;
            this.groupBox5.TabStop = false;
            this.groupBox5.Text = "Inutilização por faixa de notas";
            // 
            // tbInativaIni
            // 
            this.tbInativaIni.BorderStyle = BorderStyle.FixedSingle;
            this.tbInativaIni.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.tbInativaIni.Location = new System.Drawing.Point(60, 16);
            this.tbInativaIni.MaxLength = 8;
            this.tbInativaIni.Name = "tbInativaIni";
            this.tbInativaIni.Size = new System.Drawing.Size(74, 18);
            this.tbInativaIni.TabIndex = 21;
            this.tbInativaIni.Tag = null;
            this.tbInativaIni.TextAlign = HorizontalAlignment.Right;
            this.tbInativaIni.TextDetached = true;
            // 
            // tbInativaSerie
            // 
            this.tbInativaSerie.BorderStyle = BorderStyle.FixedSingle;
            this.tbInativaSerie.Enabled = false;
            this.tbInativaSerie.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.tbInativaSerie.Location = new System.Drawing.Point(309, 16);
            this.tbInativaSerie.MaxLength = 2;
            this.tbInativaSerie.Name = "tbInativaSerie";
            this.tbInativaSerie.Size = new System.Drawing.Size(19, 18);
            this.tbInativaSerie.TabIndex = 23;
            this.tbInativaSerie.Tag = null;
            this.tbInativaSerie.TextAlign = HorizontalAlignment.Right;
            this.tbInativaSerie.TextDetached = true;
            // 
            // tbInativaFin
            // 
            this.tbInativaFin.BorderStyle = BorderStyle.FixedSingle;
            this.tbInativaFin.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.tbInativaFin.Location = new System.Drawing.Point(192, 16);
            this.tbInativaFin.MaxLength = 8;
            this.tbInativaFin.Name = "tbInativaFin";
            this.tbInativaFin.Size = new System.Drawing.Size(74, 18);
            this.tbInativaFin.TabIndex = 22;
            this.tbInativaFin.Tag = null;
            this.tbInativaFin.TextAlign = HorizontalAlignment.Right;
            this.tbInativaFin.TextDetached = true;
            // 
            // btInativar
            // 
            this.btInativar.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.btInativar.Location = new System.Drawing.Point(334, 14);
            this.btInativar.Name = "btInativar";
            this.btInativar.Size = new System.Drawing.Size(91, 22);
            this.btInativar.TabIndex = 24;
            this.btInativar.Text = "Inutilizar";
            this.btInativar.UseVisualStyleBackColor = true;
            this.btInativar.Click += new EventHandler(this.btInativar_Click);
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.label6.Location = new System.Drawing.Point(272, 18);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(31, 13);
            this.label6.TabIndex = 34;
            this.label6.Text = "Série";
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.label7.Location = new System.Drawing.Point(140, 18);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(46, 13);
            this.label7.TabIndex = 32;
            this.label7.Text = "NF Final";
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.label9.Location = new System.Drawing.Point(3, 18);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(51, 13);
            this.label9.TabIndex = 31;
            this.label9.Text = "NF Inicial";
            // 
            // btCriarProtNFe
            // 
            this.btCriarProtNFe.Location = new System.Drawing.Point(129, 81);
            this.btCriarProtNFe.Name = "btCriarProtNFe";
            this.btCriarProtNFe.Size = new System.Drawing.Size(108, 23);
            this.btCriarProtNFe.TabIndex = 2;
            this.btCriarProtNFe.Text = "Criar protNFe";
            this.btCriarProtNFe.UseVisualStyleBackColor = true;
            this.btCriarProtNFe.Click += new EventHandler(this.btCriarProtNFe_Click);
            // 
            // btAssinar
            // 
            this.btAssinar.Location = new System.Drawing.Point(14, 81);
            this.btAssinar.Name = "btAssinar";
            this.btAssinar.Size = new System.Drawing.Size(108, 23);
            this.btAssinar.TabIndex = 1;
            this.btAssinar.Text = "Assinar XML";
            this.btAssinar.UseVisualStyleBackColor = true;
            this.btAssinar.Click += new EventHandler(this.btAssinar_Click);
            // 
            // groupBox4
            // 
            this.groupBox4.BackColor = Color.White;
            this.groupBox4.Controls.Add(this.txtSerieAssinatura);
            this.groupBox4.Controls.Add(this.txtNFassinatura);
            this.groupBox4.ForeColor = Color.MidnightBlue;
            this.groupBox4.Location = new System.Drawing.Point(14, 9);
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.Size = new System.Drawing.Size(337, 66);
            this.groupBox4.TabIndex = 0;
            this.groupBox4.TabStop = false;
            this.groupBox4.Text = " Nota Fiscal / Série ";
            // 
            // txtSerieAssinatura
            // 
            this.txtSerieAssinatura.BorderStyle = BorderStyle.FixedSingle;
            this.txtSerieAssinatura.Location = new System.Drawing.Point(162, 28);
            this.txtSerieAssinatura.MaxLength = 2;
            this.txtSerieAssinatura.Name = "txtSerieAssinatura";
            this.txtSerieAssinatura.Size = new System.Drawing.Size(44, 18);
            this.txtSerieAssinatura.TabIndex = 1;
            this.txtSerieAssinatura.Tag = null;
            this.txtSerieAssinatura.TextAlign = HorizontalAlignment.Right;
            // 
            // txtNFassinatura
            // 
            this.txtNFassinatura.BorderStyle = BorderStyle.FixedSingle;
            this.txtNFassinatura.Location = new System.Drawing.Point(18, 28);
            this.txtNFassinatura.MaxLength = 8;
            this.txtNFassinatura.Name = "txtNFassinatura";
            this.txtNFassinatura.Size = new System.Drawing.Size(138, 18);
            this.txtNFassinatura.TabIndex = 0;
            this.txtNFassinatura.Tag = null;
            this.txtNFassinatura.TextAlign = HorizontalAlignment.Right;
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
            this.groupBox7.ResumeLayout(false);
            this.groupBox6.ResumeLayout(false);
            this.GrupoServico.ResumeLayout(false);
            this.GrupoServico.PerformLayout();
            ((ISupportInitialize)(this.TxtProtocoloServico)).EndInit();
            ((ISupportInitialize)(this.TxtLoteServico)).EndInit();
            ((ISupportInitialize)(this.TxtNFSInicial)).EndInit();
            ((ISupportInitialize)(this.TxtSerieNFS)).EndInit();
            ((ISupportInitialize)(this.TxtNFSFinal)).EndInit();
            ((ISupportInitialize)(this.ImgBarra)).EndInit();
            this.gbLotesSemValidacao.ResumeLayout(false);
            this.gbLotesSemValidacao.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.gbNFeLote.ResumeLayout(false);
            this.gbNFeLote.PerformLayout();
            ((ISupportInitialize)(this.txtNFinicial)).EndInit();
            ((ISupportInitialize)(this.txtSerieLote)).EndInit();
            ((ISupportInitialize)(this.txtNFfinal)).EndInit();
            this.GuiaXml.ResumeLayout(false);
            this.painelBackupXML.ResumeLayout(false);
            this.painelBackupXML.PerformLayout();
            this.groupBox9.ResumeLayout(false);
            this.groupBox9.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.guiaAssinatura.ResumeLayout(false);
            this.groupBox10.ResumeLayout(false);
            this.groupBox10.PerformLayout();
            ((ISupportInitialize)(this.tbChaveCTe)).EndInit();
            this.groupBox5.ResumeLayout(false);
            this.groupBox5.PerformLayout();
            ((ISupportInitialize)(this.tbInativaIni)).EndInit();
            ((ISupportInitialize)(this.tbInativaSerie)).EndInit();
            ((ISupportInitialize)(this.tbInativaFin)).EndInit();
            this.groupBox4.ResumeLayout(false);
            ((ISupportInitialize)(this.txtSerieAssinatura)).EndInit();
            ((ISupportInitialize)(this.txtNFassinatura)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
