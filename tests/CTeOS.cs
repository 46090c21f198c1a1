// Jobs do emissor de CT-e OS (zenthicte.exe) pelo formulário de verdade: conhecimentos 900–999, série "0".
extern alias cte;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using C1.Win.C1FlexGrid;
using Xunit;

namespace QuavoVex.Testes
{
    /// <summary>
    /// Each test uses its own conhecimento numbers in 900..999. As a result, rows, access keys and
    /// output files do not collide between tests, and Dispose can delete them all by range.
    /// </summary>
    public class CTeOS : IDisposable
    {
        static readonly string Pasta = Environment.GetEnvironmentVariable("BELVEBEX_DADOS") ?? "/tmp/belvebex-testes";
        /// <summary>
        /// Every form opened by Abrir is kept here so that Dispose can close it.
        /// </summary>
        readonly List<Form> forms = new List<Form>();
        readonly List<string> erros = new List<string>();   // linhas que o FormErroNF mostrou

        /// <summary>
        /// Forms are closed through Rodar so that any box they raise while closing is answered. The
        /// deletes cover both the conhecimentos and their títulos in the range.
        /// </summary>
        public void Dispose()
        {
            foreach (var f in forms) Tela.Rodar(() => f.Close());
            Banco.Executar("delete from coml_cteos where conhecimento between 900 and 999",
                           "delete from coml_cteos_titulo where conhecimento between 900 and 999");
        }

        // ------------------------------------------------------------------ apoio

        /// <summary>Conhecimentos a enviar (tomador 100, Porto Alegre → Florianópolis, R$ 100,00, um título).</summary>
        static void Conhecimentos(params int[] ns)
        {
            // The cadastro inserts use "on conflict do nothing", so calling this once per set of
            // conhecimentos is harmless.
            Dados.Cadastros();
            // Each conhecimento gets series "0", its own number as titulo_padrao, and one título
            // due in 30 days.
            foreach (int n in ns)
                Banco.Executar("insert into coml_cteos (empresa, filial, conhecimento, serie, tomador, cfop, natureza_operacao, cidade_carrega, cidade_descarrega, uf_descarrega, valor_prestacao, valor_receber, titulo_padrao) " +
                               $"values (1, 1, {n}, '0', 100, 5357, 'TRANSPORTE DE PESSOAS', 1, 4, 'SC', 100, 100, '{n}')",
                               $"insert into coml_cteos_titulo values (1, 1, {n}, '0', 1, current_date + 30, 100.00)");
        }

        cte::QuavoVex.FormEnvioNF Abrir()
        {
            var form = Tela.Em(() => new cte::QuavoVex.FormEnvioNF());
            forms.Add(form);
            Tela.Rodar(() => form.Show());
            return form;
        }

        /// <summary>Responde Sim às perguntas, guarda o que o FormErroNF mostra e preenche os diálogos com <paramref name="campos"/>.</summary>
        Func<Form, string, DialogResult> Responder(params string[] campos) => (f, texto) =>
        {
            // The error grid rows are joined with " | ", which gives lines such as "910 | 0 |
            // ...". Tests match on these prefixes. After collecting the rows, the dialog still
            // goes through the handling below.
            if (f is FormErroNF e)
                erros.AddRange(e.gradeResumo.Rows.Cast<DataGridViewRow>().Select(r => string.Join(" | ", r.Cells.Cast<DataGridViewCell>().Select(c => c.Value))));
            // Grid pickers are confirmed with their OK button, and the result the button sets is
            // returned.
            if (f is Belvebex.FormGrade g) { g.btOk.PerformClick(); return g.DialogResult; }
            // Only text boxes placed directly on the dialog are counted, in control collection
            // order. The values in campos fill them in that same order.
            var caixas = f.Controls.OfType<TextBox>().ToList();
            // Questions and plain boxes are answered Yes.
            if (campos.Length == 0 || caixas.Count == 0) return DialogResult.Yes;
            // Fills as many boxes as there are both values and boxes. Any extra on either side is
            // ignored.
            for (int i = 0; i < campos.Length && i < caixas.Count; i++) caixas[i].Text = campos[i];
            // The accept button runs the dialog's own confirmation. Whatever DialogResult that
            // click sets is passed back to Rodar.
            f.AcceptButton.PerformClick();
            return f.DialogResult;
        };

