/*
 * Runs parameterized SQL against the connection string named cmall. Query, Execute and Scalar all
 * go through Run, which opens a new connection for each call, binds args by position as @p0, @p1
 * and so on, and hands the command to a callback that produces the result. The connection is
 * disposed when Run returns, so each result must be fully read inside the callback.
 */
using MySqlConnector;
using System;
using System.Configuration;
using System.Data;

namespace CFDBTool.Common
{
    /// <summary>
    /// 数据库访问: MariaDB, Web.config 的连接字符串 "cmall"; 参数依次为 @p0, @p1 ...
    /// </summary>
    public static class DbHelper
    {
        /// <summary>
        /// Read once when the type is first used; if "cmall" is absent, that first use fails with a
        /// TypeInitializationException.
        /// </summary>
        private static readonly string connectionString = ConfigurationManager.ConnectionStrings["cmall"].ConnectionString;

        private static T Run<T>(string sql, object[] args, Func<MySqlCommand, T> run)
        {
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                conn.Open();
                MySqlCommand cmd = new MySqlCommand(sql, conn);
                for (int i = 0; i < args.Length; i++)
                {
                    // Example: Execute("update t set a=@p0 where id=@p1", 5, 7) binds 5 to @p0 and
                    // 7 to @p1.
                    cmd.Parameters.AddWithValue("@p" + i, args[i]);
                }
                return run(cmd);
            }
        }

        public static DataTable Query(string sql, params object[] args)
        {
            return Run(sql, args, cmd =>
            {
                DataTable table = new DataTable();
                using (MySqlDataReader reader = cmd.ExecuteReader())
                {
                    // Load reads every row before the reader and the connection close, so the
                    // table stays usable afterwards.
                    table.Load(reader);
                }
                return table;
            });
        }

        public static int Execute(string sql, params object[] args)
        {
            return Run(sql, args, cmd => cmd.ExecuteNonQuery());
        }

        public static object Scalar(string sql, params object[] args)
        {
            return Run(sql, args, cmd => cmd.ExecuteScalar());
        }
    }
}
