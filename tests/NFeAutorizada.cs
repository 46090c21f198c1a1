// NF-e depois da autorização (QuavoVex, guia "NFe Lote"): consultar as autorizadas (faixa e período),
// imprimir, gerar PDF e XML, enviar por e-mail (com a grade de resumo) e gerar o boleto. Notas 500..599
// da série 1, autorizadas direto em coml_nota (nfeProc em xml_nfe), com um título de R$ 100,00 cada.
extern alias nfe;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using C1.Win.C1FlexGrid;
using Newtonsoft.Json.Linq;
using Xunit;

namespace QuavoVex.Testes
{
    public class NFeAutorizada : IDisposable
    {
        /// <summary>
        /// Read once for the class from the company 1, branch 1 settings; every file the tests
        /// write or delete sits in this folder.
        /// </summary>
        static readonly string pasta = Banco.Valor("select pasta_xml_nfe from sist_empresa where empresa = 1 and filial = 1");
        /// <summary>
        /// TrimEnd('/') makes GetDirectoryName return the parent of the XML folder, not the folder
        /// itself. For example, ".../dados/xml/" gives ".../dados", the base for the spool, the
        /// mail server files and the summary spreadsheet.
        /// </summary>
        static readonly string dados = Path.GetDirectoryName(pasta.TrimEnd('/'));
        /// <summary>
        /// Same day format the grid status text and to_char(envio_email, 'dd/mm/yyyy') produce, so
        /// the assertions compare strings directly.
        /// </summary>
        static readonly string hoje = DateTime.Today.ToString("dd/MM/yyyy");
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets a fresh form, and Dispose
        /// closes it afterwards.
        /// </summary>
        readonly nfe::QuavoVex.FormEnvioNF form;

        public NFeAutorizada()
        {
            // Clears notes 500..599 left behind by an aborted earlier run before new ones are
            // created.
            Limpar();
            Dados.Cadastros();
            // cliente com cadastro de NF-e mas sem e-mail para a NF-e
            Banco.Executar("insert into sist_correntista (codigo, nome, cpf_cnpj) values (510, 'CLIENTE SEM EMAIL', '33000167000101') on conflict do nothing",
                           "insert into coml_cliente (codigo, email_nfe) values (510, null) on conflict do nothing");
            // Deletes files such as 500_1.xml, 501_1_NF.pdf or the boleto PDF of series 1. The
            // File.Exists checks and the "PDF missing" e-mail case then see only what the current
            // test wrote.
            foreach (var arquivo in Directory.GetFiles(pasta, "5??_1*"))
                File.Delete(arquivo);
            form = Tela.Em(() => new nfe::QuavoVex.FormEnvioNF());
        }

        public void Dispose()
        {
            // Closes the form before the rows go, then removes the notes this test created.
            Tela.Rodar(() => form.Close());
            Limpar();
        }

        /// <summary>
        /// Item and title rows for the range are removed before the notes with the same numbers.
        /// </summary>
        static void Limpar() =>
            Banco.Executar("delete from coml_nota_item where nota_fiscal between 500 and 599", "delete from coml_titulo where nota_fiscal between 500 and 599",
                           "delete from coml_nota where nota_fiscal between 500 and 599");

        static string Chave(int n)
        {
            // NF-e access key layout: UF 43, year and month, issuer CNPJ, model 55, series 001,
            // number in 9 digits, emission type 1, and the number again as the 8-digit numeric
            // code. That makes 43 digits before the check digit.
            string c = "43" + DateTime.Today.ToString("yyMM") + Dados.Cnpj + "55001" + n.ToString("D9") + "1" + n.ToString("D8");
            // Weights run 2..9 from the rightmost digit and then restart. The last digit weighs 2,
            // the ninth from the right weighs 9, and the tenth weighs 2 again.
            int soma = c.Reverse().Select((d, i) => (d - '0') * (2 + i % 8)).Sum();
            // Modulo 11 check digit: a remainder of 0 or 1 gives 0, any other remainder r gives 11
            // - r, so a remainder of 3 gives 8.
            return c + (soma % 11 < 2 ? 0 : 11 - soma % 11);
        }

