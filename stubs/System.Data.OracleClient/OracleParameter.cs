// Stand-in (not the framework's System.Data.OracleClient): a bind parameter, and the conversion of its value
// to what PostgreSQL receives (see ValorParaPostgres).
using System.Data.Common;
using System.Globalization;
using System.Text;
using NpgsqlTypes;

namespace System.Data.OracleClient
{
    public sealed class OracleParameter : DbParameter
    {
        private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

        private string nome = string.Empty;
        private OracleType tipo = OracleType.VarChar;
        private bool tipoDado;
        private object valor;

        public OracleParameter() { }

        public OracleParameter(string name, OracleType oracleType)
        {
            ParameterName = name;
            OracleType = oracleType;
        }

        public OracleParameter(string name, OracleType oracleType, int size) : this(name, oracleType)
        {
            Size = size;
        }

        public OracleParameter(string name, object value)
        {
            ParameterName = name;
            Value = value;
        }

        /// <summary>Given explicitly, or inferred from the value when never given (AddWithValue).</summary>
        public OracleType OracleType
        {
            get => tipo;
            set { tipo = value; tipoDado = true; }
        }

        public override object Value
        {
            get => valor;
            set
            {
                valor = value;
                if (!tipoDado) tipo = TipoDoValor(value);
            }
        }

        public override string ParameterName
        {
            get => nome;
            set => nome = value ?? string.Empty;
        }

        /// <summary>The bind name as PostgreSQL gets it: without ':' and in lower case.</summary>
        internal string NomeNormalizado => Normalizar(nome);

        internal static string Normalizar(string nome) => (nome ?? string.Empty).Trim().TrimStart(':').ToLowerInvariant();

        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override int Size { get; set; }
        public override string SourceColumn { get; set; } = string.Empty;
        public override bool SourceColumnNullMapping { get; set; }

        public override DbType DbType
        {
            get
            {
                switch (tipo)
                {
                    case OracleType.Number: return DbType.Decimal;
                    case OracleType.DateTime:
                    case OracleType.Timestamp: return DbType.DateTime;
                    case OracleType.Blob:
                    case OracleType.Raw: return DbType.Binary;
                    case OracleType.Cursor: return DbType.Object;
                    default: return DbType.String;
                }
            }
            set
            {
                switch (value)
                {
                    case DbType.Decimal: case DbType.Currency: case DbType.VarNumeric: case DbType.Double:
                    case DbType.Single: case DbType.Int16: case DbType.Int32: case DbType.Int64: case DbType.UInt16:
                    case DbType.UInt32: case DbType.UInt64: case DbType.Byte: case DbType.SByte:
                    case DbType.Boolean: OracleType = OracleType.Number; break;
                    case DbType.Date: case DbType.DateTime: case DbType.DateTime2: OracleType = OracleType.DateTime; break;
                    case DbType.Binary: OracleType = OracleType.Blob; break;
                    default: OracleType = OracleType.VarChar; break;
                }
            }
        }

        public override void ResetDbType()
        {
            tipoDado = false;
            tipo = TipoDoValor(valor);
        }

        private static OracleType TipoDoValor(object v)
        {
            switch (v)
            {
                case OracleLob lob: return lob.LobType;
                case byte[] _: return OracleType.Blob;
                case DateTime _: return OracleType.DateTime;
                case string _: case char _: return OracleType.VarChar;
                case null: return OracleType.VarChar;
                case DBNull _: return OracleType.VarChar;
                // Any other IConvertible value, such as an int, double, decimal or bool, is taken
                // as Number here. OracleClient infers the type from the CLR type instead, for
                // example Int32 for an int.
                default: return v is IConvertible ? OracleType.Number : OracleType.VarChar;
            }
        }

        internal bool EhSaida => Direction == ParameterDirection.Output || Direction == ParameterDirection.ReturnValue;

        internal bool EhCursor => tipo == OracleType.Cursor;

        /// <summary>
        /// The value as PostgreSQL receives it, with its type. Numbers, text and dates travel as text of type
        /// "unknown", so PostgreSQL takes each as the type its place wants (a number bound against a varchar
        /// column, '10/12/2026' against a date), as Oracle converts implicitly. CLOB text is sent as text,
        /// BLOB bytes as bytea. Empty text is NULL, as in Oracle. With <paramref name="tipado"/> (when PostgreSQL
        /// could not tell the type from the place) numbers go as numeric, dates as timestamp, the rest as text.
        /// </summary>
        internal (NpgsqlDbType tipo, object valor) ValorParaPostgres(bool tipado = false)
        {
            object v = valor;
            switch (tipo)
            {
                case OracleType.Blob:
                case OracleType.Raw:
                    if (v is OracleLob lobB) return (NpgsqlDbType.Bytea, lobB.Bytes);
                    if (v is byte[] bytes) return (NpgsqlDbType.Bytea, bytes);
                    if (v == null || v is DBNull) return (NpgsqlDbType.Bytea, DBNull.Value);
                    return (NpgsqlDbType.Bytea, Encoding.UTF8.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture)));

