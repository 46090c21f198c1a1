// Stand-in (not the framework's System.Data.OracleClient): a PostgreSQL transaction (Npgsql).
using System.Data.Common;
using Npgsql;

namespace System.Data.OracleClient
{
    public sealed class OracleTransaction : DbTransaction
    {
        private readonly OracleConnection conexao;
        private NpgsqlTransaction transacao;

        internal OracleTransaction(OracleConnection conexao, NpgsqlTransaction transacao)
        {
            this.conexao = conexao;
            this.transacao = transacao;
        }

        internal NpgsqlTransaction Npgsql => transacao;

        public new OracleConnection Connection => transacao == null ? null : conexao;
        protected override DbConnection DbConnection => Connection;
        /// <summary>
        /// Once the transaction has been committed, rolled back or disposed, this stub gives
        /// Unspecified, while OracleClient throws InvalidOperationException for a completed
        /// transaction.
        /// </summary>
        public override IsolationLevel IsolationLevel => transacao?.IsolationLevel ?? IsolationLevel.Unspecified;

        public override void Commit() => Terminar(true);

        public override void Rollback() => Terminar(false);

        private void Terminar(bool confirmar)
        {
            if (transacao == null)
                throw new InvalidOperationException("This OracleTransaction has completed; it is no longer usable.");
            try
            {
                if (confirmar) transacao.Commit(); else transacao.Rollback();
            }
            catch (NpgsqlException erro)
            {
                throw OracleException.De(erro);
            }
            finally
            {
                Encerrar();
            }
        }

        private void Encerrar()
        {
            if (conexao.TransacaoAtiva == this) conexao.TransacaoAtiva = null;
            // Npgsql rolls back a transaction that is disposed before Commit/Rollback, as OracleClient does
            try { transacao?.Dispose(); } catch (Exception) { }
            transacao = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && transacao != null) Encerrar();
            base.Dispose(disposing);
        }
    }
}
