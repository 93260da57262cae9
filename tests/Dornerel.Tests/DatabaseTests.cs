using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dornerel.API.Library.Helper;
using Dornerel.SDK.Utility;
using Xunit;

namespace Dornerel.Tests
{
    public class DatabaseTests
    {
        internal const string Sql = "Server=127.0.0.1,1433;Database=API;User ID=sa;Password=stand-in;Connect Timeout=5";
        const string Url = "http://127.0.0.1:8080/QueryService.aspx";

        public DatabaseTests()
        {
            _ = Stand.Host;
            LoginVerifyHelper.ConnNumDic = new ConcurrentDictionary<string, int>();
            LoginVerifyHelper.CusLoginTime = new ConcurrentDictionary<string, DateTime>();
        }

        static Dictionary<uint, string> LoginMsg(string id, string password, params (uint, string)[] extra)
        {
            var dic = MsgHelper.ParseMessageToDic(MsgHelper.ComposeLoginMsg(id, BackOfficeTests.Md5(password), false, "1.0.0.0"));
            foreach (var (tag, value) in extra) dic[tag] = value;
            return dic;
        }

        static string SLogin(string id, string password, out ushort ordLimit)
        {
            string code = "", idno = "";
            ordLimit = 0;
            bool logined = false;
            return LoginVerifyHelper.S_Login(LoginMsg(id, password), Sql, Url, ref code, ref idno, ref ordLimit, ref logined);
        }

        static string FLogin(Dictionary<uint, string> msg)
        {
            string code = "", idno = "";
            int ordLimit = 0;
            bool logined = false;
            return LoginVerifyHelper.F_Login(msg, Url, Sql, ref code, ref idno, ref ordLimit, ref logined);
        }

        [Fact]
        public void StockLoginCountsConnectionsAndRefuses()
        {
            Assert.Equal("成功", SLogin("A123456789", "pass1234", out ushort ordLimit));
            Assert.Equal(5, ordLimit);
            Assert.Equal(1, LoginVerifyHelper.ConnNumDic["A123456789"]);
            // Logging in again at once is refused by the repeat-login check, not by a count limit.
            Assert.Equal("短時間重複登入驗證 剔退", SLogin("A123456789", "pass1234", out _));

            Assert.Equal("成功", SLogin("B123456789", "pass5678", out _));
            // Moving B's last login time two seconds back gets past the repeat-login check that
            // refused A, so B's second login fails on its limit of one instead.
            LoginVerifyHelper.CusLoginTime["B123456789"] = DateTime.Now.AddSeconds(-2);
            Assert.Equal("登入次數超過上限: 1 次", SLogin("B123456789", "pass5678", out _));

            // An id without API authorization and the id Z123456789 both get the same message.
            Assert.Equal("客戶API帳號資訊錯誤:未授權API權限", SLogin("C123456789", "pass0000", out _));
            Assert.Equal("客戶API帳號資訊錯誤:未授權API權限", SLogin("Z123456789", "x", out _));
            Assert.Equal("密碼錯誤", SLogin("D123456789", "wrong", out _));
        }

