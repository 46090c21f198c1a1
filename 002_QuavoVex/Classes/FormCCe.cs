// Classe própria do projeto (ausente do código original), escrita de novo: diálogo que pede a nota e a
// série da Carta de Correção (CC-e). flagRetornoCanc = false quando o usuário desiste.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuavoVex
{
    /// <summary>
    /// The caller shows it modally, then reads notaFiscal and Serie only when flagRetornoCanc is
    /// true; btOk_Click sets all three together.
    /// </summary>
    public class FormCCe : Form
    {
        /// <summary>
        /// Starts false, so closing the window from its title bar also reads as a cancel.
        /// </summary>
        public bool flagRetornoCanc;
        public int notaFiscal;
        /// <summary>
        /// Filled from the text box only on a valid OK; until then it stays empty.
        /// </summary>
        public string Serie = "";

        public TextBox txtNotaFiscal;
        public TextBox txtSerie;
        public Button btOk;
        public Button btCancelar;

        public FormCCe(Form owner)
        {
            Text = "Carta de Correção - NFe";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(330, 130);

            Controls.Add(new Label { Text = "Nota fiscal:", Location = new Point(12, 23), AutoSize = true });
            txtNotaFiscal = new TextBox { Name = "txtNotaFiscal", Location = new Point(110, 20), Width = 100 };
            // Blocks typed letters but lets digits and control keys such as Backspace through;
            // pasted text is not checked here, which is why btOk_Click parses again.
            txtNotaFiscal.KeyPress += (s, e) => { if (!char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar)) e.Handled = true; };
            Controls.Add(txtNotaFiscal);
            Controls.Add(new Label { Text = "Série:", Location = new Point(12, 53), AutoSize = true });
            txtSerie = new TextBox { Name = "txtSerie", Location = new Point(110, 50), Width = 50 };
            Controls.Add(txtSerie);

            btOk = new Button { Name = "btOk", Text = "OK", Location = new Point(140, 92), Width = 85 };
            btCancelar = new Button { Name = "btCancelar", Text = "Cancelar", Location = new Point(233, 92), Width = 85 };
            btOk.Click += btOk_Click;
            // Setting DialogResult closes the modal dialog.
            btCancelar.Click += (s, e) => { flagRetornoCanc = false; DialogResult = DialogResult.Cancel; };
            Controls.Add(btOk);
            Controls.Add(btCancelar);
            // Enter runs the same validation as clicking OK, and Esc clicks Cancelar, which clears
            // the flag.
            AcceptButton = btOk;
            CancelButton = btCancelar;
        }

        private void btOk_Click(object sender, EventArgs e)
        {
            int nota;
            // Rejects empty text, letters, zero, and numbers beyond int range such as
            // "9999999999".
            if (!int.TryParse(txtNotaFiscal.Text.Trim(), out nota) || nota <= 0)
            {
                MessageBox.Show("Informe o número da nota fiscal.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtNotaFiscal.Focus();
                return;
            }
            if (txtSerie.Text.Trim().Length == 0)
            {
                MessageBox.Show("Informe a série da nota fiscal.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtSerie.Focus();
                return;
            }
            // Reached only after both checks pass; a failed check returns without setting
            // DialogResult, so the dialog stays open.
            notaFiscal = nota;
            Serie = txtSerie.Text.Trim();
            flagRetornoCanc = true;
            DialogResult = DialogResult.OK;
        }
    }
}
