// Classe própria do projeto (ausente do código original), escrita de novo: diálogo que pede a faixa de
// notas (ou o lote) para consultar as notas autorizadas. flagRetorno = false quando o usuário desiste.
using System;
using System.Windows.Forms;

namespace QuavoVex
{
    /// <summary>
    /// Modal dialog read through its public fields. flagRetorno is true only after btOk_Click
    /// accepts the input.
    /// </summary>
    public class FormConsultaNFautorizada : Form
    {
        public bool flagRetorno;
        public int notaInicial;
        public int notaFinal;
        public int Lote;

        public TextBox txtNotaInicial;
        public TextBox txtNotaFinal;
        public TextBox txtLote;
        public Button btOk;
        public Button btCancelar;

        public FormConsultaNFautorizada(Form owner)
        {
            // With three rows the height is 20 + 3 * 30 + 50 = 160, so the buttons sit at y 120.
            Tela.Prepara(this, "Consultar notas autorizadas", 3);
            txtNotaInicial = Tela.Campo(this, "txtNotaInicial", "Nota inicial:", 0, 100, true);
            txtNotaFinal = Tela.Campo(this, "txtNotaFinal", "Nota final:", 1, 100, true);
            txtLote = Tela.Campo(this, "txtLote", "Lote (opcional):", 2, 100, true);
            Tela.Botoes(this, out btOk, out btCancelar);
            btOk.Click += btOk_Click;
            btCancelar.Click += (s, e) => { flagRetorno = false; DialogResult = DialogResult.Cancel; };
        }

        private void btOk_Click(object sender, EventArgs e)
        {
            int lote = Tela.Numero(txtLote);
            int inicial = Tela.Numero(txtNotaInicial);
            // Either a starting note or a lot is required. A lot alone is accepted with inicial 0.
            if (inicial == 0 && lote == 0) { Tela.Aviso(txtNotaInicial, "Informe a nota inicial ou o lote."); return; }

            // A blank final copies inicial. With only a lot the range is 0..0, while a typed final
            // of 5 with inicial 0 gives 0..5.
            int final = txtNotaFinal.Text.Trim().Length == 0 ? inicial : Tela.Numero(txtNotaFinal);
            if (final < inicial) { Tela.Aviso(txtNotaFinal, "A nota final deve ser maior ou igual à nota inicial."); return; }

            notaInicial = inicial;
            notaFinal = final;
            Lote = lote;
            flagRetorno = true;
            DialogResult = DialogResult.OK;
        }
    }
}
