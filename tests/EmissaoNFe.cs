// Emissão de NF-e: lote, recibo, consulta por chave, certificado e as utilidades, pelo formulário de
// verdade, o NFe_Util_2G substituto e o SEFAZ substituto. Notas 400 a 499.
extern alias nfe;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using C1.Win.C1FlexGrid;
using Newtonsoft.Json.Linq;
using Xunit;

namespace QuavoVex.Testes
{
    public class EmissaoNFe
    {
        /// <summary>
        /// Certificate name the signing assertions look for as "CN=" + Nome in the signer's
        /// subject. The certificate tests put sist_empresa.nfe_certificado back to this value in
        /// their finally blocks, so the later signing tests keep finding it.
        /// </summary>
        const string Nome = "EMPRESA TESTE LTDA:11222333000181";
        /// <summary>
        /// Rows copied out of every FormErroNF grid shown during a click, one string per row. xUnit
        /// builds a new instance for each test, so Assert.Single(erros) sees only the rows of the
        /// running test.
        /// </summary>
        readonly List<string> erros = new List<string>();

        // Confirma o ambiente de testes, não repete a busca de um lote em processamento e guarda as linhas do FormErroNF.
        DialogResult Responder(Form f, string texto)
        {
            // Each grid row becomes its cell values joined by " | ". Tests split on that
            // separator: index 2 is the message text and index 4 is the saved XML path.
            if (f is global::QuavoVex.FormErroNF fe)
                foreach (DataGridViewRow r in fe.gradeResumo.Rows)
                    erros.Add(string.Join(" | ", r.Cells.Cast<DataGridViewCell>().Select(c => c.Value)));
            // Answering Yes to the test-environment question lets the form go on instead of
            // stopping at it.
            if (texto.StartsWith("O NFe Belvebex encontra-se em ambiente de TESTES")) return DialogResult.Yes;
            // Answering No to the question about searching again leaves the lot in processing. The
            // lot-consult test depends on that. Every other dialog gets OK.
            return texto.StartsWith("Lote enviado com sucesso, porém não processado") ? DialogResult.No : DialogResult.OK;
        }

        /// <summary>
        /// The form is built inside Tela.Em and shown inside Tela.Rodar, the same wrappers used for
        /// every later touch of its controls. Texts produced while showing, such as the
        /// certificate-expiry warning, are added to caixas only when a list is passed.
        /// </summary>
        static nfe::QuavoVex.FormEnvioNF Abrir(List<string> caixas = null)
        {
            var form = Tela.Em(() => new nfe::QuavoVex.FormEnvioNF());
            var textos = Tela.Rodar(() => form.Show());
            caixas?.AddRange(textos);
            return form;
        }

        /// <summary>
        /// Clicks a named button and returns the texts gathered while it runs. Responder answers
        /// every dialog raised by the click.
        /// </summary>
        List<string> Clicar(Form form, string botao) => Tela.Rodar(() => Tela.Clicar(form, botao), Responder);

        /// <summary>
        /// Removes the notas a test created, by nota_fiscal. The statements run in this order:
        /// titles, then items, then the nota rows themselves.
        /// </summary>
        static void Limpar(params int[] notas)
        {
            string lista = string.Join(",", notas);
            // The numbers are joined with commas straight into the IN list. For example,
            // Limpar(400, 401) gives "in (400,401)".
            Banco.Executar($"delete from coml_titulo where nota_fiscal in ({lista})", $"delete from coml_nota_item where nota_fiscal in ({lista})",
                           $"delete from coml_nota where nota_fiscal in ({lista})");
        }

        /// <summary>
        /// Reads one column of a single nota. The column text is spliced in as written, so
        /// expressions like encode(..., 'base64') work too.
        /// </summary>
        static string Nota(int nota, string coluna) => Banco.Valor($"select {coluna} from coml_nota where nota_fiscal = {nota}");

        // SEFAZ substituto: estado, tempo de processamento dos lotes e o que recebeu.
        static string Servidor => ConfigurationManager.AppSettings["SefazUrl"].Replace("sefaz/", "");
        /// <summary>
        /// The SEFAZ state is a JSON object whose "NFe" member is keyed by access key. Each entry
        /// holds Situacao, NProt, NRec and DigVal, as read by the tests below.
        /// </summary>
        static JObject Estado() => JObject.Parse(new WebClient { Encoding = Encoding.UTF8 }.DownloadString(Servidor + "controle/estado"));
        /// <summary>
        /// Sets the processing delay for lots. 600 seconds keeps a lot in processing, and 0
        /// restores immediate answers; tests that raise it reset it in finally.
        /// </summary>
        static void Atraso(int segundos) => new WebClient().UploadString(Servidor + "controle/atraso?sefaz=" + segundos, "");
        /// <summary>
        /// Reads every saved exchange for one service: "req" for what was received, "resp" for what
        /// was answered.
        /// </summary>
        static string[] Recebidos(string servico, string tipo = "req")
        {
            string pasta = Path.Combine(Environment.GetEnvironmentVariable("BELVEBEX_DADOS"), "servidores", "recebidos");
            // A missing folder gives an empty array, so a count taken before the first request is
            // 0. Files are sorted by name and the tests treat Last() as the newest exchange, so
            // the names must sort in arrival order.
            return !Directory.Exists(pasta) ? new string[0]
                : Directory.GetFiles(pasta, "*-POST-sefaz_nfe_" + servico + "." + tipo).OrderBy(a => a).Select(File.ReadAllText).ToArray();
        }