        /// <summary>Nota da série 1 autorizada (nfeProc com o protNFe em xml_nfe, chave e protocolo).</summary>
        static void Autorizada(int n, int cliente = 100)
        {
            // Creates the note as not yet authorized, then the update below turns it into an
            // authorized one.
            Dados.NotaNFe(n, cliente);
            // Protocol is "1432600000" plus the number in five digits. For note 500 that is
            // 143260000000500, the value the hidden-button test expects in the DANFE.
            string xml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><nfeProc xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"4.00\"><NFe>" +
                $"<infNFe Id=\"NFe{Chave(n)}\" versao=\"4.00\"><ide><cUF>43</cUF><natOp>VENDA DE MERCADORIA</natOp><mod>55</mod><serie>1</serie>" +
                $"<nNF>{n}</nNF><tpAmb>2</tpAmb></ide><emit><CNPJ>{Dados.Cnpj}</CNPJ><xNome>EMPRESA TESTE LTDA</xNome></emit>" +
                "<dest><CNPJ>33000167000101</CNPJ><xNome>CLIENTE TESTE S.A.</xNome></dest><total><ICMSTot><vNF>100.00</vNF></ICMSTot></total></infNFe></NFe>" +
                $"<protNFe versao=\"4.00\"><infProt><tpAmb>2</tpAmb><chNFe>{Chave(n)}</chNFe><nProt>1432600000{n:D5}</nProt><cStat>100</cStat>" +
                "<xMotivo>Autorizado o uso da NF-e</xMotivo></infProt></protNFe></nfeProc>";
            // The same nfeProc goes into both XML columns. The XML uses only double quotes, so the
            // single-quoted SQL literal stays whole. Batch 50 is what the grid shows as "Lote Nº:
            // 50".
            Banco.Executar($"update coml_nota set nfe_autorizada = 'S', chave_nfe = '{Chave(n)}', protocolo_nfe = '1432600000{n:D5}', lote_numero = 50, " +
                           $"xml_nfe = '{xml}', xml_protocolo_nfe = '{xml}' where nota_fiscal = {n}");
        }

        void Abrir() => Tela.Rodar(() => form.Show());

        /// <summary>"Consultar NFs Aut." com a faixa informada no diálogo; devolve as notas da grade.</summary>
        List<string> Listar(int inicial, int final)
        {
            // The callback fills the range into the consultation dialog, confirms it, and returns
            // its DialogResult so the dialog closes as if OK had been clicked.
            Tela.Rodar(() => Tela.Clicar(form, "btBuscarNFautorizadas"), (f, texto) =>
            {
                var dialogo = (QuavoVex.FormConsultaNFautorizada)f;
                dialogo.txtNotaInicial.Text = inicial.ToString();
                dialogo.txtNotaFinal.Text = final.ToString();
                dialogo.btOk.PerformClick();
                return dialogo.DialogResult;
            });
            // The grid is read only after the dialog has closed and the form has filled it.
            return Notas();
        }

        /// <summary>
        /// Looked up again on every access, so it always reflects the grid the form currently
        /// holds.
        /// </summary>
        C1FlexGrid Grade => Tela.Em(() => Tela.Campo<C1FlexGrid>(form, "_gridResumo"));

        /// <summary>
        /// Row 0 is the header, so data rows run from 1 to Count - 1. With 3 rows, Range(1, 2)
        /// reads rows 1 and 2, taking the note number from column 0.
        /// </summary>
        List<string> Notas() => Tela.Em(() => Enumerable.Range(1, Grade.Rows.Count - 1).Select(i => Grade.GetData(i, 0).ToString()).ToList());

        /// <summary>
        /// IndexOf is zero-based and the header takes row 0, hence + 1. A note missing from the
        /// grid gives -1 + 1 = 0, the header row.
        /// </summary>
        int Linha(int nota) => Notas().IndexOf(nota.ToString()) + 1;

        /// <summary>Marca, na grade, a coluna (6 Danfe, 9 Boleto, 10/11 e-mail ao representante/transportadora) das notas.</summary>
        void Marcar(int coluna, params int[] notas)
        {
            // Each note is located separately, because Linha rereads the whole grid every time it
            // is called.
            foreach (int n in notas)
                Tela.Em(() => Grade.SetCellCheck(Linha(n), coluna, CheckEnum.Checked));
        }

        /// <summary>
        /// Code page 28591 is ISO-8859-1, which maps each byte to one char. Binary PDF content then
        /// survives as a string that Contains and Regex can search.
        /// </summary>
        static string Latin1(string arquivo) => Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(arquivo));

