// Stand-in for ComponentOne C1.Win.C1Ribbon: C1StatusBar on the standard StatusStrip (docked at the bottom)
// with a left and a right pane; RibbonLabel and RibbonButton are ToolStrip items.
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace C1.Win.C1Ribbon
{
    /// <summary>Itens de um painel da barra de status.</summary>
    public class RibbonItemCollection
    {
        private readonly C1StatusBar _barra;
        private readonly bool _esquerdo;

        internal RibbonItemCollection(C1StatusBar barra, bool esquerdo)
        {
            _barra = barra;
            _esquerdo = esquerdo;
        }

        public void Add(ToolStripItem item)
        {
            _barra.Acrescentar(item, _esquerdo);
        }
    }

    /// <summary>Barra de status com painel esquerdo e direito.</summary>
    public class C1StatusBar : StatusStrip, ISupportInitialize
    {
        private readonly ToolStripStatusLabel _mola;

        public C1StatusBar()
        {
            Dock = DockStyle.Bottom;
            ShowItemToolTips = true;
            _mola = new ToolStripStatusLabel { Spring = true, Text = string.Empty };
            Items.Add(_mola);
            LeftPaneItems = new RibbonItemCollection(this, true);
            RightPaneItems = new RibbonItemCollection(this, false);
        }

        public RibbonItemCollection LeftPaneItems { get; private set; }

        public RibbonItemCollection RightPaneItems { get; private set; }

        internal void Acrescentar(ToolStripItem item, bool esquerdo)
        {
            if (esquerdo) Items.Insert(Items.IndexOf(_mola), item);
            else Items.Add(item);
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }

    /// <summary>Texto na barra de status.</summary>
    public class RibbonLabel : ToolStripStatusLabel
    {
        public RibbonLabel()
        {
            TextAlign = ContentAlignment.MiddleLeft;
        }

        public string ID { get; set; }
    }

    /// <summary>Botão na barra de status; PerformClick() (de ToolStripItem) dispara Click.</summary>
    public class RibbonButton : ToolStripButton
    {
        public RibbonButton()
        {
            DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
        }

        public string ID { get; set; }

        /// <summary>Imagem pequena (16x16) mostrada ao lado do texto.</summary>
        public Image SmallImage
        {
            get { return Image; }
            set { Image = value; }
        }

        /// <summary>Dica exibida sobre o botão.</summary>
        public string ToolTip
        {
            get { return ToolTipText; }
            set { ToolTipText = value; }
        }
    }
}