        /// <summary>
        /// The same campos are used for every dialog with text boxes that opens during this click.
        /// </summary>
        List<string> Clicar(Form form, string botao, params string[] campos) => Tela.Rodar(() => Tela.Clicar(form, botao), Responder(campos));

        /// <summary>Envia os conhecimentos pelo "Gerar NFe Lote" (o SEFAZ substituto os autoriza) e devolve o formulário.</summary>
        cte::QuavoVex.FormEnvioNF Autorizados(params int[] ns)
        {
            // Asserting authorization here means every test built on this helper starts from
            // conhecimentos already marked "S".
            Conhecimentos(ns);
            var form = Abrir();
            Clicar(form, "btGerarNFeLote");
            foreach (int n in ns) Assert.Equal("S", Valor(n, "cte_autorizada"));
            return form;
        }

        /// <summary>"Consultar NFs Aut." do intervalo; devolve a grade (8 colunas).</summary>
        C1FlexGrid Resumo(Form form, int inicial, int final)
        {
            // The interval dialog receives the first and last number, in that order.
            Clicar(form, "btBuscarNFautorizadas", inicial.ToString(), final.ToString());
            return Tela.Em(() => Tela.Campo<C1FlexGrid>(form, "_gridResumo"));
        }

        static void Marcar(C1FlexGrid grade, int linha, int coluna) => Tela.Em(() => grade.SetCellCheck(linha, coluna, CheckEnum.Checked));

        /// <summary>
        /// The column text is interpolated into the SQL, so it can also be an expression such as
        /// encode(...).
        /// </summary>
        static string Valor(int n, string coluna) => Banco.Valor($"select {coluna} from coml_cteos where conhecimento = {n}");

        /// <summary>
        /// Tests append file names directly to this value, with no separator.
        /// </summary>
        static string PastaNFe(Form form) => Tela.Em(() => Tela.Campo<string>(form, "_pastaNFE"));

        /// <summary>Texto (pedido e resposta) do último pedido ao serviço do substituto.</summary>
        static string Recebido(string servico)
        {
            // Request files are named after the service with "/" replaced by "_". The last one by
            // name order is taken, and its ".resp" twin is appended. If there is no request, the
            // result is "".
            var pedido = Directory.GetFiles(Path.Combine(Pasta, "servidores", "recebidos"), "*" + servico.Replace('/', '_') + ".req").OrderBy(a => a).LastOrDefault();
            return pedido == null ? "" : File.ReadAllText(pedido) + File.ReadAllText(Path.ChangeExtension(pedido, ".resp"));
        }

        /// <summary>
        /// Counts every request recorded for the service. Tests compare counts before and after a
        /// click to show that no new request was sent.
        /// </summary>
        static int Pedidos(string servico) => Directory.GetFiles(Path.Combine(Pasta, "servidores", "recebidos"), "*" + servico.Replace('/', '_') + ".req").Length;

        static string Rwrun60() => File.ReadAllText(Path.Combine(Pasta, "spool", "rwrun60.log"));

        // ------------------------------------------------------------------ jobs

