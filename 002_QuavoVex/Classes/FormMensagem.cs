// Classe própria do projeto (ausente do código original), escrita de novo: janela de aviso
// "Por favor aguarde" mostrada durante o processamento das NFS-e.
using System.Drawing;
using System.Windows.Forms;

namespace QuavoVex
{
    public class FormMensagem : Form
    {
        public Label LblMensagem;

        public FormMensagem()
        {
            Text = "NFe Belvebex";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.CenterScreen;
            ControlBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            ClientSize = new Size(360, 70);
            LblMensagem = new Label
            {
                Name = "LblMensagem",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font(FontFamily.GenericSansSerif, 10f, FontStyle.Bold),
                Text = "Por favor aguarde, processando..."
            };
            Controls.Add(LblMensagem);
        }
    }
}
