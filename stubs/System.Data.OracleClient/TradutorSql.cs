// Stand-in (not part of the framework's System.Data.OracleClient): turns the Oracle SQL text the callers send
// into what PostgreSQL accepts. Only what the schema in db/ cannot hold is translated here:
//  - the keyword sysdate (whole word, any case, outside literals)   -> localtimestamp(0)
//  - the bind placeholders :name                                     -> @name for Npgsql
//  - the table alias on SET columns (update t a set a.col = ...)     -> set col = ...
//  - the format element SSSSS of to_char (seconds past midnight, five digits in Oracle, unpadded in
//    PostgreSQL)                                                       -> lpad(to_char(x, 'SSSS'), 5, '0')
// String literals '...', quoted names "...", comments and '::' casts are copied unchanged.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Data.OracleClient
{
    internal static class TradutorSql
    {
        private static readonly Regex BlocoLobTemporario = new Regex(
            @"^\s*(declare\b|begin\b)[\s\S]*\bdbms_lob\s*\.\s*createtemporary\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>The anonymous PL/SQL block that makes temporary LOBs (never sent to the server).</summary>
        internal static bool EhBlocoLobTemporario(string sql) => sql != null && BlocoLobTemporario.IsMatch(sql);

        /// <summary>
        /// Translates the text. Each :name found is handed to <paramref name="bind"/>, which answers the
        /// Npgsql parameter name to put in its place.
        /// </summary>
        internal static string Traduzir(string sql, Func<string, string> bind)
        {
            sql = SegundosDoDia.Replace(sql, m => "(" + string.Join(" || ", new[] {
                    m.Groups[2].Length > 0 ? "to_char(" + m.Groups[1].Value + ", '" + m.Groups[2].Value + "')" : null,
                    "lpad(to_char(" + m.Groups[1].Value + ", 'SSSS'), 5, '0')",
                    m.Groups[3].Length > 0 ? "to_char(" + m.Groups[1].Value + ", '" + m.Groups[3].Value + "')" : null
                }.Where(parte => parte != null)) + ")");
            var saida = new StringBuilder(sql.Length + 16);
            int i = 0, n = sql.Length;
            while (i < n)
            {
                char c = sql[i];
                if (c == '\'' || c == '"')
                {
                    int fim = i + 1;
                    while (fim < n)
                    {
                        if (sql[fim] == c)
                        {
                            if (fim + 1 < n && sql[fim + 1] == c) { fim += 2; continue; }
                            break;
                        }
                        fim++;
                    }
                    fim = Math.Min(fim + 1, n);
                    saida.Append(sql, i, fim - i);
                    i = fim;
                }
                else if (c == '-' && i + 1 < n && sql[i + 1] == '-')
                {
                    int fim = sql.IndexOf('\n', i);
                    if (fim < 0) fim = n;
                    saida.Append(sql, i, fim - i);
                    i = fim;
                }
                else if (c == '/' && i + 1 < n && sql[i + 1] == '*')
                {
                    int fim = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    fim = fim < 0 ? n : fim + 2;
                    saida.Append(sql, i, fim - i);
                    i = fim;
                }
                else if (c == ':' && i + 1 < n && sql[i + 1] == ':')
                {
                    saida.Append("::");
                    i += 2;
                }
                else if (c == ':' && i + 1 < n && (char.IsLetterOrDigit(sql[i + 1]) || sql[i + 1] == '_'))
                {
                    int fim = i + 1;
                    while (fim < n && EhLetraDeNome(sql[fim])) fim++;
                    saida.Append(bind(sql.Substring(i + 1, fim - i - 1)));
                    i = fim;
                }
                else if (char.IsLetter(c) || c == '_')
                {
                    int fim = i + 1;
                    while (fim < n && EhLetraDeNome(sql[fim])) fim++;
                    string palavra = sql.Substring(i, fim - i);
                    bool qualificada = i > 0 && sql[i - 1] == '.';
                    if (!qualificada && string.Equals(palavra, "sysdate", StringComparison.OrdinalIgnoreCase))
                        saida.Append("localtimestamp(0)");
                    else
                        saida.Append(palavra);
                    i = fim;
                }
                else
                {
                    saida.Append(c);
                    i++;
                }
            }
            return SemAliasNoSet(saida.ToString());
        }

        private static readonly Regex SegundosDoDia = new Regex(@"\bto_char\(\s*([^,()']+?)\s*,\s*'([^']*?)SSSSS([^']*)'\s*\)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly Regex UpdateComAlias = new Regex(@"^\s*update\s+[\w.$#]+\s+(?!set\b)(\w+)\s+set\s",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>"update t a set a.col = ..." : o Oracle aceita o alias na coluna do SET, o PostgreSQL não.</summary>
        private static string SemAliasNoSet(string sql)
        {
            var m = UpdateComAlias.Match(sql);
            if (!m.Success) return sql;
            int inicio = m.Index + m.Length;
            var where = Regex.Match(sql.Substring(inicio), @"\bwhere\b", RegexOptions.IgnoreCase);
            int fim = where.Success ? inicio + where.Index : sql.Length;
            string set = Regex.Replace(sql.Substring(inicio, fim - inicio), @"(^|,)(\s*)" + m.Groups[1].Value + @"\.(\w+\s*=)", "$1$2$3",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            return sql.Substring(0, inicio) + set + sql.Substring(fim);
        }

        private static bool EhLetraDeNome(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '$' || c == '#';

        /// <summary>
        /// The call of a stored procedure: "pkg.proc" becomes
        /// <c>select * from pkg.proc(p_a => @p_a, ...)</c>, in lower case, with every parameter that is not an
        /// Output (the REF CURSOR and scalar outputs are the function's result columns).
        /// </summary>
        internal static string ChamadaDeProcedimento(string nome, IEnumerable<OracleParameter> entradas, Func<OracleParameter, string> bind)
        {
            string funcao = (nome ?? string.Empty).Trim().ToLowerInvariant();
            if (!Regex.IsMatch(funcao, @"^[a-z_][a-z0-9_$#]*(\.[a-z_][a-z0-9_$#]*)*$"))
                throw new OracleException("ORA-06550: invalid procedure name '" + nome + "'");
            var argumentos = new List<string>();
            foreach (var p in entradas)
                argumentos.Add(p.NomeNormalizado + " => " + bind(p));
            return "select * from " + funcao + "(" + string.Join(", ", argumentos) + ")";
        }
    }
}