        [Fact]
        public void Gerar_lote_autoriza_cada_conhecimento_e_grava_chave_protocolo_xml_e_imagens()
        {
            Conhecimentos(900, 901);
            var form = Abrir();
            // A new form, not yet used, is on screen, so the batch covers exactly the pending
            // conhecimentos 900 and 901.
            var caixas = Clicar(form, "btGerarNFeLote");

            // Only the per-conhecimento boxes are kept, and they must appear in sending order.
            Assert.Equal(new[] { "cte: 900 validado com sucesso!", "cte: 901 validado com sucesso!" }, caixas.Where(c => c.StartsWith("cte:")));
            foreach (int n in new[] { 900, 901 })
            {
                string chave = Valor(n, "chave_cte");
                // The fixed part ends with the zero-padded number. For 901, n % 100 gives "01", so
                // the key carries "...000000901", then "1", then nine free digits.
                Assert.Matches("^43[0-9]{4}11222333000181670000000009" + (n % 100).ToString("00") + "1[0-9]{9}$", chave);
                // The QR code content must end with this conhecimento's key.
                Assert.EndsWith("chCTe=" + chave + "&tpAmb=2", Valor(n, "qrcode"));
                // Single finds the one request whose CTe Id carries this key. A second request for
                // the same key would fail here.
                string pedido = Directory.GetFiles(Path.Combine(Pasta, "servidores", "recebidos"), "*cte_os.req").Single(a => File.ReadAllText(a).Contains("Id=\"CTe" + chave));
                Assert.Contains("<Signature", File.ReadAllText(pedido));
                string nProt = Regex.Match(File.ReadAllText(Path.ChangeExtension(pedido, ".resp")), "<nProt>([0-9]+)</nProt>").Groups[1].Value;
                Assert.Equal(nProt, Valor(n, "protocolo"));
                Assert.Equal(nProt, Valor(n, "numero_protocolo"));
                Assert.NotEqual("", Valor(n, "data_protocolo"));
                Assert.StartsWith("<cteOSProc", Valor(n, "xml_proccte"));
                Assert.Contains("<nProt>" + nProt + "</nProt>", Valor(n, "xml_proccte"));
                // The column text is an expression that hex-encodes the first two bytes. The
                // stored column must therefore start with exactly this byte pair.
                Assert.Equal("ffd8", Valor(n, "encode(substring(codigo_barras_cte from 1 for 2), 'hex')"));
                Assert.Equal("ffd8", Valor(n, "encode(substring(qrcode_img from 1 for 2), 'hex')"));
            }
            Assert.Contains("Id=\"CTe" + Valor(901, "chave_cte"), File.ReadAllText("C:\\belvebex\\cte.xml"));   // o último enviado, onde o código o grava
            // After sending, the job reports that nothing is left to send.
            Assert.Contains("Não existem Conhecimentos a serem enviados para a Receita Federal.", caixas);
            // a grade do lote tem a chave do CT-e e as colunas de marcação da impressão (3 e 6)
            var grade = Tela.Em(() => Tela.Campo<C1FlexGrid>(form, "_gridResumo"));
            // Row 1 is 900 and row 2 is 901. Column 2 holds the key.
            Assert.Equal(Valor(901, "chave_cte"), Tela.Em(() => grade.GetData(2, 2)));
            Assert.Equal(CheckEnum.Unchecked, Tela.Em(() => grade.GetCellCheck(2, 6)));
        }

        [Fact]
        public void Novo_lote_busca_o_intervalo_de_conhecimentos_pendentes()
        {
            // The form is opened before the inserts, so "Novo Lote" has to query the pending range
            // when clicked.
            var form = Abrir();
            Conhecimentos(902, 903);
            Clicar(form, "btNovoLote");
            Assert.Equal("902", Tela.Em(() => Tela.Campo<TextBox>(form, "txtNFinicial").Text));
            Assert.Equal("903", Tela.Em(() => Tela.Campo<TextBox>(form, "txtNFfinal").Text));
            // Print stays disabled after a new batch is prepared.
            Assert.False(Tela.Em(() => Tela.Campo<Button>(form, "btImprimir").Enabled));
        }

        [Fact]
        public void Digitar_o_conhecimento_final_aceita_so_algarismos()
        {
            var form = Abrir();
            var campo = Tela.Em(() => Tela.Campo<TextBox>(form, "txtNFfinal"));
            // Calling the protected OnKeyPress raises the box's KeyPress handlers without a real
            // keystroke. A handler that rejects the key sets Handled.
            var aviso = typeof(Control).GetMethod("OnKeyPress", BindingFlags.Instance | BindingFlags.NonPublic);
            bool Recusa(char c) { var e = new KeyPressEventArgs(c); Tela.Em(() => aviso.Invoke(campo, new object[] { e })); return e.Handled; }
            Assert.True(Recusa('a'));
            Assert.False(Recusa('7'));
            // Backspace must stay allowed so the user can delete.
            Assert.False(Recusa('\b'));
        }

        [Fact]
        public void Enter_passa_ao_proximo_controle()
        {
            Conhecimentos(918);   // com um conhecimento a enviar, "Gerar NFe Lote" fica habilitado
            var form = Abrir();
            Tela.Em(() =>
            {
                // Focus is set and read inside a single Tela.Em call, so the check runs on the UI
                // thread right after the key is handled.
                form.ActiveControl = Tela.Campo<TextBox>(form, "txtNFfinal");
                EmissaoNFe.Mensagem(form.ActiveControl, 0x100, (int)Keys.Return, 1);   // WM_KEYDOWN
                // Enter moves focus to the next control, which here is the enabled "Gerar NFe
                // Lote" button.
                Assert.Same(Tela.Campo<Button>(form, "btGerarNFeLote"), form.ActiveControl);
            });
        }

