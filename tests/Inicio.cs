extern alias nfe;
extern alias cte;
using System.Windows.Forms;
using Xunit;

namespace QuavoVex.Testes
{
    public class Inicio
    {
        [Fact]
        public void QuavoVex_abre_a_janela_principal()
        {
            var form = Tela.Em(() => new nfe::QuavoVex.FormEnvioNF());
            Tela.Rodar(() => form.Show());
            Assert.True(Tela.Em(() => form.Visible));
            Assert.Contains("Versão 7.1.1.16", Tela.Em(() => form.Text));
            Tela.Rodar(() => form.Close());
        }

        [Fact]
        public void Zenthicte_abre_a_janela_principal()
        {
            var form = Tela.Em(() => new cte::QuavoVex.FormEnvioNF());
            Tela.Rodar(() => form.Show());
            Assert.Contains("Versão 7.1.1.16", Tela.Em(() => form.Text));
            Tela.Rodar(() => form.Close());
        }
    }
}
