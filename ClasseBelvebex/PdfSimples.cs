// Classe própria do projeto, escrita de novo: gravador mínimo de PDF 1.4 (páginas A4, textos em
// Helvetica / Helvetica-Bold, linhas e retângulos), suficiente para o boleto. Sem pacote de terceiros.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Belvebex
{
    /// <summary>
    /// Each page is a separate content stream, and Grava assembles the file from them. NovaPagina
    /// must come before any Texto, Linha or Retangulo call, because atual starts as null.
    /// </summary>
    public class PdfSimples
    {
        /// <summary>
        /// A4 size in PDF points (1/72 inch): 210 by 297 mm.
        /// </summary>
        public const float Largura = 595.28f, Altura = 841.89f;

        private readonly List<StringBuilder> paginas = new List<StringBuilder>();
        private StringBuilder atual;

        public void NovaPagina()
        {
            atual = new StringBuilder();
            paginas.Add(atual);
        }

        /// <summary>Texto com a base em (x, y), origem no canto inferior esquerdo.</summary>
        public void Texto(float x, float y, float tamanho, string texto, bool negrito = false)
        {
            // F1 and F2 are the resource names that Grava binds to the Helvetica (object 3) and
            // Helvetica-Bold (object 4) font objects. Td moves the text start to (x, y).
            atual.Append("BT /").Append(negrito ? "F2 " : "F1 ").Append(N(tamanho)).Append(" Tf ")
                 .Append(N(x)).Append(' ').Append(N(y)).Append(" Td (").Append(Escapa(texto)).Append(") Tj ET\n");
        }

        public void Linha(float x1, float y1, float x2, float y2, float espessura = 0.5f, bool tracejada = false)
        {
            // "[3 2] 0 d" draws 3 units on and 2 off. The line width and dash pattern stay in
            // effect for the rest of the page stream, so a solid line must reset the dash with "[]
            // 0 d".
            atual.Append(N(espessura)).Append(" w ").Append(tracejada ? "[3 2] 0 d " : "[] 0 d ")
                 .Append(N(x1)).Append(' ').Append(N(y1)).Append(" m ").Append(N(x2)).Append(' ').Append(N(y2)).Append(" l S\n");
        }

        public void Retangulo(float x, float y, float largura, float altura, bool preenchido)
        {
            // "re f" fills the rectangle and "re S" strokes its outline.
            atual.Append(N(x)).Append(' ').Append(N(y)).Append(' ').Append(N(largura)).Append(' ').Append(N(altura))
                 .Append(preenchido ? " re f\n" : " re S\n");
        }

        public void Grava(string arquivo)
        {
            // Object numbers are list index + 1: 1 catalog, 2 page tree, 3 and 4 fonts. The page
            // tree is filled last because it needs the list of page numbers.
            var objetos = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                null, // páginas: montado abaixo
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>"
            };
            var filhos = new StringBuilder();
            foreach (StringBuilder conteudo in paginas)
            {
                // Each page adds its content object and then its page object. Page 1 gets content
                // 5 and page 6; page 2 gets 7 and 8.
                int numeroConteudo = objetos.Count + 1;
                // Length is the byte count of the stream; Latin1 writes one byte per character.
                objetos.Add("<< /Length " + Latin1(conteudo.ToString()).Length + " >>\nstream\n" + conteudo + "endstream");
                objetos.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + N(Largura) + " " + N(Altura) + "] " +
                            "/Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents " + numeroConteudo + " 0 R >>");
                // Right after the page object is added, objetos.Count is that object's number.
                filhos.Append(objetos.Count).Append(" 0 R ");
            }
            // With no pages this gives "/Kids [] /Count 0".
            objetos[1] = "<< /Type /Pages /Kids [" + filhos.ToString().Trim() + "] /Count " + paginas.Count + " >>";

            using (var saida = new MemoryStream())
            {
                var deslocamentos = new List<long>();
                // The second line is a comment of bytes above 127, the PDF convention that marks
                // the file as binary.
                Escreve(saida, "%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n");
                for (int i = 0; i < objetos.Count; i++)
                {
                    // The byte offset of each object is recorded before it is written; the xref
                    // table needs it.
                    deslocamentos.Add(saida.Position);
                    Escreve(saida, (i + 1) + " 0 obj\n" + objetos[i] + "\nendobj\n");
                }
                long inicioXref = saida.Position;
                // Entry 0 is the head of the free list, with generation 65535. Each entry is
                // exactly 20 bytes: 10 digits, space, 5 digits, space, flag, space, newline.
                var xref = new StringBuilder("xref\n0 " + (objetos.Count + 1) + "\n0000000000 65535 f \n");
                foreach (long d in deslocamentos)
                    xref.Append(d.ToString("0000000000")).Append(" 00000 n \n");
                // Size counts object 0, hence objects + 1.
                xref.Append("trailer\n<< /Size ").Append(objetos.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n")
                    .Append(inicioXref).Append("\n%%EOF\n");
                Escreve(saida, xref.ToString());
                // The whole file is built in memory and written at once, replacing any existing
                // file.
                File.WriteAllBytes(arquivo, saida.ToArray());
            }
        }

        /// <summary>
        /// The invariant culture always uses '.' as the decimal separator, with at most two
        /// decimals: 595.28f gives "595.28" and 12f gives "12".
        /// </summary>
        private static string N(float valor) => valor.ToString("0.##", CultureInfo.InvariantCulture);

        private static string Escapa(string texto)
        {
            var sb = new StringBuilder();
            foreach (char c in texto ?? "")
            {
                // Parentheses and backslashes are escaped because they delimit or escape PDF
                // literal strings.
                if (c == '(' || c == ')' || c == '\\') sb.Append('\\');
                // Characters below 0x20 (including newline and tab) or above 0xFF become '?'.
                sb.Append(c > 0xFF || c < 0x20 ? '?' : c);
            }
            return sb.ToString();
        }

        // Os textos só têm caracteres de 0x20 a 0xFF: em WinAnsi os acentos do português têm o mesmo código que em Latin-1.
        private static byte[] Latin1(string texto)
        {
            // One byte per character; characters above 0xFF become '?'.
            byte[] bytes = new byte[texto.Length];
            for (int i = 0; i < texto.Length; i++)
                bytes[i] = (byte)(texto[i] > 0xFF ? '?' : texto[i]);
            return bytes;
        }

        private static void Escreve(Stream saida, string texto)
        {
            byte[] bytes = Latin1(texto);
            saida.Write(bytes, 0, bytes.Length);
        }
    }
}