        [Fact]
        public void Consultar_NFs_autorizadas_lista_so_as_autorizadas_da_faixa_com_a_situacao_do_email()
        {
            Autorizada(500);
            Autorizada(501);
            Dados.NotaNFe(502);   // ainda não autorizada
            Banco.Executar("update coml_nota set envio_email = current_date where nota_fiscal = 501");
            Abrir();

            // The range includes 502, but only the authorized notes appear.
            Assert.Equal(new[] { "500", "501" }, Listar(500, 502));
            Assert.Equal(Chave(500), Tela.Em(() => Grade.GetData(1, 4)));
            // Column 5 joins e-mail state, batch, authorization and printed flag. With no e-mail
            // sent, the text reads "Não enviado".
            Assert.Equal("E-mail: Não enviado.    Lote Nº: 50.   Autorizada.   Impressa: Não.", Tela.Em(() => Grade.GetData(1, 5)));
            // With envio_email set, the date replaces "Não enviado", with three spaces after
            // "E-mail:".
            Assert.StartsWith("E-mail:   " + hoje + ".", (string)Tela.Em(() => Grade.GetData(2, 5)));
            Assert.Equal("500", Tela.Em(() => Grade.GetData(1, 8)));   // título padrão (parâmetro 921 = S)
            // Printing and e-mail become available once the grid has authorized notes.
            Assert.True(Tela.Em(() => Tela.Campo<Button>(form, "btImprimir").Enabled && Tela.Campo<Button>(form, "btEnviarEmail").Enabled));
        }

        [Fact]
        public void Consultar_NFe_data_lista_as_autorizadas_entre_a_menor_e_a_maior_nota_do_periodo()
        {
            Autorizada(500);
            Autorizada(501);
            Autorizada(502);
            Dados.NotaNFe(503);   // do período, mas não autorizada
            // Moves note 500 out of today's period, so only 501..503 are in the period and 503 is
            // not authorized.
            Banco.Executar("update coml_nota set emissao = emissao - interval '40 days' where nota_fiscal = 500");
            Abrir();
            Tela.Em(() =>
            {
                // Both pickers set to today make the period a single day.
                Tela.Campo<DateTimePicker>(form, "date_datainicio").Value = DateTime.Today;
                Tela.Campo<DateTimePicker>(form, "date_datafinal").Value = DateTime.Today;
            });

            Tela.Rodar(() => Tela.Clicar(form, "consultaNfsData"));

            Assert.Equal(new[] { "501", "502" }, Notas());
        }

        [Fact]
        public void Imprimir_marca_as_notas_impressas_e_manda_o_danfe_ao_rwrun60()
        {
            Autorizada(500);
            Autorizada(501);
            Autorizada(502);
            Abrir();
            Listar(500, 502);
            // Column 6 marks the DANFE; 502 stays unmarked and must stay unprinted.
            Marcar(6, 500, 501);
            // Start time used to tell this test's spool job from older ones.
            var antes = DateTime.Now;

            Tela.Rodar(() => Tela.Clicar(form, "btImprimir"));

            // coalesce turns a null printed flag into 'N', and || '' yields text, giving "S|S|N"
            // for 500..502.
            Assert.Equal("S|S|N", string.Join("|", Enumerable.Range(500, 3).Select(n => Banco.Valor($"select coalesce(impressa, 'N') || '' from coml_nota where nota_fiscal = {n}"))));
            Assert.Equal("55 25", Banco.Valor("select modelo || ' ' || login from coml_nota where nota_fiscal = 500"));
            Assert.Equal("S", Tela.Em(() => Grade.GetData(1, 7)).ToString());
            // Printing also fills the boleto form with a 15-digit batch number.
            Assert.Matches(@"^\d{15}$", Tela.Em(() => Tela.Campo<Belvebex.FormBoleto>(form, "FormBoleto")._loteBoleto));
            string trabalho = null;
            // Polls the spool for up to 100 × 200 ms, about 20 s. The one-second margin on the
            // write time allows for coarse file timestamps.
            for (int i = 0; i < 100 && trabalho == null; i++, Thread.Sleep(200))
                trabalho = Directory.GetFiles(Path.Combine(dados, "spool"), "*rel_danfe_lote.job")
                    .Where(a => File.GetLastWriteTime(a) >= antes.AddSeconds(-1)).Select(File.ReadAllText).FirstOrDefault();
            Assert.NotNull(trabalho);
            Assert.Contains("DESTYPE=(padrão: impressora/tela)", trabalho);
            // Only the marked notes, joined by a comma, reach the report parameters.
            Assert.Contains("p_nota_fiscal = 500,501\n", trabalho);
            Assert.Contains("P_ORIGEM = 3000", trabalho);
        }