        /// <summary>
        /// Checks the XML signature and returns the first X509 certificate carried in its KeyInfo.
        /// The test fails if the signature does not verify.
        /// </summary>
        static X509Certificate2 Assinante(string xml)
        {
            // PreserveWhitespace keeps the exact text that was signed. Reformatting whitespace
            // would change the digest and make CheckSignature fail.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(xml);
            var assinatura = new SignedXml(doc);
            assinatura.LoadXml((XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
            Assert.True(assinatura.CheckSignature(), "a assinatura não confere");
            return assinatura.KeyInfo.OfType<KeyInfoX509Data>().SelectMany(d => d.Certificates.Cast<X509Certificate2>()).First();
        }

        /// <summary>
        /// Check digit of the access key over its first 43 digits. Weights run 2 to 9 from the
        /// rightmost digit and then start again at 2.
        /// </summary>
        static int DigitoMod11(string chave43)
        {
            int soma = 0, peso = 2;
            // For example, "12" gives 2*2 + 1*3 = 7.
            for (int i = chave43.Length - 1; i >= 0; i--) { soma += (chave43[i] - '0') * peso; peso = peso == 9 ? 2 : peso + 1; }
            // A remainder of 0 or 1 gives digit 0, otherwise 11 minus the remainder. The example
            // sum 7 gives remainder 7, so the digit is 4; a sum of 11 gives remainder 0, so the
            // digit is 0.
            return soma % 11 < 2 ? 0 : 11 - soma % 11;
        }

        /// <summary>
        /// Text of the first &lt;elemento&gt; with no attributes and no child tags. When nothing
        /// matches, the group value is "", so absent elements compare as empty.
        /// </summary>
        static string Trecho(string xml, string elemento) =>
            System.Text.RegularExpressions.Regex.Match(xml, "<" + elemento + ">([^<]*)</" + elemento + ">").Groups[1].Value;

        [Fact]
        public void Gerar_NFe_Lote_autoriza_a_nota_boa_e_lista_a_do_cliente_sem_dados()
        {
            // Nota 400 uses the default client. Nota 401 uses client 101, whose bad CPF/CNPJ and
            // CEP must keep it out of the lot.
            Dados.NotaNFe(400);
            Dados.NotaNFe(401, 101);
            var form = Abrir();
            try
            {
                // A lot with one valid and one invalid nota still goes out. The message reports
                // the inconsistencies, and FormErroNF lists them through Responder.
                var caixas = Clicar(form, "btGerarNFeLote");
                Assert.Contains("Lote enviado com sucesso.\nMas existem notas fiscais com inconsistências.", caixas);
                // Both validation failures of nota 401 arrive in one grid row: the CPF/CNPJ text
                // first, then the CEP text in the same row.
                var erro = Assert.Single(erros);
                Assert.StartsWith("401 | 1 | Valida nota: Falha ao validar nota | CPF/CNPJ 123 do cliente 101 inválido.", erro);
                Assert.Contains("Cliente 101 sem CEP válido.", erro);

                string chave = Nota(400, "chave_nfe");
                string aamm = DateTime.Now.ToString("yyMM");
                // Expected key layout: UF 43, issue year and month, CNPJ, model 55, series 001,
                // number 000000400, emission type 1, then eight code digits plus the check digit.
                // That makes 44 characters.
                Assert.Matches("^43" + aamm + Dados.Cnpj + "55001000000400" + "1[0-9]{9}$", chave);
                // The 44th character must equal the mod-11 digit computed from the other 43.
                Assert.Equal(DigitoMod11(chave.Substring(0, 43)), chave[43] - '0');
                Assert.Equal("S", Nota(400, "nfe_autorizada"));
                string xml = Nota(400, "xml_nfe");
                Assert.Contains("<nfeProc xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"4.00\"><NFe", xml);
                Assert.Contains("<chNFe>" + chave + "</chNFe>", xml);
                Assert.Contains("<cStat>100</cStat>", xml);
                // The stored nfeProc must carry a valid signature made with the configured
                // certificate.
                Assert.Contains("CN=" + Nome, Assinante(xml).Subject);
                string nProt = Trecho(xml, "nProt");
                // protocolo_nfe holds the protocol number, a space and then more text. Only the
                // number part is compared with nProt.
                Assert.StartsWith(nProt + " ", Nota(400, "protocolo_nfe"));
                Assert.Equal("A", Nota(400, "lote_nfe_autorizado"));
                // The lot number stored on the nota must match the idLote of the newest
                // authorization request the SEFAZ received.
                Assert.Equal(Nota(400, "lote_numero"), Trecho(Recebidos("autorizacao").Last(), "idLote"));
                // The barcode image is read back from base64. With the existing formula, (46*11 +
                // 13 + 20) * 2 = 1078 pixels wide.
                using (var imagem = Image.FromStream(new MemoryStream(Convert.FromBase64String(Nota(400, "encode(codigo_barras_nfe, 'base64')")))))
                    Assert.Equal(((1 + 44 + 1) * 11 + 13 + 2 * 10) * 2, imagem.Width);   // Code 128: início, 44 dígitos, verificador, parada, zonas quietas

                // The SEFAZ's own record for the key must agree with the database on status,
                // protocol number and receipt.
                var estado = Estado()["NFe"][chave];
                Assert.Equal("autorizado", (string)estado["Situacao"]);
                Assert.Equal(nProt, (string)estado["NProt"]);
                Assert.Equal((string)estado["NRec"], Nota(400, "lote_recibo_id"));
                // The rejected nota 401 must not appear in the request, and it gets neither a key
                // nor a lot number.
                Assert.DoesNotContain("<nNF>401</nNF>", Recebidos("autorizacao").Last());
                Assert.Equal("", Nota(401, "chave_nfe") + Nota(401, "lote_numero"));

                Tela.Em(() =>
                {
                    var grade = Tela.Campo<C1FlexGrid>(form, "_gridResumo");
                    // The summary grid has 12 columns and a header row plus one data row, for the
                    // authorized nota only.
                    Assert.Equal(12, grade.Cols.Count);
                    Assert.Equal(2, grade.Rows.Count);
                    Assert.Equal(new object[] { "400", "1", "CLIENTE TESTE S.A.", DateTime.Today.ToString("dd/MM/yyyy"), chave, "Nota Fiscal Autorizada com sucesso." },
                                 Enumerable.Range(0, 6).Select(c => grade.GetData(1, c)).ToArray());
                    // Column 6 is the DANFE print check box, which starts out checked for an
                    // authorized nota.
                    Assert.Equal(CheckEnum.Checked, grade.GetCellCheck(1, 6));
                });
            }
            finally
            {
                Tela.Rodar(() => form.Close());
                Limpar(400, 401);
            }
        }

        [Fact]
        public void Consultar_lote_busca_no_SEFAZ_o_lote_que_ficou_em_processamento()
        {
            Dados.NotaNFe(410);
            var form = Abrir();
            try
            {
                // With a 600-second delay, the receipt query answers "in processing" (cStat 105)
                // instead of a result.
                Atraso(600);
                var caixas = Clicar(form, "btGerarNFeLote");
                Assert.Contains("Lote enviado com sucesso, porém não processado.\n Deseja realizar uma nova busca de processamento?", caixas);
                // "N P" means not authorized, with the lot still in processing.
                Assert.Equal("N P", Nota(410, "nfe_autorizada") + " " + Nota(410, "lote_nfe_autorizado"));
                string recibo = Nota(410, "lote_recibo_id"), lote = Nota(410, "lote_numero");
                Assert.Equal("105", Trecho(Recebidos("retautorizacao", "resp").Last(), "cStat"));
                // The delay is removed before the consult so the later receipt query can return
                // the result.
                Atraso(0);

                // Starting a new lot warns about lots sent with unauthorized notas.
                Assert.Contains("Existem Lotes Enviados com Notas Não Autorizadas.", Clicar(form, "btNovoLote"));
                // The stored lot number is chosen in the consult combo, and the assertion confirms
                // it was accepted as the combo text.
                Tela.Em(() => Tela.Campo<ComboBox>(form, "cbConsultaLote").SelectedItem = lote);
                Assert.Equal(lote, Tela.Em(() => Tela.Campo<ComboBox>(form, "cbConsultaLote").Text));
                caixas = Clicar(form, "btConsultaLote");
                Assert.Contains("Lote Validado com Sucesso.", caixas);
                Assert.Equal("S", Nota(410, "nfe_autorizada"));
                // The consult must reuse the saved receipt rather than send the lot again.
                Assert.Equal(recibo, Trecho(Recebidos("retautorizacao").Last(), "nRec"));
                string chave = Nota(410, "chave_nfe");
                Assert.StartsWith((string)Estado()["NFe"][chave]["NProt"] + " ", Nota(410, "protocolo_nfe"));
                Assert.Contains("<protNFe", Nota(410, "xml_nfe"));
                Tela.Em(() => Assert.Equal(chave, Tela.Campo<C1FlexGrid>(form, "_gridResumo").GetData(1, 4)));
            }
            finally
            {
                Atraso(0);
                Tela.Rodar(() => form.Close());
                Limpar(410);
            }
        }

        /// <summary>O programa parou depois de enviar: a nota autorizada voltou a pendente. Reenviada, o SEFAZ responde
        /// duplicidade (204) e a autorização vem da consulta pela chave.</summary>
        [Fact]
        public void Nota_reenviada_apos_autorizada_pega_o_protocolo_da_consulta_pela_chave()
        {
            Dados.NotaNFe(420);
            var form = Abrir();
            try
            {
                Clicar(form, "btGerarNFeLote");
                string chave = Nota(420, "chave_nfe"), protocolo = Nota(420, "protocolo_nfe");
                // These columns are cleared so the authorized nota looks pending again, while its
                // key and the SEFAZ record stay.
                Banco.Executar("update coml_nota set nfe_autorizada = null, lote_numero = null, protocolo_nfe = null, xml_nfe = null where nota_fiscal = 420");
                Clicar(form, "btNovoLote");
                // The consult count is taken before the resend so that exactly one new consult by
                // key can be asserted.
                int consultas = Recebidos("consulta").Length;
                var caixas = Clicar(form, "btGerarNFeLote");
                Assert.Contains("Lote Validado com Sucesso.", caixas);
                // The SEFAZ answers the resent key as a duplicate (204).
                Assert.Contains("<cStat>204</cStat>", Recebidos("retautorizacao", "resp").Last());
                // After the 204, one consult by key is made, using the same access key.
                Assert.Equal(chave, Trecho(Recebidos("consulta").Skip(consultas).Single(), "chNFe"));
                Assert.Equal("S", Nota(420, "nfe_autorizada"));
                // The protocol number from the consult must equal the original one; only the first
                // token is compared.
                Assert.Equal(protocolo.Split(' ')[0], Nota(420, "protocolo_nfe").Split(' ')[0]);
                Assert.Contains("<nProt>" + protocolo.Split(' ')[0] + "</nProt>", Nota(420, "xml_nfe"));
                // verAplic in the rebuilt XML comes from the consult response.
                Assert.Contains("<verAplic>" + Trecho(Recebidos("consulta", "resp").Last(), "verAplic") + "</verAplic>", Nota(420, "xml_nfe"));
            }
            finally
            {
                Tela.Rodar(() => form.Close());
                Limpar(420);
            }
        }

        [Fact]
        public void Nota_que_nao_passa_na_validacao_do_XML_vai_para_o_FormErroNF_e_para_ErroXML()
        {
            Dados.NotaNFe(430);
            // An empty product description is inserted. It yields an empty xProd, which schema
            // validation rejects before anything is sent.
            Banco.Executar("insert into cust_produto (codigo, descricao, tipo_produto, unidade, classif_fiscal) values ('P430', '', 'P', 'UN', '73181500') on conflict do nothing",
                           "update coml_nota_item set produto = 'P430' where nota_fiscal = 430");
            var form = Abrir();
            // The lot number the form will use is predicted as the highest lot of company 1,
            // branch 1 plus one. It is needed to build the error file name.
            string lote = Banco.Valor("select coalesce(max(lote_numero), 0) + 1 from coml_nota where empresa = 1 and filial = 1");
            try
            {
                int lotes = Recebidos("autorizacao").Length;
                var caixas = Clicar(form, "btGerarNFeLote");
                Assert.Contains("Não foi possível enviar o Lote de Notas Fiscais.\nVerifique as observações listadas e tente novamente.", caixas);
                // The single error row splits on " | ". Field 2 holds the message and field 4 the
                // path of the saved invalid XML.
                var campos = Assert.Single(erros).Split(new[] { " | " }, StringSplitOptions.None);
                Assert.Equal("Falha ao validar Schema XML: Elemento <xProd> sem conteúdo.", campos[2]);
                // The error file goes under the company's XML folder, in ErroXML, named after the
                // lot, the nota and the series.
                Assert.StartsWith(Banco.Valor("select pasta_xml_nfe from sist_empresa"), campos[4]);   // <pasta>ErroXML\Lote-<lote>-Nota-<n>-<s>.xml
                Assert.EndsWith("ErroXML\\Lote-" + lote + "-Nota-430-1.xml", campos[4]);
                Assert.Contains("<xProd></xProd>", File.ReadAllText(campos[4]));
                // The number of authorization requests is unchanged and the nota has no lot, so a
                // schema failure stops the whole send.
                Assert.Equal(lotes, Recebidos("autorizacao").Length);
                Assert.Equal("", Nota(430, "lote_numero"));
            }
            finally
            {
                Tela.Rodar(() => form.Close());
                Limpar(430);
                Banco.Executar("delete from cust_produto where codigo = 'P430'");
            }
        }

        [Fact]
        public void Novo_lote_le_o_intervalo_de_novo_e_desabilita_os_botoes_do_lote()
        {
            Dados.NotaNFe(440);
            var form = Abrir();
            try
            {
                Clicar(form, "btGerarNFeLote");
                Assert.True(Tela.Em(() => Tela.Campo<Button>(form, "btImprimir").Enabled));
                Dados.NotaNFe(441);
                Clicar(form, "btNovoLote");
                Tela.Em(() =>
                {
                    // After nota 440 is authorized, the range is read again and only 441 is left,
                    // both as start and end.
                    Assert.Equal("441 441", Tela.Campo<TextBox>(form, "txtNFinicial").Text + " " + Tela.Campo<TextBox>(form, "txtNFfinal").Text);
                    // The group title shows the next lot number, one above the lot that nota 440
                    // got, padded with one space on each side.
                    Assert.Equal(" Lote " + (int.Parse(Nota(440, "lote_numero")) + 1) + " ", Tela.Campo<GroupBox>(form, "gbNFeLote").Text);
                    foreach (var botao in new[] { "btImprimir", "btXMLDanfe", "btGerarPDFlote", "btEnviarEmail" })
                        Assert.False(Tela.Campo<Button>(form, botao).Enabled, botao);
                    // The summary grid of the previous lot is disposed rather than cleared.
                    Assert.True(Tela.Campo<C1FlexGrid>(form, "_gridResumo").IsDisposed);
                });
            }
            finally
            {
                Tela.Rodar(() => form.Close());
                Limpar(440, 441);
            }
        }

        // Mensagem do Windows entregue ao controle como o laço de mensagens a entregaria.
        internal static void Mensagem(Control controle, int msg, int wParam, int lParam)
        {
            // Builds the message for the control's handle and calls the protected Control.WndProc
            // through reflection. This runs the control's own handlers without a real message
            // loop.
            var m = Message.Create(controle.Handle, msg, (IntPtr)wParam, (IntPtr)lParam);
            typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(controle, new object[] { m });
        }

        [Fact]
        public void Clique_no_titulo_da_coluna_Danfe_marca_e_desmarca_todas()
        {
            Dados.NotaNFe(450);
            Dados.NotaNFe(451);
            var form = Abrir();
            try
            {
                Clicar(form, "btGerarNFeLote");
                // Reads the DANFE check state of every data row, skipping header row 0.
                Func<CheckEnum[]> danfe = () => Tela.Em(() =>
                {
                    var g = Tela.Campo<C1FlexGrid>(form, "_gridResumo");
                    return Enumerable.Range(1, g.Rows.Count - 1).Select(i => g.GetCellCheck(i, 6)).ToArray();
                });
                Action cliqueNoTitulo = () => Tela.Em(() =>
                {
                    var g = Tela.Campo<C1FlexGrid>(form, "_gridResumo");
                    // x lands 10 pixels into column 6 by adding up the widths of columns 0 to 5.
                    int x = Enumerable.Range(0, 6).Sum(c => g.Cols[c].Width) + 10;
                    // lParam packs the point as y in the high word and x in the low word, so y = 5
                    // falls on the title row.
                    Mensagem(g, 0x201, 1, (5 << 16) | x);   // WM_LBUTTONDOWN na linha de títulos
                    Mensagem(g, 0x202, 0, (5 << 16) | x);   // WM_LBUTTONUP
                });
                Assert.Equal(new[] { CheckEnum.Checked, CheckEnum.Checked }, danfe());
                // Starting from all checked, the test expects two title clicks to leave every row
                // unchecked and a third click to check them all again.
                cliqueNoTitulo();
                cliqueNoTitulo();
                Assert.Equal(new[] { CheckEnum.Unchecked, CheckEnum.Unchecked }, danfe());
                cliqueNoTitulo();
                Assert.Equal(new[] { CheckEnum.Checked, CheckEnum.Checked }, danfe());
            }
            finally
            {
                Tela.Rodar(() => form.Close());
                Limpar(450, 451);
            }
        }

        [Fact]
        public void NF_final_aceita_so_digitos()
        {
            Dados.NotaNFe(460);
            var form = Abrir();
            try
            {
                Tela.Em(() =>
                {
                    var nf = Tela.Campo<TextBox>(form, "txtNFfinal");
                    // The box is emptied first so only the typed characters count.
                    nf.Text = "";
                    // Typing "46x0-" must leave "460": the letter and the minus sign are dropped.
                    foreach (char c in "46x0-")
                        Mensagem(nf, 0x102, c, 1);   // WM_CHAR
                    Assert.Equal("460", nf.Text);
                });
            }
            finally
            {
                Tela.Rodar(() => form.Close());
                Limpar(460);
            }
        }

        [Fact]
        public void Enter_passa_ao_proximo_controle()
        {
            Dados.NotaNFe(465);
            var form = Abrir();
            try
            {
                Tela.Em(() =>
                {
                    form.ActiveControl = Tela.Campo<TextBox>(form, "txtNFfinal");
                    // Enter pressed in txtNFfinal must move focus to the send button.
                    Mensagem(form.ActiveControl, 0x100, (int)Keys.Return, 1);   // WM_KEYDOWN
                    Assert.Same(Tela.Campo<Button>(form, "btGerarNFeLote"), form.ActiveControl);
                });
            }
            finally
            {
                Tela.Rodar(() => form.Close());
                Limpar(465);
            }
        }

        /// <summary>
        /// Same as Clicar, but for toolbar items, which are triggered through PerformClick.
        /// </summary>
        List<string> ClicarNaBarra(Form form, string botao) => Tela.Rodar(() => Tela.Campo<ToolStripItem>(form, botao).PerformClick(), Responder);

        [Fact]
        public void Verificar_conexao_mostra_o_status_do_SEFAZ()
        {
            var form = Abrir();
            try
            {
                int antes = Recebidos("status").Length;
                string caixa = ClicarNaBarra(form, "btVerificarCon").Single();
                Assert.StartsWith("Status do Serviço de Recepção de NF-e:\n107 - Serviço em Operação", caixa);
                Assert.Contains("\n\nXML de resposta do Web Service:\n\n", caixa);
                Assert.Contains("<cStat>107</cStat>", caixa);
                string pedido = Recebidos("status").Skip(antes).Single();
                // The status request must carry UF 43, environment 2 and service STATUS.
                Assert.Equal("43 2 STATUS", Trecho(pedido, "cUF") + " " + Trecho(pedido, "tpAmb") + " " + Trecho(pedido, "xServ"));
            }
            finally
            {
                Tela.Rodar(() => form.Close());
            }
        }

        [Fact]
        public void Bibliotecas_mostra_a_versao_da_biblioteca_NFe()
        {
            var form = Abrir();
            try
            {
                // The expected version comes from the same NFe_Util_2G library the program uses,
                // so the test follows whatever version is loaded.
                Assert.StartsWith("NFe_Util:\n" + new NFe_Util_2G.Util().Versao() + ".\n\nSilk icon set 1.3:", ClicarNaBarra(form, "btVersaoBib").Single());
            }
            finally
            {
                Tela.Rodar(() => form.Close());
            }
        }

        /// <summary>Sem certificado escolhido, o botão acha o único certificado instalado, mostra seus dados e grava o nome.</summary>
        [Fact]
        public void Certificado_mostra_os_dados_e_grava_o_nome_na_empresa()
        {
            // With no certificate chosen, the button has to find the installed one by itself.
            Banco.Executar("update sist_empresa set nfe_certificado = null");
            var form = Abrir();
            try
            {
                string caixa = ClicarNaBarra(form, "btCertificadoDigital").Single();
                Assert.StartsWith("Certificado: " + Nome + "\nTitular: EMPRESA TESTE LTDA\nCPF/CNPJ: " + Dados.Cnpj + "\nsérie: ", caixa);
                Assert.Matches("\nValidade: \\d\\d/\\d\\d/\\d{4} \\d\\d:\\d\\d:\\d\\d à \\d\\d/\\d\\d/\\d{4}", caixa);
                Assert.Equal(Nome, Banco.Valor("select nfe_certificado from sist_empresa"));
            }
            finally
            {
                // Restores the certificate the other tests sign with.
                Banco.Executar($"update sist_empresa set nfe_certificado = '{Nome}'");
                Tela.Rodar(() => form.Close());
            }
        }

        /// <summary>Certificado que vence em 5 dias (feito pelo script do certificado de teste): o início avisa.</summary>
        [Fact]
        public void Inicio_avisa_certificado_a_vencer()
        {
            const string vencendo = "EMPRESA TESTE LTDA VENCENDO:11222333000181";
            string script = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(EmissaoNFe).Assembly.Location), "../../../../stubs/certificado/gera-certificado.sh"));
            // The script writes to a temp folder. CERT_CN and CERT_DIAS give the subject and a
            // 5-day validity.
            var info = new ProcessStartInfo("bash", $"\"{script}\" \"{Path.Combine(Path.GetTempPath(), "belvebex-certificado-vencendo")}\"") { UseShellExecute = false, RedirectStandardOutput = true };
            info.EnvironmentVariables["CERT_CN"] = vencendo;
            info.EnvironmentVariables["CERT_DIAS"] = "5";
            // Standard output is read to the end before WaitForExit, so a full pipe cannot block
            // the script. A nonzero exit code fails the test.
            using (var p = Process.Start(info)) { p.StandardOutput.ReadToEnd(); p.WaitForExit(); Assert.Equal(0, p.ExitCode); }
            Banco.Executar($"update sist_empresa set nfe_certificado = '{vencendo}'");
            var caixas = new List<string>();
            try
            {
                var form = Abrir(caixas);
                Tela.Rodar(() => form.Close());
                // Either 4 or 5 days is accepted, so the warning does not depend on how the
                // partial day is counted.
                Assert.Contains(caixas, c => c.StartsWith("Seu certificado irá expirar em 4 dias\n") || c.StartsWith("Seu certificado irá expirar em 5 dias\n"));
            }
            finally
            {
                Banco.Executar($"update sist_empresa set nfe_certificado = '{Nome}'");
                var loja = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                loja.Open(OpenFlags.ReadWrite);
                // Every certificate whose subject contains the expiring name is removed, not only
                // the first one.
                foreach (var c in loja.Certificates.Cast<X509Certificate2>().Where(c => c.Subject.Contains(vencendo)).ToList())
                {
                    // The private key file under ApplicationData/.mono/keypairs is found by the
                    // certificate's RSA modulus in base64 and deleted before the certificate
                    // leaves the store.
                    string modulo = Convert.ToBase64String(((System.Security.Cryptography.RSA)c.PublicKey.Key).ExportParameters(false).Modulus);
                    foreach (var par in Directory.GetFiles(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "keypairs")))
                        if (File.ReadAllText(par).Contains(modulo)) File.Delete(par);
                    loja.Remove(c);
                }
                loja.Close();
            }
        }

        /// <summary>
        /// Opens the utilities tab and fills in the nota number with series 1, as the XML, signing
        /// and protNFe buttons need.
        /// </summary>
        static void Utilidades(Form form, int nota) => Tela.Em(() =>
        {
            Tela.Campo<TabControl>(form, "GuiaNFe").SelectedTab = Tela.Campo<TabPage>(form, "guiaAssinatura");
            Tela.Campo<TextBox>(form, "txtNFassinatura").Text = nota.ToString();
            Tela.Campo<TextBox>(form, "txtSerieAssinatura").Text = "1";
        });

        [Fact]
        public void Gerar_XML_mostra_o_lote_com_a_nota_assinada_sem_enviar()
        {
            Dados.NotaNFe(470);
            var form = Abrir();
            try
            {
                Utilidades(form, 470);
                int lotes = Recebidos("autorizacao").Length;
                var caixas = Clicar(form, "btMontarXML");
                // The texts from Montar XML arrive in order: "False" first and the lot XML at
                // index 2.
                Assert.Equal("False", caixas[0]);
                Assert.Empty(erros);
                string chave = Nota(470, "chave_nfe");
                // The lot XML is enviNFe version 4.00 with asynchronous sending (indSinc 0),
                // holding one NFe whose infNFe Id is "NFe" + key.
                Assert.StartsWith("<?xml version=\"1.0\" encoding=\"UTF-8\"?><enviNFe xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"4.00\"><idLote>", caixas[2]);
                Assert.Contains("<indSinc>0</indSinc><NFe xmlns=\"http://www.portalfiscal.inf.br/nfe\"><infNFe Id=\"NFe" + chave + "\" versao=\"4.00\">", caixas[2]);
                Assert.EndsWith("</Signature></NFe></enviNFe>", caixas[2]);
                // The signed nota is saved in xml_protocolo_nfe.
                Assert.Contains("CN=" + Nome, Assinante(Nota(470, "xml_protocolo_nfe")).Subject);
                // No authorization request reaches the SEFAZ; the XML is only built.
                Assert.Equal(lotes, Recebidos("autorizacao").Length);
            }
            finally
            {
                Tela.Rodar(() => form.Close());
                Limpar(470);
            }
        }

        [Fact]
        public void Assinar_XML_assina_a_nota_sem_assinatura()
        {
            Dados.NotaNFe(480);
            var form = Abrir();
            try
            {
                Utilidades(form, 480);
                Clicar(form, "btMontarXML");
                string assinado = Nota(480, "xml_protocolo_nfe");
                // Cuts from "<Signature" through the 12 characters of "</Signature>", leaving the
                // nota unsigned.
                string semAssinatura = assinado.Substring(0, assinado.IndexOf("<Signature")) + assinado.Substring(assinado.IndexOf("</Signature>") + 12);
                // Single quotes are doubled so the XML fits in the SQL literal.
                Banco.Executar($"update coml_nota set xml_nfe = '{semAssinatura.Replace("'", "''")}', xml_protocolo_nfe = null where nota_fiscal = 480");
                Assert.Equal(new[] { "Assinatura do XML criada com Sucesso!" }, Clicar(form, "btAssinar"));
                string xml = Nota(480, "xml_nfe");
                Assert.Contains("CN=" + Nome, Assinante(xml).Subject);
                // After signing, xml_nfe and xml_protocolo_nfe hold the same signed text.
                Assert.Equal(xml, Nota(480, "xml_protocolo_nfe"));
                // A second click is refused because the nota already has a Signature element.
                Assert.Equal(new[] { "A Nota Fiscal informada já possui a tag <Signature>." }, Clicar(form, "btAssinar"));
            }
            finally
            {
                Tela.Rodar(() => form.Close());
                Limpar(480);
            }
        }

        /// <summary>Nota autorizada cujo XML perdeu o protNFe: o botão o refaz com o protocolo gravado.</summary>
        [Fact]
        public void Criar_protNFe_poe_o_protocolo_na_nota_assinada()
        {
            Dados.NotaNFe(490);
            var form = Abrir();
            try
            {
                Clicar(form, "btGerarNFeLote");
                string protocolo = Nota(490, "protocolo_nfe"), chave = Nota(490, "chave_nfe");
                // Puts the signed XML without protNFe back into xml_nfe, the state the button
                // repairs.
                Banco.Executar("update coml_nota set xml_nfe = xml_protocolo_nfe where nota_fiscal = 490");
                Utilidades(form, 490);
                Assert.Equal(new[] { "protNFe criado com Sucesso!" }, Clicar(form, "btCriarProtNFe"));
                string xml = Nota(490, "xml_nfe");
                var sefaz = Estado()["NFe"][chave];
                // Skips the first 16 characters, the protocol number and its space, leaving the
                // receipt time as dd/MM/yyyy HH:mm:ss. It is then written again in dhRecbto
                // format.
                DateTime recebido = DateTime.ParseExact(protocolo.Substring(16), "dd/MM/yyyy HH:mm:ss", null);
                Assert.EndsWith("</Signature><protNFe versao=\"4.00\"><infProt Id=\"ID" + sefaz["NProt"] + "\"><tpAmb>1</tpAmb><verAplic>SVRS20101129174956</verAplic><chNFe>" + chave +
                                "</chNFe><dhRecbto>" + recebido.ToString("yyyy-MM-dd'T'HH:mm:ss") + "</dhRecbto><nProt>" + sefaz["NProt"] + "</nProt><digVal>" + sefaz["DigVal"] +
                                "</digVal><cStat>100</cStat><xMotivo>Autorizado o uso da NF-e</xMotivo></infProt></protNFe></NFe>", xml);
                // The rebuilt XML is stored in both columns.
                Assert.Equal(xml, Nota(490, "xml_protocolo_nfe"));
                // Adding protNFe after the signature must not break it.
                Assinante(xml);
            }
            finally
            {
                Tela.Rodar(() => form.Close());
                Limpar(490);
            }
        }

        /// <summary>
        /// Fills the utilities tab and returns the single text holding the lot XML. Zero or several
        /// such texts throw.
        /// </summary>
        string GerarXML(Form form, int nota)
        {
            Utilidades(form, nota);
            return Clicar(form, "btMontarXML").Single(c => c.Contains("<enviNFe"));
        }

        /// <summary>Devolução (finalidade 4) sem a chave da nota devolvida, leiaute 4.00: a referência leva o número e a
        /// série da nota devolvida, não os da própria nota.</summary>
        [Fact]
        public void Devolucao_sem_chave_referencia_o_numero_da_nota_devolvida()
        {
            Dados.NotaNFe(432);
            // The nota becomes a return (finalidade 4) pointing to nota 77, series 1. The
            // reference row has no key, so refNF must be built from those two fields.
            Banco.Executar("update coml_nota set finalidade_nfe = 4, complemento_ref_nf = 77, complemento_ref_serie = '1' where nota_fiscal = 432",
                           "insert into coml_nota_referencia (empresa, filial, nota_fiscal, serie, sequencia, emissao, cpf_cnpj, modelo) values (1, 1, 432, '1', 1, localtimestamp(0), '33000167000101', '55')");
            var form = Abrir();
            try
            {
                string xml = GerarXML(form, 432);
                Assert.Empty(erros);
                // The series and number come from complemento_ref_serie and complemento_ref_nf,
                // not from nota 432 itself.
                Assert.Contains("<serie>1</serie><nNF>77</nNF></refNF>", xml);
            }
            finally
            {
                Tela.Rodar(() => form.Close());
                Limpar(432);
                Banco.Executar("delete from coml_nota_referencia where nota_fiscal = 432");
            }
        }

        /// <summary>O item de CST 90 fica fora do ICMS desonerado da nota, sem apagar o dos itens anteriores.</summary>
        [Fact]
        public void ICMS_desonerado_do_total_deixa_fora_so_o_item_de_CST_90()
        {
            Dados.NotaNFe(433);
            // Item 1 has CST 40 with 10 relieved; item 2 has CST 90 with 5. valor_nota is raised
            // to include the new 50 item.
            Banco.Executar("update coml_nota_item set cst_icms = '40', base_icms = 0, perc_icms = 0, valor_icms = 0, valor_icms_deson = 10 where nota_fiscal = 433",
                           "insert into coml_nota_item (empresa, filial, nota_fiscal, serie, item, produto, qtde, preco_unitario, valor_item, cst_icms, valor_icms_deson) " +
                           "values (1, 1, 433, '1', 2, 'P1', 5, 10, 50, '90', 5)",
                           "update coml_nota set valor_nota = 150 where nota_fiscal = 433");
            var form = Abrir();
            try
            {
                string xml = GerarXML(form, 433);
                Assert.Empty(erros);
                // Searching from <ICMSTot> reads the total, not an item's value. It must be 10.00:
                // item 1 counts and item 2 does not, where adding both would give 15.
                Assert.Equal("10.00", Trecho(xml.Substring(xml.IndexOf("<ICMSTot>")), "vICMSDeson"));
            }
            finally
            {
                Tela.Rodar(() => form.Close());
                Limpar(433);
            }
        }

        /// <summary>Item de serviço cujo item da lista de serviços tem três algarismos (701 = 07.01).</summary>
        [Fact]
        public void Servico_com_item_da_lista_de_tres_algarismos_gera_o_ISSQN()
        {
            Dados.NotaNFe(434);
            // Service item of 50 with 5% ISS (2.5). The nota's service-list item is 701.
            Banco.Executar("insert into cust_produto (codigo, descricao, tipo_produto, unidade, classif_fiscal) values ('S434', 'MANUTENCAO DE MAQUINA', 'S', 'UN', '00') on conflict do nothing",
                           "insert into coml_nota_item (empresa, filial, nota_fiscal, serie, item, produto, qtde, preco_unitario, valor_item, perc_iss, valor_iss) " +
                           "values (1, 1, 434, '1', 2, 'S434', 1, 50, 50, 5, 2.5)",
                           "update coml_nota set item_lista_servico = 701, valor_nota = 150 where nota_fiscal = 434");
            var form = Abrir();
            try
            {
                string xml = GerarXML(form, 434);
                Assert.Empty(erros);
                // 701 must come out padded and split as 07.01.
                Assert.Contains("<cListServ>07.01</cListServ>", xml);
            }
            finally
            {
                Tela.Rodar(() => form.Close());
                Limpar(434);
                Banco.Executar("delete from cust_produto where codigo = 'S434'");
            }
        }
    }
}
