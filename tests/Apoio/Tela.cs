// Um único fio de interface (STA, com laço de mensagens) onde os testes criam e usam os formulários,
// e o que eles precisam para responder às caixas de mensagem e aos diálogos que os programas abrem.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace QuavoVex.Testes
{
    public static class Tela
    {
        /// <summary>
        /// Created once, on the UI thread. Every Invoke goes through it, so every form the tests
        /// use lives on that one thread.
        /// </summary>
        private static Control ancora;
        private static readonly object trava = new object();
        private const BindingFlags Membros = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private static Control Ancora
        {
            get
            {
                // The lock keeps two callers from starting two UI threads.
                lock (trava)
                {
                    if (ancora == null)
                    {
                        var pronto = new ManualResetEvent(false);
                        // Reading Handle forces the window handle to exist before pronto is set,
                        // because Invoke on a control without a handle throws. Application.Run
                        // then keeps the message loop alive.
                        var fio = new Thread(() => { ancora = new Control(); var h = ancora.Handle; pronto.Set(); Application.Run(); });
                        fio.SetApartmentState(ApartmentState.STA);
                        // A background thread, so the loop never keeps the test process from
                        // exiting.
                        fio.IsBackground = true;
                        fio.Start();
                        pronto.WaitOne();
                    }
                    return ancora;
                }
            }
        }

        public static T Em<T>(Func<T> funcao) => (T)Ancora.Invoke(funcao);
        public static void Em(Action acao) => Ancora.Invoke(acao);

        /// <summary>Roda a ação no fio da tela; cada caixa ou diálogo modal que ela abrir é passado a
        /// <paramref name="responder"/> (no fio da tela), que o preenche e devolve a resposta (OK se nulo).
        /// Devolve os textos das caixas, na ordem em que abriram.</summary>
        public static List<string> Rodar(Action acao, Func<Form, string, DialogResult> responder = null, int segundos = 180)
        {
            var textos = new List<string>();
            var vistos = new HashSet<Form>();
            // BeginInvoke, not Invoke: a modal box blocks the action inside its own message loop,
            // and this thread has to keep polling to answer it. The Em calls below run inside that
            // nested loop.
            var pendente = Ancora.BeginInvoke(acao);
            var limite = DateTime.Now.AddSeconds(segundos);
            while (!pendente.AsyncWaitHandle.WaitOne(100))
            {
                if (DateTime.Now > limite) throw new TimeoutException("a ação não terminou; caixas: " + string.Join(" | ", textos));
                Em(() =>
                {
                    vistos.RemoveWhere(f => !f.Visible);   // o mesmo diálogo pode abrir de novo
                    // Takes the latest visible modal form in OpenForms that has not been answered
                    // yet, so a box opened from another dialog is answered first.
                    var caixa = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible && !vistos.Contains(f));
                    if (caixa == null) return;
                    // Marked as seen so it is not answered a second time while it is still
                    // closing.
                    vistos.Add(caixa);
                    string texto = Texto(caixa);
                    textos.Add(texto);
                    // Setting DialogResult on a modal form closes it.
                    caixa.DialogResult = responder == null ? DialogResult.OK : responder(caixa, texto);
                });
            }
            // EndInvoke rethrows any exception the action threw, so a failure inside the click
            // fails the test.
            Ancora.EndInvoke(pendente);
            return textos;
        }

        /// <summary>Texto de uma caixa de mensagem (ou o título de outro diálogo).</summary>
        public static string Texto(Form caixa) =>
            caixa.GetType().GetField("msgbox_text", Membros)?.GetValue(caixa) as string ?? caixa.Text;

        public static T Campo<T>(object objeto, string nome)
        {
            // Walks up the base types, because a private field of a base class is not found
            // through the derived type.
            for (var tipo = objeto.GetType(); tipo != null; tipo = tipo.BaseType)
            {
                var campo = tipo.GetField(nome, Membros | BindingFlags.DeclaredOnly);
                if (campo != null) return (T)campo.GetValue(objeto);
            }
            throw new MissingFieldException(objeto.GetType().Name, nome);
        }

        /// <summary>Responde ao diálogo de salvar do mono como o usuário: digita o caminho e clica Salvar
        /// (as outras caixas recebem OK).</summary>
        public static DialogResult Salvar(FileDialog dialogo, Form caixa, string caminho)
        {
            if (caixa != Campo<Form>(dialogo, "form")) return DialogResult.OK;
            Campo<ComboBox>(dialogo, "fileNameComboBox").Text = caminho;
            Campo<Button>(dialogo, "openSaveButton").PerformClick();
            return caixa.DialogResult;
        }

        public static void Clicar(Form form, string botao) => Campo<Button>(form, botao).PerformClick();
    }
}
