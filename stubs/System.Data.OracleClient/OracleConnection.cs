// Stand-in (not the framework's System.Data.OracleClient): a connection that is a PostgreSQL connection
// (Npgsql). The connection string is handed to Npgsql unchanged.
using System.Data.Common;
using Npgsql;

namespace System.Data.OracleClient
{
    public sealed class OracleConnection : DbConnection
    {
        private string textoConexao = string.Empty;
        private NpgsqlConnection conexao;

        public OracleConnection() { }

        public OracleConnection(string connectionString)
        {
            textoConexao = connectionString ?? string.Empty;
        }

        /// <summary>The PostgreSQL connection behind this one (made on first use).</summary>
        internal NpgsqlConnection Npgsql => conexao ?? (conexao = new NpgsqlConnection(textoConexao));

        /// <summary>The transaction begun on this connection and not yet ended, if any.</summary>
        internal OracleTransaction TransacaoAtiva { get; set; }

        public override string ConnectionString
        {
            get => textoConexao;
            set
            {
                textoConexao = value ?? string.Empty;
                if (conexao != null) conexao.ConnectionString = textoConexao;
            }
        }

        public override string Database => Npgsql.Database;
        public override string DataSource => Npgsql.Host;
        public override string ServerVersion => Npgsql.ServerVersion;
        public override ConnectionState State => conexao?.State ?? ConnectionState.Closed;

        public override void Open()
        {
            try
            {
                Npgsql.Open();
            }
            catch (NpgsqlException erro)
            {
                throw OracleException.De(erro);
            }
        }

        public override void Close()
        {
            TransacaoAtiva = null;
            conexao?.Close();
        }

        public override void ChangeDatabase(string databaseName) => Npgsql.ChangeDatabase(databaseName);

        public new OracleTransaction BeginTransaction() => (OracleTransaction)BeginDbTransaction(IsolationLevel.Unspecified);

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            try
            {
                // Unspecified starts whatever default Npgsql uses, and any other level is passed
                // to Npgsql unchanged, whereas OracleClient supports only ReadCommitted and
                // Serializable and throws for the other levels.
                var transacao = isolationLevel == IsolationLevel.Unspecified
                    ? Npgsql.BeginTransaction()
                    : Npgsql.BeginTransaction(isolationLevel);
                TransacaoAtiva = new OracleTransaction(this, transacao);
                return TransacaoAtiva;
            }
            catch (NpgsqlException erro)
            {
                throw OracleException.De(erro);
            }
        }

        public new OracleCommand CreateCommand() => new OracleCommand { Connection = this };

        protected override DbCommand CreateDbCommand() => CreateCommand();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                TransacaoAtiva = null;
                conexao?.Dispose();
                conexao = null;
            }
            base.Dispose(disposing);
        }
    }
}
