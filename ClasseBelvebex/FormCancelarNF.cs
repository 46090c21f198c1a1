// Classe própria do projeto (ausente do código original), escrita de novo: diálogo de cancelamento /
// inutilização (NF-e, NFS-e) e de cancelamento / encerramento de CT-e. Devolve a nota, a nota final,
// a série e a justificativa; flagRetornoCanc = false quando o usuário desiste.
using System;
using System.Windows.Forms;

namespace QuavoVex
{
    /// <summary>
    /// Modal dialog whose result is read from public fields after it closes. flagRetornoCanc turns
    /// true only when btOk_Click passes every check, and the fields are filled only in that case.
    /// </summary>
    public class FormCancelarNF : Form
    {
        public bool flagRetornoCanc;
        public int notaFiscal;
        public int notaFiscalfinal;
        public string Serie = "";
        public string justificativa = "";

        public TextBox txtNotaFiscal;
        public TextBox txtNotaFiscalFinal;
        public TextBox txtSerie;
        public TextBox txtJustificativa;
        public Button btOk;
        public Button btCancelar;

        public FormCancelarNF(Form owner)
        {
            // Five rows are sized although there are only four fields. The extra row gives room
            // for the 50-pixel justification box. Height is 20 + 5 * 30 + 50 = 220, so the buttons
            // sit at y 180, below the box that spans y 110 to 160.
            Tela.Prepara(this, "Cancelar / Inutilizar NFe", 5, 420);
            txtNotaFiscal = Tela.Campo(this, "txtNotaFiscal", "Nota fiscal:", 0, 100, true);
            txtNotaFiscalFinal = Tela.Campo(this, "txtNotaFiscalFinal", "Nota final:", 1, 100, true);
            txtSerie = Tela.Campo(this, "txtSerie", "Série:", 2, 50);
            txtJustificativa = Tela.Campo(this, "txtJustificativa", "Justificativa:", 3, 270);
            txtJustificativa.Multiline = true;
            txtJustificativa.Height = 50;
            txtJustificativa.MaxLength = 255;
            Tela.Botoes(this, out btOk, out btCancelar);
            btOk.Click += btOk_Click;
            btCancelar.Click += (s, e) => { flagRetornoCanc = false; DialogResult = DialogResult.Cancel; };
        }

        private void btOk_Click(object sender, EventArgs e)
        {
            // Tela.Numero gives 0 for blank, non-numeric or non-positive text, so 0 means the
            // number is missing.
            int nota = Tela.Numero(txtNotaFiscal);
            if (nota == 0) { Tela.Aviso(txtNotaFiscal, "Informe o número da nota fiscal."); return; }

            // A blank final note means a single-note range. Nota 120 with the final field empty
            // gives 120..120. A typed final of 0 fails the next check.
            int notaFinal = txtNotaFiscalFinal.Text.Trim().Length == 0 ? nota : Tela.Numero(txtNotaFiscalFinal);
            if (notaFinal < nota) { Tela.Aviso(txtNotaFiscalFinal, "A nota final deve ser maior ou igual à nota inicial."); return; }

            string serie = txtSerie.Text.Trim();
            if (serie.Length == 0) { Tela.Aviso(txtSerie, "Informe a série da nota fiscal."); return; }

            string texto = txtJustificativa.Text.Trim();
            // The justification is optional. An empty text passes, but 1 to 14 characters are
            // rejected; "erro" (4 chars) gives the warning.
            if (texto.Length > 0 && texto.Length < 15) { Tela.Aviso(txtJustificativa, "A justificativa deve ter no mínimo 15 caracteres."); return; }

            // The result fields are written only after every check has passed, so a rejected
            // attempt leaves them unchanged.
            notaFiscal = nota;
            notaFiscalfinal = notaFinal;
            Serie = serie;
            justificativa = texto;
            flagRetornoCanc = true;
            DialogResult = DialogResult.OK;
        }
    }
}
