// Stand-in (not the framework's System.Data.OracleClient): the rows of a query, read whole from PostgreSQL
// when the command runs (so, as with Oracle, other commands can run on the same connection while it is open).
// Values come as OracleClient gives them: every number as decimal, date/timestamp as DateTime,
// text (also CLOB) as string, bytea (BLOB) as byte[], NULL as DBNull. Column names are found without regard to case.
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using Npgsql;

namespace System.Data.OracleClient
{
    public sealed class OracleDataReader : DbDataReader
    {
        private sealed class Resultado
        {
            public string[] Nomes;
            public Type[] Tipos;
            public string[] TiposPg;
            public readonly List<object[]> Linhas = new List<object[]>();
        }

        private readonly List<Resultado> resultados = new List<Resultado>();
        private readonly int linhasAfetadas;
        private int atual;
        private int linha = -1;
        private bool fechado;
        private Action aoFechar;

        private OracleDataReader(int linhasAfetadas)
        {
            this.linhasAfetadas = linhasAfetadas;
        }

        /// <summary>Reads every result of a PostgreSQL reader into memory and closes it.</summary>
        internal static OracleDataReader Carregar(NpgsqlDataReader origem, Action aoFechar)
        {
            var resultados = new List<Resultado>();
            do
            {
                if (origem.FieldCount == 0) continue;
                var r = new Resultado
                {
                    Nomes = new string[origem.FieldCount],
                    Tipos = new Type[origem.FieldCount],
                    TiposPg = new string[origem.FieldCount]
                };
                for (int i = 0; i < origem.FieldCount; i++)
                {
                    r.Nomes[i] = origem.GetName(i);
                    r.Tipos[i] = TipoOracle(origem.GetFieldType(i));
                    r.TiposPg[i] = origem.GetDataTypeName(i);
                }
                while (origem.Read())
                {
                    var valores = new object[origem.FieldCount];
                    origem.GetValues(valores);
                    for (int i = 0; i < valores.Length; i++) valores[i] = ValorOracle(valores[i]);
                    r.Linhas.Add(valores);
                }
                resultados.Add(r);
            } while (origem.NextResult());
            int afetadas = origem.RecordsAffected;
            origem.Close();
            var leitor = new OracleDataReader(afetadas) { aoFechar = aoFechar };
            leitor.resultados.AddRange(resultados);
            return leitor;
        }

        private static Type TipoOracle(Type t)
        {
            if (t == typeof(short) || t == typeof(int) || t == typeof(long) || t == typeof(byte) ||
                t == typeof(float) || t == typeof(double) || t == typeof(decimal) || t == typeof(TimeSpan))
                return typeof(decimal);
            if (t == typeof(char)) return typeof(string);
            return t;
        }

        private static object ValorOracle(object v)
        {
            switch (v)
            {
                case decimal m: return Normalizado(m);
                case short s: return (decimal)s;
                case int i: return (decimal)i;
                case long l: return (decimal)l;
                case byte b: return (decimal)b;
                case float f: return ParaDecimal(f);
                case double d: return ParaDecimal(d);
                case TimeSpan ts: return Normalizado((decimal)ts.TotalDays);  // Oracle: date - date is a number of days
                case char c: return c.ToString();
                default: return v;
            }
        }

        private static object ParaDecimal(double d)
        {
            try { return Normalizado((decimal)d); } catch (OverflowException) { return d; }
        }

        /// <summary>Without trailing zeros, as an Oracle NUMBER arrives (numeric(15,2) 100.00 reads as 100).</summary>
        internal static decimal Normalizado(decimal d) => d / 1.0000000000000000000000000000m;

        /// <summary>First row of the first result as name -> value (for the Output parameters of a procedure).</summary>
        internal object ValorDaPrimeiraLinha(string coluna)
        {
            if (resultados.Count == 0 || resultados[0].Linhas.Count == 0) return DBNull.Value;
            var r = resultados[0];
            for (int i = 0; i < r.Nomes.Length; i++)
                if (string.Equals(r.Nomes[i], coluna, StringComparison.OrdinalIgnoreCase))
                    return r.Linhas[0][i];
            throw new OracleException("ORA-06550: the function returned no column named '" + coluna + "' for the Output parameter");
        }

        internal object PrimeiroValor =>
            resultados.Count > 0 && resultados[0].Linhas.Count > 0 && resultados[0].Nomes.Length > 0
                ? resultados[0].Linhas[0][0] : null;

        private Resultado Atual
        {
            get
            {
                if (fechado) throw new InvalidOperationException("Invalid attempt to read when the reader is closed.");
                return atual < resultados.Count ? resultados[atual] : null;
            }
        }

