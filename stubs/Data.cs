// Stand-in for the maker's framework data layer (Fensanix.Foundation.Data.*): the connections to the
// company database, the query builder, recordsets and conversions. The company database is a SQLite
// file: CompanyDB=NAME opens NAME.sqlite, created with the host's tables (Schema.sql) when new.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Transactions;
using Fensanix.Foundation.Data.DbClient;
using Fensanix.Foundation.Diagnostics;
using Fensanix.Foundation.Resources;
using Mono.Data.Sqlite;

namespace Fensanix.Foundation.Data
{
    public static class Convertor
    {
        public static int ConvertToInt32(object value) => ConvertToInt32Nullable(value) ?? 0;

        public static int? ConvertToInt32Nullable(object value) =>
            value == null || value is DBNull || value as string == "" ? (int?)null : Convert.ToInt32(value, CultureInfo.InvariantCulture);

        public static double? ConvertToDoubleNullable(object value) => ConvertToDoubleNullable(value, CultureInfo.InvariantCulture);

        public static double? ConvertToDoubleNullable(object value, IFormatProvider formatProvider) =>
            value == null || value is DBNull || value as string == "" ? (double?)null : Convert.ToDouble(value, formatProvider);
    }
}

namespace Fensanix.Foundation.Data.DbClient
{
    public class DbTool
    {
        public DbTool(CultureInfo cultureInfo) { CultureInfo = cultureInfo; }

        public CultureInfo CultureInfo { get; }

        public DbQueryBuilder GetQueryBuilder() => new DbQueryBuilder(CultureInfo);
    }

    /// <summary>Builds SQL text: identifiers in double quotes, strings in single quotes.</summary>
    public class DbQueryBuilder
    {
        private readonly StringBuilder m_text = new StringBuilder();
        private readonly CultureInfo m_cultureInfo;

        public DbQueryBuilder(CultureInfo cultureInfo) { m_cultureInfo = cultureInfo; }

        public string IFNULL => "IFNULL";

        public DbQueryBuilder Append(object value)
        {
            m_text.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
            return this;
        }

        public DbQueryBuilder AppendFormat(string format, params object[] args)
        {
            m_text.AppendFormat(CultureInfo.InvariantCulture, format, args);
            return this;
        }

        public string AsIdentifier(params string[] parts) => string.Join(".", parts.Select(p => "\"" + p + "\""));

        public string AsString(object value) => "'" + Convert.ToString(value, m_cultureInfo).Replace("'", "''") + "'";

        public string AsOwnType(object value)
        {
            if (value == null) return "NULL";
            if (value is string || value is char) return AsString(value);
            if (value is DateTime) return AsString(((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public override string ToString() => m_text.ToString();
    }
}

namespace Fensanix.Foundation.Data.Sbo
{
    /// <summary>A parsed connection string (Key=Value;...).</summary>
    public class ConnectionStringObject
    {
        private readonly List<KeyValuePair<string, string>> m_parts;

        public ConnectionStringObject(string connectionString)
        {
            m_parts = connectionString.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split(new[] { '=' }, 2))
                .Select(p => new KeyValuePair<string, string>(p[0].Trim(), p.Length > 1 ? p[1] : ""))
                .ToList();
        }

        public string this[string key] =>
            m_parts.Where(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)).Select(p => p.Value).FirstOrDefault();

        /// <summary>The connection string, with or without the company user's and the database user's passwords.</summary>
        public string ToString(bool withCompanyPassword, bool withDbPassword) =>
            string.Join(";", m_parts
                .Where(p => withCompanyPassword || !string.Equals(p.Key, "Password", StringComparison.OrdinalIgnoreCase))
                .Where(p => withDbPassword || !string.Equals(p.Key, "DbPassword", StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Key + "=" + p.Value));
    }

    /// <summary>A connection to the company database.</summary>
    public class PmxDbConnection : IDisposable
    {
        private static readonly ILog s_log = LogProvider.GetLogger(typeof(PmxDbConnection));

        public PmxDbConnection(string connectionString)
        {
            ConnectionStringObject = new ConnectionStringObject(connectionString);
            DbTool = new DbTool(CultureInfo.InvariantCulture);
        }

        private Transaction m_transaction;
        private bool m_disposed;

        public ConnectionStringObject ConnectionStringObject { get; }

        public DbTool DbTool { get; }

        /// <summary>The culture of the database's texts (DBCultureInfo).</summary>
        public CultureInfo DbCultureInfo => new CultureInfo(ConnectionStringObject["DBCultureInfo"] ?? "");

        internal SqliteConnection SqliteConnection { get; private set; }

        /// <summary>The database file that CompanyDB names.</summary>
        public string DatabaseFile => Path.GetFullPath(ConnectionStringObject["CompanyDB"] + ".sqlite");

        public static TransactionScope GetNewTransactionScope() => new TransactionScope(TransactionScopeOption.Required);

        public void Open()
        {
            var isNew = !File.Exists(DatabaseFile);
            if (isNew)
            {
                using (new TransactionScope(TransactionScopeOption.Suppress))
                using (var create = new SqliteConnection("Data Source=" + DatabaseFile))
                {
                    create.Open();
                    using (var command = new SqliteCommand("PRAGMA journal_mode=WAL;\nBEGIN;\n" +
                        ResourceHelper.ReadResourceContentAsString(typeof(PmxDbConnection).Assembly, "Schema.sql") + "\nCOMMIT;", create))
                    {
                        command.ExecuteNonQuery();
                    }
                    s_log.Info("Created the company database " + DatabaseFile);
                }
            }
            SqliteConnection = new SqliteConnection("Data Source=" + DatabaseFile + ";Default Timeout=30");
            SqliteConnection.Open();
            TakePart(Transaction.Current);
        }

        public void EnlistTransaction(Transaction transaction)
        {
            SqliteConnection.EnlistTransaction(transaction);
            TakePart(transaction);
        }

        private void TakePart(Transaction transaction)
        {
            m_transaction = transaction;
            if (transaction == null) return;
            transaction.TransactionCompleted += (sender, e) =>
            {
                m_transaction = null;
                if (m_disposed) SqliteConnection.Dispose();
            };
        }

        internal int Execute(string sql, params object[] parameters)
        {
            using (var command = CreateCommand(sql, parameters))
            {
                return command.ExecuteNonQuery();
            }
        }

        internal object ExecuteScalar(string sql, params object[] parameters)
        {
            using (var command = CreateCommand(sql, parameters))
            {
                return command.ExecuteScalar();
            }
        }

        /// <summary>Runs a query; the parameters are @p0, @p1, ...</summary>
        internal DataTable Query(string sql, params object[] parameters)
        {
            using (var command = CreateCommand(sql, parameters))
            using (var reader = command.ExecuteReader())
            {
                var table = new DataTable();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    var name = reader.GetName(i);
                    while (table.Columns.Contains(name)) name += "1";
                    table.Columns.Add(name, typeof(object));
                }
                var rows = new List<object[]>();
                while (reader.Read())
                {
                    var values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    rows.Add(values);
                }
                // typed columns: the type of the first value that is not NULL, else the declared type's
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    var first = rows.Select(r => r[i]).FirstOrDefault(v => !(v is DBNull));
                    if (first != null) table.Columns[i].DataType = first.GetType();
                    else if (reader.GetDataTypeName(i).ToUpperInvariant().Contains("CHAR")) table.Columns[i].DataType = typeof(string);
                }
                foreach (var values in rows) table.Rows.Add(values);
                return table;
            }
        }

        private SqliteCommand CreateCommand(string sql, object[] parameters)
        {
            var command = new SqliteCommand(sql, SqliteConnection);
            for (int i = 0; i < parameters.Length; i++)
            {
                command.Parameters.AddWithValue("@p" + i, parameters[i] ?? DBNull.Value);
            }
            return command;
        }

        /// <summary>Closes the connection; one that takes part in a running transaction closes when the transaction ends.</summary>
        public void Dispose()
        {
            m_disposed = true;
            if (m_transaction == null) SqliteConnection?.Dispose();
        }
    }

