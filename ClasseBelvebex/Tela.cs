// Classe própria do projeto, escrita de novo: montagem comum das pequenas janelas de diálogo
// (FormCancelarNF, FormConsultaNFautorizada, FormGerarXMLcancelamento).
using System.Drawing;
using System.Windows.Forms;

namespace QuavoVex
{
    internal static class Tela
    {
        internal const string Titulo = "NFe Belvebex";

        /// <summary>Prepara a janela de diálogo com a altura para `linhas` campos.</summary>
        internal static void Prepara(Form janela, string texto, int linhas, int largura = 360)
        {
            janela.Text = texto;
            janela.FormBorderStyle = FormBorderStyle.FixedDialog;
            janela.StartPosition = FormStartPosition.CenterScreen;
            janela.MaximizeBox = false;
            janela.MinimizeBox = false;
            janela.ShowInTaskbar = false;
            janela.ClientSize = new Size(largura, 20 + linhas * 30 + 50);
        }

        /// <summary>Rótulo e caixa de texto na linha `linha` (0, 1, ...).</summary>
        internal static TextBox Campo(Form janela, string nome, string rotulo, int linha, int larguraCampo = 100, bool numerico = false)
        {
            int y = 20 + linha * 30;
            janela.Controls.Add(new Label { Text = rotulo, Location = new Point(12, y + 3), AutoSize = true });
            TextBox campo = new TextBox { Name = nome, Location = new Point(130, y), Width = larguraCampo };
            if (numerico)
                campo.KeyPress += (s, e) => { if (!char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar)) e.Handled = true; };
            janela.Controls.Add(campo);
            return campo;
        }

        /// <summary>Botões OK e Cancelar no rodapé.</summary>
        internal static void Botoes(Form janela, out Button btOk, out Button btCancelar)
        {
            int y = janela.ClientSize.Height - 40;
            btOk = new Button { Name = "btOk", Text = "OK", Location = new Point(janela.ClientSize.Width - 190, y), Width = 85 };
            btCancelar = new Button { Name = "btCancelar", Text = "Cancelar", Location = new Point(janela.ClientSize.Width - 97, y), Width = 85 };
            janela.Controls.Add(btOk);
            janela.Controls.Add(btCancelar);
            janela.AcceptButton = btOk;
            janela.CancelButton = btCancelar;
        }

        /// <summary>Número inteiro positivo do campo, ou 0.</summary>
        internal static int Numero(TextBox campo)
        {
            int numero;
            return int.TryParse(campo.Text.Trim(), out numero) && numero > 0 ? numero : 0;
        }

        internal static void Aviso(TextBox campo, string mensagem)
        {
            MessageBox.Show(mensagem, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            campo.Focus();
        }
    }
}
