// Classe própria do projeto (ausente do código original), escrita de novo: lista das inconsistências
// de um processamento (nota/conhecimento, série, mensagem, detalhe e o arquivo de erro gravado, se houver).
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace QuavoVex
{
    /// <summary>
    /// Grid of processing errors. The caller sets the title with paramentros, adds one row per
    /// error with dadosGradeResumo, then shows the form; the Arquivo column of a row can then be
    /// opened with the program associated to that file.
    /// </summary>
    public class FormErroNF : Form
    {
        public DataGridView gradeResumo;
        public Button btAbrirArquivo;
        public Button btFechar;

        private int _empresa;
        private int _filial;
        private int _usuario;
        private string _sessao = "";

        public FormErroNF(Form owner)
        {
            Text = "Inconsistências encontradas";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(820, 360);
            MinimizeBox = false;
            ShowInTaskbar = false;

            // Wrapping cells plus AllCells row sizing let long messages and details grow their row
            // in height instead of being cut off.
            gradeResumo = new DataGridView
            {
                Name = "gradeResumo",
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible = false,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells
            };
            gradeResumo.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            // A header double-click has RowIndex -1 and is ignored; only data rows try to open
            // their file.
            gradeResumo.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) AbreArquivo(); };

            btAbrirArquivo = new Button { Name = "btAbrirArquivo", Text = "Abrir arquivo", Width = 110 };
            btAbrirArquivo.Click += (s, e) => AbreArquivo();
            // Fechar's DialogResult closes the form when shown modally, without a click handler.
            btFechar = new Button { Name = "btFechar", Text = "Fechar", Width = 90, DialogResult = DialogResult.OK };

            // RightToLeft flow puts the first added button at the right edge: Fechar rightmost,
            // Abrir arquivo to its left.
            FlowLayoutPanel botoes = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 38, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(4) };
            botoes.Controls.Add(btFechar);
            botoes.Controls.Add(btAbrirArquivo);

            // The Fill grid is added first so it takes only the space left after the bottom panel
            // docks; docking works in reverse z-order.
            Controls.Add(gradeResumo);
            Controls.Add(botoes);
            AcceptButton = btFechar;
            // Both Enter and Esc close through Fechar.
            CancelButton = btFechar;
            montaGradeResumo();
        }

        /// <summary>Empresa, filial, usuário e sessão do processamento (mostrados no título).</summary>
        public void paramentros(int empresa, int filial, int usuario, string sessao)
        {
            // A null session becomes "". The title reads, for example, "... Empresa 1 / Filial 2 -
            // Usuário 3".
            _empresa = empresa;
            _filial = filial;
            _usuario = usuario;
            _sessao = sessao ?? "";
            Text = "Inconsistências encontradas - Empresa " + _empresa + " / Filial " + _filial + " - Usuário " + _usuario;
        }

        /// <summary>Monta a grade vazia.</summary>
        public void montaGradeResumo()
        {
            // Rows are cleared before columns, and calling this again empties the grid.
            gradeResumo.Rows.Clear();
            gradeResumo.Columns.Clear();
            gradeResumo.Columns.Add("Nota", "Nota/Conhecimento");
            gradeResumo.Columns.Add("Serie", "Série");
            gradeResumo.Columns.Add("Mensagem", "Mensagem");
            gradeResumo.Columns.Add("Detalhe", "Detalhe");
            gradeResumo.Columns.Add("Arquivo", "Arquivo");
            gradeResumo.Columns[0].Width = 110;
            gradeResumo.Columns[1].Width = 45;
            gradeResumo.Columns[2].Width = 260;
            gradeResumo.Columns[3].Width = 260;
            // The fixed widths add up to 110 + 45 + 260 + 260 = 675, and the Arquivo column fills
            // whatever width remains.
            gradeResumo.Columns[4].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        }

        /// <summary>Acrescenta uma inconsistência à grade.</summary>
        public void dadosGradeResumo(int nota, string serie, string mensagem, string detalhe, string arquivo)
        {
            // Rebuilds the columns if they were removed, since Rows.Add needs the five columns to
            // exist.
            if (gradeResumo.Columns.Count == 0)
                montaGradeResumo();
            // Nulls are stored as "", so AbreArquivo reads an empty path rather than null.
            gradeResumo.Rows.Add(nota, serie ?? "", mensagem ?? "", detalhe ?? "", arquivo ?? "");
        }

        private void AbreArquivo()
        {
            // Takes the path from column 4 (Arquivo) of the current row. An empty path gives an
            // information message and a path not on disk gives a warning. Only an existing file is
            // passed to the shell, and a launch failure is shown instead of thrown.
            DataGridViewRow linha = gradeResumo.CurrentRow;
            string arquivo = linha == null ? "" : Convert.ToString(linha.Cells[4].Value);
            if (arquivo.Length == 0)
            {
                MessageBox.Show("Não há arquivo gravado para esta inconsistência.", Tela.Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!File.Exists(arquivo))
            {
                MessageBox.Show("Arquivo não encontrado: " + arquivo, Tela.Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                // UseShellExecute makes the shell open a document with its associated program
                // rather than run it as an executable.
                Process.Start(new ProcessStartInfo(arquivo) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Não foi possível abrir o arquivo " + arquivo + ": " + ex.Message, Tela.Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
