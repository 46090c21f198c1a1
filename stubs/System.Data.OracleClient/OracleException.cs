// Stand-in (not the framework's System.Data.OracleClient): the error callers catch. Every Npgsql/PostgreSQL
// error, and every translation error of this stand-in, reaches them as an OracleException with the same Message.
using System.Data.Common;

namespace System.Data.OracleClient
{
    /// <summary>
    /// There is no Code property here, unlike System.Data.OracleClient, which gives the Oracle
    /// error number.
    /// </summary>
    public sealed class OracleException : DbException
    {
        internal OracleException(string mensagem, Exception interna = null) : base(mensagem, interna) { }

        internal static OracleException De(Exception erro) => new OracleException(erro.Message, erro);
    }
}