        [Fact]
        public void FuturesLoginPaths()
        {
            Assert.Equal("F,F123456789,趙六,F01,8888888", FLogin(LoginMsg("F123456789", "futures1")));
            // Clearing CusLoginTime between logins of the same id avoids the repeat-login refusal,
            // so each call reaches the path being tested.
            LoginVerifyHelper.CusLoginTime.Clear();
            // Tag 58 set to 2.0 adds a trailing Y field; the value 2 further down gives the same
            // answer as no tag.
            Assert.Equal("F,F123456789,趙六,F01,8888888,Y", FLogin(LoginMsg("F123456789", "futures1", (58, "2.0"))));

            // The answer for G123456789 names H123456789 and ends with an empty field and NY, and
            // tag 58 at 2.0 splits NY into N and Y.
            Assert.Equal("F,H123456789,周七,F03,6666666,,NY", FLogin(LoginMsg("G123456789", "futures2")));
            LoginVerifyHelper.CusLoginTime.Clear();
            Assert.Equal("F,H123456789,周七,F03,6666666,,N,Y", FLogin(LoginMsg("G123456789", "futures2", (58, "2.0"))));
            LoginVerifyHelper.CusLoginTime.Clear();
            Assert.Equal("F,H123456789,周七,F03,6666666,,NY", FLogin(LoginMsg("G123456789", "futures2", (58, "2"))));
            LoginVerifyHelper.CusLoginTime.Clear();
            Assert.Equal("密碼錯誤", FLogin(LoginMsg("G123456789", "wrong")));

            LoginVerifyHelper.CusLoginTime.Clear();
            // With tags 556 to 558 set to Y, the branch and the account, the answer stops after
            // the branch, and a wrong password then gives an empty string, not the password error.
            Assert.Equal("F,F123456789,趙六,F01", FLogin(LoginMsg("F123456789", "futures1", (556, "Y"), (557, "F01"), (558, "8888888"))));
            LoginVerifyHelper.CusLoginTime.Clear();
            Assert.Equal("", FLogin(LoginMsg("F123456789", "wrong", (556, "Y"), (557, "F01"), (558, "8888888"))));
            // Three, because F123456789 succeeded in three logins above and the failed one added
            // nothing.
            Assert.Equal(3, LoginVerifyHelper.ConnNumDic["F123456789"]);
        }

        [Fact]
        public void ForeignFuturesSubAccountLogin()
        {
            string code = "", idno = "", sub = "";
            int ordLimit = 0;
            bool logined = false;
            // Tag 20104 set to S, with tag 20048 naming sub account 8888881, makes the answer name
            // that sub account and keys the connection count by the id followed by the sub
            // account.
            var msg = LoginMsg("F123456789", "futures1", (20104, "S"), (20048, "8888881"), (58, "2.0"));
            Assert.Equal("FF,F123456789,趙六,F01,8888881,N", LoginVerifyHelper.FF_Login(msg, Url, Sql, "guid", ref code, ref idno, ref sub, ref ordLimit, ref logined));
            Assert.True(logined);
            Assert.Equal(8, ordLimit);
            Assert.Equal(1, LoginVerifyHelper.ConnNumDic["F1234567898888881"]);
            LoginVerifyHelper.CusLoginTime.Clear();
            msg[58] = "2";
            Assert.Equal("FF,F123456789,趙六,F01,8888881", LoginVerifyHelper.FF_Login(msg, Url, Sql, "guid", ref code, ref idno, ref sub, ref ordLimit, ref logined));
            LoginVerifyHelper.CusLoginTime.Clear();
            // The third login to the sub account hits its limit of two, so both earlier logins
            // were counted.
            Assert.Equal("登入次數超過上限: 2 次", LoginVerifyHelper.FF_Login(msg, Url, Sql, "guid", ref code, ref idno, ref sub, ref ordLimit, ref logined));

            LoginVerifyHelper.CusLoginTime.Clear();
            var own = LoginMsg("F123456789", "futures1", (58, "2"));
            // Without tag 20104, FF_Login answers as a plain futures login, with prefix F and the
            // main account 8888888.
            Assert.Equal("F,F123456789,趙六,F01,8888888", LoginVerifyHelper.FF_Login(own, Url, Sql, "guid", ref code, ref idno, ref sub, ref ordLimit, ref logined));

            LoginVerifyHelper.CusLoginTime.Clear();
            msg[20048] = "0000000";
            Assert.Equal("無符合之資料", LoginVerifyHelper.FF_Login(msg, Url, Sql, "guid", ref code, ref idno, ref sub, ref ordLimit, ref logined));
        }

        static DataTable Read(string sql)
        {
            string err = "";
            var dt = DBHelper.QueryData("API", sql, Sql, new System.Data.SqlClient.SqlParameter[0], ref err);
            Assert.Equal("", err);
            return dt;
        }