        [Fact]
        public void Gerar_PDF_grava_o_danfe_de_cada_nota_marcada_pelo_rwrun60()
        {
            Autorizada(500);
            Autorizada(501);
            Abrir();
            Listar(500, 501);
            Marcar(6, 501);

            // Collects the texts of the message boxes shown during the click.
            var caixas = Tela.Rodar(() => Tela.Clicar(form, "btGerarPDFlote"));

            Assert.StartsWith("Os Arquivos PDF estão sendo gerados na pasta", caixas.Single());
            // PDF name pattern is number_series_NF.pdf.
            string pdf = Latin1(Path.Combine(pasta, "501_1_NF.pdf"));
            Assert.StartsWith("%PDF-1.4", pdf);
            Assert.Contains("rel_danfe_lote.rep", pdf);
            Assert.Contains("p_nota_fiscal = 501)", pdf);
            // 500 was not marked, and the constructor deleted any older file, so no PDF exists for
            // it.
            Assert.False(File.Exists(Path.Combine(pasta, "500_1_NF.pdf")));
        }

        [Fact]
        public void Gerar_XML_danfe_grava_o_xml_autorizado_de_cada_nota_marcada()
        {
            Autorizada(500);
            Abrir();
            Listar(500, 500);
            Marcar(6, 500);

            var caixas = Tela.Rodar(() => Tela.Clicar(form, "btXMLDanfe"));

            Assert.Equal("Arquivo XML gerado na pasta " + pasta + "\\.", caixas.Single());
            // The file holds exactly the xml_nfe column, the full nfeProc with the protocol.
            Assert.Equal(Banco.Valor("select xml_nfe from coml_nota where nota_fiscal = 500"), File.ReadAllText(Path.Combine(pasta, "500_1.xml")));
        }

        [Fact]
        public void Enviar_email_manda_xml_e_pdf_ao_cliente_com_copia_a_transportadora_e_aponta_cliente_sem_email()
        {
            Autorizada(500);
            Autorizada(502, cliente: 510);
            // Writes the PDFs beforehand, because sending fails for a note without its PDF, as the
            // summary test shows.
            foreach (int n in new[] { 500, 502 })   // os PDF que "Gerar PDF" grava
                File.WriteAllText(Path.Combine(pasta, n + "_1_NF.pdf"), "%PDF-1.4 danfe " + n);
            Abrir();
            Listar(500, 502);
            // Column 11 adds the carrier as recipient, which is why two addresses appear below.
            Marcar(11, 500);   // e-mail também à transportadora
            Marcar(6, 502);

            Tela.Rodar(() => Tela.Clicar(form, "btEnviarEmail"));

            // Row 1 of the summary is note 500, row 2 is note 502, whose client 510 has no NF-e
            // e-mail.
            var resumo = Tela.Em(() => Tela.Campo<C1FlexGrid>(form, "gridEmail"));
            Assert.Equal("E-mail enviado com Sucesso!", Tela.Em(() => resumo.GetData(1, 2)));
            Assert.StartsWith("Endereço de E-mail do Destinatário não definido.", (string)Tela.Em(() => resumo.GetData(2, 2)));
            Assert.True(Tela.Em(() => Tela.Campo<Panel>(form, "panelResumoEmail").Visible));
            Assert.StartsWith("E-mail:   " + hoje + ".   Lote Nº: 50.", (string)Tela.Em(() => Grade.GetData(1, 5)));
            // Only the note whose e-mail went out gets envio_email; 502 stays empty.
            Assert.Equal(hoje, Banco.Valor("select to_char(envio_email, 'dd/mm/yyyy') from coml_nota where nota_fiscal = 500"));
            Assert.Equal("", Banco.Valor("select envio_email from coml_nota where nota_fiscal = 502"));

            // Reads the recorded e-mails from the state endpoint of the service configured as
            // SefazUrl; the last entry is the one just sent.
            string estado = new WebClient().DownloadString(ConfigurationManager.AppSettings["SefazUrl"].Replace("sefaz/", "controle/estado"));
            var email = JObject.Parse(estado)["Emails"].Last;
            // Sorted so the comparison ignores recipient order.
            Assert.Equal(new[] { "nfe@cliente.example", "transp@t.example" }, email["Para"].Select(p => (string)p).OrderBy(p => p));
            string eml = File.ReadAllText(Path.Combine(dados, "servidores", "emails", (string)email["Arquivo"]));
            Assert.Contains("Subject: NFe 500_1 - EMPRESA TESTE LTDA", eml);
            Assert.Contains("attachment; filename=500_1.xml", eml);
            Assert.Contains("attachment; filename=500_1_NF.pdf", eml);
            // A zip for the note is also written under ArquivosZip.
            Assert.True(File.Exists(Path.Combine(pasta, "ArquivosZip", "500_1.zip")));
        }

