// Stand-in for ComponentOne C1.Win.C1Command: C1DockingTab / C1DockingTabPage on the standard TabControl /
// TabPage; the tab colours given by the designer are used to paint the tab headers.
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace C1.Win.C1Command
{
    public enum TabStyleEnum { Classic, Default, Office2003, Office2007, Office2010, Rounded, Sloping, WinXP }

    /// <summary>Conjunto de guias.</summary>
    public class C1DockingTab : TabControl, ISupportInitialize
    {
        public C1DockingTab()
        {
            DrawMode = TabDrawMode.OwnerDrawFixed;
        }

        /// <summary>Espaço entre guias (só guardado).</summary>
        public int TabsSpacing { get; set; }

        public TabStyleEnum TabStyle { get; set; }

        public C1.Win.C1FlexGrid.VisualStyle VisualStyle { get; set; }

        public C1.Win.C1FlexGrid.VisualStyle VisualStyleBase { get; set; }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            if (e.Index >= 0 && e.Index < TabPages.Count)
            {
                TabPage pagina = TabPages[e.Index];
                var guia = pagina as C1DockingTabPage;
                bool selecionada = e.Index == SelectedIndex;
                Color fundo = SystemColors.Control;
                if (guia != null && selecionada && !guia.TabBackColorSelected.IsEmpty) fundo = guia.TabBackColorSelected;
                else if (guia != null && !guia.TabBackColor.IsEmpty) fundo = guia.TabBackColor;
                else if (selecionada) fundo = Color.FromArgb(222, 233, 247);
                using (var pincel = new SolidBrush(fundo)) e.Graphics.FillRectangle(pincel, e.Bounds);
                TextRenderer.DrawText(e.Graphics, pagina.Text, Font, e.Bounds,
                    pagina.Enabled ? SystemColors.ControlText : SystemColors.GrayText,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
            }
            base.OnDrawItem(e);
        }
    }

    /// <summary>Uma guia do C1DockingTab.</summary>
    public class C1DockingTabPage : TabPage
    {
        /// <summary>Cor do cabeçalho da guia quando não selecionada (Color.Empty = padrão).</summary>
        public Color TabBackColor { get; set; }

        /// <summary>Cor do cabeçalho da guia quando selecionada (Color.Empty = padrão).</summary>
        public Color TabBackColorSelected { get; set; }
    }
}