        [Fact]
        public void AccountRecordsAreWrittenAndReadBack()
        {
            // Two calls with true and one with false leave a count of 2, so only the true calls
            // add to today's logins.
            AccessDBHelper.Update_CusLoginTime(Sql, "S", "C123456789", true);
            AccessDBHelper.Update_CusLoginTime(Sql, "S", "C123456789", true);
            AccessDBHelper.Update_CusLoginTime(Sql, "S", "C123456789", false);
            var logins = AccessDBHelper.Query_LoginCountToday(Sql, "S", "C123456789");
            Assert.Equal("2", logins.Rows[0]["LoginCountToday"]);
            Assert.Equal("100", logins.Rows[0]["LoginLimitADay"]);

            AccessDBHelper.Update_OrderCountToday(Sql, "S", "C123456789");
            Assert.Equal("1", AccessDBHelper.Query_OrderCountToday(Sql, "S", "C123456789").Rows[0]["OrderCountToday"]);

            // The first version write leaves UpdateDate null, and the second must update that same
            // row, as Assert.Single and the non-null UpdateDate show.
            AccessDBHelper.Update_CusVersion(Sql, "S", "C123456789", "1.0.0.0");
            var version = Read("SELECT Version, UpdateDate FROM SYS_UserVersion WHERE IDNO = 'C123456789'");
            Assert.Equal(DBNull.Value, version.Rows[0]["UpdateDate"]);
            AccessDBHelper.Update_CusVersion(Sql, "S", "C123456789", "1.0.0.1");
            version = Read("SELECT Version, UpdateDate FROM SYS_UserVersion WHERE IDNO = 'C123456789'");
            Assert.Equal("1.0.0.1", Assert.Single(version.Rows.Cast<DataRow>())["Version"]);
            Assert.NotEqual(DBNull.Value, version.Rows[0]["UpdateDate"]);

            // A second log entry for the same IDNO replaces the first, so only second remains.
            AccessDBHelper.Insert_SYS_VerifyLog(Sql, "S", "first", "C123456789", "127.0.0.1");
            AccessDBHelper.Insert_SYS_VerifyLog(Sql, "S", "second", "C123456789", "127.0.0.2");
            var log = Read("SELECT OrderMsg, IP FROM SYS_VerifyLog WHERE IDNO = 'C123456789'");
            Assert.Equal("second", Assert.Single(log.Rows.Cast<DataRow>())["OrderMsg"]);
        }

        [Fact]
        public void OrderReceiveKeepsKeysOnceInSerialOrder()
        {
            // The rows go in out of serial order and key a goes in twice; recovery returns each
            // key once, a before b as AA0001 precedes AA0002, and AA0003 adds no second a.
            AccessDBHelper.Insert_OrderReceive(Sql, "S", "AA0002", "Z7777777", "Z7777777-b");
            AccessDBHelper.Insert_OrderReceive(Sql, "S", "AA0001", "Z7777777", "Z7777777-a");
            AccessDBHelper.Insert_OrderReceive(Sql, "S", "AA0003", "Z7777777", "Z7777777-a");

            var recovered = AccessDBHelper.Query_OrderRecover(Sql, "S", "Z7777777", out string err);
            Assert.Equal("", err);
            Assert.Equal(new[] { "Z7777777-a", "Z7777777-b" }, recovered.Rows.Cast<DataRow>().Select(r => r["UniqueKey"]));

            Assert.True(AccessDBHelper.Query_OrderReceive(Sql, "S", out var keys));
            Assert.Contains("Z7777777-b", keys.Keys);
        }

        [Fact]
        public void MissingTablesReportTheirError()
        {
            string err = "";
            // With market X the error names XAccount, so the market letter becomes part of the
            // table name; both queries then come back empty or false.
            Assert.Empty(AccessDBHelper.Query_CusConnectionInfo(Sql, "X", "A123456789", "N", ref err));
            Assert.Contains("XAccount", err);
            Assert.False(AccessDBHelper.Query_OrderReceive(Sql, "X", out _));
        }
    }
}