        [Fact]
        public void Resumo_de_email_aponta_nota_sem_pdf_salva_a_grade_e_fecha()
        {
            Autorizada(500);
            Abrir();
            Listar(500, 500);
            Marcar(6, 500);
            // No PDF exists for 500 here, so the summary records a failure instead of a sent
            // e-mail.
            Tela.Rodar(() => Tela.Clicar(form, "btEnviarEmail"));
            string planilha = Path.Combine(dados, "ResumoEmail-500.xls");
            // Removes an older spreadsheet so the assertion reads only this save.
            File.Delete(planilha);

            var dialogo = Tela.Em(() => Tela.Campo<SaveFileDialog>(form, "DialogoBox"));
            // The callback answers the save dialog with the spreadsheet path.
            var caixas = Tela.Rodar(() => Tela.Campo<ToolStripButton>(form, "btSalvarResumoEmail").PerformClick(),
                                    (f, texto) => Tela.Salvar(dialogo, f, planilha));
            Tela.Rodar(() => Tela.Campo<ToolStripButton>(form, "btFecharResumoEmail").PerformClick());

            Assert.Equal("Conteúdo da Grade de Resumo Salvo com Sucesso!", caixas.Last());
            Assert.Contains("Falha no Envio. É necessária a geração do arquivo PDF desta nota para o envio do E-mail.", File.ReadAllText(planilha));
            Assert.False(Tela.Em(() => Tela.Campo<Panel>(form, "panelResumoEmail").Visible));
            // Closing the summary re-enables the batch menu panel.
            Assert.True(Tela.Em(() => Tela.Campo<Panel>(form, "painelMenuNFeLote").Enabled));
            Assert.Equal("", Banco.Valor("select envio_email from coml_nota where nota_fiscal = 500"));
        }
        [Fact]
        public void Boleto_grava_o_pdf_do_titulo_com_a_conta_escolhida_e_linha_digitavel_febraban()
        {
            Autorizada(500);
            Abrir();
            Listar(500, 500);
            // Column 9 marks the boleto, which the same PDF button then generates.
            Marcar(9, 500);
            string conta = null;

            var caixas = Tela.Rodar(() => Tela.Clicar(form, "btGerarPDFlote"), (f, texto) =>
            {
                // Any other dialog is answered with OK. From the account grid, the first row's
                // cells are captured joined by "|" before confirming.
                if (!(f is Belvebex.FormGrade grade)) return DialogResult.OK;
                conta = string.Join("|", grade.grdDados.Rows[0].Cells.Cast<DataGridViewCell>().Select(c => c.Value));
                grade.btOk.PerformClick();   // a conta da filial (parâmetro 998 = N; sem conta padrão, 1035 = 0)
                return grade.DialogResult;
            });

            Assert.Equal("1|BANCO DO BRASIL - CONTA MOVIMENTO|1", conta);
            Assert.StartsWith("Os Arquivos PDF estão sendo gerados", caixas.Last());
            // Name as written by the form, with a space before ".pdf".
            string pdf = Latin1(Path.Combine(pasta, "500_1_BoletoNF .pdf"));
            DateTime vencimento = DateTime.Today.AddDays(30);
            // PDF text strings are delimited by parentheses. The last value is agreement 1234567
            // followed by our number 0000050001, the same digits checked in the free field below.
            foreach (string texto in new[] { "CLIENTE TESTE S.A. - CPF/CNPJ 33.000.167/0001-01", "(100,00)", "(" + vencimento.ToString("dd/MM/yyyy") + ")", "(12345670000050001)" })
                Assert.Contains(texto, pdf);
            // Digit line layout 5.5 5.6 5.6 1 14; Skip(1) drops the whole-match group, leaving the
            // eight captured parts.
            var linha = Regex.Match(pdf, @"\((\d{5})\.(\d{5}) (\d{5})\.(\d{6}) (\d{5})\.(\d{6}) (\d) (\d{14})\)").Groups.Cast<Group>().Skip(1).Select(g => g.Value).ToArray();
            Assert.Equal(8, linha.Length);
            string campo1 = linha[0] + linha[1], campo2 = linha[2] + linha[3], campo3 = linha[4] + linha[5];
            foreach (string campo in new[] { campo1, campo2, campo3 })   // DV de cada campo: módulo 10
            {
                // Modulo 10: weights alternate 2, 1 from the right, and a product over 9 adds its
                // digits, so 7 × 2 = 14 counts as 1 + 4 = 5.
                int soma = campo.Substring(0, campo.Length - 1).Reverse().Select((d, i) => (d - '0') * (i % 2 == 0 ? 2 : 1)).Sum(p => p / 10 + p % 10);
                Assert.Equal((10 - soma % 10) % 10, campo[campo.Length - 1] - '0');
            }
            // código de barras: banco/moeda, DV geral (módulo 11, pesos 2..9), fator de vencimento, valor, campo livre
            string codigo = campo1.Substring(0, 4) + linha[6] + linha[7] + campo1.Substring(4, 5) + campo2.Substring(0, 10) + campo3.Substring(0, 10);
            // The DV position is removed and the other 43 digits are weighted 2..9 from the right.
            int resto = codigo.Remove(4, 1).Reverse().Select((d, i) => (d - '0') * (2 + i % 8)).Sum() % 11;
            // Remainders 0, 1 and 10 all give DV 1. Otherwise 11 - r applies, so r = 4 gives 7.
            Assert.Equal(resto < 2 || resto == 10 ? 1 : 11 - resto, codigo[4] - '0');
            Assert.Equal("0019", codigo.Substring(0, 4));
            // Due-date factor is 1000 plus the days since the base date in the code, followed by
            // 10000 cents, that is R$ 100,00.
            Assert.Equal((1000 + (vencimento - new DateTime(2025, 2, 22)).Days).ToString() + "0000010000", linha[7]);
            Assert.Equal("000000" + "1234567" + "0000050001" + "17", codigo.Substring(19));   // convênio de 7, nosso número, carteira
        }