        private object[] LinhaAtual
        {
            get
            {
                var r = Atual;
                if (r == null || linha < 0 || linha >= r.Linhas.Count)
                    throw new InvalidOperationException("No data exists for the row/column.");
                return r.Linhas[linha];
            }
        }

        public override bool Read()
        {
            var r = Atual;
            if (r == null) return false;
            if (linha < r.Linhas.Count) linha++;
            return linha < r.Linhas.Count;
        }

        public override bool NextResult()
        {
            if (fechado) throw new InvalidOperationException("Invalid attempt to read when the reader is closed.");
            if (atual < resultados.Count) atual++;
            linha = -1;
            return atual < resultados.Count;
        }

        public override void Close()
        {
            if (fechado) return;
            fechado = true;
            aoFechar?.Invoke();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Close();
            base.Dispose(disposing);
        }

        public override int Depth => 0;
        public override int FieldCount => Atual?.Nomes.Length ?? 0;
        public override bool HasRows => (Atual?.Linhas.Count ?? 0) > 0;
        public override bool IsClosed => fechado;
        public override int RecordsAffected => linhasAfetadas;

        public override object this[int ordinal] => GetValue(ordinal);
        public override object this[string name] => GetValue(GetOrdinal(name));

        public override string GetName(int ordinal) => Atual.Nomes[ordinal];
        public override Type GetFieldType(int ordinal) => Atual.Tipos[ordinal];
        /// <summary>
        /// Gives the PostgreSQL type name, such as "numeric" or "text", where OracleClient gives
        /// the Oracle name of the column type.
        /// </summary>
        public override string GetDataTypeName(int ordinal) => Atual.TiposPg[ordinal];

        public override int GetOrdinal(string name)
        {
            var nomes = Atual?.Nomes ?? new string[0];
            int i = Array.IndexOf(nomes, name);
            if (i >= 0) return i;
            for (i = 0; i < nomes.Length; i++)
                if (string.Equals(nomes[i], name, StringComparison.OrdinalIgnoreCase)) return i;
            throw new IndexOutOfRangeException(name);
        }

        public override object GetValue(int ordinal) => LinhaAtual[ordinal];

        public override int GetValues(object[] values)
        {
            var l = LinhaAtual;
            int n = Math.Min(values.Length, l.Length);
            Array.Copy(l, values, n);
            return n;
        }

        public override bool IsDBNull(int ordinal) => GetValue(ordinal) is DBNull;

        public override string GetString(int ordinal) => (string)GetValue(ordinal);
        public override decimal GetDecimal(int ordinal) => (decimal)GetValue(ordinal);
        public override DateTime GetDateTime(int ordinal) => (DateTime)GetValue(ordinal);
        public override bool GetBoolean(int ordinal) => Convert.ToBoolean(GetValue(ordinal));
        public override byte GetByte(int ordinal) => Convert.ToByte(GetValue(ordinal));
        public override char GetChar(int ordinal) => ((string)GetValue(ordinal))[0];
        public override double GetDouble(int ordinal) => Convert.ToDouble(GetValue(ordinal));
        public override float GetFloat(int ordinal) => Convert.ToSingle(GetValue(ordinal));
        public override Guid GetGuid(int ordinal) => (Guid)GetValue(ordinal);
        public override short GetInt16(int ordinal) => Convert.ToInt16(GetValue(ordinal));
        public override int GetInt32(int ordinal) => Convert.ToInt32(GetValue(ordinal));
        public override long GetInt64(int ordinal) => Convert.ToInt64(GetValue(ordinal));

        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            var dados = (byte[])GetValue(ordinal);
            if (buffer == null) return dados.Length;
            int n = (int)Math.Max(0, Math.Min(length, dados.Length - dataOffset));
            Array.Copy(dados, dataOffset, buffer, bufferOffset, n);
            return n;
        }

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            var dados = ((string)GetValue(ordinal)).ToCharArray();
            if (buffer == null) return dados.Length;
            int n = (int)Math.Max(0, Math.Min(length, dados.Length - dataOffset));
            Array.Copy(dados, dataOffset, buffer, bufferOffset, n);
            return n;
        }

        public override IEnumerator GetEnumerator() => new DbEnumerator(this);

        /// <summary>
        /// Always null here, whereas OracleClient returns a DataTable with one row describing each
        /// column, so code that reads column metadata from the schema table gets nothing.
        /// </summary>
        public override DataTable GetSchemaTable() => null;
    }
}
