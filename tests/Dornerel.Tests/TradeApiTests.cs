/*
 * Integration tests that run TradeAPI and ServiceHelper against the servers hosted by Stand.Host.
 * The test class reads Stand.Host in its constructor, so the servers are up before any call.
 * Logins that need a certificate create one for the user only around the Login call. The tests
 * cover the account list returned after login, the refusal texts for repeated or failing logins,
 * the query throttle and account rules, and the service helper's response codes.
 */
using System;
using System.Linq;
using System.Threading;
using Dornerel.API.Client.Stock.TradeAPI;
using Dornerel.API.Client.Stock.TradeAPI.RetunClass;
using Dornerel.API.Client.Stock.TradeAPI.StatusCode;
using Dornerel.API.Library.Helper;
using Xunit;

namespace Dornerel.Tests
{
    public class BackOfficeTests
    {
        public BackOfficeTests()
        {
            // Reading Host forces the servers to start; the value itself is discarded.
            _ = Stand.Host;
        }

        [Fact]
        public void LoginListsTheBackOfficeAccounts()
        {
            var api = new TradeAPI();
            using (TestCertificate.Valid("A123456789"))
                Assert.True(api.Login("A123456789", "pass1234", "127.0.0.1", out string msg), msg);
            // A second Login on an instance that is already logged in is refused as a repeat, even
            // though the certificate has already been removed.
            Assert.False(api.Login("A123456789", "pass1234", "127.0.0.1", out string again));
            Assert.Equal("重複登入", again);
            var info = api.QAccountsInfo();
            Assert.Equal(0, info.StatusCode);
            Assert.Equal(new[] { "A,1234567,王小明" }, info.Deatils);
            Assert.True(api.Logout());

            var multi = new TradeAPI();
            using (TestCertificate.Valid("B123456789"))
                Assert.True(multi.Login("B123456789", "pass5678", "127.0.0.1", out string msg), msg);
            // The accounts are sorted before comparing, so the order QAccountsInfo returns them in
            // does not matter.
            Assert.Equal(new[] { "B,7654321,陳美玲", "C,2222222,陳大同", "D,3333333,林小華" }, multi.QAccountsInfo().Deatils.OrderBy(d => d));
            multi.Logout();
        }

        [Fact]
        public void LoginWithoutTradeRefusesOrders()
        {
            var api = new TradeAPI();
            // LoginWithoutTrade succeeds here without a certificate and still lists the account.
            // StockOrder then answers with a refusal instead of placing the order.
            Assert.True(api.LoginWithoutTrade("A123456789", "pass1234", "127.0.0.1", out string msg), msg);
            Assert.Single(api.QAccountsInfo().Deatils);
            var result = api.StockOrder(OrderAction.NewOrder, "1234567", "A", OrderLotType.RoundLot, OrderType.Ordinary, SideFlag.Buy,
                DayTrade.Unable, "2330", "1", "500", PriceFlag.LimitPrice, "", "");
            Assert.Equal("帳務登入無交易功能", result.CodeDesc);
            api.Logout();
        }

        [Fact]
        public void LoginRefusals()
        {
            string msg;
            // User D has no certificate yet is refused on version, so the version check runs
            // before the certificate lookup.
            Assert.False(new TradeAPI().Login("D123456789", "pass9999", "127.0.0.1", out msg));
            Assert.Equal("版本驗證:版本過舊", msg);

            Assert.False(new TradeAPI().Login("A123456789", "pass1234", "127.0.0.1", out msg));
            Assert.Equal("取得憑證狀態失敗", msg);

            // A certificate whose validity ended yesterday is refused for its dates.
            using (new TestCertificate("A123456789", DateTimeOffset.Now.AddYears(-2), DateTimeOffset.Now.AddDays(-1)))
                Assert.False(new TradeAPI().Login("A123456789", "pass1234", "127.0.0.1", out msg));
            Assert.Equal("憑證驗證日期過期", msg);

            using (TestCertificate.Valid("A123456789"))
                Assert.False(new TradeAPI().Login("A123456789", "wrong", "127.0.0.1", out msg));
            Assert.Equal("帳號驗證:密碼錯誤", msg);
        }

