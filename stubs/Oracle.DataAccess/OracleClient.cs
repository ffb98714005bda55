// Stand-in for Oracle's ODP.NET client (Oracle.DataAccess.Client), which is not served here, and
// no Oracle server can be had. The ADO.NET shapes are real enough to write and compile data code
// against, but Open() always fails with a clear message, so every command and adapter fails the
// same way a machine without an Oracle client does. Nothing returns made-up rows.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace Oracle.DataAccess.Client
{
    public sealed class OracleConnection : DbConnection
    {
        public OracleConnection() { }
        public OracleConnection(string connectionString) { ConnectionString = connectionString; }

        public override string ConnectionString { get; set; }
        public override string Database => string.Empty;
        public override string DataSource => string.Empty;
        public override string ServerVersion => throw new InvalidOperationException("Connection is not open.");
        public override ConnectionState State => ConnectionState.Closed;

        public override void Open()
        {
            throw new InvalidOperationException("No Oracle client here: Oracle.DataAccess is a stand-in and cannot connect to an Oracle server.");
        }

        public override void Close() { }
        public override void ChangeDatabase(string databaseName) => throw new InvalidOperationException("Connection is not open.");
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => throw new InvalidOperationException("Connection is not open.");
        public new OracleCommand CreateCommand() => new OracleCommand(null, this);
        protected override DbCommand CreateDbCommand() => CreateCommand();
    }

    public sealed class OracleCommand : DbCommand
    {
        private readonly OracleParameterCollection _parameters = new OracleParameterCollection();

        public OracleCommand() { }
        public OracleCommand(string commandText) { CommandText = commandText; }
        public OracleCommand(string commandText, OracleConnection connection) { CommandText = commandText; Connection = connection; }

        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        public bool BindByName { get; set; }
        public new OracleConnection Connection { get; set; }
        public new OracleParameterCollection Parameters => _parameters;
        protected override DbConnection DbConnection { get => Connection; set => Connection = (OracleConnection)value; }
        protected override DbParameterCollection DbParameterCollection => _parameters;
        protected override DbTransaction DbTransaction { get; set; }

        public override void Cancel() { }
        public override void Prepare() => throw NotOpen();
        public override int ExecuteNonQuery() => throw NotOpen();
        public override object ExecuteScalar() => throw NotOpen();
        public new OracleDataReader ExecuteReader() => throw NotOpen();
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => throw NotOpen();
        protected override DbParameter CreateDbParameter() => new OracleParameter();

        // What every ADO.NET provider says for a command on a connection that is not open; no
        // connection opens here.
        private static Exception NotOpen() => new InvalidOperationException("Connection must be open for this operation.");
    }

    public sealed class OracleDataAdapter : DbDataAdapter
    {
        public OracleDataAdapter() { }
        public OracleDataAdapter(OracleCommand selectCommand) { SelectCommand = selectCommand; }
        public OracleDataAdapter(string selectCommandText, string connectionString)
        {
            SelectCommand = new OracleCommand(selectCommandText, new OracleConnection(connectionString));
        }
    }

    /// <summary>
    /// The rows of a query (this[string], Read, GetSchemaTable... from DbDataReader). Only an open
    /// connection could make one, and none opens here.
    /// </summary>
    public abstract class OracleDataReader : DbDataReader
    {
        internal OracleDataReader() { }
    }

    /// <summary>
    /// ODP.NET's OracleParameter also carries an OracleDbType; this one has only the ADO.NET
    /// DbType.
    /// </summary>
    public sealed class OracleParameter : DbParameter
    {
        public OracleParameter() { }
        public OracleParameter(string parameterName, object value) { ParameterName = parameterName; Value = value; }

        public override DbType DbType { get; set; } = DbType.String;
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; }
        public override int Size { get; set; }
        public override string SourceColumn { get; set; }
        public override bool SourceColumnNullMapping { get; set; }
        public override object Value { get; set; }
        public override void ResetDbType() => DbType = DbType.String;
    }

    public sealed class OracleParameterCollection : DbParameterCollection
    {
        private readonly List<OracleParameter> _items = new List<OracleParameter>();

        public OracleParameter Add(string parameterName, object value) => Add(new OracleParameter(parameterName, value));
        public OracleParameter Add(OracleParameter parameter) { _items.Add(parameter); return parameter; }

        public override int Count => _items.Count;
        public override object SyncRoot => ((ICollection)_items).SyncRoot;
        public override int Add(object value) { _items.Add((OracleParameter)value); return _items.Count - 1; }
        public override void AddRange(Array values) { foreach (object v in values) Add(v); }
        public override void Clear() => _items.Clear();
        public override bool Contains(object value) => _items.Contains(value as OracleParameter);
        public override bool Contains(string value) => IndexOf(value) >= 0;
        public override void CopyTo(Array array, int index) => ((ICollection)_items).CopyTo(array, index);
        public override IEnumerator GetEnumerator() => _items.GetEnumerator();
        public override int IndexOf(object value) => _items.IndexOf(value as OracleParameter);
        public override int IndexOf(string parameterName) => _items.FindIndex(p => p.ParameterName == parameterName);
        public override void Insert(int index, object value) => _items.Insert(index, (OracleParameter)value);
        public override void Remove(object value) => _items.Remove(value as OracleParameter);
        public override void RemoveAt(int index) => _items.RemoveAt(index);
        public override void RemoveAt(string parameterName) => RemoveAt(IndexOf(parameterName));
        protected override DbParameter GetParameter(int index) => _items[index];
        protected override DbParameter GetParameter(string parameterName) => _items[IndexOf(parameterName)];
        protected override void SetParameter(int index, DbParameter value) => _items[index] = (OracleParameter)value;
        protected override void SetParameter(string parameterName, DbParameter value) => _items[IndexOf(parameterName)] = (OracleParameter)value;
    }
}
