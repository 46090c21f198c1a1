// Guia "Backup XML" do QuavoVex (NF-e): backup dos XML do período, PDF do período, lote de intervalo
// de notas e envio à Onvio - Domínio. Notas 801..804 da série 1, autorizadas ou canceladas, inseridas
// direto em coml_nota (801, 802 e a cancelada 803 em março/2021; 804 em abril/2021).
extern alias nfe;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace QuavoVex.Testes
{
    public class BackupXml : IDisposable
    {
        const string Ns = "http://www.portalfiscal.inf.br/nfe";
        /// <summary>
        /// Read once per test run, when the class is first used, from the row of company 1, branch
        /// 1. Every path checked below is built from it, so the tests follow whatever folder the
        /// database names.
        /// </summary>
        static readonly string pastaEmpresa = Banco.Valor("select pasta_xml_nfe from sist_empresa where empresa = 1 and filial = 1");
        /// <summary>_pastaNFE do programa: a pasta da empresa mais "\\" (no Linux sem MONO_IOMAP, parte do nome dos arquivos).</summary>
        static readonly string pasta = pastaEmpresa + "\\";
        /// <summary>
        /// Created on the UI thread by Abrir and closed in Dispose. It stays null if a test fails
        /// before Abrir runs, which is why Dispose checks it.
        /// </summary>
        nfe::QuavoVex.FormEnvioNF form;

        /// <summary>
        /// xUnit builds a new instance for each test, so this setup runs before every test. The
        /// notes are inserted without "on conflict", so they depend on Dispose having deleted
        /// 800..899 after the previous test. Only 804 falls outside the March period that Abrir
        /// selects.
        /// </summary>
        public BackupXml()
        {
            Dados.Cadastros();
            Nota(801, 100, "2021-03-10");
            Nota(802, 101, "2021-03-15");
            Nota(803, 100, "2021-03-20", cancelada: true);
            Nota(804, 100, "2021-04-02");
            // The pattern matches both the "Emp1_1" export folder and the "Emp1_1_Backup" PDF
            // folder, so no file left from an earlier run can satisfy an assertion. Folders are
            // removed recursively and plain files are deleted.
            foreach (var e in Directory.GetFileSystemEntries(pastaEmpresa, "*Emp1_1*"))
                if (Directory.Exists(e)) Directory.Delete(e, true); else File.Delete(e);
        }

        public void Dispose()
        {
            // Closing goes through Rodar so that any box the form opens while closing is answered
            // rather than blocking the UI thread.
            if (form != null) Tela.Rodar(() => form.Close());
            // The tokens are cleared on every sist_empresa row. The Onvio tests rely on this to
            // start without a stored refresh token, and the wrong-code test asserts that the
            // refresh token is still empty.
            Banco.Executar("delete from coml_nota where empresa = 1 and nota_fiscal between 800 and 899",
                           "update sist_empresa set refresh_token = null, access_token = null, data_token = null");
        }

        /// <summary>
        /// Builds a 44-digit access key: 43 fixed and note-derived digits, then one check digit.
        /// For n = 801 the number part is "000000801", and the last part of the body is "00000801".
        /// </summary>
        static string Chave(int n)
        {
            string c = "432103" + Dados.Cnpj + "55001" + n.ToString("D9") + "1" + n.ToString("D8");
            // Reverse walks the digits from the right, so the rightmost digit gets weight 2. The
            // weight climbs to 9 and then restarts at 2 on the ninth digit from the right.
            int soma = c.Reverse().Select((d, i) => (d - '0') * (2 + i % 8)).Sum();
            // The check digit is 11 minus the remainder of the sum divided by 11. When the
            // remainder is 0 or 1, the digit is 0 instead. For example, a remainder of 7 gives a
            // digit of 4.
            return c + (soma % 11 < 2 ? 0 : 11 - soma % 11);
        }

        /// <summary>
        /// The expected content of every exported or uploaded XML is compared character for
        /// character with this string. It must therefore match what Nota stores in xml_nfe exactly,
        /// protocol number included.
        /// </summary>
        static string XmlNota(int n) =>
            $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><nfeProc xmlns=\"{Ns}\" versao=\"4.00\"><NFe><infNFe Id=\"NFe{Chave(n)}\" versao=\"4.00\">" +
            $"<ide><serie>1</serie><nNF>{n}</nNF></ide></infNFe></NFe><protNFe versao=\"4.00\"><infProt><chNFe>{Chave(n)}</chNFe>" +
            "<nProt>143210000000001</nProt><cStat>100</cStat><xMotivo>Autorizado o uso da NF-e</xMotivo></infProt></protNFe></nfeProc>";

        /// <summary>Nota autorizada (nfeProc em xml_nfe) ou cancelada (situacao 1, procEventoNFe em xml_cancelamento).</summary>
        static void Nota(int n, int cliente, string emissao, bool cancelada = false)
        {
            // This fills the last two insert values. A cancelled note gets the quoted event XML
            // and a timestamp at noon on its issue date. Any other note gets two nulls.
            string canc = cancelada
                ? $"'<procEventoNFe xmlns=\"{Ns}\" versao=\"1.00\"><evento><infEvento><chNFe>{Chave(n)}</chNFe><tpEvento>110111</tpEvento></infEvento></evento></procEventoNFe>', '{emissao} 12:00'"
                : "null, null";
            // situacao is 1 for a cancelled note and 0 otherwise. xml_protocolo_nfe holds only a
            // minimal NFe element, while xml_nfe holds the full nfeProc from XmlNota. Every note
            // is issued at 09:00 on its date.
            Banco.Executar("insert into coml_nota (empresa, filial, nota_fiscal, serie, emissao, cliente, valor_nota, nfe_autorizada, chave_nfe, " +
                           "protocolo_nfe, xml_protocolo_nfe, xml_nfe, situacao, xml_cancelamento, data_retorno_cancto_nfe) values " +
                           $"(1, 1, {n}, '1', '{emissao} 09:00', {cliente}, 100, 'S', '{Chave(n)}', '143210000000001', " +
                           $"'<NFe xmlns=\"{Ns}\"><infNFe Id=\"NFe{Chave(n)}\"/></NFe>', '{XmlNota(n)}', {(cancelada ? 1 : 0)}, {canc})");
        }

        /// <summary>Abre o formulário e, como o usuário, escolhe a guia "Backup XML" (no mono o DateTimePicker.Text
        /// que os trabalhos leem é "" até a guia ser mostrada), o período de março/2021 e a empresa.</summary>
        void Abrir(string empresa = "001001")
        {
            // WinForms controls have to be created and used on the thread that runs their message
            // loop, so the form is built through Tela.Em.
            form = Tela.Em(() => new nfe::QuavoVex.FormEnvioNF());
            // Show runs through Rodar so that any box the form opens while loading gets an OK.
            Tela.Rodar(() => form.Show());
            Tela.Em(() =>
            {
                // The tab is switched before the dates are set, following the summary above: until
                // then, the DateTimePicker text that the jobs read is empty.
                var guias = Tela.Campo<TabControl>(form, "GuiaNFe");
                guias.SelectedTab = Tela.Campo<TabPage>(form, "GuiaXml");
                Tela.Campo<DateTimePicker>(form, "DataInicial_1").Value = new DateTime(2021, 3, 1);
                Tela.Campo<DateTimePicker>(form, "DataFinal_1").Value = new DateTime(2021, 3, 31);
                // "001001" selects company 1, branch 1. "TODAS" is the "all companies" entry that
                // some tests use.
                Tela.Campo<ComboBox>(form, "CbEmpresa").SelectedValue = empresa;
            });
        }

        /// <summary>
        /// Finds a control of the form by field name and reads it on the UI thread, for example the
        /// progress bar value or a text box.
        /// </summary>
        T Em<T>(string campo, Func<Control, T> f) => Tela.Em(() => f(Tela.Campo<Control>(form, campo)));

        /// <summary>
        /// The name uses backslashes, just like the program's own paths. On Linux that makes the
        /// whole string a single file name next to the company folder, and this method reads
        /// exactly that name.
        /// </summary>
        string Arquivo(string nome) => File.ReadAllText(pasta + nome);

        [Fact]
        public void Backup_da_empresa_por_cliente_grava_cada_XML_na_pasta_do_cliente_e_as_canceladas_a_parte()
        {
            Abrir();
            // Only the per-client question is answered Yes. Every other box, including the final
            // success message, gets OK.
            var caixas = Tela.Rodar(() => Tela.Clicar(form, "btProcessar"),
                (f, texto) => texto == "Deseja salvar os XML em pastas por cliente?" ? DialogResult.Yes : DialogResult.OK);
            // Three notes make up March: 801, 802 and the cancelled 803. 804 in April is left out.
            // The message is the last box opened.
            Assert.Equal("3 notas do período exportada com sucesso na pasta " + pasta + "Emp1_1\\", caixas.Last());
            Assert.Equal(XmlNota(801), Arquivo(@"Emp1_1\100_Cliente\NFe801_1.xml"));
            Assert.Equal(XmlNota(802), Arquivo(@"Emp1_1\101_Cliente\NFe802_1.xml"));
            // The cancelled note goes to the "Canceladas" branch and still lands under its
            // client's folder.
            Assert.Equal(XmlNota(803), Arquivo(@"Emp1_1\Canceladas\100_Cliente\NFe803_1.xml"));
            Assert.False(File.Exists(pasta + @"Emp1_1\100_Cliente\NFe804_1.xml"));
            // The progress bar ends at the number of exported notes, 3.
            Assert.Equal(3, Em("BarraProgresso", c => ((ProgressBar)c).Value));
        }

        [Fact]
        public void Backup_de_todas_as_empresas_sem_pastas_por_cliente()
        {
            Abrir("TODAS");
            var caixas = Tela.Rodar(() => Tela.Clicar(form, "btProcessar"),
                (f, texto) => texto == "Deseja salvar os XML em pastas por cliente?" ? DialogResult.No : DialogResult.OK);
            // With "TODAS" and the No answer, the same three notes are written flat under
            // "Emp1_1", and only the cancelled one goes to a subfolder.
            Assert.StartsWith("3 notas do período exportada com sucesso", caixas.Last());
            Assert.Equal(XmlNota(801), Arquivo(@"Emp1_1\NFe801_1.xml"));
            Assert.Equal(XmlNota(802), Arquivo(@"Emp1_1\NFe802_1.xml"));
            Assert.Equal(XmlNota(803), Arquivo(@"Emp1_1\Canceladas\NFe803_1.xml"));
        }

        /// <summary>Um DANFE por nota do período pelo rwrun60 (substituto), com 8 s de espera por nota.</summary>
        [Fact]
        public void Gerar_PDF_grava_o_DANFE_de_cada_nota_do_periodo()
        {
            Abrir();
            var caixas = Tela.Rodar(() => Tela.Clicar(form, "btPDFbackup"));
            // The expected text ends in a space, so it has to match the program's message
            // including that trailing character.
            Assert.Equal("Os Arquivos PDF foram gerados na pasta " + pasta + "Emp1_1_Backup\\ ", caixas.Last());
            foreach (var n in new[] { 801, 802, 803 })
            {
                // ISO-8859-1 maps every byte to one character, so binary bytes in the file cannot
                // break decoding before the text checks.
                string pdf = Encoding.GetEncoding("ISO-8859-1").GetString(File.ReadAllBytes(pasta + $@"Emp1_1_Backup\{n}_1_NF.pdf"));
                Assert.StartsWith("%PDF-1.4", pdf);
                Assert.Contains("rel_danfe_lote.rep", pdf);
                // The file has to name the report and the note number, which ties each PDF to its
                // own note.
                Assert.Contains($"p_nota_fiscal = {n}", pdf);
            }
            Assert.False(File.Exists(pasta + @"Emp1_1_Backup\804_1_NF.pdf"));
        }

        [Fact]
        public void Lote_de_intervalo_junta_as_autorizadas_da_serie_no_arquivo_escolhido()
        {
            // The path is the company folder with the file name appended directly, with no
            // separator. It is deleted first so that the file checked below can only come from
            // this run.
            string lote = pastaEmpresa + "lote801.xml";
            File.Delete(lote);
            Abrir();
            // The interval 801..804 crosses into April. This batch is chosen by note number, not
            // by the date period.
            Tela.Em(() => { Tela.Campo<TextBox>(form, "txtNotaInicial").Text = "801"; Tela.Campo<TextBox>(form, "txtNotaFinal").Text = "804"; });
            var dialogo = Tela.Em(() => Tela.Campo<SaveFileDialog>(form, "DialogoBox"));
            // Tela.Salvar types the path into the save dialog and clicks Save. Every other box
            // gets OK.
            var caixas = Tela.Rodar(() => Tela.Clicar(form, "btGerarLoteBackup"), (f, texto) => Tela.Salvar(dialogo, f, lote));
            // The message names the company folder, not the file chosen in the dialog.
            Assert.Equal("Arquivo XML da NFe gerado com sucesso na pasta " + pasta, caixas.Last());
            var raiz = XDocument.Load(lote).Root;
            Assert.Equal(XName.Get("enviNFe", Ns), raiz.Name);
            var notas = raiz.Elements(XName.Get("nfeProc", Ns)).Select(p => p.Descendants(XName.Get("nNF", Ns)).Single().Value);
            // 804 is included even though it falls outside March, because the interval decides
            // which notes go in. Sorting makes the check independent of the order in which the
            // program writes them.
            Assert.Equal(new[] { "801", "802", "804" }, notas.OrderBy(n => n));   // 803 cancelada fica de fora
        }

        static JObject Estado(HttpClient http, string url) =>
            JObject.Parse(http.GetStringAsync(url.Substring(0, url.IndexOf("/onvio/")) + "/controle/estado").Result);

        /// <summary>Como o usuário: pede o code no navegador (authorize), digita-o em tbCodeOnvio e envia;
        /// depois envia de novo sem code, com o refresh token guardado na empresa.</summary>
        [Fact]
        public void Onvio_obtem_token_envia_cada_nota_e_lista_os_ids()
        {
            string url = ConfigurationManager.AppSettings["OnvioTokenUrl"];
            string dados = Environment.GetEnvironmentVariable("BELVEBEX_DADOS");
            // Redirects are not followed, so the authorize response's Location header, which
            // carries the code, can be read directly.
            using (var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                var resposta = http.GetAsync(url.Replace("oauth/token", "oauth/authorize?client_id=onvio-teste&redirect_uri=http://www.emissor.example")).Result;
                // Takes whatever follows the first "=" in the query. For example, "?x=abc" gives
                // "abc".
                string code = resposta.Headers.Location.Query.Split('=')[1];
                Abrir();
                Tela.Em(() => Tela.Campo<TextBox>(form, "tbCodeOnvio").Text = code);
                string renovacaoAnterior = null;
                for (int vez = 0; vez < 2; vez++)   // 1ª com o code digitado, 2ª com o refresh token guardado
                {
                    var caixas = Tela.Rodar(() => Tela.Clicar(form, "btOnvio"));
                    // Exactly one box is allowed per pass: the count of files sent, one for each
                    // March note.
                    Assert.Equal(new[] { "3 arquivos enviados" }, caixas);
                    // The rich text box lists one upload id per line.
                    var ids = Em("rtbOnvio", c => c.Text).Split('\n');
                    var estado = Estado(http, url);
                    string acesso = Banco.Valor("select access_token from sist_empresa where empresa = 1"),
                           renovacao = Banco.Valor("select refresh_token from sist_empresa where empresa = 1");
                    // The stored access token must be known to the server as an access token, and
                    // the stored refresh token must still be valid.
                    Assert.Equal("access", (string)estado["OnvioTokens"][acesso]["Tipo"]);
                    Assert.False((bool)estado["OnvioTokens"][renovacao]["Revogado"]);
                    // Each upload id maps to a batch with exactly one file. Together, the batches
                    // hold the three March notes.
                    Assert.Equal(new[] { "NFe801_1.xml", "NFe802_1.xml", "NFe803_1.xml" },
                                 ids.Select(id => (string)estado["OnvioLotes"][id]["Arquivos"].Single()).OrderBy(a => a));
                    foreach (var id in ids)
                    {
                        string nome = (string)estado["OnvioLotes"][id]["Arquivos"].Single();
                        // Characters 3..5 of the name are the note number. For example,
                        // "NFe802_1.xml" gives "802", and the file the server received must equal
                        // XmlNota(802).
                        Assert.Equal(XmlNota(int.Parse(nome.Substring(3, 3))), File.ReadAllText(Path.Combine(dados, "servidores", "onvio", id, nome)));
                    }
                    // The code box is emptied after use. This is what sends the second pass down
                    // the stored refresh token path.
                    Assert.Equal("", Em("tbCodeOnvio", c => c.Text));
                    if (renovacaoAnterior != null) Assert.True((bool)estado["OnvioTokens"][renovacaoAnterior]["Revogado"]);   // usado e trocado
                    renovacaoAnterior = renovacao;
                }
            }
        }

        [Fact]
        public void Onvio_com_code_errado_e_recusado_e_avisado()
        {
            Abrir();
            Tela.Em(() => Tela.Campo<TextBox>(form, "tbCodeOnvio").Text = "code-errado");
            var caixas = Tela.Rodar(() => Tela.Clicar(form, "btOnvio"));
            Assert.Equal(new[] { "Não foi possível buscar o refresh token. Possivel Code errado" }, caixas);
            // Banco.Valor returns "" for a null column, so this checks that no refresh token was
            // stored.
            Assert.Equal("", Banco.Valor("select refresh_token from sist_empresa where empresa = 1"));
            Assert.Equal("", Em("rtbOnvio", c => c.Text));
        }

        /// <summary>"Todas empresas" no combo: o PDF e a Onvio são por empresa.</summary>
        [Fact]
        public void Todas_empresas_no_PDF_e_na_Onvio_pede_uma_empresa()
        {
            Abrir("TODAS");
            // Both clicks run in one Rodar, so the two messages have to appear in this order. Both
            // buttons stop at the company check.
            var caixas = Tela.Rodar(() => { Tela.Clicar(form, "btPDFbackup"); Tela.Clicar(form, "btOnvio"); });
            Assert.Equal(new[] { "Selecione uma empresa para gerar os PDF.", "Selecione uma empresa para enviar os XML." }, caixas);
            // The company check has to stop the PDF job before it creates any backup folder.
            Assert.Empty(Directory.GetFileSystemEntries(pastaEmpresa, "*Emp*_Backup*"));
        }

        /// <summary>Servidor de token da Onvio fora do ar (nada escuta no endereço): com o code digitado e com o
        /// refresh token guardado, o envio avisa e para, sem exceção fora do clique. O endereço vem da
        /// configuração já carregada pelo mono, trocada só durante o teste.</summary>
        [Fact]
        public void Onvio_com_servidor_de_token_fora_do_ar_avisa()
        {
            const BindingFlags interno = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
            // Reaches into ConfigurationManager's internal configuration system. This changes the
            // already loaded OnvioTokenUrl in memory without touching the config file.
            object sistema = typeof(ConfigurationManager).GetProperty("ConfigurationSystem", interno).GetValue(null);
            var token = ((Configuration)sistema.GetType().GetProperty("Configuration", interno).GetValue(sistema)).AppSettings.Settings["OnvioTokenUrl"];
            string url = token.Value;
            token.Value = "http://127.0.0.1:1/onvio/oauth/token";
            try
            {
                Assert.Equal(token.Value, ConfigurationManager.AppSettings["OnvioTokenUrl"]);
                Abrir();
                Tela.Em(() => Tela.Campo<TextBox>(form, "tbCodeOnvio").Text = "code-digitado");
                Assert.Equal(new[] { "Não foi possível buscar o refresh token. Possivel Code errado" }, Tela.Rodar(() => Tela.Clicar(form, "btOnvio")));
                // Seeds stored tokens and clears the typed code, so the second click goes down the
                // refresh-token path instead of the code path.
                Banco.Executar("update sist_empresa set refresh_token = 'renovacao', access_token = 'acesso', data_token = localtimestamp where empresa = 1 and filial = 1");
                Tela.Em(() => Tela.Campo<TextBox>(form, "tbCodeOnvio").Text = "");
                // This path shows a different message from the code path, which is asserted above.
                Assert.Equal(new[] { "Não foi possível buscar o token. Possivel Code errado" }, Tela.Rodar(() => Tela.Clicar(form, "btOnvio")));
                Assert.Equal("", Em("rtbOnvio", c => c.Text));
            }
            finally
            {
                // Restored in finally, so later tests in the same process see the original URL
                // even if an assertion fails.
                token.Value = url;
            }
        }
    }
}
