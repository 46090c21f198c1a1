// Imagens dos botões e da grade: marcadores em branco (16x16) no lugar dos ícones originais,
// que não acompanham o código.
using System.Drawing;

namespace QuavoVex.Properties
{
    internal static class Resources
    {
        private static Bitmap Imagem() => new Bitmap(16, 16);

        internal static Bitmap book_open => Imagem();
        internal static Bitmap cross => Imagem();
        internal static Bitmap disk => Imagem();
        internal static Bitmap email => Imagem();
        internal static Bitmap enviado => Imagem();
        internal static Bitmap nao_enviado => Imagem();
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
