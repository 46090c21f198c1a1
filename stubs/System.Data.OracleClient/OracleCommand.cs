// Stand-in (not the framework's System.Data.OracleClient): a command run by PostgreSQL (Npgsql).
//  - CommandType.Text: the SQL goes through TradutorSql (sysdate, :binds) and each bind gets its parameter.
//  - CommandType.StoredProcedure: "pkg.proc" runs as  select * from pkg.proc(p_a => @p_a, ...)  (lower case,
//    every parameter that is not Output); the REF CURSOR parameter is not passed: the function's rows are what
//    ExecuteReader returns. Scalar Output parameters take the columns of the same name of the first row.
//  - The anonymous PL/SQL block "declare ... dbms_lob.createtemporary ... :tempclob := xx ..." is not sent:
//    each Clob/Blob Output parameter gets a new temporary OracleLob.
//  - Inside a transaction a failed statement is undone alone (a savepoint around it), so the transaction goes
//    on as it does in Oracle.
// Errors from PostgreSQL reach the caller as OracleException.
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using Npgsql;

namespace System.Data.OracleClient
{
    public sealed class OracleCommand : DbCommand
    {
        private string texto = string.Empty;
        private OracleConnection conexao;

        public OracleCommand() { }

        public OracleCommand(string commandText)
        {
            CommandText = commandText;
        }

        public OracleCommand(string commandText, OracleConnection connection) : this(commandText)
        {
            conexao = connection;
        }

        public override string CommandText
        {
            get => texto;
            set => texto = value ?? string.Empty;
        }

        public override int CommandTimeout { get; set; } = 30;
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }

        public new OracleConnection Connection
        {
            get => conexao;
            set => conexao = value;
        }

        protected override DbConnection DbConnection
        {
            get => conexao;
            set => conexao = (OracleConnection)value;
        }

        public new OracleParameterCollection Parameters { get; } = new OracleParameterCollection();
        protected override DbParameterCollection DbParameterCollection => Parameters;

        public new OracleTransaction Transaction { get; set; }

        protected override DbTransaction DbTransaction
        {
            get => Transaction;
            set => Transaction = (OracleTransaction)value;
        }

        public override void Cancel() { }
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() => new OracleParameter();

        public override int ExecuteNonQuery()
        {
            if (CommandType == CommandType.Text && TradutorSql.EhBlocoLobTemporario(texto))
            {
                ConexaoAberta();
                foreach (var p in Parameters.Itens)
                    if (p.Direction != ParameterDirection.Input &&
                        (p.OracleType == OracleType.Clob || p.OracleType == OracleType.NClob || p.OracleType == OracleType.Blob))
                        p.Value = new OracleLob(p.OracleType);
                return 0;
            }
            if (CommandType == CommandType.StoredProcedure)
            {
                using (var leitor = Executar(CommandBehavior.Default)) { }
                return -1;
            }
            return Rodar(c => c.ExecuteNonQuery());
        }

        public override object ExecuteScalar()
        {
            using (var leitor = Executar(CommandBehavior.Default))
                return leitor.PrimeiroValor;
        }

        public new OracleDataReader ExecuteReader() => Executar(CommandBehavior.Default);

        public new OracleDataReader ExecuteReader(CommandBehavior behavior) => Executar(behavior);

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => Executar(behavior);

        private OracleDataReader Executar(CommandBehavior comportamento)
        {
            var conexaoUsada = conexao;
            Action aoFechar = null;
            if ((comportamento & CommandBehavior.CloseConnection) != 0) aoFechar = () => conexaoUsada.Close();
            var leitor = Rodar(c =>
            {
                using (var origem = c.ExecuteReader())
                    return OracleDataReader.Carregar(origem, aoFechar);
            });
            if (CommandType == CommandType.StoredProcedure)
                foreach (var p in Parameters.Itens)
                    if (p.Direction != ParameterDirection.Input && !p.EhCursor)
                        p.DefinirSaida(leitor.ValorDaPrimeiraLinha(p.NomeNormalizado));
            return leitor;
        }

        private void ConexaoAberta()
        {
            if (conexao == null) throw new InvalidOperationException("Connection property has not been initialized.");
            if (conexao.State != ConnectionState.Open) throw new InvalidOperationException("Invalid operation. The connection is closed.");
        }

        /// <summary>Builds the PostgreSQL command and runs it; PostgreSQL errors become OracleException.</summary>
        private T Rodar<T>(Func<NpgsqlCommand, T> executar)
        {
            ConexaoAberta();
            try
            {
                return Rodar(executar, false);
            }
            catch (OracleException erro) when (erro.InnerException is PostgresException pg &&
                                               (pg.SqlState == "42P18" || pg.SqlState == "42P08" || pg.SqlState == "42725"))
            {
                // PostgreSQL could not tell a parameter's type from its place ("x is null", an ambiguous function):
                // once more with the parameters typed as their OracleType says
                return Rodar(executar, true);
            }
        }

        private T Rodar<T>(Func<NpgsqlCommand, T> executar, bool tipado)
        {
            using (var comando = new NpgsqlCommand { Connection = conexao.Npgsql, CommandTimeout = CommandTimeout })
            {
                // each placeholder gets a parameter of its own, so PostgreSQL can take each as the type its place wants
                string Vincular(OracleParameter p)
                {
                    string chave = p.NomeNormalizado;
                    string nomePg = "b" + comando.Parameters.Count + "_" + new string(chave.Where(ch => char.IsLetterOrDigit(ch) || ch == '_').ToArray());
                    var (tipo, valor) = p.ValorParaPostgres(tipado);
                    comando.Parameters.Add(new NpgsqlParameter(nomePg, tipo) { Value = valor });
                    return "@" + nomePg;
                }

                if (CommandType == CommandType.StoredProcedure)
                {
                    comando.CommandText = TradutorSql.ChamadaDeProcedimento(texto,
                        Parameters.Itens.Where(p => !p.EhSaida && !p.EhCursor), Vincular);
                }
                else
                {
                    comando.CommandText = TradutorSql.Traduzir(texto, nome =>
                    {
                        int i = Parameters.IndexOf(nome);
                        if (i < 0) throw new OracleException("ORA-01008: not all variables bound (:" + nome + ")");
                        return Vincular(Parameters[i]);
                    });
                }
                var transacao = conexao.TransacaoAtiva?.Npgsql;
                try
                {
                    transacao?.Save("oracle_stmt");
                    T resultado = executar(comando);
                    transacao?.Release("oracle_stmt");
                    return resultado;
                }
                catch (NpgsqlException erro)
                {
                    if (transacao != null && erro is PostgresException)
                        try { transacao.Rollback("oracle_stmt"); } catch (Exception) { }
                    throw OracleException.De(erro);
                }
            }
        }
    }
}