        [Fact]
        public void QueriesKeepTheirRules()
        {
            var api = new TradeAPI();
            var created = DateTime.Now;
            Assert.Equal("尚未登入成功", api.QMaintain("A", "1234567").CodeDesc);
            Assert.True(api.LoginWithoutTrade("A123456789", "pass1234", "127.0.0.1", out string msg), msg);
            // Waits until 1.1 s after the refused QMaintain call, so QRealDelivery falls outside
            // the one-second window. The QMaintain that follows right after is still inside it.
            Thread.Sleep(Math.Max(0, 1100 - (int)(DateTime.Now - created).TotalMilliseconds));

            var real = api.QRealDelivery("A", "1234567");
            Assert.Equal(0, real.StatusCode);
            Assert.Equal(new[] { "A,1234567,20261213,-125000,0,-125000" }, real.Deatils);
            Assert.Equal("一秒鐘內重複查詢", api.QMaintain("A", "1234567").CodeDesc);
            // An account that this login does not hold is refused with an authorization message.
            Assert.Equal("未授權之帳號", api.QMaintain("A", "7654321").CodeDesc);

            Thread.Sleep(1100);
            var history = api.QHisDelivery("A", "1234567", "20261201", "20261231");
            Assert.Equal(new[] { "20261201,2317,S,2000,100,200000" }, history.Deatils);
            Assert.Equal(1, history.Rows);

            api.Logout();
            // After Logout, queries are refused as not logged in again.
            Assert.Equal("尚未登入成功", api.QUnrealizedPL("A", "1234567").CodeDesc);
        }

        [Fact]
        public void ServiceHelperCallsAnswerAndRefuse()
        {
            const string url = "http://127.0.0.1:8080/QueryService.aspx";
            // ServiceHelper is given passwords as lowercase hex MD5 digests, as Md5 below produces
            // them.
            string futuresPwd = Md5("futures1");

            Assert.Equal("000", ServiceHelper.SYS_Login(url, "F123456789", futuresPwd, "F", out string rows));
            Assert.Equal("F,F123456789,趙六,F01,8888888", rows);
            Assert.Equal("902", ServiceHelper.SYS_Login(url, "F123456789", Md5("x"), "F", out string refusal));
            Assert.Equal("密碼錯誤", refusal);

            Assert.Equal("000", ServiceHelper.SYS_Login2(url, "F01", "8888888", futuresPwd, "F", out rows));
            Assert.Equal("F,F123456789,趙六,F01,8888888", rows);
            Assert.Equal("902", ServiceHelper.SYS_Login2(url, "F01", "8888888", Md5("x"), "F", out refusal));
            // SYS_Login2 returns an empty message for the same wrong-password refusal.
            Assert.Equal("", refusal);

            Assert.Equal("000", ServiceHelper.SYS_SubLogin(url, new[] { "F123456789", "8888881", futuresPwd, "" }, "2.0", "Y", out rows));
            Assert.Equal("FF,F123456789,趙六,F01,8888881,Y", rows);
            Assert.Equal("901", ServiceHelper.SYS_SubLogin(url, new[] { "Z000000000", "", futuresPwd, "" }, "", "", out refusal));
            Assert.Equal("查無此帳號", refusal);

            // Nothing answers on port 1, so the failed request comes back as 999 with the fixed
            // error text rather than as an exception.
            Assert.Equal("999", ServiceHelper.SYS_Login("http://127.0.0.1:1/QueryService.aspx", "F123456789", futuresPwd, "F", out refusal));
            Assert.Equal("非預期錯誤", refusal);
        }

        /// <summary>
        /// Lowercase hex MD5 of the text's UTF-8 bytes.
        /// </summary>
        internal static string Md5(string text) => Convert.ToHexString(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }
}
