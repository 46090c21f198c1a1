// Classe própria do projeto (ausente do código original), escrita de novo: diálogo que pede a nota e a
// série cujo XML de cancelamento / inutilização será gerado. flagRetornoCanc = false quando o usuário desiste.
using System;
using System.Windows.Forms;

namespace QuavoVex
{
    public class FormGerarXMLcancelamento : Form
    {
        public bool flagRetornoCanc;
        public int NotaFiscal;
        public string Serie = "";

        public TextBox txtNotaFiscal;
        public TextBox txtSerie;
        public Button btOk;
        public Button btCancelar;

        public FormGerarXMLcancelamento(Form owner)
        {
            Tela.Prepara(this, "Gerar XML de cancelamento / inutilização", 2);
            txtNotaFiscal = Tela.Campo(this, "txtNotaFiscal", "Nota fiscal:", 0, 100, true);
            txtSerie = Tela.Campo(this, "txtSerie", "Série:", 1, 50);
            Tela.Botoes(this, out btOk, out btCancelar);
            btOk.Click += btOk_Click;
            btCancelar.Click += (s, e) => { flagRetornoCanc = false; DialogResult = DialogResult.Cancel; };
        }

        private void btOk_Click(object sender, EventArgs e)
        {
            int nota = Tela.Numero(txtNotaFiscal);
            if (nota == 0) { Tela.Aviso(txtNotaFiscal, "Informe o número da nota fiscal."); return; }
            string serie = txtSerie.Text.Trim();
            if (serie.Length == 0) { Tela.Aviso(txtSerie, "Informe a série da nota fiscal."); return; }

            NotaFiscal = nota;
            Serie = serie;
            flagRetornoCanc = true;
            DialogResult = DialogResult.OK;
        }
    }
}
