/*
 * Startup tests for the two FormEnvioNF forms reached through the nfe and cte extern aliases. Each
 * test seeds rows with Banco.Executar or Dados, builds the form with Tela.Em, shows it with
 * Tela.Rodar, and reads back its title, combo items and named fields through Tela.Campo. Cleanup
 * sits in finally blocks, so the seeded rows are removed even when an assertion fails. The
 * missing-company case relaunches this test assembly with other command-line switches and runs one
 * of the two child classes below; both child classes share Mostra_violacao_e_fecha.
 */
extern alias nfe;
extern alias cte;
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace QuavoVex.Testes
{
    public class Inicio
    {
        [Fact]
        public void QuavoVex_abre_com_empresa_usuario_datas_e_intervalo_de_notas()
        {
            Dados.NotaNFe(30);
            Dados.NotaNFe(31);
            // Note 31 is marked as sent in batch 7 and not authorized. The assertions expect three
            // results from this: the warning about unauthorized notes, batch 7 preselected in
            // cbConsultaLote, and a note range that starts and ends at 30.
            Banco.Executar("update coml_nota set nfe_autorizada = 'N', lote_numero = 7, lote_recibo_id = '431000000000001' where nota_fiscal = 31");
            var form = Tela.Em(() => new nfe::QuavoVex.FormEnvioNF());
            // The tests use the strings Tela.Rodar collects as the texts of the messages shown, so
            // the warning raised during Show can be checked after the call returns.
            var caixas = Tela.Rodar(() => form.Show());
            try
            {
                Assert.Contains("Existem Lotes Enviados com Notas Não Autorizadas.", caixas);
                string titulo = Tela.Em(() => form.Text);
                Assert.Contains("Versão 7.1.1.16", titulo);
                Assert.Contains("Empresa: EMPRESA TESTE     Usuário: teste", titulo);
                Assert.Contains("Ambiente: TESTES.", titulo);
                // GetItemText is used so the comparison is made on the displayed text, not on the
                // bound item objects.
                var empresas = Tela.Em(() => Tela.Campo<ComboBox>(form, "CbEmpresa").Items.Cast<object>()
                    .Select(i => Tela.Campo<ComboBox>(form, "CbEmpresa").GetItemText(i)).ToList());
                Assert.Equal(new[] { "EMPRESA TESTE (1/1 )", "Todas empresas" }, empresas);
                var hoje = DateTime.Today;
                // The default range is the current month: day 1, and day 1 plus one month minus
                // one day. In a 30-day month that gives day 1 to day 30.
                Assert.Equal(new DateTime(hoje.Year, hoje.Month, 1), Tela.Em(() => Tela.Campo<DateTimePicker>(form, "DataInicial_1").Value.Date));
                Assert.Equal(new DateTime(hoje.Year, hoje.Month, 1).AddMonths(1).AddDays(-1), Tela.Em(() => Tela.Campo<DateTimePicker>(form, "DataFinal_1").Value.Date));
                Assert.Equal("30", Tela.Em(() => Tela.Campo<TextBox>(form, "txtNFinicial").Text));
                Assert.Equal("30", Tela.Em(() => Tela.Campo<TextBox>(form, "txtNFfinal").Text));
                Assert.Equal("1", Tela.Em(() => Tela.Campo<TextBox>(form, "txtSerieLote").Text));
                Assert.Equal("7", Tela.Em(() => Tela.Campo<ComboBox>(form, "cbConsultaLote").Text));
            }
            finally
            {
                Tela.Rodar(() => form.Close());
                // Both notes are deleted in finally, so a failed assertion does not leave them in
                // place for other tests.
                Banco.Executar("delete from coml_nota where nota_fiscal in (30, 31)");
            }
        }

        [Fact]
        public void Programa_mais_novo_que_a_versao_do_banco_a_atualiza()
        {
            Banco.Executar("update sist_empresa set versao_nfe = '7.0.0.0', versao_cte = '7.0.0.0'");
            foreach (var form in new Form[] { Tela.Em(() => new nfe::QuavoVex.FormEnvioNF()), Tela.Em(() => new cte::QuavoVex.FormEnvioNF()) })
            {
                Tela.Rodar(() => form.Show());
                Tela.Rodar(() => form.Close());
            }
            Assert.Equal("7.1.1.16", Banco.Valor("select versao_nfe from sist_empresa"));
            Assert.Equal("7.1.1.16", Banco.Valor("select versao_cte from sist_empresa"));
        }

        [Fact]
        public void Zenthicte_abre_com_empresa_usuario_e_intervalo_de_conhecimentos()
        {
            // Documents 40 and 41 are stamped with the current time, and the form is expected to
            // show them as the start and end of its range.
            Banco.Executar("insert into coml_cteos (empresa, filial, conhecimento, serie, data_emissao, tomador, cfop, natureza_operacao, cidade_carrega, cidade_descarrega, uf_descarrega, valor_prestacao, valor_receber) " +
                           "values (1, 1, 40, '0', localtimestamp(0), 100, 5357, 'TRANSPORTE', 1, 4, 'SC', 100, 100), (1, 1, 41, '0', localtimestamp(0), 100, 5357, 'TRANSPORTE', 1, 4, 'SC', 100, 100)");
            var form = Tela.Em(() => new cte::QuavoVex.FormEnvioNF());
            Tela.Rodar(() => form.Show());
            try
            {
                string titulo = Tela.Em(() => form.Text);
                Assert.Contains("Versão 7.1.1.16", titulo);
                Assert.Contains("EMPRESA TESTE", titulo);
                Assert.Contains("Ambiente: TESTES.", titulo);
                Assert.Equal("40", Tela.Em(() => Tela.Campo<TextBox>(form, "txtNFinicial").Text));
                Assert.Equal("41", Tela.Em(() => Tela.Campo<TextBox>(form, "txtNFfinal").Text));
            }
            finally
            {
                Tela.Rodar(() => form.Close());
                Banco.Executar("delete from coml_cteos where conhecimento in (40, 41)");
            }
        }

        /// <summary>Sem -e cada programa avisa uma vez e não segue: roda num processo à parte, com outra linha de comando
        /// (o Application.Exit encerra a tela do processo).</summary>
        [Fact]
        public void Inicio_sem_empresa_avisa_violacao_nos_parametros()
        {
            // This is the path of this test assembly, which the child process loads again.
            var exe = typeof(Inicio).Assembly.Location;
            // There is one child run per form. Each name matches one of the classes below, passed
            // with --classe.
            foreach (string classe in new[] { nameof(InicioSemEmpresaQuavoVexFilho), nameof(InicioSemEmpresaZenthicteFilho) })
            {
                // The command passes -s1 -u25 -f1 with no -e. The child's standard output becomes
                // the failure message when its exit code is not 0.
                var info = new ProcessStartInfo("mono", $"\"{exe}\" -s1 -u25 -f1 --classe {classe}")
                { UseShellExecute = false, RedirectStandardOutput = true };
                using (var filho = Process.Start(info))
                {
                    // All output is read before WaitForExit, so a full output pipe cannot block
                    // the child while the parent waits.
                    string saida = filho.StandardOutput.ReadToEnd();
                    filho.WaitForExit();
                    Assert.True(filho.ExitCode == 0, saida);
                }
            }
        }

        /// <summary>
        /// This is the shared body of both child facts. It requires exactly one message, with that
        /// text, and a disposed form.
        /// </summary>
        public static void Mostra_violacao_e_fecha(Form form)
        {
            // ObjectDisposedException from Show is swallowed because the form disposing itself is
            // what the next assertion checks.
            var caixas = Tela.Rodar(() => { try { form.Show(); } catch (ObjectDisposedException) { } });
            Assert.Equal(new[] { "Houve Violação nos Parâmetros." }, caixas);
            Assert.True(form.IsDisposed);
        }
    }

    /// <summary>
    /// This class is named by --classe in the child process. Its fact hands the nfe form to
    /// Mostra_violacao_e_fecha.
    /// </summary>
    public class InicioSemEmpresaQuavoVexFilho
    {
        [Fact]
        public void Mostra_violacao_e_fecha() => Inicio.Mostra_violacao_e_fecha(Tela.Em(() => new nfe::QuavoVex.FormEnvioNF()));
    }

    /// <summary>
    /// This is the same check as the class above, but for the form from the cte alias.
    /// </summary>
    public class InicioSemEmpresaZenthicteFilho
    {
        [Fact]
        public void Mostra_violacao_e_fecha() => Inicio.Mostra_violacao_e_fecha(Tela.Em(() => new cte::QuavoVex.FormEnvioNF()));
    }
}