                case OracleType.Clob:
                case OracleType.NClob:
                    if (v is OracleLob lobC) return (NpgsqlDbType.Text, TextoDoLob(lobC));
                    if (v is byte[] bytesC) return (NpgsqlDbType.Text, Encoding.Unicode.GetString(bytesC));
                    if (v == null || v is DBNull) return (NpgsqlDbType.Text, DBNull.Value);
                    return (NpgsqlDbType.Text, Convert.ToString(v, CultureInfo.InvariantCulture));
            }

            if (v is OracleLob lob) v = TextoDoLob(lob);

            switch (tipo)
            {
                case OracleType.Number:
                    {
                        decimal? numero = v == null || v is DBNull ? null : Numero(v);
                        if (tipado) return (NpgsqlDbType.Numeric, numero.HasValue ? (object)numero.Value : DBNull.Value);
                        return (NpgsqlDbType.Unknown, numero.HasValue ? (object)numero.Value.ToString(CultureInfo.InvariantCulture) : DBNull.Value);
                    }
                case OracleType.DateTime:
                case OracleType.Timestamp:
                    {
                        DateTime? data = v == null || v is DBNull ? null : Data(v);
                        if (tipado) return (NpgsqlDbType.Timestamp, data.HasValue ? (object)data.Value : DBNull.Value);
                        return (NpgsqlDbType.Unknown, data.HasValue ? (object)data.Value.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture).TrimEnd('.') : DBNull.Value);
                    }
                default:
                    {
                        string texto = v is DateTime dt
                            ? dt.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture)
                            : v is DBNull ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
                        return (tipado ? NpgsqlDbType.Text : NpgsqlDbType.Unknown, string.IsNullOrEmpty(texto) ? (object)DBNull.Value : texto);
                    }
            }
        }

        private static string TextoDoLob(OracleLob lob) =>
            lob.EhTexto ? Encoding.Unicode.GetString(lob.Bytes) : Encoding.UTF8.GetString(lob.Bytes);

        private decimal? Numero(object v)
        {
            if (v is string s)
            {
                s = s.Trim();
                if (s.Length == 0) return null;
                // a comma is the pt-BR decimal separator; otherwise the text is read as invariant ("12", "1.5")
                var cultura = s.Contains(",") ? PtBr : CultureInfo.InvariantCulture;
                if (decimal.TryParse(s, NumberStyles.Number, cultura, out decimal d)) return d;
                throw new OracleException("ORA-01722: invalid number (parameter " + nome + " = '" + s + "')");
            }
            if (v is bool b) return b ? 1 : 0;
            try
            {
                return Convert.ToDecimal(v, CultureInfo.InvariantCulture);
            }
            catch (Exception erro) when (erro is InvalidCastException || erro is FormatException || erro is OverflowException)
            {
                throw new OracleException("ORA-01722: invalid number (parameter " + nome + ")", erro);
            }
        }

        private DateTime? Data(object v)
        {
            if (v is DateTime dt) return dt;
            string s = Convert.ToString(v, CultureInfo.InvariantCulture).Trim();
            if (s.Length == 0) return null;
            if (DateTime.TryParse(s, PtBr, DateTimeStyles.None, out DateTime d)) return d;
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
            throw new OracleException("ORA-01858: a non-numeric character was found where a numeric was expected (parameter " + nome + " = '" + s + "')");
        }

        /// <summary>Sets an Output parameter from a column of the function's row, typed as its OracleType.</summary>
        internal void DefinirSaida(object v)
        {
            if (v == null || v is DBNull) { valor = DBNull.Value; return; }
            switch (tipo)
            {
                case OracleType.Number:
                    valor = v is string s ? (Numero(s) ?? (object)DBNull.Value) : OracleDataReader.Normalizado(Convert.ToDecimal(v, CultureInfo.InvariantCulture));
                    break;
                case OracleType.DateTime:
                case OracleType.Timestamp:
                    valor = Data(v) ?? (object)DBNull.Value;
                    break;
                case OracleType.Blob:
                case OracleType.Raw:
                    valor = v;
                    break;
                default:
                    valor = v is DateTime dt ? dt.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture) : Convert.ToString(v, CultureInfo.InvariantCulture);
                    break;
            }
        }
    }
}
