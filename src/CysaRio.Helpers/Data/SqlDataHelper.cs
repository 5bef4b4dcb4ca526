/*
 * Abstract base for SQL Server data access: subclasses supply the connections, and every command
 * made by NewQuery is bound to whatever Connection currently holds, so a subclass must set
 * Connection before building queries. The execute and fill helpers open the command's connection
 * only when it is Closed and never close it, so closing and disposing stay with whoever created
 * the connection.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace CysaRio.Helpers.Data
{
    public abstract class SqlDataHelper
    {
        public string ConnectionString { get; protected set; }

        public SqlConnection Connection { get; protected set; }

        public abstract SqlConnection NewConnection();

        public abstract SqlConnection NewConnection(string connectionString);

        protected SqlCommand NewQuery(string sql)
        {
            return new SqlCommand(sql, Connection);
        }

        protected void AddParameter(SqlCommand cmd, string name, SqlDbType type, object value)
        {
            // A null value is sent as DBNull.Value, so the parameter reaches SQL as NULL rather
            // than being left without a value.
            cmd.Parameters.Add(name, type).Value = value ?? DBNull.Value;
        }

        protected object ExecuteScalar(SqlCommand cmd)
        {
            Open(cmd);
            return cmd.ExecuteScalar();
        }

        protected T ExecuteScalar<T>(SqlCommand cmd)
        {
            var result = ExecuteScalar(cmd);
            // Null and DBNull both give default(T), for example null for int? and 0 for int;
            // otherwise the value is converted to the underlying type, so a long 5 read as int?
            // becomes 5.
            return result == null || result == DBNull.Value ? default(T) : (T)Convert.ChangeType(result, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
        }

        protected int ExecuteNonQuery(SqlCommand cmd)
        {
            Open(cmd);
            return cmd.ExecuteNonQuery();
        }

        protected DataTable FillTable(SqlCommand cmd)
        {
            Open(cmd);
            var table = new DataTable();
            using (var adapter = new SqlDataAdapter(cmd))
                adapter.Fill(table);
            return table;
        }

        private static void Open(SqlCommand cmd)
        {
            if (cmd.Connection.State == ConnectionState.Closed)
                cmd.Connection.Open();
        }
    }
}
