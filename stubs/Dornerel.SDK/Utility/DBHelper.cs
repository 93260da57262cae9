// Stand-in for the maker's Dornerel.SDK.Utility.DBHelper (no registry serves it): runs commands through
// System.Data.SqlClient and reports a failure in the error text.
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Dornerel.SDK.Logging;

namespace Dornerel.SDK.Utility
{
    public static class DBHelper
    {
        public static DataTable QueryData(string dbName, string cmdText, string connString, SqlParameter[] parameters, ref string errMsg)
        {
            var dt = new DataTable();
            try
            {
                Run(dbName, cmdText, connString, parameters, cmd =>
                {
                    using (var reader = cmd.ExecuteReader())
                        dt.Load(reader);
                    return 0;
                });
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
            }
            return dt;
        }

        public static int UpdateData(string dbName, string cmdText, string connString, SqlParameter[] parameters, ref string errMsg)
        {
            try
            {
                return Run(dbName, cmdText, connString, parameters, cmd => cmd.ExecuteNonQuery());
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
                return -1;
            }
        }

        static T Run<T>(string dbName, string cmdText, string connString, SqlParameter[] parameters, Func<SqlCommand, T> run)
        {
            using (var conn = new SqlConnection(connString))
            using (var cmd = new SqlCommand(cmdText, conn))
            {
                cmd.Parameters.AddRange(parameters);
                DornerelLogger.Logger.Debug($"[{dbName}] SQLCommand={GetSqlCmdStringWithParam(cmd)}");
                conn.Open();
                try
                {
                    return run(cmd);
                }
                finally
                {
                    cmd.Parameters.Clear();
                }
            }
        }

        /// <summary>
        /// The command text with each parameter replaced by its quoted value, longest names first.
        /// </summary>
        public static string GetSqlCmdStringWithParam(SqlCommand cmd)
        {
            string text = cmd.CommandText;
            foreach (SqlParameter p in cmd.Parameters.Cast<SqlParameter>().OrderByDescending(p => p.ParameterName.Length))
                text = text.Replace(p.ParameterName, p.Value == null || p.Value == DBNull.Value ? "NULL" : $"'{p.Value}'");
            return text;
        }
    }
}
