/*
 * Base class for the PostgreSQL data-access classes. Each call opens its own Npgsql connection,
 * binds the values positionally, runs one statement and disposes the connection. Query returns a
 * filled DataTable, Execute the number of affected rows, and Scalar the first column of the first
 * row. Database exceptions reach the caller.
 */
using Npgsql;
using System.Data;

namespace ControllerDAL
{
    /// <summary>
    /// 数据库访问基类（PostgreSQL）：参数依次命名为 @p0、@p1 ...；异常抛给调用者
    /// </summary>
    public abstract class DBHelper
    {
        //默认连接本机数据库
        public const string DefaultConnectionString = "Host=127.0.0.1;Port=5432;Database=controller;Username=postgres;Password=postgres;Timeout=15";

        protected string ConnectionString { get; }

        protected DBHelper(string connectionString)
        {
            ConnectionString = connectionString;
        }

        /// <summary>
        /// The connection is not opened here, because DataAdapter.Fill opens and closes a closed
        /// connection itself.
        /// </summary>
        protected DataTable Query(string sql, params object[] values)
        {
            DataTable dt = new DataTable();
            using (NpgsqlConnection conn = new NpgsqlConnection(ConnectionString))
            using (NpgsqlDataAdapter da = new NpgsqlDataAdapter(Command(sql, conn, values)))
            {
                da.Fill(dt);
            }
            return dt;
        }

        protected int Execute(string sql, params object[] values)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(ConnectionString))
            {
                conn.Open();
                // ExecuteNonQuery returns the number of rows affected by INSERT or UPDATE.
                return Command(sql, conn, values).ExecuteNonQuery();
            }
        }

        protected object Scalar(string sql, params object[] values)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(ConnectionString))
            {
                conn.Open();
                // ExecuteScalar gives null when there is no row and DBNull when the value is SQL
                // NULL.
                return Command(sql, conn, values).ExecuteScalar();
            }
        }

        private static NpgsqlCommand Command(string sql, NpgsqlConnection conn, object[] values)
        {
            NpgsqlCommand cmd = new NpgsqlCommand(sql, conn);
            for (int i = 0; i < values.Length; i++)
            {
                // A C# null is sent as DBNull, that is SQL NULL. AddWithValue takes the
                // parameter's database type from the value's runtime type.
                cmd.Parameters.AddWithValue("p" + i, values[i] ?? System.DBNull.Value);
            }
            return cmd;
        }
    }
}
