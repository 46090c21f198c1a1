// Stand-in (not the framework's System.Data.OracleClient): the Oracle type names the code binds with.
// Each one is turned into a PostgreSQL value by OracleParameter.ValorParaPostgres.
namespace System.Data.OracleClient
{
    public enum OracleType
    {
        Number,
        VarChar,
        Char,
        NVarChar,
        Cursor,
        Clob,
        NClob,
        Blob,
        Raw,
        DateTime,
        Timestamp
    }

    public enum OracleLobOpenMode
    {
        ReadOnly,
        ReadWrite
    }
}
