// Stand-in (not the framework's System.Data.OracleClient): fills DataSets/DataTables from an OracleCommand
// (the System.Data.Common adapter does the work; the command's reader gives the values).
using System.Data.Common;

namespace System.Data.OracleClient
{
    public sealed class OracleDataAdapter : DbDataAdapter, IDbDataAdapter
    {
        /// <summary>
        /// Unlike System.Data.OracleClient, there are no constructors taking command text with a
        /// connection or a connection string.
        /// </summary>
        public OracleDataAdapter() { }

        public OracleDataAdapter(OracleCommand selectCommand)
        {
            SelectCommand = selectCommand;
        }

        public new OracleCommand SelectCommand { get; set; }
        public new OracleCommand InsertCommand { get; set; }
        public new OracleCommand UpdateCommand { get; set; }
        public new OracleCommand DeleteCommand { get; set; }

        IDbCommand IDbDataAdapter.SelectCommand { get => SelectCommand; set => SelectCommand = (OracleCommand)value; }
        IDbCommand IDbDataAdapter.InsertCommand { get => InsertCommand; set => InsertCommand = (OracleCommand)value; }
        IDbCommand IDbDataAdapter.UpdateCommand { get => UpdateCommand; set => UpdateCommand = (OracleCommand)value; }
        IDbCommand IDbDataAdapter.DeleteCommand { get => DeleteCommand; set => DeleteCommand = (OracleCommand)value; }
    }
}
