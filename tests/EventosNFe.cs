// Eventos da NF-e: cancelamento, inutilização (da nota e por faixa), CC-e (envio, impressão, PDF, XML,
// e-mail), XML de cancelamento/inutilização e o desacordo de CT-e, pelo formulário de verdade, o NFe_Util_2G
// substituto e o SEFAZ substituto. Notas 600 a 699: série 1 as que o SEFAZ precisa conhecer, autorizadas pelo
// "Gerar NFe Lote" (como em EmissaoNFe); série 2 a da CC-e já registrada, gravada direto no banco.
extern alias nfe;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace QuavoVex.Testes
{
    /// <summary>
    /// Drives the NF-e events screen end to end for notes 600 to 699. Each test seeds the database
    /// through Dados and Banco, opens the real FormEnvioNF, clicks one button through Tela and
    /// answers every dialog with a Responder closure. It then checks three traces: the requests
    /// saved under servidores/recebidos, the JSON state of the SEFAZ server read by Estado, and the
    /// columns, files and e-mails the program writes. xunit builds a new instance for each test, so
    /// the constructor and Dispose wrap every test: both clear the 600–699 rows, and the working
    /// directory is moved to the data folder and restored afterwards. Clicar returns the texts of
    /// the boxes shown as a list, while rows of the error form are collected in erros.
    /// </summary>
    public class EventosNFe : IDisposable
    {
        /// <summary>
        /// Read once for the whole run; every output path the tests check is built from this
        /// folder.
        /// </summary>
        static readonly string pasta = Banco.Valor("select pasta_xml_nfe from sist_empresa where empresa = 1 and filial = 1");
        /// <summary>
        /// Trimming the trailing slash makes GetDirectoryName return the parent folder: for
        /// "/d/xml/" it yields "/d", while the untrimmed value would give "/d/xml" itself.
        /// </summary>
        static readonly string dados = Path.GetDirectoryName(pasta.TrimEnd('/'));
        /// <summary>
        /// Field initialisers run before the constructor body, so this keeps the directory that was
        /// in force before it is switched to dados.
        /// </summary>
        readonly string pastaAntes = Environment.CurrentDirectory;
        readonly nfe::QuavoVex.FormEnvioNF form;
        /// <summary>
        /// Filled by Responder from FormErroNF rows, one string per row with the cells joined by "
        /// | ".
        /// </summary>
        readonly List<string> erros = new List<string>();

        public EventosNFe()
        {
            // O xunit roda os testes na pasta do executor; o programa grava "C:\Belvebex\..." relativo à pasta de
            // trabalho (a de scripts/quavovex e scripts/testes), que volta a ser a dos dados.
            Environment.CurrentDirectory = dados;
            // Clearing here as well as in Dispose means a test starts without leftover 600–699
            // rows even when an earlier run stopped before its Dispose.
            Limpar();
            // Built through Tela.Em, so the form lives on the thread that Tela uses for every
            // later click and field access.
            form = Tela.Em(() => new nfe::QuavoVex.FormEnvioNF());
        }

        public void Dispose()
        {
            // The form is closed while the working directory still points at dados; only then are
            // the rows removed and the directory restored.
            Tela.Rodar(() => form.Close());
            Limpar();
            Environment.CurrentDirectory = pastaAntes;
        }

        /// <summary>
        /// Removes CC-e, items and titles before coml_nota itself, so the rows that refer to a note
        /// go before the note.
        /// </summary>
        static void Limpar() =>
            Banco.Executar("delete from fisc_carta_correcao_eletronica where nota_fiscal between 600 and 699",
                           "delete from coml_nota_item where nota_fiscal between 600 and 699", "delete from coml_titulo where nota_fiscal between 600 and 699",
                           "delete from coml_nota where nota_fiscal between 600 and 699");

        /// <summary>
        /// The column argument is pasted into the SQL, so callers also pass expressions such as
        /// "nf_inutilizada || ' ' || protocolo_nfe" to read two values as one string.
        /// </summary>
        static string Nota(int nota, string coluna) => Banco.Valor($"select {coluna} from coml_nota where nota_fiscal = {nota}");
        /// <summary>
        /// Same lookup for a CC-e row, using carta 1 unless another numero_correcao is given.
        /// </summary>
        static string CCe(int nota, string coluna, int numero = 1) =>
            Banco.Valor($"select {coluna} from fisc_carta_correcao_eletronica where nota_fiscal = {nota} and numero_correcao = {numero}");

        /// <summary>
        /// Derives the state address from the SefazUrl setting by replacing "sefaz/" with
        /// "controle/estado", then parses the reply as JSON that the tests index by NFe,
        /// Inutilizacoes, Emails and EventosCTeExternos.
        /// </summary>
        static JObject Estado() => JObject.Parse(new WebClient { Encoding = Encoding.UTF8 }.DownloadString(
            ConfigurationManager.AppSettings["SefazUrl"].Replace("sefaz/", "controle/estado")));
        /// <summary>
        /// Returns the contents of the saved requests (or another file kind via tipo) for one
        /// service in file-name order, so Last() is the file whose name sorts last; a missing
        /// folder gives an empty array, so count checks start from zero.
        /// </summary>
        static string[] Recebidos(string servico, string tipo = "req")
        {
            string p = Path.Combine(dados, "servidores", "recebidos");
            return !Directory.Exists(p) ? new string[0]
                : Directory.GetFiles(p, "*-POST-sefaz_" + servico + "." + tipo).OrderBy(a => a).Select(File.ReadAllText).ToArray();
        }
        /// <summary>
        /// Takes the text of the first element with that name that holds no child tags; when the
        /// element is absent the failed match yields "", which then fails the Assert.Equal that
        /// compares it.
        /// </summary>
        static string Trecho(string xml, string elemento) => Regex.Match(xml, "<" + elemento + ">([^<]*)</" + elemento + ">").Groups[1].Value;

        /// <summary>
        /// Builds an access key: "43" as expected in cUF, the current yyMM, the CNPJ, the model,
        /// series 001, the number in nine digits, "1", the number again in eight digits, and then
        /// one check digit.
        /// </summary>
        static string Chave(string cnpj, string modelo, int numero)
        {
            string c = "43" + DateTime.Today.ToString("yyMM") + cnpj + modelo + "001" + numero.ToString("D9") + "1" + numero.ToString("D8");
            // Weights run from 2 to 9 starting at the rightmost digit and then wrap around, so the
            // last digit is multiplied by 2, the eighth from the right by 9 and the ninth by 2
            // again.
            int soma = c.Reverse().Select((d, i) => (d - '0') * (2 + i % 8)).Sum();
            // Remainders 0 and 1 give the digit 0; otherwise the digit is 11 minus the remainder.
            // For example, a sum of 150 leaves 150 % 11 = 7 and gives the digit 4.
            return c + (soma % 11 < 2 ? 0 : 11 - soma % 11);
        }

        // Responde às caixas: confirma o ambiente de testes e as perguntas, guarda as linhas do FormErroNF e
        // preenche os diálogos de nota/série como o usuário.
        Func<Form, string, DialogResult> Responder(int nota = 0, string serie = "1", int final = 0) => (f, texto) =>
        {
            // Each case matches a form type and fills that dialog's note and series fields, then
            // confirms with its own OK button; the value returned is whatever DialogResult the
            // dialog set on that click.
            switch (f)
            {
                case global::QuavoVex.FormErroNF fe:
                    // Every row of the error summary is kept, which is why the duplicate-cancel
                    // test can expect exactly one entry.
                    foreach (DataGridViewRow r in fe.gradeResumo.Rows)
                        erros.Add(string.Join(" | ", r.Cells.Cast<DataGridViewCell>().Select(c => c.Value)));
                    return DialogResult.OK;
                case global::QuavoVex.FormCancelarNF d:
                    d.txtNotaFiscal.Text = nota.ToString();
                    // A final of 0 leaves the end field empty so that only one note is handled; a
                    // value such as 612 turns the action into the range 610..612.
                    d.txtNotaFiscalFinal.Text = final == 0 ? "" : final.ToString();
                    d.txtSerie.Text = serie;
                    d.btOk.PerformClick();
                    return d.DialogResult;
                case global::QuavoVex.FormGerarXMLcancelamento d:
                    d.txtNotaFiscal.Text = nota.ToString();
                    d.txtSerie.Text = serie;
                    d.btOk.PerformClick();
                    return d.DialogResult;
                case nfe::QuavoVex.FormCCe d:
                    d.txtNotaFiscal.Text = nota.ToString();
                    d.txtSerie.Text = serie;
                    d.btOk.PerformClick();
                    return d.DialogResult;
            }
            // Any other box is a message: a question ending in "?" or the test-environment notice
            // gets Yes so the flow goes on, and everything else gets OK.
            return texto.EndsWith("?") || texto.StartsWith("O NFe Belvebex encontra-se em ambiente de TESTES") ? DialogResult.Yes : DialogResult.OK;
        };

        /// <summary>
        /// Runs the click through Tela with the given answers, or the defaults when none are given,
        /// and returns the box texts in the order they were shown.
        /// </summary>
        List<string> Clicar(string botao, Func<Form, string, DialogResult> responder = null) =>
            Tela.Rodar(() => Tela.Clicar(form, botao), responder ?? Responder());

        void Abrir(bool utilidades = false)
        {
            Tela.Rodar(() => form.Show());
            // Switching tabs happens on the form's thread through Tela.Em, like every other field
            // access.
            if (utilidades)   // os botões da guia "Utilidades NFe" (usuário 25) só respondem com a guia à vista
                Tela.Em(() => Tela.Campo<TabControl>(form, "GuiaNFe").SelectedTab = Tela.Campo<TabPage>(form, "guiaAssinatura"));
        }

        /// <summary>Abre o formulário e autoriza a nota pelo "Gerar NFe Lote" (o SEFAZ substituto passa a conhecê-la).</summary>
        void Autorizar(int nota)
        {
            Dados.NotaNFe(nota);
            Abrir();
            Clicar("btGerarNFeLote");
            // Stops the test here when the lot did not mark the note as authorized, since every
            // later check assumes the SEFAZ knows the key.
            Assert.Equal("S", Nota(nota, "nfe_autorizada"));
        }

        /// <summary>A nota cancelada no sistema: o faturamento grava a situação 1 e o motivo, que o cancelamento manda ao SEFAZ.</summary>
        static void CanceladaNoSistema(int nota, string motivo = "CLIENTE DESISTIU DA COMPRA") =>
            Banco.Executar($"update coml_nota set situacao = 1, motivo_canc = '{motivo}' where nota_fiscal = {nota}");

        [Fact]
        public void Cancelar_NFe_autorizada_registra_o_evento_e_o_segundo_cancelamento_e_recusado()
        {
            Autorizar(600);
            CanceladaNoSistema(600);
            // Only the first space-separated part of protocolo_nfe is taken as the authorization
            // protocol, which the cancel request must quote in nProt.
            string chave = Nota(600, "chave_nfe"), nProtAutorizacao = Nota(600, "protocolo_nfe").Split(' ')[0];

            Assert.Contains("NFe cancelada com sucesso!", Clicar("btCancelarNFe", Responder(600)));

            // Last() picks this cancel's request out of every saved nfe_evento request.
            string pedido = Recebidos("nfe_evento").Last();
            // The request must carry tpEvento 110111, the note's key, the authorization protocol
            // and the motive written by CanceladaNoSistema.
            Assert.Equal(new[] { "110111", chave, nProtAutorizacao, "CLIENTE DESISTIU DA COMPRA" },
                         new[] { "tpEvento", "chNFe", "nProt", "xJust" }.Select(e => Trecho(pedido, e)));
            var estado = Estado()["NFe"][chave];
            Assert.Equal("cancelado", (string)estado["Situacao"]);
            // Single() also proves that exactly one event was registered for the key.
            string nProtEvento = (string)estado["Eventos"].Single()["NProt"];
            // After cancelling, protocolo_nfe holds the event protocol in place of the
            // authorization protocol.
            Assert.Equal(nProtEvento, Nota(600, "protocolo_nfe"));
            Assert.NotEqual("", Nota(600, "data_retorno_cancto_nfe"));
            string xml = Nota(600, "xml_cancelamento");   // a consulta depois do cancelamento: 101 com o procEventoNFe
            Assert.StartsWith("<?xml version=\"1.0\" encoding=\"UTF-8\"?><retConsSitNFe", xml);
            Assert.Contains("<cStat>101</cStat>", xml);
            Assert.Contains("<nProt>" + nProtEvento + "</nProt></infEvento></retEvento></procEventoNFe>", xml);

            // A second click on the same note, which the SEFAZ answers as a duplicate.
            var caixas = Clicar("btCancelarNFe", Responder(600));

            Assert.Contains("Não foi possível efetuar o cancelamento.\nVerifique as inconsistencias listadas.", caixas);
            // Assert.Single proves there is only one error row; its fields are the note, the
            // series, the message, the lot status and, fifth, the path of the saved reply.
            var campos = Assert.Single(erros).Split(new[] { " | " }, StringSplitOptions.None);
            Assert.Equal(new[] { "600", "1", "Cancelando NFe: Não foi possível efetuar o cancelamento Rejeição: Duplicidade de Evento", "128 - Lote de Evento Processado" },
                         campos.Take(4));
            Assert.Contains("<cStat>573</cStat>", File.ReadAllText(campos[4]));   // a resposta do SEFAZ, gravada pelo criaArquivo
            // The rejection leaves both the stored protocol and the server's event list unchanged.
            Assert.Equal(nProtEvento, Nota(600, "protocolo_nfe"));
            Assert.Single(Estado()["NFe"][chave]["Eventos"]);
        }

        /// <summary>O motivo vem de coml_nota.motivo_canc (pkgnfe.nfe_cancto); com menos de 15 letras nada vai ao SEFAZ.</summary>
        [Fact]
        public void Cancelar_com_motivo_de_menos_de_15_caracteres_e_recusado()
        {
            Dados.NotaNFe(605);
            // The note is marked as authorized directly in the database with a computed key, so no
            // lot is sent for it.
            Banco.Executar("update coml_nota set nfe_autorizada = 'S', chave_nfe = '" + Chave(Dados.Cnpj, "55", 605) + "', protocolo_nfe = '143260000099999' where nota_fiscal = 605");
            // "ERRO DIGITADO" has 13 characters, two fewer than the minimum of 15.
            CanceladaNoSistema(605, "ERRO DIGITADO");
            Abrir();
            // Counting before and after the click shows that no nfe_evento request was saved.
            int eventos = Recebidos("nfe_evento").Length;

            var caixas = Clicar("btCancelarNFe", Responder(605));

            Assert.Equal("O motivo de cancelamento deve ter quinze ou mais caracteres.", caixas.Last());
            Assert.Equal(eventos, Recebidos("nfe_evento").Length);
            Assert.Equal("", Nota(605, "xml_cancelamento"));
        }

        [Fact]
        public void Inutilizar_NFe_nao_autorizada_inutiliza_a_faixa_no_SEFAZ_e_marca_a_nota()
        {
            // The note is seeded but never authorized, so the cancel button takes the
            // inutilization path.
            Dados.NotaNFe(610);
            CanceladaNoSistema(610, "NUMERACAO PULADA NO FATURAMENTO");
            Abrir();

            // Passing final: 612 makes the range 610 to 612, matching nNFIni and nNFFin below.
            Assert.Contains("NFe cancelada com sucesso!", Clicar("btCancelarNFe", Responder(610, final: 612)));

            string pedido = Recebidos("nfe_inutilizacao").Last();
            Assert.Equal(new[] { "43", Dados.Cnpj, "55", "1", "610", "612", "NUMERACAO PULADA NO FATURAMENTO" },
                         new[] { "cUF", "CNPJ", "mod", "serie", "nNFIni", "nNFFin", "xJust" }.Select(e => Trecho(pedido, e)));
            string nProt = (string)Estado()["Inutilizacoes"].Last["NProt"];
            // The flag and the protocol are read in one query: "S", a space, then the protocol of
            // the last inutilization held by the server.
            Assert.Equal("S " + nProt, Nota(610, "nf_inutilizada || ' ' || protocolo_nfe"));
            Assert.NotEqual("", Nota(610, "nf_inutilizada_data"));
            string xml = Nota(610, "xml_cancelamento");
            Assert.StartsWith("<?xml version=\"1.0\" encoding=\"UTF-8\"?><procInutNFe", xml);
            Assert.Contains("<cStat>102</cStat>", xml);
            Assert.Contains("<nProt>" + nProt + "</nProt>", xml);
        }

        /// <summary>Só inutiliza as séries dos parâmetros 160 e 955 (as duas são "1" na carga).</summary>
        [Fact]
        public void Inutilizar_NFe_de_outra_serie_e_recusado()
        {
            // Inserted with no other data and with series 3, outside the accepted series, so the
            // check happens before any request is sent.
            Banco.Executar("insert into coml_nota (empresa, filial, nota_fiscal, serie, situacao, motivo_canc) values (1, 1, 615, '3', 1, 'NUMERACAO PULADA NO FATURAMENTO')");
            Abrir();
            int pedidos = Recebidos("nfe_inutilizacao").Length;

            Assert.Equal("Não foi possível efetuar a inutilização.\nSérie inválida.", Clicar("btCancelarNFe", Responder(615, "3")).Last());
            // No new nfe_inutilizacao request is saved and the flag stays empty.
            Assert.Equal(pedidos, Recebidos("nfe_inutilizacao").Length);
            Assert.Equal("", Nota(615, "nf_inutilizada"));
        }

        [Fact]
        public void Inutilizar_por_faixa_manda_a_faixa_ao_SEFAZ_e_a_repetida_e_recusada()
        {
            // The range fields are on the Utilidades tab, so that tab is shown before the fields
            // are typed into.
            Abrir(utilidades: true);
            Tela.Em(() =>
            {
                Assert.Equal("1", Tela.Campo<Control>(form, "tbInativaSerie").Text);   // a série do parâmetro 160
                Tela.Campo<Control>(form, "tbInativaIni").Text = "640";
                Tela.Campo<Control>(form, "tbInativaFin").Text = "645";
            });

            Assert.Equal("Faixa de notas inutilizadas com sucesso!102 - Inutilização de número homologado\n\nInutilização de número homologado",
                         Clicar("btInativar").Single());
            string pedido = Recebidos("nfe_inutilizacao").Last();
            // xJust here is a fixed text supplied by the program; the test does not type it.
            Assert.Equal(new[] { "1", "640", "645", "ERRO DE DIGITACAO DA SEQUENCIA DAS NOTAS NO SISTEMA" },
                         new[] { "serie", "nNFIni", "nNFFin", "xJust" }.Select(e => Trecho(pedido, e)));

            // Sending the same 640..645 range again is refused by the SEFAZ with status 256.
            Assert.Equal("Não foi possível efetuar a Inutilização.\nVerifique as inconsistencias listadas.256 - Rejeição: Uma NF-e da faixa já está inutilizada " +
                         "na Base de dados da SEFAZ\n\nRejeição: Uma NF-e da faixa já está inutilizada na Base de dados da SEFAZ", Clicar("btInativar").Single());
        }

        [Fact]
        public void Carta_de_correcao_registrada_no_SEFAZ_grava_protocolo_situacao_e_xml()
        {
            Autorizar(620);
            // Carta 1 is inserted with no situacao or protocol, so the button sends it to the
            // SEFAZ.
            Banco.Executar("insert into fisc_carta_correcao_eletronica (empresa, filial, nota_fiscal, serie, numero_correcao, descricao) " +
                           "values (1, 1, 620, '1', 1, 'ENDERECO DE ENTREGA CORRETO: RUA B, 10')");
            string chave = Nota(620, "chave_nfe");

            Assert.Equal("Carta correção enviada com sucesso!", Clicar("btnCCE", Responder(620)).Last());

            string pedido = Recebidos("nfe_evento").Last();
            Assert.Equal(new[] { "110110", chave, "1", "ENDERECO DE ENTREGA CORRETO: RUA B, 10" },
                         new[] { "tpEvento", "chNFe", "nSeqEvento", "xCorrecao" }.Select(e => Trecho(pedido, e)));
            var evento = Estado()["NFe"][chave]["Eventos"].Single();
            Assert.Equal("110110", (string)evento["TpEvento"]);
            // After registration the row holds situacao 9 and the protocol of the event on the
            // server.
            Assert.Equal("9 " + (string)evento["NProt"], CCe(620, "situacao || ' ' || numero_protocolo"));
            Assert.NotEqual("", CCe(620, "data_protocolo"));
            Assert.Contains("<cStat>135</cStat>", CCe(620, "xml_retorno"));
            string xml = CCe(620, "xml_cce");
            Assert.StartsWith("<?xml version=\"1.0\" encoding=\"UTF-8\"?><procEventoNFe", xml);
            Assert.Contains("<nProt>" + (string)evento["NProt"] + "</nProt></infEvento></retEvento></procEventoNFe>", xml);
        }

        /// <summary>
        /// Only nSeqEvento differs between cartas, so a file or e-mail that holds 2 shows that the
        /// latest carta was used.
        /// </summary>
        const string XmlCCe = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><procEventoNFe xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"1.00\">" +
                              "<evento><infEvento><nSeqEvento>{0}</nSeqEvento></infEvento></evento></procEventoNFe>";

        /// <summary>Nota 650 da série 2 (o lote usa a série 1), autorizada, com as CC-e 1 e 2 registradas no SEFAZ.</summary>
        static void CCeRegistrada()
        {
            Dados.Cadastros();
            Banco.Executar("insert into coml_nota (empresa, filial, nota_fiscal, serie, emissao, cliente, valor_nota, nfe_autorizada, chave_nfe, protocolo_nfe) " +
                           $"values (1, 1, 650, '2', localtimestamp(0), 100, 100.00, 'S', '{Chave(Dados.Cnpj, "55", 650)}', '143260000088888')");
            // Both cartas already carry situacao 9, a protocol ending in their own number and the
            // XmlCCe text with that number, which is the state the 620 test reaches after
            // registration.
            foreach (int n in new[] { 1, 2 })
                Banco.Executar("insert into fisc_carta_correcao_eletronica (empresa, filial, nota_fiscal, serie, numero_correcao, descricao, situacao, numero_protocolo, xml_cce) " +
                               $"values (1, 1, 650, '2', {n}, 'CORRECAO NUMERO {n} DA NOTA', 9, '14326000007777{n}', '{string.Format(XmlCCe, n)}')");
            // Removes files left by earlier runs for note 650 series 2, so file checks can pass
            // only on what the current test writes.
            foreach (var arquivo in Directory.GetFiles(pasta, "650_2*"))
                File.Delete(arquivo);
        }

        static string Trabalho(string relatorio, DateTime desde)
        {
            // Polls up to 100 times with 200 ms pauses, about 20 seconds, for a spool job whose
            // name ends with the report name.
            for (int i = 0; i < 100; i++, System.Threading.Thread.Sleep(200))
            {
                // Files written up to one second before desde still count, so a job stamped in the
                // same second as the click is not missed.
                var arquivo = Directory.GetFiles(Path.Combine(dados, "spool"), "*" + relatorio + ".job").FirstOrDefault(a => File.GetLastWriteTime(a) >= desde.AddSeconds(-1));
                if (arquivo != null) return File.ReadAllText(arquivo);
            }
            // On timeout the empty string makes the caller's Assert.Contains fail.
            return "";
        }

        /// <summary>O relatório recebe a série da CC-e, não a do lote.</summary>
        [Fact]
        public void Imprimir_CCe_manda_a_ultima_carta_da_nota_e_serie_ao_rwrun60()
        {
            CCeRegistrada();
            Abrir();
            // Taken before the click so that Trabalho ignores older jobs of the same report.
            var antes = DateTime.Now;

            Clicar("c1Button1", Responder(650, "2"));

            string trabalho = Trabalho("rel0537", antes);
            Assert.Contains("DESTYPE=(padrão: impressora/tela)", trabalho);
            // Each parameter must end its own line; P_carta_correcao 2 is the later of the two
            // seeded cartas, and p_serie 2 is the CC-e's series.
            foreach (string linha in new[] { "p_nota_fiscal = 650", "P_carta_correcao = 2", "p_serie = 2", "p_login = 25" })
                Assert.Contains(linha + "\n", trabalho);
        }

        [Fact]
        public void Gerar_PDF_CCe_grava_o_pdf_da_carta_com_a_serie_da_nota()
        {
            CCeRegistrada();
            Abrir();

            Assert.StartsWith("Os Arquivos PDF estão sendo gerados na pasta " + pasta, Clicar("btnPdfCCe", Responder(650, "2")).Last());

            // Code page 28591 (ISO-8859-1) maps each byte to one character, so the PDF bytes can
            // be searched as text.
            string pdf = Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(Path.Combine(pasta, "650_2_cce.pdf")));
            Assert.StartsWith("%PDF-1.4", pdf);
            // The report name and each parameter, followed by its closing parenthesis, must appear
            // in the PDF text.
            foreach (string texto in new[] { "rel0537.rep", "p_nota_fiscal = 650)", "P_carta_correcao = 2)", "p_serie = 2)" })
                Assert.Contains(texto, pdf);
        }

        [Fact]
        public void Gerar_XML_CCe_grava_o_xml_da_ultima_carta_registrada()
        {
            CCeRegistrada();
            Abrir();

            Assert.Equal("XML gravado com sucesso. Na pasta: " + pasta + "\\650_2-CCe.xml", Clicar("btnxmlCCe", Responder(650, "2")).Last());
            // The written file must equal carta 2's xml_cce exactly.
            Assert.Equal(string.Format(XmlCCe, 2), File.ReadAllText(Path.Combine(pasta, "650_2-CCe.xml")));
        }

        string UltimoEmail()
        {
            // Last() is the most recent e-mail the server received, and it must have only this one
            // recipient.
            var email = Estado()["Emails"].Last;
            Assert.Equal("nfe@cliente.example", (string)email["Para"].Single());
            // The state gives only the file name; the message itself is read from
            // servidores/emails.
            return File.ReadAllText(Path.Combine(dados, "servidores", "emails", (string)email["Arquivo"]));
        }

        [Fact]
        public void Enviar_email_CCe_manda_o_xml_e_o_pdf_da_carta_ao_cliente()
        {
            CCeRegistrada();
            // Written beforehand because the e-mail attaches this file.
            File.WriteAllText(Path.Combine(pasta, "650_2_cce.pdf"), "%PDF-1.4 cce 650");   // o que "Gerar PDF CCe" grava
            Abrir();
            // The e-mail count before the click, so the next check can see exactly one more.
            int emails = Estado()["Emails"].Count();

            Assert.Equal("E-mail da carta de correção enviado com sucesso!.", Clicar("btnemailCCe", Responder(650, "2")).Last());

            Assert.Equal(emails + 1, Estado()["Emails"].Count());
            string eml = UltimoEmail();
            Assert.Contains("Subject: NFe - CCe 650_2 - EMPRESA TESTE LTDA", eml);
            Assert.Contains("attachment; filename=650_2-CCe.xml", eml);
            Assert.Contains("attachment; filename=650_2_cce.pdf", eml);
            // Sending the e-mail also writes the carta's XML file next to the PDF.
            Assert.Equal(string.Format(XmlCCe, 2), File.ReadAllText(Path.Combine(pasta, "650_2-CCe.xml")));
        }

        /// <summary>A CC-e mais recente já está registrada: "Carta Correção" não a reenvia ao SEFAZ e oferece mandá-la ao cliente.</summary>
        [Fact]
        public void Carta_de_correcao_ja_registrada_so_oferece_o_email_ao_cliente()
        {
            CCeRegistrada();
            File.WriteAllText(Path.Combine(pasta, "650_2_cce.pdf"), "%PDF-1.4 cce 650");
            Abrir();
            // Counted before the click to show that nothing is sent to the SEFAZ again.
            int eventos = Recebidos("nfe_evento").Length;

            var caixas = Clicar("btnCCE", Responder(650, "2"));

            // After the first box, the question ends in "?", so Responder answers Yes and the
            // e-mail is sent.
            Assert.Equal(new[] { "Carta de correção já enviada para esta nota! Deseja enviar o XML da CCe para o cliente?", "E-mail da carta de correção enviado com sucesso!." },
                         caixas.Skip(1).ToArray());
            Assert.Equal(eventos, Recebidos("nfe_evento").Length);
            Assert.Contains("attachment; filename=650_2-CCe.xml", UltimoEmail());
        }

        [Fact]
        public void Gerar_XML_de_cancelamento_grava_o_arquivo_e_o_manda_por_email()
        {
            Dados.NotaNFe(630);
            CanceladaNoSistema(630);
            // The stored XML must be written to the file unchanged.
            const string xml = "<retConsSitNFe><cStat>101</cStat></retConsSitNFe>";
            // The authorization and xml_cancelamento are set directly, so no SEFAZ call is needed
            // for this note.
            Banco.Executar($"update coml_nota set nfe_autorizada = 'S', chave_nfe = '{Chave(Dados.Cnpj, "55", 630)}', xml_cancelamento = '{xml}' where nota_fiscal = 630");
            Abrir();

            var caixas = Clicar("btGerarXMLCancelamento", Responder(630));

            // The button tries cancellation and then inutilization: for this cancelled note the
            // cancel file is written and mailed after Yes to the question, then the inutilization
            // part reports that the note is not listed.
            Assert.Equal(new[] { "Arquivo XML de Cancelamento gerado com Sucesso em:\n\n" + pasta + "\\XML de Cancelamento.", "Gostaria de enviar e-mail com o XML de cancelamento?",
                                 "E-mail do XML de cancelamento enviado com sucesso!.", "A Nota Fiscal informada não se encontra na relação de Notas Fiscais Inutilizadas." },
                         caixas.Skip(1).ToArray());
            Assert.Equal(xml, File.ReadAllText(Path.Combine(pasta, "XML de Cancelamento", "Canc_630_1.xml")));
            string eml = UltimoEmail();
            Assert.Contains("Subject: NFe - XML Cancelamento 630_1 - EMPRESA TESTE LTDA", eml);
            Assert.Contains("attachment; filename=Canc_630_1.xml", eml);
        }

        [Fact]
        public void Gerar_XML_de_inutilizacao_grava_o_arquivo_da_nota_inutilizada()
        {
            const string xml = "<procInutNFe><cStat>102</cStat></procInutNFe>";
            // An inutilized, not cancelled note with its stored XML, so the boxes come in the
            // reverse order of the cancellation test.
            Banco.Executar($"insert into coml_nota (empresa, filial, nota_fiscal, serie, situacao, nf_inutilizada, xml_cancelamento) values (1, 1, 611, '1', 1, 'S', '{xml}')");
            Abrir();

            var caixas = Clicar("btGerarXMLCancelamento", Responder(611));

            Assert.Equal(new[] { "A Nota Fiscal informada não se encontra na relação de Notas Fiscais Canceladas.",
                                 "Arquivo XML de Inutilização gerado com Sucesso em:\n\n" + pasta + "\\XML de Inutilização." }, caixas.Skip(1).ToArray());
            Assert.Equal(xml, File.ReadAllText(Path.Combine(pasta, "XML de Inutilização", "Inut_611_1.xml")));
        }

        [Fact]
        public void Desacordo_de_CTe_registra_o_evento_grava_o_xml_e_o_repetido_e_recusado()
        {
            // A key with a CNPJ other than the company's and model 57, number 123.
            string chave = Chave("11444777000161", "57", 123);   // CT-e de uma transportadora em que a empresa é tomadora
            string arquivo = Path.Combine(dados, "C:", "Belvebex", chave + ".xml");
            // Deleted first so that reading the file below proves this run wrote it.
            File.Delete(arquivo);
            Abrir(utilidades: true);
            // The key is typed into the Utilidades field as a user would.
            Tela.Em(() => Tela.Campo<Control>(form, "tbChaveCTe").Text = chave);

            Assert.Equal("XML Recusa salvo na pasta c:\\Belvebex - Evento informado na CTe135 - Evento registrado e vinculado a CT-e", Clicar("btEfetivarDesacordo").Single());

            string pedido = Recebidos("cte_evento").Last();
            // The request must carry the company's own CNPJ and the program's fixed observation
            // text.
            Assert.Equal(new[] { "610110", chave, Dados.Cnpj, "CT-e emitido com dados incorretos" },
                         new[] { "tpEvento", "chCTe", "CNPJ", "xObs" }.Select(e => Trecho(pedido, e)));
            // Single() shows there is one event for the key on the server; its protocol must
            // appear in the saved XML.
            string nProt = (string)Estado()["EventosCTeExternos"][chave].Single()["NProt"];
            string xml = File.ReadAllText(arquivo);
            Assert.StartsWith("<?xml version=\"1.0\" encoding=\"UTF-8\"?><procEventoCTe", xml);
            Assert.Contains("<cStat>135</cStat>", xml);
            Assert.Contains("<nProt>" + nProt + "</nProt>", xml);

            // Repeating the event is refused with 631, and the server still holds a single event.
            Assert.Equal("Erro ao efetuar a recusa de CTe: 631 - Rejeição: Duplicidade de evento", Clicar("btEfetivarDesacordo").Single());
            Assert.Single(Estado()["EventosCTeExternos"][chave]);
        }

        [Fact]
        public void Inutilizar_por_faixa_sem_numero_inicial_pede_o_numero_inicial()
        {
            Abrir(utilidades: true);
            // Counted before the click to show that no inutilization request goes out.
            int pedidos = Recebidos("nfe_inutilizacao").Length;
            Tela.Em(() =>
            {
                // With the start empty and only the end filled, the program asks for the start and
                // sends nothing.
                Tela.Campo<Control>(form, "tbInativaIni").Text = "";
                Tela.Campo<Control>(form, "tbInativaFin").Text = "645";
            });

            Assert.Equal("Informe um numero inicial para inutilização!", Clicar("btInativar").Single());
            Assert.Equal(pedidos, Recebidos("nfe_inutilizacao").Length);
        }

        [Fact]
        public void Inutilizar_por_faixa_sem_numero_final_pede_o_numero_final()
        {
            Abrir(utilidades: true);
            int pedidos = Recebidos("nfe_inutilizacao").Length;
            Tela.Em(() =>
            {
                // Here only the end is empty, so the program asks for the end number and sends
                // nothing.
                Tela.Campo<Control>(form, "tbInativaIni").Text = "640";
                Tela.Campo<Control>(form, "tbInativaFin").Text = "";
            });

            Assert.Equal("Informe um numero final para inutilização!", Clicar("btInativar").Single());
            Assert.Equal(pedidos, Recebidos("nfe_inutilizacao").Length);
        }
    }
}
