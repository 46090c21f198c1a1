/*
 * Builds the invoice summary grid and stores it in the form's _gridResumo field, with six
 * fixed-width columns (number/series, customer, issue date, NFe key, notes, printed). Only the
 * "Impressa" column accepts edits, and clicks are routed to _gridResumo_Click.
 */
#region Diretivas
using System;
using System.Drawing;
using System.Windows.Forms;

using C1.Win.C1FlexGrid;
#endregion

namespace QuavoVex
{
    public partial class FormEnvioNF: Form
    {
        #region Variáveis Globais
        #endregion

        #region Método e Eventos

        private void Resumo()
        {
            _gridResumo = new C1FlexGrid();
            _gridResumo.Size = new Size(400, 200);
            _gridResumo.VisualStyle = VisualStyle.Office2007Blue;
            _gridResumo.Cols.Count = 6;
            // One row only, the header, so data rows must be added later by whoever fills the
            // grid.
            _gridResumo.Rows.Count = 1;
            // With no fixed columns, column 0 holds the invoice number/series instead of acting as
            // a row header.
            _gridResumo.Cols.Fixed = 0;
            _gridResumo.Dock = DockStyle.Fill;
            _gridResumo.Location = new System.Drawing.Point(9, 36);
            _gridResumo.Size = new System.Drawing.Size(724, 433);
            _gridResumo.Cols[0].Width = 60;
            _gridResumo.Cols[0].AllowEditing = false;
            _gridResumo.Cols[1].Width = 200;
            _gridResumo.Cols[1].AllowEditing = false;
            _gridResumo.Cols[2].Width = 70;
            _gridResumo.Cols[2].AllowEditing = false;
            _gridResumo.Cols[3].Width = 280;
            _gridResumo.Cols[3].AllowEditing = false;
            _gridResumo.Cols[4].Width = 400;
            _gridResumo.Cols[4].AllowEditing = false;
            _gridResumo.Cols[5].Width = 80;
            // Column 5 is the only editable column, and sorting on it is disabled.
            _gridResumo.Cols[5].AllowEditing = true;
            _gridResumo.Cols[5].AllowSorting = false;
            _gridResumo.Cols[0].Caption = "Nota/Série";
            _gridResumo.Cols[1].Caption = "Cliente";
            _gridResumo.Cols[2].Caption = "Data Emissão";
            _gridResumo.Cols[3].Caption = "Chave NFe";
            _gridResumo.Cols[4].Caption = "Observações";
            _gridResumo.Cols[5].Caption = "Impressa";
            _gridResumo.Select(0, 0);
            _gridResumo.Click += new EventHandler(_gridResumo_Click);
        }
        #endregion
    }
}
