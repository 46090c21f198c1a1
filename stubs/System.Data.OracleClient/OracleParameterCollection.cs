// Stand-in (not the framework's System.Data.OracleClient): the parameters of an OracleCommand.
// Names are matched without a leading ':' and without regard to case, as Oracle binds them.
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;

namespace System.Data.OracleClient
{
    public sealed class OracleParameterCollection : DbParameterCollection
    {
        private readonly List<OracleParameter> itens = new List<OracleParameter>();

        internal IEnumerable<OracleParameter> Itens => itens;

        public new OracleParameter this[int index]
        {
            get => itens[index];
            set => itens[index] = value;
        }

        public new OracleParameter this[string parameterName]
        {
            get => itens[IndiceOuErro(parameterName)];
            set => itens[IndiceOuErro(parameterName)] = value;
        }

        public OracleParameter Add(OracleParameter value)
        {
            // There is no check that the parameter already belongs to this or another collection,
            // whereas OracleClient throws an ArgumentException when a parameter is added to a
            // second collection.
            itens.Add(value ?? throw new ArgumentNullException(nameof(value)));
            return value;
        }

        public OracleParameter Add(string parameterName, OracleType dataType) =>
            Add(new OracleParameter(parameterName, dataType));

        public OracleParameter Add(string parameterName, OracleType dataType, int size) =>
            Add(new OracleParameter(parameterName, dataType, size));

        public OracleParameter AddWithValue(string parameterName, object value) =>
            Add(new OracleParameter(parameterName, value));

        public void AddRange(OracleParameter[] values)
        {
            foreach (var p in values) Add(p);
        }

        public override int Add(object value)
        {
            Add((OracleParameter)value);
            return itens.Count - 1;
        }

        public override void AddRange(Array values)
        {
            foreach (object p in values) Add((OracleParameter)p);
        }

        public override void Clear() => itens.Clear();
        public override bool Contains(object value) => itens.Contains(value as OracleParameter);
        public override bool Contains(string value) => IndexOf(value) >= 0;
        public override void CopyTo(Array array, int index) => ((ICollection)itens).CopyTo(array, index);
        public override int Count => itens.Count;
        public override IEnumerator GetEnumerator() => itens.GetEnumerator();
        public override int IndexOf(object value) => itens.IndexOf(value as OracleParameter);

        public override int IndexOf(string parameterName)
        {
            string procurado = OracleParameter.Normalizar(parameterName);
            return itens.FindIndex(p => p.NomeNormalizado == procurado);
        }

        private int IndiceOuErro(string parameterName)
        {
            int i = IndexOf(parameterName);
            if (i < 0) throw new IndexOutOfRangeException("Invalid parameter name: " + parameterName);
            return i;
        }

        public override void Insert(int index, object value) => itens.Insert(index, (OracleParameter)value);
        public override bool IsFixedSize => false;
        public override bool IsReadOnly => false;
        public override bool IsSynchronized => false;
        public override void Remove(object value) => itens.Remove(value as OracleParameter);
        public override void RemoveAt(int index) => itens.RemoveAt(index);
        public override void RemoveAt(string parameterName) => itens.RemoveAt(IndiceOuErro(parameterName));
        public override object SyncRoot => ((ICollection)itens).SyncRoot;

        protected override DbParameter GetParameter(int index) => itens[index];
        protected override DbParameter GetParameter(string parameterName) => this[parameterName];
        protected override void SetParameter(int index, DbParameter value) => itens[index] = (OracleParameter)value;
        protected override void SetParameter(string parameterName, DbParameter value) => this[parameterName] = (OracleParameter)value;
    }
}
