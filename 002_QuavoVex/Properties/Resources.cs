// Imagens dos botões e da grade: marcadores em branco (16x16) no lugar dos ícones originais,
// que não acompanham o código; enviado/nao_enviado (e-mail da nota, na grade) são um visto e um X.
using System.Drawing;

namespace QuavoVex.Properties
{
    internal static class Resources
    {
        private static Bitmap Imagem() => new Bitmap(16, 16);

        private static Bitmap Marca(Color cor, bool visto)
        {
            var imagem = new Bitmap(16, 16);
            using (var g = Graphics.FromImage(imagem))
            using (var caneta = new Pen(cor, 2))
            {
                if (visto) g.DrawLines(caneta, new[] { new Point(3, 8), new Point(7, 12), new Point(13, 3) });
                else { g.DrawLine(caneta, 4, 4, 12, 12); g.DrawLine(caneta, 12, 4, 4, 12); }
            }
            return imagem;
        }

        internal static Bitmap book_open => Imagem();
        internal static Bitmap cross => Imagem();
        internal static Bitmap disk => Imagem();
        internal static Bitmap email => Imagem();
        internal static Bitmap enviado => Marca(Color.ForestGreen, true);      // e-mail enviado: visto verde
        internal static Bitmap nao_enviado => Marca(Color.Firebrick, false);   // não enviado: X vermelho
        internal static Bitmap novolote => Imagem();
        internal static Bitmap page_delete => Imagem();
        internal static Bitmap page_find => Imagem();
        internal static Bitmap pdf => Imagem();
        internal static Bitmap printer => Imagem();
        internal static Bitmap script_code => Imagem();
        internal static Bitmap server_connect => Imagem();
        internal static Bitmap xml => Imagem();
    }
}
