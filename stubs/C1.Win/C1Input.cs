// Stand-in for ComponentOne C1.Win.C1Input: C1Button and C1TextBox, thin wrappers over the standard
// Button and TextBox with the extra members the designer sets.
using System.ComponentModel;
using System.Windows.Forms;

namespace C1.Win.C1Input
{
    /// <summary>Botão (Image, ImageAlign, TextAlign etc. vêm de Button).</summary>
    public class C1Button : Button
    {
    }

    /// <summary>Caixa de texto com TextDetached e ISupportInitialize, como o designer usa.</summary>
    public class C1TextBox : TextBox, ISupportInitialize
    {
        /// <summary>No original desliga o texto do valor tipado; aqui só é guardado.</summary>
        [DefaultValue(false)]
        public bool TextDetached { get; set; }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }
}
