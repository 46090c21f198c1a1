// Classe própria do projeto (ausente do código original), escrita de novo: Belvebex.FormGrade,
// grade de seleção que lista as linhas do seu `sql` (as contas bancárias em ImprimirBoleto).
// A primeira coluna é o código escolhido; a terceira (Filial) a filial da conta.
using System;
using System.Data;
using System.Data.OracleClient;
using System.Drawing;
using System.Windows.Forms;

namespace Belvebex
{
    /// <summary>
    /// Selection list. The caller sets sql, Sessao and _filial and calls ShowDialog, then reads
    /// _codigoSelecionado and _filialSelecionada. Those stay "" and 0 unless a row is chosen with
    /// OK or a double-click.
    /// </summary>
    public class FormGrade : Form
    {
        public string sql = "";
        public string Sessao = "";
        public int _empresa;
        public int _filial;

        /// <summary>Código (1ª coluna) da linha escolhida; "" quando nada foi escolhido.</summary>
        public string _codigoSelecionado = "";
        /// <summary>Filial (3ª coluna) da linha escolhida; 0 quando nada foi escolhido.</summary>
        public int _filialSelecionada;

        public DataGridView grdDados;
        public Button btOk;
        public Button btCancelar;

        /// <summary>
        /// Runs the query; Sessao is copied to it before each load.
        /// </summary>
        private readonly global::ClasseBelvebex.ClasseBelvebex Classe = new global::ClasseBelvebex.ClasseBelvebex();

        public FormGrade()
        {
            Text = "Selecione a conta";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(520, 300);
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;

            grdDados = new DataGridView
            {
                Name = "grdDados",
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RowHeadersVisible = false
            };
            // RowIndex >= 0 skips header double-clicks.
            grdDados.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) Seleciona(); };

            btOk = new Button { Name = "btOk", Text = "OK", Width = 90 };
            btOk.Click += (s, e) => Seleciona();
            btCancelar = new Button { Name = "btCancelar", Text = "Cancelar", Width = 90, DialogResult = DialogResult.Cancel };
            // Cancel clears the choice, and its DialogResult closes the form.
            btCancelar.Click += (s, e) => { _codigoSelecionado = ""; _filialSelecionada = 0; };

            FlowLayoutPanel botoes = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 38, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(4) };
            botoes.Controls.Add(btCancelar);
            botoes.Controls.Add(btOk);

            Controls.Add(grdDados);
            Controls.Add(botoes);
            AcceptButton = btOk;
            CancelButton = btCancelar;
        }

        /// <summary>Carrega a grade com o resultado de `sql` e mostra a janela; a escolha fica em _codigoSelecionado/_filialSelecionada.</summary>
        public new DialogResult ShowDialog()
        {
            // This hides Form.ShowDialog with `new`, so it runs only through a FormGrade
            // reference. Called through a Form reference, the grid is not loaded and the old
            // choice is not reset.
            _codigoSelecionado = "";
            _filialSelecionada = 0;
            CarregaGrade();
            return base.ShowDialog();
        }

        public void CarregaGrade()
        {
            DataTable tabela = new DataTable();
            Classe.Sessao = Sessao;
            try
            {
                // If the query throws, the message is shown and the table stays empty, so the grid
                // ends with no columns and no rows instead of the error reaching the caller.
                tabela = Classe.Consulta(sql);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Não foi possível consultar os dados: " + ex.Message, "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // Rows are cleared before columns, so each load starts with an empty grid.
            grdDados.Rows.Clear();
            grdDados.Columns.Clear();
            foreach (DataColumn coluna in tabela.Columns)
            {
                // Only the first letter of the header is upper-cased. A column "conta" gets the
                // header "Conta", and an empty name gets "".
                string titulo = coluna.ColumnName.Length > 0 ? char.ToUpper(coluna.ColumnName[0]) + coluna.ColumnName.Substring(1) : "";
                grdDados.Columns.Add(coluna.ColumnName, titulo);
            }
            foreach (DataRow registro in tabela.Rows)
                grdDados.Rows.Add(registro.ItemArray);
            // Selecting the first row lets OK pick it without a click.
            if (grdDados.Rows.Count > 0)
                grdDados.CurrentCell = grdDados.Rows[0].Cells[0];
        }

        private void Seleciona()
        {
            DataGridViewRow linha = grdDados.CurrentRow;
            // Falls back to the first row when there is no current row.
            if (linha == null && grdDados.Rows.Count > 0)
                linha = grdDados.Rows[0];
            if (linha == null)
            {
                MessageBox.Show("Nenhum registro para selecionar.", "NFe Belvebex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            _codigoSelecionado = Convert.ToString(linha.Cells[0].Value).Trim();
            int filial;
            // The branch falls back to _filial when there are fewer than three columns or the
            // third cell is not an integer. A third cell "12" gives 12, and "" gives _filial.
            if (linha.Cells.Count < 3 || !int.TryParse(Convert.ToString(linha.Cells[2].Value), out filial))
                filial = _filial;
            _filialSelecionada = filial;
            DialogResult = DialogResult.OK;
        }
    }
}