        [Fact]
        public void Consultar_busca_no_SEFAZ_o_conhecimento_enviado_sem_resposta_e_o_autoriza()
        {
            var form = Autorizados(905);
            // The original protocol number is kept to compare with what the query brings back.
            string nProt = Valor(905, "protocolo");
            // a resposta do envio se perdeu: o conhecimento ficou com recibo e XML assinado, sem autorização
            Banco.Executar("update coml_cteos set cte_autorizada = 'N', recibo = '1', protocolo = null, numero_protocolo = null, data_protocolo = null, " +
                           "xml_assinado = substring(xml_proccte from '<CTeOS.*</CTeOS>'), xml_proccte = null, codigo_barras_cte = null where conhecimento = 905");

            var caixas = Clicar(form, "btConsultaLote");

            Assert.Contains("cte: 905 validado com sucesso!", caixas);
            Assert.Contains("<chCTe>" + Valor(905, "chave_cte") + "</chCTe>", Recebido("cte/consulta"));
            Assert.Equal("S", Valor(905, "cte_autorizada"));
            // Only the start is checked, because the stored protocol has more text after the
            // number and a space. numero_protocolo must hold the number alone.
            Assert.StartsWith(nProt + " ", Valor(905, "protocolo"));
            Assert.Equal(nProt, Valor(905, "numero_protocolo"));
            Assert.StartsWith("<cteOSProc", Valor(905, "xml_proccte"));
            Assert.Equal("ffd8", Valor(905, "encode(substring(codigo_barras_cte from 1 for 2), 'hex')"));
        }

        [Fact]
        public void Conhecimento_rejeitado_vai_ao_FormErroNF_e_fica_com_recibo_lote_e_xml_assinado()
        {
            var form = Autorizados(910);
            // 910 reenviado como se não tivesse sido autorizado, no intervalo 909–910: o 909 é autorizado, o 910 recusado por duplicidade
            Conhecimentos(909);
            Banco.Executar("update coml_cteos set cte_autorizada = null where conhecimento = 910");
            Clicar(form, "btNovoLote");
            // The group box title reads "Lote <number>". The number alone must be stored on the
            // rejected conhecimento.
            string lote = Tela.Em(() => Tela.Campo<GroupBox>(form, "gbNFeLote").Text).Trim().Replace("Lote ", "");

            var caixas = Clicar(form, "btGerarNFeLote");

            Assert.Contains("Erro ao validar Conhecimento.", caixas);
            Assert.Contains(erros, e => e.StartsWith("910 | 0 |") && e.Contains("Rejeição: Duplicidade de CT-e"));
            Assert.Equal("N", Valor(910, "cte_autorizada"));
            Assert.Equal("S", Valor(909, "cte_autorizada"));
            Assert.Equal(lote, Valor(910, "lote_numero"));
            Assert.NotEqual("", Valor(910, "data_recibo"));
            Assert.Equal("", Valor(910, "recibo"));   // o CT-e OS é síncrono: a rejeição não traz protocolo
            Assert.Contains("<Signature", Valor(910, "xml_assinado"));
            Assert.Contains("cStat>204<", Recebido("cte/os"));
        }

        [Fact]
        public void Consultar_NFs_autorizadas_lista_os_conhecimentos_com_protocolo()
        {
            var form = Autorizados(912, 913);
            // Marking 913 as printed shows up in the status text in row 2, column 4.
            Banco.Executar("update coml_cteos set impressa = 'S' where conhecimento = 913");
            var grade = Resumo(form, 912, 913);

            Assert.Equal(8, Tela.Em(() => grade.Cols.Count));
            // Two rows of data plus the header row.
            Assert.Equal(3, Tela.Em(() => grade.Rows.Count));
            // Row 1 is 912. Columns 0 and 7 hold the number, column 2 the key, and column 5 "N".
            Assert.Equal(new object[] { "912", Valor(912, "chave_cte"), "N", "912" }, Tela.Em(() => new[] { grade.GetData(1, 0), grade.GetData(1, 2), grade.GetData(1, 5), grade.GetData(1, 7) }));
            Assert.Equal("Lote Nº: 0.   Autorizado.   Impressa: Sim.", Tela.Em(() => grade.GetData(2, 4)));
            // The DACTE checkbox starts unchecked even for a conhecimento that was already
            // printed.
            Assert.Equal(CheckEnum.Unchecked, Tela.Em(() => grade.GetCellCheck(2, 3)));
        }

