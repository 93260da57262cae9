/*
 * Reads and writes per-account rows in the API database for login checks, sub-account lookup,
 * daily login and order counters, client version records, verification logs and received-order
 * keys. Every table name built from an MType argument passes through SafeName first, and every
 * value goes in as a SqlParameter, so only the name prefix is spliced into the SQL text. Most
 * methods go through DBHelper.QueryData or UpdateData, which report failure through a ref error
 * string. Most methods here turn a non-empty error string, or a caught exception, into a log entry
 * plus a DornerelLogger alert instead of rethrowing. The two insert-style methods that build their
 * own SqlCommand open their own SqlConnection and close it in finally.
 */
using Dornerel.SDK.Logging;
using Dornerel.SDK.Utility;
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace Dornerel.API.Library.Helper
{
    public class AccessDBHelper
    {
        /// <summary>
        /// Separate logger for database traffic: the methods that build their own SqlCommand write
        /// the full command text with parameter values to it at debug level, and the order-receive,
        /// recover and count-query paths log their errors to it.
        /// </summary>
        private static ILog DBLogger = DornerelLogger.GetLogger("DBLogger");

        /// <summary>
        /// Keeps only letters, digits and underscores, so an MType like "FF-x" becomes "FFx" before
        /// it is pasted into a bracketed table name such as [FFxAccount]. A null yields an empty
        /// prefix. char.IsLetterOrDigit also admits non-ASCII letters.
        /// </summary>
        private static string SafeName(string name)
        {
            if (name == null)
            {
                return "";
            }
            return new string(name.Where(ch => char.IsLetterOrDigit(ch) || ch == '_').ToArray());
        }

        /// <summary>
        /// Returns one account's order-rate, connection, multi-account and custom-field settings as
        /// strings keyed by column name, taken from the first matching row only. In verify mode
        /// ("Y") the IsTrade = 'Y' filter is dropped, so accounts not enabled for trading still
        /// match. On no rows the dictionary stays empty and ErrMsg becomes the not-authorised
        /// message, unless QueryData already put its own error there, which is kept.
        /// </summary>
        public static Dictionary<string, string> Query_CusConnectionInfo(string sqlConn, string Mtype, string IDNO, string isVerifyMode, ref string ErrMsg)
        {
            Dictionary<string, string> dic = new Dictionary<string, string>();
            SqlParameter[] parameters = { new SqlParameter("@IDNO", IDNO) };

            string cmdText = "";

            if (isVerifyMode == "Y")
            {
                cmdText = $"SELECT [PerSecOrdCount],[ConnectionCount],[IsMulti],[CustField] FROM [API].[dbo].[{SafeName(Mtype)}Account] WHERE IDNO = @IDNO";
            }
            else
            {
                cmdText = $"SELECT [PerSecOrdCount],[ConnectionCount],[IsMulti],[CustField] FROM [API].[dbo].[{SafeName(Mtype)}Account] WHERE IDNO = @IDNO AND IsTrade = 'Y'";
            }
            DataTable dt = DBHelper.QueryData("API", cmdText, sqlConn, parameters, ref ErrMsg);
            if (dt.Rows.Count > 0)
            {
                // A DBNull column comes out as an empty string through ToString.
                dic.Add("PerSecOrdCount", dt.Rows[0]["PerSecOrdCount"].ToString());
                dic.Add("ConnectionCount", dt.Rows[0]["ConnectionCount"].ToString());
                dic.Add("IsMulti", dt.Rows[0]["IsMulti"].ToString());
                dic.Add("CustField", dt.Rows[0]["CustField"].ToString());
            }
            else
            {
                if (ErrMsg == "")
                {
                    ErrMsg = "未授權API權限";
                }
            }
            return dic;
        }

        /// <summary>
        /// Lists the sub-accounts linked to IDNO in the MType-prefixed MultiAccount table. Unlike
        /// the other queries, the table name has no [API].[dbo] prefix, so it resolves against the
        /// connection's current database and default schema. Errors come back only through
        /// strErrMsg.
        /// </summary>
        public static DataTable Query_MultiAccount(string strSqlConn, string MType, string IDNO, ref string strErrMsg)
        {
            string cmdText = $"SELECT SubIDNO,SubNAME,SubBHNO,SubCSEQ FROM {SafeName(MType)}MultiAccount WHERE IDNO = @IDNO";

            SqlParameter[] parameters = { new SqlParameter("@IDNO", IDNO) };
            DataTable dt = DBHelper.QueryData("API", cmdText, strSqlConn, parameters, ref strErrMsg);
            return dt;
        }

        /// <summary>
        /// Loads order-rate, connection and custom-field limits from the fixed FFSubAccount table,
        /// whatever the market type. A non-empty SubCSEQ selects that exact sub-account and sets
        /// isSub to "Y". An empty one sets isSub to "N" and takes one trading row of the parent
        /// with TOP 1 and no ORDER BY. Errors are logged and alerted, not returned, and the caller
        /// gets whatever table QueryData produced.
        /// </summary>
        public static DataTable Query_SubAccount(string strSqlConn, string IDNO, string SubCSEQ, ref string isSub)
        {
            string cmdText = "";
            string errMsg = "";
            DataTable dt = new DataTable();
            SqlParameter[] parameters = { new SqlParameter("@IDNO", IDNO), new SqlParameter("@SubCSEQ", SubCSEQ) };
            if (SubCSEQ != "")
            {
                isSub = "Y";
                cmdText = "SELECT [PerSecondOrdCount],[ConnectionNumber],[CustField] FROM [dbo].[FFSubAccount] WHERE IDNO = @IDNO AND SubCSEQ = @SubCSEQ AND IsTrade = 'Y'";
            }
            else
            {
                isSub = "N";
                cmdText = "SELECT top 1 [PerSecondOrdCount],[ConnectionNumber],[CustField] FROM [dbo].[FFSubAccount] WHERE IDNO = @IDNO AND IsTrade = 'Y'";
            }



            dt = DBHelper.QueryData("API", cmdText, strSqlConn, parameters, ref errMsg);
            if (errMsg != "")
            {
                DornerelLogger.Logger.Error($"母子帳登入驗證失敗:" + errMsg);
                DornerelLogger.Alert("9999", $"母子帳登入驗證失敗", errMsg);
            }
            return dt;
        }

        public static void Insert_SYS_VerifyLog(string sqlConn, string MType, string OrdMsg, string IDNO, string CusIP)
        {
            DornerelLogger.Logger.Debug($"寫入測試紀錄作業:{OrdMsg}");

            SqlConnection sql = new SqlConnection(sqlConn);
            SqlCommand cmd = new SqlCommand("", sql);

            string cmdText = @"BEGIN TRAN
                                 UPDATE [API].[dbo].[SYS_VerifyLog] SET IP=@IP, OrderMsg=@OrderMsg, CreateDate=getdate() WHERE IDNO=@IDNO AND Type=@Type
                               IF @@rowcount = 0
                               BEGIN
                                 INSERT INTO [API].[dbo].[SYS_VerifyLog] (IDNO, IP, Type, OrderMsg) VALUES (@IDNO, @IP, @Type, @OrderMsg)
                               END
                               COMMIT TRAN";
            try
            {
                SqlParameter[] parameters =
                {
                        new SqlParameter("@IDNO", IDNO),
                        new SqlParameter("@IP", CusIP),
                        new SqlParameter("@Type", MType),
                        new SqlParameter("@OrderMsg", OrdMsg)
                    };
                cmd.Parameters.AddRange(parameters);
                cmd.CommandText = cmdText;

                DBLogger.Debug($"SQLCommand={DBHelper.GetSqlCmdStringWithParam(cmd)}");

                // The connection opens only after the command text is logged, so the debug line
                // appears even when Open fails.
                sql.Open();
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                DornerelLogger.Logger.Error($"寫入測試紀錄失敗: {ex}");
                DornerelLogger.Alert("9999", $"寫入測試紀錄失敗", ex.ToString());
            }
            finally
            {
                // Runs whether or not the command failed, releasing the connection that was
                // created before the try.
                sql.Close();
                sql.Dispose();
            }
        }

        /// <summary>
        /// Stamps LastLoginTime with the server clock and, when updateLoginCountToday is true, also
        /// keeps the per-day login counter. Both SET expressions in one UPDATE read the row's old
        /// values, so the CASE compares the previous LastLoginTime (style 102, yyyy.mm.dd) with
        /// today. The same day adds 1, e.g. 4 becomes 5, and a NULL count becomes 1. A different
        /// day, or a NULL LastLoginTime, restarts the count at 1.
        /// </summary>
        public static void Update_CusLoginTime(string sqlConn,string Mtype, string IDNO, bool updateLoginCountToday)
        {
            string errMsg = "";
            string cmdText;
            if (updateLoginCountToday == true)
            {
                cmdText = $@"UPDATE[API].[dbo].[{SafeName(Mtype)}Account]
SET[LastLoginTime] = GETDATE(),
LoginCountToday =
CASE WHEN CONVERT(varchar(10),LastLoginTime,102) = CONVERT(varchar(10), GETDATE(), 102) THEN
    CASE WHEN LoginCountToday IS NULL THEN 1
    ELSE LoginCountToday + 1
    END
ELSE 1
END
WHERE IDNO = @IDNO";
            }
            else
            {
                cmdText = $"UPDATE [API].[dbo].[{SafeName(Mtype)}Account] SET [LastLoginTime] = GETDATE() WHERE IDNO = @IDNO";
            }

            SqlParameter[] parameters = { new SqlParameter("@IDNO", IDNO) };
            DBHelper.UpdateData("API", cmdText, sqlConn, parameters, ref errMsg);
            if (errMsg != "")
            {
                DornerelLogger.Logger.Error($"Update_CusLoginTime Err:{errMsg}");
                DornerelLogger.Alert("9999", $"更新客戶登入時間異常", $"Update_CusLoginTime Err:{errMsg}");
            }
        }

        public static void Update_CusVersion(string sqlConn, string MType, string IDNO, string Version)
        {
            string errMsg = "";
            string cmdUpdate = "UPDATE [API].[dbo].[SYS_UserVersion] SET [Version] = @Version , [UpdateDate] = GETDATE() WHERE IDNO = @IDNO AND MType = @MType" +
                               @"
                               IF @@ROWCOUNT = 0
                               INSERT [API].[dbo].[SYS_UserVersion] ([IDNO],[MType],[Version],[CreateDate]) VALUES (@IDNO, @MType, @Version , GETDATE())";
            SqlParameter[] parameters = { new SqlParameter("@IDNO", IDNO),
                                            new SqlParameter("@MType",MType),
                                            new SqlParameter("@Version",Version)};
            DBHelper.UpdateData("API", cmdUpdate, sqlConn, parameters, ref errMsg);
            if (errMsg != "")
            {
                DornerelLogger.Logger.Error($"Update_CusLoginVersion Err:{errMsg}");
                DornerelLogger.Alert("9999", $"更新客戶元件版本異常", $"Update_CusLoginVersion Err:{errMsg}");
            }
        }

        /// <summary>
        /// Returns the UniqueKey values stored under one RegisterCode in the MType-prefixed
        /// OrderReceive table, in ascending SerialNO order. ErrMsg is cleared first and then
        /// carries QueryData's error, or a generic unexpected-error text if the call throws. In
        /// that case the empty table created up front is returned.
        /// </summary>
        public static DataTable Query_OrderRecover(string sqlConn, string MType, string RegisterCode, out string ErrMsg)
        {
            DBLogger.Debug($"Recover {RegisterCode} 開始");
            ErrMsg = "";
            SqlParameter[] parameters = { new SqlParameter("@RegisterCode", RegisterCode) };
            DataTable dt = new DataTable();
            string cmdText = $"SELECT [UniqueKey] FROM [API].[dbo].[{SafeName(MType)}OrderReceive] WHERE RegisterCode = @RegisterCode ORDER BY SerialNO ASC ";

            try
            {
                dt = DBHelper.QueryData("API", cmdText, sqlConn, parameters, ref ErrMsg);
            }
            catch (Exception ex)
            {
                ErrMsg = "非預期錯誤";
                DBLogger.Error($"Recover {RegisterCode} 失敗,Err:{ex.ToString()}");
                DornerelLogger.Alert("9999", $"Recover {RegisterCode} 失敗", $"{ex.ToString()}");
            }
            return dt;
        }

        /// <summary>
        /// Loads every UniqueKey in the MType-prefixed OrderReceive table, trimmed, into dic as
        /// keys with the placeholder value "1", so callers can test membership. It returns true
        /// only when the query reported no error and every key was added. A duplicate trimmed key
        /// makes Dictionary.Add throw, which lands in the catch and returns false with dic partly
        /// filled. dic is assigned before the try, so it is never null on return.
        /// </summary>
        public static bool Query_OrderReceive(string sqlConn, string MType, out Dictionary<string, string> dic)
        {
            DBLogger.Debug($"Query {MType}OrderReceive 開始");
            bool IsComplete = false;
            DataTable dt = new DataTable();
            string cmdText = $"SELECT UniqueKey FROM dbo.{SafeName(MType)}OrderReceive";
            string ErrMsg = "";
            SqlParameter[] parameters = { };
            dic = new Dictionary<string, string>();
            try
            {
                dt = DBHelper.QueryData("API", cmdText, sqlConn, parameters, ref ErrMsg);
                if (ErrMsg == "")
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        dic.Add(dr["UniqueKey"].ToString().Trim(), "1");
                    }
                    IsComplete = true;
                }
                else
                {
                    DBLogger.Error($"Query {MType}OrderReceive 失敗:{ErrMsg}");
                    DornerelLogger.Alert("999", $"Reload {MType}OrderReceive 失敗", ErrMsg);
                }
            }
            catch (Exception ex)
            {
                ErrMsg = "非預期錯誤";
                DBLogger.Error($"Reload {MType}OrderReceive 失敗:{ex}");
                DornerelLogger.Alert("999", $"Reload {MType}OrderReceive 失敗", ex.ToString());
            }

            return IsComplete;
        }

        /// <summary>
        /// Records one received order, with the local date in yyyyMMdd form as TDate. SQL Server
        /// error 2627 (unique or primary key violation) is swallowed without logging, so inserting
        /// a key already present does nothing. Any other error is logged and alerted with code 1001
        /// and not rethrown.
        /// </summary>
        public static void Insert_OrderReceive(string sqlConn, string MType, string SerialNO, string RegisterCode, string UniqueKey)
        {
            DBLogger.Debug($"INSERT {MType}OrderReceive 資料作業開始");
            SqlConnection sql = new SqlConnection(sqlConn);
            SqlCommand cmd = new SqlCommand("", sql);
            try
            {
                string cmdText = $@"INSERT INTO [dbo].[{SafeName(MType)}OrderReceive] (TDate,SerialNO,RegisterCode,UniqueKey)
                                      VALUES (@TDate,@SerialNO,@RegisterCode,@UniqueKey)";


                SqlParameter[] parameters =
                {
                        new SqlParameter("@TDate", DateTime.Now.ToString("yyyyMMdd")),
                        new SqlParameter("@SerialNO", SerialNO),
                        new SqlParameter("@RegisterCode" ,RegisterCode),
                        new SqlParameter("@UniqueKey", UniqueKey)
                    };
                cmd.Parameters.AddRange(parameters);
                cmd.CommandText = cmdText;

                DBLogger.Debug($"SQLCommand={DBHelper.GetSqlCmdStringWithParam(cmd)}");

                sql.Open();
                cmd.ExecuteNonQuery();
            }
            catch (System.Data.SqlClient.SqlException sex)
            {
                if (sex.Number != 2627)
                {
                    DBLogger.Error($"INSERT {MType}OrderReceive異常:" + sex);
                    DornerelLogger.Alert("1001", $"INSERT {MType}OrderReceive異常", sex.ToString());
                }
            }
            catch (Exception ex)
            {
                DBLogger.Error($"INSERT {MType}OrderReceive異常:{ex.ToString()}");
                DornerelLogger.Alert("1001", $"INSERT {MType}OrderReceive異常", ex.ToString());
            }
            finally
            {
                sql.Close();
                sql.Dispose();
            }

        }

        /// <summary>
        /// Adds one to OrderCountToday for IDNO. Errors come back through errMsg and are logged and
        /// alerted, not returned.
        /// </summary>
        public static void Update_OrderCountToday(string sqlConn, string Mtype, string IDNO)
        {
            string errMsg = "";
            string cmdText = $@"UPDATE [API].[dbo].[{SafeName(Mtype)}Account]
SET
OrderCountToday = OrderCountToday + 1
WHERE IDNO = @IDNO";
            SqlParameter[] parameters = { new SqlParameter("@IDNO", IDNO) };
            DBHelper.UpdateData("API", cmdText, sqlConn, parameters, ref errMsg);
            if (errMsg != "")
            {
                DornerelLogger.Logger.Error($"Update_OrderCountToday Err:{errMsg}");
                DornerelLogger.Alert("9999", $"更新客戶今日總下單筆數異常", $"Update_OrderCountToday Err:{errMsg}");
            }
        }

        /// <summary>
        /// Returns the daily order limit and today's order count for IDNO so a caller can compare
        /// them. When QueryData reports an error its table is still returned. When it throws, the
        /// empty table created up front is returned.
        /// </summary>
        public static DataTable Query_OrderCountToday(string sqlConn, string Mtype, string IDNO)
        {
            DataTable dt = new DataTable();
            string cmdText = $@"SELECT OrderLimitADay,OrderCountToday
FROM [API].[dbo].[{SafeName(Mtype)}Account]
WHERE IDNO = @IDNO";
            string ErrMsg = "";
            SqlParameter[] parameters = { new SqlParameter("@IDNO", IDNO) };
            try
            {
                dt = DBHelper.QueryData("API", cmdText, sqlConn, parameters, ref ErrMsg);
                if (ErrMsg != "")
                {
                    DBLogger.Error($"Check_OrderCountToday 失敗:{ErrMsg}");
                    DornerelLogger.Alert("999", $"Check_OrderCountToday 失敗", ErrMsg);
                }
            }
            catch (Exception ex)
            {
                ErrMsg = "非預期錯誤";
                DBLogger.Error($"Check_OrderCountToday 失敗:{ex}");
                DornerelLogger.Alert("999", $"Check_OrderCountToday 失敗", ex.ToString());
            }
            return dt;
        }

        /// <summary>
        /// Same pattern as Query_OrderCountToday, but reads LoginLimitADay and LoginCountToday, the
        /// counter that Update_CusLoginTime maintains.
        /// </summary>
        public static DataTable Query_LoginCountToday(string sqlConn, string Mtype, string IDNO)
        {
            DataTable dt = new DataTable();
            string cmdText = $@"SELECT LoginLimitADay,LoginCountToday
FROM [API].[dbo].[{SafeName(Mtype)}Account]
WHERE IDNO = @IDNO";
            string ErrMsg = "";
            SqlParameter[] parameters = { new SqlParameter("@IDNO", IDNO) };
            try
            {
                dt = DBHelper.QueryData("API", cmdText, sqlConn, parameters, ref ErrMsg);
                if (ErrMsg != "")
                {
                    DBLogger.Error($"Check_OrderCountToday 失敗:{ErrMsg}");
                    DornerelLogger.Alert("999", $"Check_OrderCountToday 失敗", ErrMsg);
                }
            }
            catch (Exception ex)
            {
                ErrMsg = "非預期錯誤";
                DBLogger.Error($"Check_OrderCountToday 失敗:{ex}");
                DornerelLogger.Alert("999", $"Check_OrderCountToday 失敗", ex.ToString());
            }
            return dt;
        }
    }
}