        /// <summary>O botão (guia "Backup XML") é invisível (Visible = false): o teste o mostra para clicá-lo.</summary>
        [Fact]
        public void Botao_oculto_gera_o_pdf_do_danfe_da_nota_10374_serie_5()
        {
            // Note 10374 lies outside the 500..599 cleanup, so it is removed explicitly before
            // being created.
            Banco.Executar("delete from coml_nota where empresa = 1 and filial = 0 and nota_fiscal = 10374",
                           "insert into coml_nota (empresa, filial, nota_fiscal, serie, emissao, cliente) values (1, 0, 10374, '5', localtimestamp(0), 100)");
            Autorizada(500);
            // Copies note 500's nfeProc, so this DANFE shows 500's key and protocol.
            Banco.Executar("update coml_nota set xml_nfe = (select xml_nfe from coml_nota where nota_fiscal = 500) where nota_fiscal = 10374");
            Abrir();
            var erro = (Exception)null;

            var caixas = Tela.Rodar(() =>
            {
                // Selects the tab holding the button, then makes it visible so the click goes
                // through.
                Tela.Campo<TabControl>(form, "GuiaNFe").SelectedTab = Tela.Campo<TabPage>(form, "GuiaXml");
                Tela.Campo<Button>(form, "button1").Visible = true;
                try { Tela.Clicar(form, "button1"); }
                catch (Exception e) { erro = e; }   // o PDF é aberto no visualizador padrão, que não há aqui
            });
            // Removed before the assertions, so a failing assertion still leaves no row behind.
            Banco.Executar("delete from coml_nota where nota_fiscal = 10374");

            // Takes the PDF path from the single message box.
            string arquivo = Regex.Match(caixas.Single(), "^DANFE gerado em (.*)\\.$").Groups[1].Value;
            string pdf = Latin1(arquivo);
            Assert.StartsWith("%PDF-1.4", pdf);
            Assert.Contains("Chave de acesso: " + Chave(500), pdf);
            Assert.Contains("Protocolo de autorizacao: 143260000000500", pdf);
            Assert.EndsWith("10374-5_NF.pdf", arquivo);
            // Passes with no error or with the Win32Exception from opening the file; any other
            // exception is shown in the failure message.
            Assert.True(erro == null || erro is System.ComponentModel.Win32Exception, erro?.ToString());
            File.Delete(arquivo);
        }
    }
}