        [Fact]
        public void Clicar_no_titulo_da_coluna_Dacte_marca_e_desmarca_todas_as_linhas()
        {
            var form = Autorizados(914, 915);
            var grade = Resumo(form, 914, 915);
            // Calling the protected handlers simulates a header click without moving the real
            // mouse.
            var mouse = typeof(Control).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic);
            var clique = typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic);
            void ClicarTitulo() => Tela.Em(() =>
            {
                // x = 80 + 100 + 300 + 10 = 490 and y = 5, a point in the header row taken to fall
                // inside column 3.
                mouse.Invoke(grade, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 80 + 100 + 300 + 10, 5, 0) });   // coluna 3
                clique.Invoke(grade, new object[] { EventArgs.Empty });
            });
            // The first header click checks every row, and the second unchecks them all.
            ClicarTitulo();
            Assert.Equal(new[] { CheckEnum.Checked, CheckEnum.Checked }, Tela.Em(() => new[] { grade.GetCellCheck(1, 3), grade.GetCellCheck(2, 3) }));
            ClicarTitulo();
            Assert.Equal(new[] { CheckEnum.Unchecked, CheckEnum.Unchecked }, Tela.Em(() => new[] { grade.GetCellCheck(1, 3), grade.GetCellCheck(2, 3) }));
        }

        [Fact]
        public void Imprimir_imprime_e_marca_so_os_dactes_marcados_e_gera_o_boleto_marcado()
        {
            var form = Autorizados(916, 917);
            var grade = Resumo(form, 916, 917);
            Marcar(grade, 2, 3);   // Dacte do 917
            Marcar(grade, 1, 6);   // boleto do 916

            var caixas = Clicar(form, "btImprimir");

            // Only marked DACTEs are printed and flagged, so 916 stays empty.
            Assert.Equal("", Valor(916, "impressa"));
            Assert.Equal("S", Valor(917, "impressa"));
            string log = Rwrun60();
            Assert.DoesNotContain("p_nota_fiscal = 916", log);
            // The trailing " |" stops a line for another number that starts with 917 from
            // matching.
            var linhas = log.Split('\n').Where(l => l.Contains("rel_danfe_cteos.rep") && l.Contains("p_nota_fiscal = 917 |")).ToList();
            // 917 shows up on exactly two rwrun60 lines, and at least one of them has origin 3004
            // and no DESTYPE.
            Assert.Equal(2, linhas.Count);
            Assert.Contains(linhas, l => l.Contains("P_ORIGEM = 3004") && !l.Contains("DESTYPE"));
            string pasta = PastaNFe(form);
            // The DACTE PDF is named after the number and series "0".
            Assert.True(File.Exists(pasta + "917_0.pdf"));
            Assert.Contains("rel_danfe_cteos.rep", File.ReadAllText(pasta + "917_0.pdf"));
            // boleto do título do conhecimento 916, pago pelo tomador; o mono não abre o PDF (sem visualizador)
            string boleto = File.ReadAllText(pasta + "916_0_BoletoNF .pdf");
            Assert.Contains("CLIENTE TESTE S.A.", boleto);
            Assert.Contains("(916/1)", boleto);
            // Generating a boleto first asks for an account, and that box must appear.
            Assert.Contains("Selecione a conta", caixas);
        }

        [Fact]
        public void Gerar_PDF_gera_um_PDF_do_dacte_por_conhecimento_marcado()
        {
            var form = Autorizados(920, 921);
            var grade = Resumo(form, 920, 921);
            // Only row 1 (920) is marked, so no PDF may appear for 921.
            Marcar(grade, 1, 3);

            var caixas = Clicar(form, "btGerarPDFlote");

            Assert.Contains(caixas, c => c.StartsWith("Os Arquivos PDF estão sendo gerados"));
            string pdf = File.ReadAllText(PastaNFe(form) + "920_0.pdf");
            Assert.Contains("rel_danfe_cteos.rep", pdf);
            Assert.Contains("P_ORIGEM = 3000", pdf);
            Assert.False(File.Exists(PastaNFe(form) + "921_0.pdf"));
        }

        [Fact]
        public void Gerar_XML_Danfe_grava_o_xml_autorizado_dos_conhecimentos_marcados()
        {
            var form = Autorizados(922);
            Marcar(Resumo(form, 922, 922), 1, 3);

            var caixas = Clicar(form, "btXMLDanfe");

            Assert.Contains(caixas, c => c.StartsWith("Arquivo XML gerado na pasta"));
            // The file must hold exactly the authorized XML stored in the database.
            Assert.Equal(Valor(922, "xml_proccte"), File.ReadAllText(PastaNFe(form) + "922_0.xml"));
        }

        [Fact]
        public void Enviar_email_manda_xml_pdf_e_zip_ao_tomador_e_mostra_o_resumo()
        {
            var form = Autorizados(925);
            var grade = Resumo(form, 925, 925);
            Marcar(grade, 1, 3);
            // This produces 925_0.pdf, which the e-mail is expected to carry.
            Clicar(form, "btGerarPDFlote");

            Clicar(form, "btEnviarEmail");

            var gridEmail = Tela.Em(() => Tela.Campo<C1FlexGrid>(form, "gridEmail"));
            Assert.Equal("E-mail enviado com Sucesso!", Tela.Em(() => gridEmail.GetData(1, 2)));
            Assert.True(Tela.Em(() => Tela.Campo<Panel>(form, "panelResumoEmail").Visible));
            Assert.NotEqual("", Valor(925, "envio_email"));
            // The e-mails folder builds up across tests, so the message is found by its zip
            // attachment name.
            string eml = Directory.GetFiles(Path.Combine(Pasta, "servidores", "emails"), "*.eml").Select(File.ReadAllText).Single(t => t.Contains("925_0.zip"));
            // The address comes from email_nfe in coml_cliente, not from the e-mail field of the
            // cadastro.
            Assert.Contains("nfe@cliente.example", eml);
            Assert.Contains("925_0.xml", eml);
            Assert.Contains("925_0.pdf", eml);

            // barra do resumo: salvar a grade e fechar o painel
            string planilha = Path.Combine(Pasta, "ResumoEmail-925.xls");
            var dialogo = Tela.Em(() => Tela.Campo<SaveFileDialog>(form, "DialogoBox"));
            var caixas = Tela.Rodar(() => Tela.Campo<ToolStripButton>(form, "btSalvarResumoEmail").PerformClick(),
                                    (f, t) => Tela.Salvar(dialogo, f, planilha));
            Assert.Contains("Conteúdo da Grade de Resumo Salvo com Sucesso!", caixas);
            Assert.Contains("E-mail enviado com Sucesso!", File.ReadAllText(planilha));
            Tela.Rodar(() => Tela.Campo<ToolStripButton>(form, "btFecharResumoEmail").PerformClick());
            Assert.False(Tela.Em(() => Tela.Campo<Panel>(form, "panelResumoEmail").Visible));
            // Closing the summary panel enables the batch menu again.
            Assert.True(Tela.Em(() => Tela.Campo<Panel>(form, "painelMenuNFeLote").Enabled));
        }

        [Fact]
        public void Certificado_mostra_os_dados_do_certificado_da_empresa()
        {
            var form = Abrir();
            var caixas = Tela.Rodar(() => Tela.Campo<C1.Win.C1Ribbon.RibbonButton>(form, "btCertificadoDigital").PerformClick());
            // The certificate details come as the single box opened.
            string dados = caixas.Single();
            Assert.Contains("Titular: EMPRESA TESTE LTDA", dados);
            Assert.Contains("CPF/CNPJ: 11222333000181", dados);
            // With no filter, Banco.Valor reads the first row returned. The click must have stored
            // "titular:CNPJ" there.
            Assert.Equal("EMPRESA TESTE LTDA:11222333000181", Banco.Valor("select nfe_certificado from sist_empresa"));
        }

        [Fact]
        public void Cancelar_registra_o_evento_no_SEFAZ_e_grava_o_cancelamento_e_um_segundo_e_recusado()
        {
            var form = Autorizados(930);
            const string motivo = "Erro na digitação do valor da prestação";

            // The four values fill the cancel dialog's text boxes in control order. The motivo
            // lands in the last one.
            var caixas = Clicar(form, "btCancelarNFe", "930", "", "0", motivo);

            Assert.Contains("Concluido o cancelamento do Conhecimento 930", caixas);
            string evento = Recebido("cte/evento");
            Assert.Contains("<tpEvento>110111</tpEvento>", evento);
            Assert.Contains("<nProt>" + Valor(930, "numero_protocolo") + "</nProt>", evento);
            // The event text holds the request and then the response. The last nProt is the one
            // the response returned, and it must be stored as the cancellation protocol.
            string nProt = Regex.Matches(evento, "<nProt>([0-9]+)</nProt>").Cast<Match>().Last().Groups[1].Value;
            Assert.Equal("1", Valor(930, "situacao"));
            Assert.Equal(nProt, Valor(930, "protocolo_cancelamento"));
            Assert.Equal(motivo, Valor(930, "justificativa_cancelamento"));
            Assert.NotEqual("", Valor(930, "data_cancelamento"));
            Assert.NotEqual("", Valor(930, "data_protocolo_canc"));
            Assert.StartsWith("<procEventoCTe", Valor(930, "xml_canccte"));

            // The second cancel is refused locally. The request count must stay the same, which
            // proves nothing was sent.
            int eventos = Pedidos("cte/evento");
            caixas = Clicar(form, "btCancelarNFe", "930", "", "0", motivo);
            Assert.Contains("Conhecimento já encerrado ou cancelado no sistema: 930", caixas);
            Assert.Equal(eventos, Pedidos("cte/evento"));
        }

        [Fact]
        public void Cancelamento_recusado_pelo_SEFAZ_anota_o_erro_e_mostra_o_FormErroNF()
        {
            var form = Autorizados(932);
            Banco.Executar("update coml_cteos set numero_protocolo = '143000000000999' where conhecimento = 932");
            string arquivo = "C:\\Belvebex\\erroCTe.txt";   // relativo à pasta corrente, como o código o grava
            // Deleted first, so the checks below only see text written by this run.
            File.Delete(arquivo);

            var caixas = Clicar(form, "btCancelarNFe", "932", "", "0", "Cancelamento por erro de digitação");

            Assert.Contains(caixas, c => c.StartsWith("Não foi possível cancelar o Lote de Conhecimentos."));
            Assert.Contains(erros, e => e.StartsWith("932 | 0 | 222 - Rejeição: Protocolo de Autorização de Uso difere"));
            Assert.Contains("222 - Rejeição", File.ReadAllText(arquivo));
            // A rejected cancellation leaves the conhecimento active.
            Assert.Equal("0", Valor(932, "situacao"));
        }

        [Fact]
        public void Gerar_XML_de_cancelamento_grava_o_xml_do_evento_do_conhecimento_cancelado()
        {
            Conhecimentos(935);
            // Sets up the cancelled state directly, so the job only has to write out the stored
            // event XML.
            Banco.Executar("update coml_cteos set cte_autorizada = 'S', situacao = 1, xml_canccte = '<procEventoCTe>935</procEventoCTe>' where conhecimento = 935");
            var form = Abrir();

            var caixas = Clicar(form, "btGerarXMLCancelamento", "935", "0");

            Assert.Contains(caixas, c => c.StartsWith("Arquivo XML de Cancelamento gerado com Sucesso"));
            // The file goes to the "XML de Cancelamento" subfolder as "Canc_<number>_<series>.xml"
            // and holds exactly the stored XML.
            Assert.Equal("<procEventoCTe>935</procEventoCTe>", File.ReadAllText(PastaNFe(form) + "XML de Cancelamento\\Canc_935_0.xml"));
        }

        [Fact]
        public void Encerrar_registra_o_evento_no_SEFAZ_e_grava_o_encerramento_e_um_segundo_e_recusado()
        {
            var form = Autorizados(940);

            // Same dialog as cancelling. The empty last value leaves its last box blank.
            var caixas = Clicar(form, "btEncerrarcte", "940", "", "0", "");

            Assert.Contains("Concluido o encerramento do Conhecimento 940", caixas);
            string evento = Recebido("cte/evento");
            Assert.Contains("<tpEvento>110112</tpEvento>", evento);
            Assert.Contains("<nProt>" + Valor(940, "numero_protocolo") + "</nProt>", evento);
            Assert.Contains("<cUF>42</cUF><cMun>4205407</cMun>", evento);   // descarrega em Florianópolis/SC
            // Closing sets situacao to 2, while cancelling sets it to 1.
            Assert.Equal("2", Valor(940, "situacao"));
            // The last nProt in the event text is the one from the response.
            Assert.Equal(Regex.Matches(evento, "<nProt>([0-9]+)</nProt>").Cast<Match>().Last().Groups[1].Value, Valor(940, "protocolo_encerramento"));
            Assert.NotEqual("", Valor(940, "data_encerramento"));
            Assert.NotEqual("", Valor(940, "data_protocolo_encerra"));
            Assert.StartsWith("<procEventoCTe", Valor(940, "xml_encerramento"));

            int eventos = Pedidos("cte/evento");
            // The conhecimento is already closed, so the repeat is refused before any request is
            // sent.
            caixas = Clicar(form, "btEncerrarcte", "940", "", "0", "");
            Assert.Contains("Conhecimento já encerrado ou cancelado no sistema: 940", caixas);
            Assert.Equal(eventos, Pedidos("cte/evento"));
        }

        [Fact]
        public void Encerramento_recusado_pelo_SEFAZ_mostra_o_FormErroNF_e_nao_encerra()
        {
            var form = Autorizados(942);
            Banco.Executar("update coml_cteos set numero_protocolo = '143000000000999' where conhecimento = 942");

            var caixas = Clicar(form, "btEncerrarcte", "942", "", "0", "");

            Assert.Contains(caixas, c => c.StartsWith("Não foi possível encerrar o Lote de Conhecimentos."));
            Assert.Contains(erros, e => e.StartsWith("942 | 0 |"));
            Assert.Contains("cStat>222<", Recebido("cte/evento"));
            // A rejected closing leaves situacao at 0.
            Assert.Equal("0", Valor(942, "situacao"));
        }

        [Fact]
        public void Bibliotecas_e_Conexao_mostram_seus_avisos()
        {
            var form = Abrir();
            var caixas = Tela.Rodar(() => Tela.Campo<C1.Win.C1Ribbon.RibbonButton>(form, "btVersaoBib").PerformClick());
            // The library credits open as a single box.
            Assert.Contains("http://www.famfamfam.com/lab/icons/silk/", caixas.Single());
            // Conexão pergunta o status ao SEFAZ substituto e mostra o retConsStatServ indentado
            caixas = Tela.Rodar(() => Tela.Campo<C1.Win.C1Ribbon.RibbonButton>(form, "btVerificarCon").PerformClick());
            Assert.StartsWith("Status do Serviço de Recepção de NF-e:\n107 - Serviço em Operação", caixas.Single());
            // The regex allows an optional XML declaration and either line ending before the
            // indented tpAmb.
            Assert.Matches("XML de resposta do Web Service:\n\n(<\\?xml[^>]*>\\s*)?<retConsStatServ [^>]*>\r?\n  <tpAmb>2</tpAmb>", caixas[0]);
            Assert.Contains("<xServ>STATUS</xServ>", Recebido("nfe/status"));
        }

        [Fact]
        public void Imprimir_avisa_uma_vez_por_boleto_marcado_e_nao_nas_linhas_seguintes()
        {
            var form = Autorizados(944, 945, 946);
            var grade = Resumo(form, 944, 946);
            // Only row 1 has a boleto mark, and the notice must not repeat for the unmarked rows
            // after it.
            Marcar(grade, 1, 6);   // só o boleto do 944; as linhas do 945 e do 946 ficam sem marca

            var caixas = Clicar(form, "btImprimir");

            // Exactly one PDF notice may open, for the one marked boleto.
            Assert.Single(caixas, c => c.StartsWith("Os Arquivos PDF estão sendo gerados"));
            Assert.True(File.Exists(PastaNFe(form) + "944_0_BoletoNF .pdf"));
        }

        [Fact]
        public void Gerar_lote_fecha_as_conexoes_que_abre_para_cada_conhecimento()
        {
            // The first batch has already opened the pool, so the baseline counts its connections.
            var form = Autorizados(947);   // o pool de conexões já aberto pelo primeiro lote
            // Banco opens a fresh connection for each query, so every count includes the query's
            // own connection.
            int Conexoes() => int.Parse(Banco.Valor("select count(*) from pg_stat_activity where datname = current_database()"));
            int antes = Conexoes();
            Conhecimentos(948, 949, 950);
            Clicar(form, "btNovoLote");

            Clicar(form, "btGerarNFeLote");

            foreach (int n in new[] { 948, 949, 950 }) Assert.Equal("S", Valor(n, "cte_autorizada"));
            // Three conhecimentos may add at most two connections. A connection left open for each
            // conhecimento would push the difference to three or more.
            Assert.InRange(Conexoes() - antes, int.MinValue, 2);
        }
    }
}
