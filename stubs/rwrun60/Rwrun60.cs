// Stand-in: rwrun60.exe, o executor do Oracle Reports 6i que o programa chama para imprimir ou
// gerar em PDF os relatórios (.rep) — não há Oracle Reports aqui.
//   rwrun60.exe module='<rel>.rep' USERID='usuario/senha@banco' p_x=… [DESTYPE=FILE DESFORMAT=PDF DESNAME="<arq>.pdf"] …
// Com DESTYPE=FILE DESFORMAT=PDF DESNAME=<arquivo> escreve ali um PDF 1.4 pequeno e válido que nomeia o
// módulo e cada parâmetro (o USERID sem a senha). Sem isso (impressora, tela), grava o trabalho como um
// arquivo na pasta de spool ($RWRUN60_SPOOL, ou ./spool). Toda chamada é anotada em <spool>/rwrun60.log.
// Aceita os argumentos já separados pelo mono (que tira as aspas) ou a linha crua com aspas ' ou ".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Rwrun60
{
    public static class Programa
    {
        public static int Main(string[] args)
        {
            var pares = LerParametros(args);
            string Valor(string chave) => pares.LastOrDefault(p => string.Equals(p.Key, chave, StringComparison.OrdinalIgnoreCase)).Value;
            string modulo = Valor("module") ?? Valor("report") ?? pares.FirstOrDefault(p => p.Key == "").Value ?? "";
            string destino = (Valor("DESTYPE") ?? "").ToUpperInvariant();
            string formato = (Valor("DESFORMAT") ?? "").ToUpperInvariant();
            string arquivo = Valor("DESNAME");
            var linhas = pares.Select(p => p.Key == "" ? p.Value : p.Key + " = " + (p.Key.Equals("USERID", StringComparison.OrdinalIgnoreCase) ? SemSenha(p.Value) : p.Value)).ToList();

            string spool = Environment.GetEnvironmentVariable("RWRUN60_SPOOL");
            if (string.IsNullOrEmpty(spool)) spool = Path.Combine(Environment.CurrentDirectory, "spool");
            string agora = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            try
            {
                Directory.CreateDirectory(spool);
                // duas chamadas seguidas (imprimir e gerar o PDF) anotam ao mesmo tempo: uma trava (criação exclusiva) dá a vez
                FileStream trava = null;
                for (int tentativa = 0; trava == null && tentativa < 100; tentativa++)
                    try { trava = new FileStream(Path.Combine(spool, "rwrun60.trava"), FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose); }
                    catch (IOException) { System.Threading.Thread.Sleep(20); }
                using (trava)
                    File.AppendAllText(Path.Combine(spool, "rwrun60.log"), agora + " " + string.Join(" | ", linhas) + "\n", new UTF8Encoding(false));
            }
            catch (Exception e) { Console.Error.WriteLine("rwrun60: não foi possível anotar em " + spool + ": " + e.Message); }

            if (modulo == "")
            {
                Console.Error.WriteLine("REP-0503: Você não especificou o nome de um relatório (module=).");
                return 1;
            }
            if (destino == "FILE" && formato == "PDF" && !string.IsNullOrEmpty(arquivo))
            {
                var pasta = Path.GetDirectoryName(Path.GetFullPath(arquivo));
                if (!Directory.Exists(pasta))
                {
                    Console.Error.WriteLine("REP-1070: Erro ao abrir o arquivo de destino " + arquivo + " (pasta inexistente).");
                    return 1;
                }
                var texto = new List<string> { "Oracle Reports (stand-in rwrun60)", "Relatório: " + modulo, "Gerado em: " + agora, "" };
                texto.Add("Parâmetros:");
                texto.AddRange(linhas.Select(l => "  " + l));
                File.WriteAllBytes(arquivo, Pdf(texto));
                return 0;
            }
            string nome = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + "-"
                + System.Diagnostics.Process.GetCurrentProcess().Id + "-" + LimparNome(Path.GetFileNameWithoutExtension(modulo.Replace('\\', '/'))) + ".job";
            File.WriteAllText(Path.Combine(spool, nome),
                "MODULE=" + modulo + "\nDESTYPE=" + (destino == "" ? "(padrão: impressora/tela)" : destino) + "\n"
                + string.Join("\n", linhas) + "\n", new UTF8Encoding(false));
            return 0;
        }

        static string LimparNome(string s) => new string(s.Select(c => char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_').ToArray());

        /// <summary>"usuario/senha@banco" → "usuario@banco" (a senha não vai para o relatório nem para o spool).</summary>
        static string SemSenha(string userid)
        {
            int barra = userid.IndexOf('/');
            if (barra < 0) return userid;
            int arroba = userid.IndexOf('@', barra);
            return userid.Substring(0, barra) + (arroba >= 0 ? userid.Substring(arroba) : "");
        }

        /// <summary>
        /// Pares chave=valor. O mono (Process.Start com shell) já separa os argumentos e tira as aspas;
        /// no Windows chega a linha crua, com valores entre ' ou ". Os dois casos dão o mesmo resultado.
        /// </summary>
        public static List<KeyValuePair<string, string>> LerParametros(string[] args)
        {
            IEnumerable<string> fichas = args.Length == 1 && args[0].Trim().Contains(" ") && args[0].Contains("=")
                ? Separar(args[0]) : Juntar(args);
            var r = new List<KeyValuePair<string, string>>();
            foreach (var f in fichas)
            {
                if (f.Length == 0) continue;
                int i = f.IndexOf('=');
                if (i <= 0) { r.Add(new KeyValuePair<string, string>("", SemAspas(f))); continue; }
                r.Add(new KeyValuePair<string, string>(f.Substring(0, i).Trim(), SemAspas(f.Substring(i + 1).Trim())));
            }
            return r;
        }

        static string SemAspas(string v) =>
            v.Length >= 2 && (v[0] == '\'' || v[0] == '"') && v[v.Length - 1] == v[0] ? v.Substring(1, v.Length - 2) : v;

        /// <summary>Separa uma linha crua por espaços fora de aspas (as aspas ficam na ficha).</summary>
        static IEnumerable<string> Separar(string linha)
        {
            var atual = new StringBuilder();
            char aspa = '\0';
            foreach (char c in linha)
            {
                if (aspa != '\0') { atual.Append(c); if (c == aspa) aspa = '\0'; continue; }
                if (c == '\'' || c == '"') { aspa = c; atual.Append(c); continue; }
                if (char.IsWhiteSpace(c)) { if (atual.Length > 0) { yield return atual.ToString(); atual.Clear(); } continue; }
                atual.Append(c);
            }
            if (atual.Length > 0) yield return atual.ToString();
        }

        /// <summary>Junta argumentos que um chamador separou no meio de um valor entre aspas.</summary>
        static IEnumerable<string> Juntar(string[] args)
        {
            string pendente = null;
            foreach (var a in args)
            {
                pendente = pendente == null ? a : pendente + " " + a;
                if (!AspaAberta(pendente)) { yield return pendente; pendente = null; }
            }
            if (pendente != null) yield return pendente;
        }

        static bool AspaAberta(string ficha)
        {
            int i = ficha.IndexOf('=');
            string v = i >= 0 ? ficha.Substring(i + 1) : ficha;
            return v.Length > 0 && (v[0] == '\'' || v[0] == '"') && (v.Length == 1 || v[v.Length - 1] != v[0]);
        }

        // ------------------------------------------------------------------ PDF 1.4 escrito à mão
        /// <summary>PDF com as linhas em Helvetica (WinAnsi), 48 linhas por página A4.</summary>
        public static byte[] Pdf(List<string> linhas)
        {
            const int porPagina = 48;
            var paginas = new List<List<string>>();
            for (int i = 0; i < Math.Max(linhas.Count, 1); i += porPagina)
                paginas.Add(linhas.Skip(i).Take(porPagina).ToList());
            int n = paginas.Count;
            // objetos: 1 catálogo, 2 páginas, 3 fonte, depois (página, conteúdo) para cada página
            var objetos = new List<byte[]>();
            objetos.Add(Latin1("<< /Type /Catalog /Pages 2 0 R >>"));
            objetos.Add(Latin1("<< /Type /Pages /Kids [" + string.Join(" ", Enumerable.Range(0, n).Select(k => (4 + 2 * k) + " 0 R")) + "] /Count " + n + " >>"));
            objetos.Add(Latin1("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"));
            for (int k = 0; k < n; k++)
            {
                objetos.Add(Latin1("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (5 + 2 * k) + " 0 R >>"));
                var s = new StringBuilder("BT\n/F1 11 Tf\n14 TL\n50 790 Td\n");
                foreach (var l in paginas[k]) s.Append('(').Append(Escapar(l)).Append(") Tj T*\n");
                s.Append("ET\n");
                var corpo = Latin1(s.ToString());
                objetos.Add(Latin1("<< /Length " + corpo.Length + " >>\nstream\n").Concat(corpo).Concat(Latin1("endstream")).ToArray());
            }
            var saida = new MemoryStream();
            void Escrever(byte[] b) => saida.Write(b, 0, b.Length);
            Escrever(Latin1("%PDF-1.4\n"));
            Escrever(new byte[] { (byte)'%', 0xE2, 0xE3, 0xCF, 0xD3, (byte)'\n' });
            var posicoes = new List<long>();
            for (int i = 0; i < objetos.Count; i++)
            {
                posicoes.Add(saida.Position);
                Escrever(Latin1((i + 1) + " 0 obj\n"));
                Escrever(objetos[i]);
                Escrever(Latin1("\nendobj\n"));
            }
            long xref = saida.Position;
            var x = new StringBuilder("xref\n0 " + (objetos.Count + 1) + "\n0000000000 65535 f \n");
            foreach (var p in posicoes) x.Append(p.ToString("D10")).Append(" 00000 n \n");
            x.Append("trailer\n<< /Size " + (objetos.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            Escrever(Latin1(x.ToString()));
            return saida.ToArray();
        }

        static string Escapar(string s) => s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");

        /// <summary>Latin-1 (coincide com WinAnsi nos acentos do português); o resto vira '?'.</summary>
        static byte[] Latin1(string s) => s.Select(c => c <= '\u00FF' ? (byte)c : (byte)'?').ToArray();
    }
}
