// Stand-in (not the framework's System.Data.OracleClient): a temporary CLOB/BLOB kept in memory.
// The anonymous "dbms_lob.createtemporary" blocks produce one per Output parameter (see OracleCommand);
// bound as the value of a Clob parameter its bytes (Encoding.Unicode, as the callers write them) become text,
// bound to a Blob parameter they become bytea.
using System.IO;
using System.Text;

namespace System.Data.OracleClient
{
    public sealed class OracleLob : Stream
    {
        private readonly MemoryStream dados = new MemoryStream();

        internal OracleLob(OracleType tipo)
        {
            LobType = tipo;
        }

        public OracleType LobType { get; }

        internal bool EhTexto => LobType == OracleType.Clob || LobType == OracleType.NClob;

        internal byte[] Bytes => dados.ToArray();

        /// <summary>The content as OracleClient gives it: string for a CLOB, byte[] for a BLOB.</summary>
        public object Value => EhTexto ? (object)Encoding.Unicode.GetString(dados.ToArray()) : dados.ToArray();

        public void BeginBatch() { }
        public void BeginBatch(OracleLobOpenMode modo) { }
        public void EndBatch() { }

        public override bool CanRead => true;
        public override bool CanSeek => true;
        public override bool CanWrite => true;
        public override long Length => dados.Length;
        public override long Position { get => dados.Position; set => dados.Position = value; }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => dados.Read(buffer, offset, count);
        public override long Seek(long offset, SeekOrigin origin) => dados.Seek(offset, origin);
        public override void SetLength(long value) => dados.SetLength(value);
        public override void Write(byte[] buffer, int offset, int count) => dados.Write(buffer, offset, count);
    }
}
