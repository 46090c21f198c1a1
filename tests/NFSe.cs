/*
 * Runs end-to-end tests of the service-invoice part of the nfe FormEnvioNF. Each test seeds RPS
 * rows with Rps, opens the form with Abrir for issuer 1 or 2 of parameter 1179, and presses
 * buttons by name through Clicar. It then checks three things: the message texts Clicar returns,
 * the coml_nota_servico columns read by Coluna, and the issuing service's own record, fetched as
 * JSON by Estado. Responder is handed to every click, so dialogs that open during an action are
 * filled in and confirmed, and error grids are copied into erros. Dispose closes the form, deletes
 * the 700–799 rows and sets parameter 1179 back to '1'.
 */
extern alias nfe;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using C1.Win.C1FlexGrid;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace QuavoVex.Testes
{
    /// <summary>NFS-e: grupos "Nota de serviços" e "Nota Serviço Eletrônica" e os backups de NFS-e.
    /// RPS (e nota mista) 700–799, série '2' (a série de serviço da carga). Cada teste usa RPS próprios:
    /// a prefeitura e a Focus substitutas guardam os RPS já recebidos durante toda a execução.</summary>
    public class NFSe : IDisposable
    {
        /// <summary>
        /// Abrir sets this field and Dispose closes it. One test closes it in the middle and calls
        /// Abrir again to change issuer.
        /// </summary>
        private Form form;
        /// <summary>
        /// Entries are "message | detail" pairs copied from each FormErroNF. xUnit builds a new
        /// instance for each test, so the list starts empty in every test.
        /// </summary>
        private readonly List<string> erros = new List<string>();
        /// <summary>
        /// This is the folder shared with the services, the report spool, the generated PDFs and
        /// the XML backups. The environment variable overrides the /tmp default.
        /// </summary>
        private static readonly string Pasta = Environment.GetEnvironmentVariable("BELVEBEX_DADOS") ?? "/tmp/belvebex-testes";

        /// <summary>RPS de serviço com a nota mista de mesmo número e seu título: cliente 100, R$ 1.000,00, ISS 5%.</summary>
        private static void Rps(params int[] numeros)
        {
            Dados.Cadastros();
            // For each number n, three rows are inserted: note n in series '2', its single title
            // for 1000.00 due 30 days ahead, and service record n pointing at note n as its mixed
            // note. Both titulo_padrao and the discrimination text carry n.
            foreach (int n in numeros)
                Banco.Executar(
                    "insert into coml_nota (empresa, filial, nota_fiscal, serie, emissao, cliente, natureza_operacao, valor_nota, titulo_padrao) " +
                    $"values (1, 1, {n}, '2', localtimestamp(0), 100, 'PRESTACAO DE SERVICO', 1000.00, '{n}')",
                    $"insert into coml_titulo values (1, 1, {n}, '2', 1, current_date + 30, 1000.00)",
                    "insert into coml_nota_servico (empresa, filial, nota_servico, serie, nota_mista, serie_mista, cliente, emissao, " +
                    "item_lista_servico, codigo_tributacao_municipio, discriminacao, valor_servico, aliquota_iss) " +
                    $"values (1, 1, {n}, '2', {n}, '2', 100, localtimestamp(0), '1401', '14.01', 'MANUTENCAO DE EQUIPAMENTO {n}', 1000.00, 5)");
        }

        /// <summary>Abre o formulário com o emissor dado (parâmetro 1179: 1 prefeitura, 2 Focus). A carga deixa a
        /// licença de NFS-e vazia e o Load desabilita o grupo "Nota de serviços": o teste parte de trás dessa
        /// verificação, habilitando o grupo e pondo a série de serviço como o Load faria com a licença.</summary>
        private void Abrir(string emissor)
        {
            // The issuer is written before the form is created. To switch issuer, a test closes
            // the form and calls Abrir again, so the new value is read by a fresh form.
            Banco.Executar($"update sist_parametro_item set valor = '{emissor}' where empresa = 1 and filial = 1 and campo = 1179");
            form = Tela.Em(() => new nfe::QuavoVex.FormEnvioNF());
            Tela.Rodar(() => form.Show());
            Tela.Em(() =>
            {
                // The assertion checks the disabled state left by the seeded license before the
                // group is enabled by hand. If the seed ever changes, this assertion fails first.
                Assert.False(Tela.Campo<GroupBox>(form, "GrupoServico").Enabled);
                Tela.Campo<GroupBox>(form, "GrupoServico").Enabled = true;
                // Tela.Campo also reads the private string field _numeroSerieServico, which
                // becomes the series typed into TxtSerieNFS.
                Tela.Campo<Control>(form, "TxtSerieNFS").Text = Tela.Campo<string>(form, "_numeroSerieServico");
            });
        }

        /// <summary>Responde aos diálogos (FormCancelarNF com a nota, faixa de notas, conta do boleto), confirma
        /// o cancelamento e a consulta das últimas notas, e guarda as linhas de cada FormErroNF.</summary>
        private DialogResult Responder(Form f, string texto, int nota, int notaFinal)
        {
            // Each branch acts only on its own dialog type. The same callback serves every click,
            // so dialogs that take no number ignore nota and notaFinal.
            if (f is FormCancelarNF c) { c.txtNotaFiscal.Text = nota.ToString(); c.txtSerie.Text = "2"; c.btOk.PerformClick(); }
            if (f is FormConsultaNFautorizada a) { a.txtNotaInicial.Text = nota.ToString(); a.txtNotaFinal.Text = notaFinal.ToString(); a.btOk.PerformClick(); }
            // FormGrade is accepted with whatever row it opens with.
            if (f is Belvebex.FormGrade g) g.btOk.PerformClick();
            if (f is FormErroNF e)
                foreach (DataGridViewRow r in e.gradeResumo.Rows) erros.Add(r.Cells[2].Value + " | " + r.Cells[3].Value);
            // Only the cancel confirmation and the "Deseja consultar" prompt get Yes. Every other
            // message, including any other yes/no question, gets OK.
            return texto.StartsWith("O cancelamento da NOTA") || texto.StartsWith("Deseja consultar") ? DialogResult.Yes : DialogResult.OK;
        }

        /// <summary>
        /// When a test passes no numbers, the dialogs receive 0 for nota and notaFinal.
        /// </summary>
        private List<string> Clicar(string botao, int nota = 0, int notaFinal = 0) =>
            Tela.Rodar(() => Tela.Clicar(form, botao), (f, t) => Responder(f, t, nota, notaFinal));

        /// <summary>Envia os RPS pendentes da série, como o usuário: atualiza o intervalo e "Gerar NFSe Lote".</summary>
        private List<string> Emitir()
        {
            // c1Button2 refreshes TxtNFSInicial and TxtNFSFinal first, as checked in
            // Atualizar_intervalo_traz_so_os_RPS_pendentes_da_serie. Only the messages of the send
            // click are returned.
            Clicar("c1Button2");
            return Clicar("btGerarLoteNFS");
        }

        private static JObject Estado()
        {
            // The control address comes from NFSeUrl by swapping its /nfse/ segment, so
            // ".../nfse/" becomes ".../controle/estado".
            string url = ConfigurationManager.AppSettings["NFSeUrl"].Replace("/nfse/", "/controle/estado");
            using (var web = new WebClient { Encoding = System.Text.Encoding.UTF8 })
                return JObject.Load(new JsonTextReader(new StringReader(web.DownloadString(url))) { DateParseHandling = DateParseHandling.None });
        }

        /// <summary>A NFS-e que o serviço substituto emitiu para o RPS.</summary>
        private static JToken Emitida(int rps) => Estado()["NotasServico"].Single(n => (string)n["RpsNumero"] == rps.ToString());

        /// <summary>
        /// The query reads one column of the series-'2' service record. The tests compare an unset
        /// column with "".
        /// </summary>
        private static string Coluna(string coluna, int rps) =>
            Banco.Valor($"select {coluna} from coml_nota_servico where nota_servico = {rps} and serie = '2'");

        private string Texto(string campo) => Tela.Em(() => Tela.Campo<Control>(form, campo).Text);

        private C1FlexGrid Grade(string nome = "_gridResumo") => Tela.Em(() => Tela.Campo<C1FlexGrid>(form, nome));

        private List<string> Linhas(string nome = "_gridResumo", int coluna = 0)
        {
            var g = Grade(nome);
            // The range starts at row 1, leaving out the header row. A grid with only the header
            // gives an empty list; each cell is converted with Convert.ToString.
            return Tela.Em(() => Enumerable.Range(1, g.Rows.Count - 1).Select(i => Convert.ToString(g.GetData(i, coluna))).ToList());
        }

        /// <summary>
        /// This counts the *.req files in servidores/recebidos. Comparing the count before and
        /// after a click shows whether that click reached a service.
        /// </summary>
        private static int Recebidos() => Directory.GetFiles(Path.Combine(Pasta, "servidores", "recebidos"), "*.req").Length;

        public void Dispose()
        {
            // The form is closed only when it is still open, because some tests end with the form
            // already disposed.
            if (form != null && !Tela.Em(() => form.IsDisposed)) Tela.Rodar(() => form.Close());
            // The statements run in order: service records, titles, notes, contract files,
            // contracts, and finally parameter 1179 back to issuer '1'.
            Banco.Executar("delete from coml_nota_servico where nota_servico between 700 and 799",
                           "delete from coml_titulo where nota_fiscal between 700 and 799 and serie = '2'",
                           "delete from coml_nota where nota_fiscal between 700 and 799 and serie = '2'",
                           "delete from coml_contrato_arquivos where contrato between 700 and 799",
                           "delete from coml_contrato where contrato between 700 and 799",
                           "update sist_parametro_item set valor = '1' where empresa = 1 and filial = 1 and campo = 1179");
        }

        [Fact]
        public void Atualizar_intervalo_traz_so_os_RPS_pendentes_da_serie()
        {
            Rps(731);
            Abrir("1");
            Emitir();
            Rps(732, 733, 734);
            Banco.Executar("update coml_nota_servico set situacao = 1 where nota_servico = 734");   // cancelado no sistema
            // 731 was already sent and 734 is cancelled in the system, so the refreshed range must
            // be 732 to 733.
            Clicar("c1Button2");
            Assert.Equal("732", Texto("TxtNFSInicial"));
            Assert.Equal("733", Texto("TxtNFSFinal"));
        }

        [Fact]
        public void Gerar_lote_pela_prefeitura_grava_numero_codigo_e_data_da_NFSe_calculados_pelo_servico()
        {
            Rps(701, 702);
            Abrir("1");
            Clicar("c1Button2");
            Assert.Equal("701", Texto("TxtNFSInicial"));
            Assert.Equal("702", Texto("TxtNFSFinal"));
            // The first message of the send click carries the batch number and the protocol.
            var caixas = Clicar("btGerarLoteNFS");

            // The batch number is read from proximo_lote_servico after sending. It must equal both
            // the number in the message and the NumeroLote the service stored.
            string protocolo = Coluna("protocolo", 701), lote = Banco.Valor("select proximo_lote_servico from sist_empresa where empresa = 1 and filial = 1");
            Assert.Equal($"Lote enviado com sucesso sob o número: {lote} Protocolo: {protocolo} Mensagem WS:", caixas[0]);
            Assert.Equal(protocolo, Texto("TxtProtocoloServico"));
            // LotesRps is keyed by protocol, which links the service's record of the batch to the
            // protocol saved on RPS 701.
            var recebido = Estado()["LotesRps"][protocolo];
            Assert.Equal(lote, (string)recebido["NumeroLote"]);
            Assert.Equal(2, recebido["Rps"].Count());
            foreach (int rps in new[] { 701, 702 })
            {
                var nfse = Emitida(rps);
                // The number, verification code and issue date are produced by the service. The
                // form must store them unchanged, and lote_controle must hold the batch number.
                Assert.Equal((string)nfse["Numero"], Coluna("nfse_numero", rps));
                Assert.Equal((string)nfse["CodigoVerificacao"], Coluna("nfse_verificacao", rps));
                Assert.Equal((string)nfse["DataEmissao"], Coluna("nfse_data_emissao", rps));
                Assert.Equal("S", Coluna("nota_validada", rps));
                Assert.Equal(protocolo, (string)nfse["Protocolo"]);
                Assert.Equal(lote, Coluna("lote_controle", rps));
            }
            Assert.Equal("", Texto("TxtNFSInicial"));   // nada mais a enviar
            Assert.Empty(erros);
        }

        [Fact]
        public void Lote_com_RPS_sem_valor_e_recusado_pela_prefeitura_e_os_erros_sao_listados()
        {
            Rps(705);
            // A zero service value makes the service reject the batch. The test expects the
            // rejection in erros, no NFS-e number, nota_validada 'N', and situation "3" in the
            // service's batch record.
            Banco.Executar("update coml_nota_servico set valor_servico = 0 where nota_servico = 705");
            Abrir("1");
            Emitir();
            Assert.Contains(erros, e => e.StartsWith("Houve ERRO no processamento do lote"));
            Assert.Contains(erros, e => e.Contains("Resultado situação: E18"));
            Assert.Equal("", Coluna("nfse_numero", 705));
            Assert.Equal("N", Coluna("nota_validada", 705));
            Assert.Equal("3", (string)Estado()["LotesRps"][Coluna("protocolo", 705)]["Situacao"]);
        }

        [Fact]
        public void Gerar_lote_pela_Focus_grava_a_NFSe_autorizada_e_os_enderecos_do_XML_e_do_PDF()
        {
            Rps(711);
            Abrir("2");
            // With issuer 2 the messages come in this order: the raw status reply, the success
            // text with the NFS-e number, and the prompt that Responder answers with Yes.
            var caixas = Emitir();

            var focus = Estado()["Focus"]["711"];
            var nfse = Emitida(711);
            Assert.Contains("\"status\":\"processando_autorizacao\"", caixas[0]);
            Assert.Equal($"RPS: 711 validado com sucesso! Gerado a NFSE: {nfse["Numero"]}", caixas[1]);
            Assert.Equal("Deseja consultar as últimas notas de serviço?", caixas[2]);
            Assert.Equal((string)nfse["Numero"], Coluna("nfse_numero", 711));
            Assert.Equal((string)nfse["CodigoVerificacao"], Coluna("nfse_verificacao", 711));
            Assert.Equal((string)nfse["DataEmissao"], Coluna("nfse_data_emissao", 711));
            Assert.Equal("S", Coluna("nota_validada", 711));
            // url_xml is the configured base with its trailing slash trimmed, plus the path the
            // service returned. For example, base ".../" and path "/x.xml" give ".../x.xml".
            Assert.Equal(ConfigurationManager.AppSettings["FocusUrl"].TrimEnd('/') + focus["CaminhoXml"], Coluna("url_xml", 711));
            Assert.EndsWith("/focus/notas/711", Coluna("url_pdf", 711));
            // Json is the request body the service received. It is parsed to check the provider,
            // the customer, the amount and the rate exactly as the form sent them.
            var json = JObject.Parse((string)focus["Json"]);
            Assert.Equal(Dados.Cnpj, (string)json["prestador"]["cnpj"]);
            Assert.Equal("33000167000101", (string)json["tomador"]["cnpj"]);
            Assert.Equal(1000.0, (double)json["servico"]["valor_servicos"]);
            Assert.Equal("5.00", (string)json["servico"]["aliquota"]);
            Assert.Equal("", (string)focus["Token"]);   // a licença (token) que a carga deixa vazia, enviada como está
            Assert.Equal(new[] { "711" }, Linhas());     // "Sim" para consultar as últimas notas
        }

        [Fact]
        public void Focus_recusa_RPS_sem_discriminacao_e_a_mensagem_mostra_o_erro()
        {
            Rps(715);
            // A null discrimination must produce an erro_autorizacao reply that names E41, and no
            // NFS-e number is stored.
            Banco.Executar("update coml_nota_servico set discriminacao = null where nota_servico = 715");
            Abrir("2");
            var caixas = Emitir();
            Assert.Contains(caixas, c => c.Contains("\"status\":\"erro_autorizacao\"") && c.Contains("E41"));
            Assert.Equal("", Coluna("nfse_numero", 715));
        }

        [Fact]
        public void Consultar_retorno_grava_a_NFSe_que_faltava_e_depois_nada_fica_pendente()
        {
            Rps(721);
            Abrir("1");
            Emitir();
            // como se o programa tivesse fechado antes de gravar a resposta da prefeitura
            Banco.Executar("update coml_nota_servico set nfse_numero = null, nfse_verificacao = null, nfse_data_emissao = null, nota_validada = 'N' where nota_servico = 721");
            // The service is read before the query button is pressed, so the expected number is
            // the one already issued.
            var nfse = Emitida(721);

            var caixas = Clicar("btConsultaNfse");
            Assert.Contains($"RPS: 721 validado com sucesso! Gerado a NFSE: {nfse["Numero"]}", caixas);
            Assert.Equal((string)nfse["Numero"], Coluna("nfse_numero", 721));
            Assert.Equal((string)nfse["CodigoVerificacao"], Coluna("nfse_verificacao", 721));
            Assert.Equal("S", Coluna("nota_validada", 721));

            // After the missing NFS-e is stored, nothing is pending. The second query must report
            // success without sending any request, so the received-file count stays the same.
            int antes = Recebidos();
            caixas = Clicar("btConsultaNfse");
            Assert.Equal(new[] { "Consulta de retorno de notas de serviço realizado com sucesso!" }, caixas);
            Assert.Equal(antes, Recebidos());
        }

        [Fact]
        public void Cancelar_pela_prefeitura_so_a_nota_cancelada_no_sistema()
        {
            Rps(741);
            Abrir("1");
            Emitir();
            // The first attempt fails while the note is still normal. Setting situacao = 1 on
            // coml_nota is what allows cancellation.
            var caixas = Clicar("btCancelarNFSe", 741);
            Assert.Contains("Esta nota está com situação normal e não pode ser cancelada.", caixas);

            Banco.Executar("update coml_nota set situacao = 1 where nota_fiscal = 741 and serie = '2'");
            caixas = Clicar("btCancelarNFSe", 741);
            string numero = Coluna("nfse_numero", 741);
            // The confirmation embeds literal \n breaks and the note, RPS, NFS-e and client
            // numbers. Responder answers Yes because the text starts with "O cancelamento da
            // NOTA".
            Assert.Contains($"O cancelamento da NOTA: 741 RPS: 741 irá cancelar a \nNFSe: {numero} - Cliente: 100 na prefeitura.\nConfirma?", caixas);
            Assert.Contains(caixas, c => c.StartsWith("Retorno: E79 Nota fiscal Cancelada com sucesso!"));
            Assert.Equal("S", Coluna("cancelada", 741));
            Assert.NotEqual("", Coluna("data_cancelamento", 741));
            Assert.True((bool)Emitida(741)["Cancelada"]);
            Assert.Empty(erros);
        }

        [Fact]
        public void Cancelar_pela_Focus()
        {
            Rps(745);
            Abrir("2");
            Emitir();
            // Cancellation is unlocked as in the issuer-1 test. Success must show in cancelada, in
            // data_cancelamento, and as status "cancelado" in the service state.
            Banco.Executar("update coml_nota set situacao = 1 where nota_fiscal = 745 and serie = '2'");
            var caixas = Clicar("btCancelarNFSe", 745);
            Assert.Contains(caixas, c => c.StartsWith("Resultado: {\"status\":\"cancelado\""));
            Assert.Equal("S", Coluna("cancelada", 745));
            Assert.NotEqual("", Coluna("data_cancelamento", 745));
            Assert.Equal("cancelado", (string)Estado()["Focus"]["745"]["Status"]);
        }

        [Fact]
        public void Cancelar_pela_Focus_RPS_que_ela_nao_conhece_e_avisado()
        {
            Rps(748);
            Abrir("1");
            Emitir();   // emitida pela prefeitura; depois a empresa passa a usar a Focus
            // The form is closed and reopened with issuer 2, so the cancel goes to a service that
            // never received RPS 748.
            Tela.Rodar(() => form.Close());
            Banco.Executar("update coml_nota set situacao = 1 where nota_fiscal = 748 and serie = '2'");
            Abrir("2");
            var caixas = Clicar("btCancelarNFSe", 748);
            Assert.Contains(caixas, c => c.StartsWith("Resultado: {\"codigo\":\"nao_encontrado\""));
            Assert.Contains("Não foi possível efetuar o cancelamento.\nVerifique as inconsistencias listadas.", caixas);
            Assert.Contains(erros, e => e.StartsWith("Cancelando NFe: Não foi possível efetuar o cancelamento"));
            // The failed cancel must leave cancelada unset.
            Assert.Equal("", Coluna("cancelada", 748));
        }

        [Fact]
        public void Consultar_NFSe_autorizadas_lista_as_validadas_da_faixa()
        {
            Rps(751, 752);
            Abrir("1");
            Emitir();
            // 753 exists but was never sent, so the search over 751–753 must list only the two
            // validated RPS.
            Rps(753);   // ainda não enviada
            Clicar("btBuscarNFSeAutorizadas", 751, 753);
            Assert.Equal(new[] { "751", "752" }, Linhas());
            // Column 4 holds the verification codes, column 5 an "RPS:n NFS-e: number" label, and
            // column 2 the customer name.
            Assert.Equal(new[] { Coluna("nfse_verificacao", 751), Coluna("nfse_verificacao", 752) }, Linhas(coluna: 4));
            Assert.Equal($"RPS:751 NFS-e: {Emitida(751)["Numero"]}", Linhas(coluna: 5)[0]);
            Assert.Equal("CLIENTE TESTE S.A.", Linhas(coluna: 2)[0]);
        }

        [Fact]
        public void Consultar_NFSe_por_data_lista_as_notas_emitidas_no_periodo()
        {
            Rps(755, 756);
            Abrir("1");
            Emitir();
            // Note 755 is moved 40 days back while both pickers are set to today, so only 756
            // falls inside the period.
            Banco.Executar("update coml_nota set emissao = emissao - interval '40 days' where nota_fiscal = 755 and serie = '2'");
            Tela.Em(() => { Tela.Campo<DateTimePicker>(form, "date_datainicio").Value = DateTime.Today; Tela.Campo<DateTimePicker>(form, "date_datafinal").Value = DateTime.Today; });
            Clicar("consultaNfsedata");
            Assert.Equal(new[] { "756" }, Linhas());
        }

        [Fact]
        public void Imprimir_NFSe_manda_o_relatorio_ao_rwrun60_e_marca_as_notas_impressas()
        {
            Rps(761, 762);
            Abrir("1");
            Emitir();
            Clicar("btBuscarNFSeAutorizadas", 761, 762);
            var g = Grade();
            // Column 9 is cleared in every data row, from row 1 up to Count-1.
            Tela.Em(() => { for (int i = 1; i < g.Rows.Count; i++) g.SetCellCheck(i, 9, CheckEnum.Unchecked); });   // só a NFS-e, sem boleto
            // The print click must show no message. Printing is checked through the spool file
            // instead.
            Assert.Empty(Clicar("btImprimirNfse"));

            string job = null;
            // The spool is polled up to 100 times, 100 ms apart (about 10 s), for a rel_danfe_nfse
            // .job whose text contains "p_nota_fiscal = 76".
            for (int i = 0; i < 100 && job == null; i++, Thread.Sleep(100))   // o rwrun60 roda à parte
                job = Directory.GetFiles(Path.Combine(Pasta, "spool"), "*rel_danfe_nfse.job").Select(File.ReadAllText)
                    .SingleOrDefault(t => t.Contains("p_nota_fiscal = 76"));
            // Substring(16) removes the 16-character "p_nota_fiscal = " prefix, leaving for
            // example "761,762".
            string notas = job.Split('\n').Single(l => l.StartsWith("p_nota_fiscal = ")).Substring(16);
            Assert.Equal(new[] { "761", "762" }, notas.Split(',').OrderBy(n => n));   // na ordem da grade
            Assert.Contains("P_ORIGEM = 3000", job);
            Assert.Contains("p_serie = 2", job);
            // string_agg over distinct impressa||nfe_autorizada||login must collapse to the single
            // value SS25, so both notes carry the same three values.
            Assert.Equal("SS25", Banco.Valor("select string_agg(distinct impressa||nfe_autorizada||login, ',') from coml_nota where nota_fiscal in (761, 762) and serie = '2'"));
        }

        [Fact]
        public void Gerar_PDF_NFSe_grava_o_PDF_da_nota_e_o_do_boleto()
        {
            Rps(765);
            Abrir("1");
            Emitir();
            Clicar("btBuscarNFSeAutorizadas", 765, 765);
            // The first message is the account prompt, which FormGrade accepts. The last one
            // reports the folder where the PDFs are written.
            var caixas = Clicar("btGerarPdfNfse");
            Assert.Equal("Selecione a conta", caixas[0]);
            Assert.StartsWith("Os Arquivos PDF estão sendo gerados na pasta ", caixas.Last());
            // PDFs are named rps_series_nfse.pdf, for example 765_2_nfse.pdf. The note PDF must
            // also name the report file it came from.
            string pdf = File.ReadAllText(Path.Combine(Pasta, "NFe", "765_2_nfse.pdf"));
            Assert.StartsWith("%PDF", pdf);
            Assert.Contains("rel_danfe_nfse.rep", pdf);
            // The slip file name has a space before ".pdf", and the test expects that exact name.
            Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(Pasta, "NFe", "765_2_BoletoNF .pdf")));
        }

        [Fact]
        public void Enviar_email_NFSe_com_o_PDF_e_os_arquivos_do_contrato_da_competencia()
        {
            Rps(768);
            // Two contract files are written, one per month. Only the one dated in the current
            // month should be attached.
            string contrato = Path.Combine(Pasta, "contrato768.pdf"), anterior = Path.Combine(Pasta, "contrato768-anterior.pdf");
            File.WriteAllText(contrato, "%PDF-1.4 contrato");
            File.WriteAllText(anterior, "%PDF-1.4 outro mes");
            // Setting pedido '768' ties the note to contract 768. Its file rows are dated by
            // date_trunc('month'), for this month and the month before.
            Banco.Executar("update coml_nota set pedido = '768' where nota_fiscal = 768 and serie = '2'",
                           "insert into coml_contrato values (1, 1, 768, 100)",
                           $"insert into coml_contrato_arquivos values (1, 1, 768, date_trunc('month', localtimestamp), '{contrato}', null), " +
                           $"(1, 1, 768, date_trunc('month', localtimestamp) - interval '1 month', '{anterior}', null)");
            Abrir("1");
            Emitir();
            Clicar("btBuscarNFSeAutorizadas", 768, 768);
            Tela.Em(() => Grade().SetCellCheck(1, 9, CheckEnum.Unchecked));   // sem boleto
            Clicar("btGerarPdfNfse");
            // The existing e-mails are counted first, so the new one is found by skipping that
            // many names in sorted order. Single fails if more than one was written.
            int emails = Directory.GetFiles(Path.Combine(Pasta, "servidores", "emails")).Length;

            Assert.Empty(Clicar("btEnvioEmailNfse"));
            Assert.Equal(new[] { "E-mail enviado com Sucesso!" }, Linhas("gridEmail", 2));
            var eml = Directory.GetFiles(Path.Combine(Pasta, "servidores", "emails")).OrderBy(f => f).Skip(emails).Select(File.ReadAllText).Single();
            Assert.Contains("To: nfse@cliente.example", eml);
            Assert.Contains("Subject: NFSe RPS 768_2 - EMPRESA TESTE LTDA", eml);
            Assert.Contains("filename=768_2_nfse.pdf", eml);
            Assert.Contains("filename=contrato768.pdf", eml);
            Assert.DoesNotContain("contrato768-anterior.pdf", eml);
            // Only the attached file is marked faturado = 'S'. The previous month's row stays
            // unset.
            Assert.Equal("S", Banco.Valor($"select faturado from coml_contrato_arquivos where arquivo = '{contrato}'"));
            Assert.Equal("", Banco.Valor($"select faturado from coml_contrato_arquivos where arquivo = '{anterior}'"));
            Assert.Equal(DateTime.Today.ToShortDateString(), Banco.Valor("select to_char(envio_email, 'DD/MM/YYYY') from coml_nota where nota_fiscal = 768 and serie = '2'"));
        }

        [Fact]
        public void Backup_do_XML_pelo_RPS_grava_a_NFSe_consultada_na_prefeitura()
        {
            Rps(771);
            Abrir("1");
            Emitir();
            Tela.Em(() => Tela.Campo<TabControl>(form, "GuiaNFe").SelectedTab = Tela.Campo<TabPage>(form, "GuiaXml"));
            Tela.Em(() => Tela.Campo<Control>(form, "tbXmlNfse").Text = "771");
            string numero = Coluna("nfse_numero", 771);
            // The success text names the folder C:\Belvebex\ regardless of the configured data
            // folder, and the XML is read from there.
            Assert.Equal(new[] { $"XML da RPS: 771 NFSe: {numero} gerado com sucesso! Consultar pasta C:\\Belvebex\\" }, Clicar("btBackupXmlNfse"));
            string xml = File.ReadAllText(@"C:\Belvebex\nfse_771.xml");   // C:\Belvebex: pasta da instalação, na pasta de trabalho
            Assert.Contains($"<Numero>{numero}</Numero><CodigoVerificacao>{Coluna("nfse_verificacao", 771)}</CodigoVerificacao>", xml);

            // 779 was never sent, so the only message must be the E4 reply.
            Tela.Em(() => Tela.Campo<Control>(form, "tbXmlNfse").Text = "779");
            var caixas = Clicar("btBackupXmlNfse");
            Assert.StartsWith("mensagem E4 - Esse RPS não foi enviado para a nossa base de dados", Assert.Single(caixas));
        }

        [Fact]
        public void Processar_NFSe_baixa_o_XML_de_cada_nota_do_periodo()
        {
            Rps(775, 776);
            Abrir("2");
            Emitir();
            Tela.Em(() => Tela.Campo<TabControl>(form, "GuiaNFe").SelectedTab = Tela.Campo<TabPage>(form, "GuiaXml"));
            var caixas = Clicar("btExportaNFSe");
            Assert.StartsWith("XML das RPS gerado com sucesso! Consultar pasta ", Assert.Single(caixas));
            foreach (int rps in new[] { 775, 776 })
            {
                // Backups go under NFe/NFSE_bkp_xml/<company>_<branch>, here 1_1, with one
                // NFSe_<rps>.xml per note holding its number and verification code.
                string arquivo = Path.Combine(Pasta, "NFe", "NFSE_bkp_xml", "1_1", $"NFSe_{rps}.xml");
                Assert.Contains($"<Numero>{Coluna("nfse_numero", rps)}</Numero><CodigoVerificacao>{Coluna("nfse_verificacao", rps)}</CodigoVerificacao>", File.ReadAllText(arquivo));
            }
        }

        /// <summary>O lote que a prefeitura leva a processar: a situação é consultada com pausa e um número de vezes, e o
        /// RPS fica para o "Consultar Retorno", como a mensagem E92 pede.</summary>
        [Fact]
        public void Lote_que_a_prefeitura_demora_a_processar_fica_para_o_Consultar_Retorno()
        {
            Rps(785);
            Abrir("1");
            // The address is built like the one in Estado. The value posted after nfse= is 60
            // while sending and is put back to 0 in finally, even if Emitir throws.
            string atraso = ConfigurationManager.AppSettings["NFSeUrl"].Replace("/nfse/", "/controle/atraso?nfse=");
            string recebidos = Path.Combine(Pasta, "servidores", "recebidos");
            // Situation-query requests are counted before sending. Between 2 and 10 new ones must
            // follow, showing the form repeated the query a limited number of times.
            int consultas = Directory.GetFiles(recebidos, "*-POST-nfse_ConsultarSituacaoLoteRps.req").Length;
            List<string> caixas;
            try
            {
                new WebClient().UploadString(atraso + "60", "");
                caixas = Emitir();
            }
            finally
            {
                new WebClient().UploadString(atraso + "0", "");
            }
            Assert.InRange(Directory.GetFiles(recebidos, "*-POST-nfse_ConsultarSituacaoLoteRps.req").Length - consultas, 2, 10);
            Assert.Contains(caixas, c => c.StartsWith("Esse RPS foi enviado para a base de dados, mas ainda não foi processado."));
            Assert.Equal("N", Coluna("nota_validada", 785));

            // Once the value is back to 0, the query button must store the number the service
            // issued and mark the RPS validated.
            Clicar("btConsultaNfse");
            Assert.Equal((string)Emitida(785)["Numero"], Coluna("nfse_numero", 785));
            Assert.Equal("S", Coluna("nota_validada", 785));
        }

        /// <summary>Uma resposta da Focus que não é o JSON da nota (uma página de erro) é mostrada, e a consulta segue
        /// para os outros RPS.</summary>
        [Fact]
        public void Consultar_retorno_pela_Focus_com_resposta_que_nao_e_JSON_avisa_e_segue_para_os_outros_RPS()
        {
            Rps(781, 782);
            Abrir("2");
            // The private url_retorno field is overwritten by reflection, because the button
            // offers no other way to change where the query is sent.
            Tela.Em(() => form.GetType().GetField("url_retorno", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .SetValue(form, ConfigurationManager.AppSettings["FocusUrl"] + "notas/"));   // responde com texto, não com JSON
            var caixas = Clicar("btConsultaNfse");
            // One message per RPS shows that the text reply for 781 did not stop the loop before
            // 782.
            Assert.Contains("RPS: 781\nNFS-e não encontrada", caixas);
            Assert.Contains("RPS: 782\nNFS-e não encontrada", caixas);
        }

        [Fact]
        public void Cancelar_pela_Focus_manda_a_justificativa()
        {
            Rps(746);
            Abrir("2");
            Emitir();
            Banco.Executar("update coml_nota set situacao = 1 where nota_fiscal = 746 and serie = '2'");
            Clicar("btCancelarNFSe", 746);
            Assert.Equal("S", Coluna("cancelada", 746));
            // XmlCancelamento is the request the service received for the cancel. The fixed
            // justification must appear in its MotivoCancelamento element.
            Assert.Contains("<MotivoCancelamento>Cancelado devido ao preenchimento incorreto.</MotivoCancelamento>", (string)Emitida(746)["XmlCancelamento"]);
        }

        /// <summary>"TODAS" no combo: o backup das NFS-e é por empresa; avisa e não exporta.</summary>
        [Fact]
        public void Processar_NFSe_com_todas_as_empresas_pede_uma_empresa_e_nao_exporta()
        {
            Rps(796);
            Abrir("2");
            Emitir();
            Tela.Em(() =>
            {
                Tela.Campo<TabControl>(form, "GuiaNFe").SelectedTab = Tela.Campo<TabPage>(form, "GuiaXml");
                // SelectedValue is set directly to "TODAS", the value of the "Todas empresas"
                // entry.
                Tela.Campo<ComboBox>(form, "CbEmpresa").SelectedValue = "TODAS";
            });
            Assert.Equal(new[] { "Selecione uma empresa para exportar os XML." }, Clicar("btExportaNFSe"));
            // After the warning, the NFSE_bkp_xml/-1_0 folder must not exist.
            Assert.False(Directory.Exists(Path.Combine(Pasta, "NFe", "NFSE_bkp_xml", "-1_0")));
        }

        /// <summary>Um XML que o provedor não entrega (404) é avisado e o formulário fecha sem seguir com as outras
        /// notas nem anunciar sucesso.</summary>
        [Fact]
        public void Processar_NFSe_avisa_o_XML_que_nao_baixou_e_fecha()
        {
            Rps(797, 798);
            Abrir("2");
            Emitir();
            // Appending ".inexistente" to both stored XML addresses means neither XML is found.
            Banco.Executar("update coml_nota_servico set url_xml = url_xml || '.inexistente' where nota_servico in (797, 798) and serie = '2'");
            Tela.Em(() => Tela.Campo<TabControl>(form, "GuiaNFe").SelectedTab = Tela.Campo<TabPage>(form, "GuiaXml"));
            // Assert.Single requires one message: the error for the first XML, ending in
            // ".inexistente". The form must be disposed afterwards.
            string caixa = Assert.Single(Clicar("btExportaNFSe"));
            Assert.StartsWith("Erro ao buscar xml http", caixa);
            Assert.EndsWith(".inexistente", caixa);
            Assert.True(Tela.Em(() => form.IsDisposed));
        }
    }
}