    public class PmxDbConnectionSql : PmxDbConnection
    {
        public PmxDbConnectionSql(string connectionString) : base(connectionString) { }
    }

    /// <summary>The company connection (SAP's DI API Company in the real host).</summary>
    public class SboConnection : PmxDbConnection
    {
        public SboConnection(string connectionString) : base(connectionString) { }
    }

    /// <summary>Hands out new open connections to one connection source.</summary>
    public class PmxDbConnectionMgr
    {
        private string m_connectionSource;

        public static PmxDbConnectionMgr GI { get; } = new PmxDbConnectionMgr();

        public void SetConnectionSource(string connectionString) { m_connectionSource = connectionString; }

        public SboConnection GetOpenSboConnection() => Opened(new SboConnection(m_connectionSource));

        public PmxDbConnection GetOpenDbConnection() => Opened(new PmxDbConnectionSql(m_connectionSource));

        private static T Opened<T>(T connection) where T : PmxDbConnection
        {
            connection.Open();
            return connection;
        }
    }
}

namespace Fensanix.Foundation.Data.Sbo.Utilities
{
    public interface ISboRecordset : IDisposable
    {
        bool EoF { get; }
        void MoveNext();
        T GetTypedValue<T>(int index);
        T GetTypedValue<T>(string columnName);
    }

    internal class SboRecordset : ISboRecordset
    {
        private int m_position;

        public SboRecordset(DataTable table) { Table = table; }

        public DataTable Table { get; }

        public bool EoF => m_position >= Table.Rows.Count;

        public void MoveNext() => m_position++;

        public T GetTypedValue<T>(int index) => ToType<T>(Table.Rows[m_position][index]);

        public T GetTypedValue<T>(string columnName) => ToType<T>(Table.Rows[m_position][columnName]);

        internal static T ToType<T>(object value)
        {
            if (value is DBNull || value == null) return default(T);
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        public DataTable RemainingRows()
        {
            var table = Table.Clone();
            for (int i = m_position; i < Table.Rows.Count; i++) table.ImportRow(Table.Rows[i]);
            return table;
        }

        public void Dispose() { }
    }

    public static class SboRecordsetHelper
    {
        public static ISboRecordset RunQuery(ILog log, string query, PmxDbConnection connection)
        {
            log.Debug(query);
            return new SboRecordset(connection.Query(query));
        }

        /// <summary>Runs a script; lines that say GO separate its batches.</summary>
        public static void RunSqlScript(ILog log, string script, PmxDbConnection connection)
        {
            foreach (var batch in System.Text.RegularExpressions.Regex.Split(script, @"^\s*GO\s*$",
                System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                if (batch.Trim().Length == 0) continue;
                log.Debug(batch);
                connection.Execute(batch);
            }
        }

        /// <summary>A column for a select list; the recordset keeps its NULLs.</summary>
        public static string GetSelectPartsColumnAndIsColumnNull(string table, string column, string alias) =>
            "\"" + table + "\".\"" + column + "\" AS \"" + alias + "\"";

        public static DataSet ConvertRecordsetToDataSet(ILog log, ISboRecordset recordset)
        {
            var dataSet = new DataSet();
            dataSet.Tables.Add(((SboRecordset)recordset).RemainingRows());
            return dataSet;
        }
    }
}
