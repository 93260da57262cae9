using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.Pkcs;
using System.Text;
using Dornerel.API.Client.Stock.TradeAPI;
using Dornerel.API.Client.Stock.TradeAPI.RetunClass;
using Dornerel.API.Client.Stock.TradeAPI.StatusCode;
using Dornerel.API.Library.Helper;
using Xunit;

namespace Dornerel.Tests
{
    public class GatewayTests
    {
        public GatewayTests()
        {
            _ = Stand.Host;
        }

        /// <summary>
        /// Logged in with the user's certificate, which stays installed for signing until the test ends.
        /// </summary>
        static (TradeAPI, Recorder, TestCertificate) LoggedIn(string id, string password)
        {
            var api = new TradeAPI();
            var events = new Recorder(api);
            var cert = TestCertificate.Valid(id);
            // Login returning true is not enough, since the offline test shows Login succeeding
            // while the order connection fails, so these waits confirm both logins and the
            // registration.
            Assert.True(api.Login(id, password, "127.0.0.1", out string msg), msg);
            events.Wait("[回報登入驗證成功]");
            events.Wait("[委託登入驗證成功]");
            events.Wait("[註冊成功]");
            return (api, events, cert);
        }

        static OrderResult Order(TradeAPI api, OrderAction action, string account, string branch, string symbol, string qty, string price, string netNo = "", string book = "")
        {
            // Every order is a round-lot, ordinary, limit-price buy with no day trade; netNo and
            // book stay empty for new orders and carry the net number and OrderID for changes.
            return api.StockOrder(action, account, branch, OrderLotType.RoundLot, OrderType.Ordinary, SideFlag.Buy, DayTrade.Unable,
                symbol, qty, price, PriceFlag.LimitPrice, netNo, book);
        }

        static string Acknowledged(Recorder events, OrderResult sent)
        {
            Assert.Equal(0, sent.StatusCode);
            // The acknowledgement arrives as an event with ResultType 0 and the send's OrderGuid,
            // and its ClOrdID is the net number that later reports carry as OrigClOrdID.
            var ack = events.Wait<OrderResult>(r => r.ResultType == "0" && r.OrderGuid == sent.OrderGuid);
            Assert.Equal(0, ack.StatusCode);
            return ack.ClOrdID;
        }

        [Fact]
        public void OrdersAreAcknowledgedAndReportedOnPush()
        {
            var (api, events, cert) = LoggedIn("A123456789", "pass1234");
            using var certificate = cert;
            string netNo = Acknowledged(events, Order(api, OrderAction.NewOrder, "1234567", "A", "2330", "3", "500"));
            Assert.Equal(6, netNo.Length);

            var report = events.Report(r => r.OrigClOrdID == netNo && r.ExecType == "0");
            Assert.Equal(0, report.StatusCode);
            var x = report.ExcReport;
            Assert.Equal(("A", "1234567", "2330", "買進", "3", "500", "3"), (x.BranchNo, x.Account, x.Symbol, x.Side, x.OrderQty, x.Price, x.ActualOrderQty));
            Assert.Equal((OrderLotType.RoundLot, OrderType.Ordinary, OrderPriceType.Limit, TimeInForce.ROD, DayTrade.Unable),
                (x.OrdLotType, x.OrdType, x.OrdPriceType, x.TimeInForce, x.DayTrade));
            Assert.Equal(15, x.TransactTime.Length);
            Assert.Equal(18, x.CT_TransactionTime.Length);

            Acknowledged(events, Order(api, OrderAction.MofifyPrice, "1234567", "A", "2330", "3", "510", netNo, x.OrderID));
            Assert.Equal("510", events.Report(r => r.OrigClOrdID == netNo && r.ExecType == "5").ExcReport.Price);
            // A quantity change of 1 on 3 leaves 2, and cancelling the remaining 2 leaves 0; the
            // price and quantity in the filter skip the earlier price-change report, which also
            // has exec type 5.
            Acknowledged(events, Order(api, OrderAction.ModifyQty, "1234567", "A", "2330", "1", "510", netNo, x.OrderID));
            Assert.Equal("2", events.Report(r => r.OrigClOrdID == netNo && r.ExecType == "5" && r.Price == "510" && r.ActualOrderQty == "2").ExcReport.ActualOrderQty);
            Acknowledged(events, Order(api, OrderAction.CancelOrder, "1234567", "A", "2330", "2", "510", netNo, x.OrderID));
            Assert.Equal("0", events.Report(r => r.OrigClOrdID == netNo && r.ExecType == "4").ExcReport.ActualOrderQty);
            api.Logout();
        }

        [Fact]
        public void OrdersAreRefused()
        {
            var (api, events, cert) = LoggedIn("A123456789", "pass1234");
            using var certificate = cert;
            var sent = Order(api, OrderAction.NewOrder, "1234567", "A", "233", "1", "500");
            var refusal = events.Wait<OrderResult>(r => r.ResultType == "0" && r.OrderGuid == sent.OrderGuid);
            // The bad symbol is reported through the acknowledgement with status -1, while an
            // account the user does not hold is refused at once in StockOrder's own result.
            Assert.Equal(-1, refusal.StatusCode);
            Assert.Equal("股票代號長度錯誤: 超過6碼或小於4碼", refusal.CodeDesc);

            Assert.Equal("非授權帳號", Order(api, OrderAction.NewOrder, "7654321", "B", "2330", "1", "500").CodeDesc);
            api.Logout();

            var offline = new TradeAPI();
            var offlineEvents = new Recorder(offline);
            // T123456789 logs in, but its order connection fails, as the Send:連線失敗 event shows, so
            // the order is refused as disconnected.
            using (TestCertificate.Valid("T123456789"))
                Assert.True(offline.Login("T123456789", "pass4321", "127.0.0.1", out _));
            offlineEvents.Wait("Send:連線失敗");
            Assert.Equal("與中台斷線", Order(offline, OrderAction.NewOrder, "9999999", "A", "2330", "1", "500").CodeDesc);
            offline.Logout();
        }

        [Fact]
        public void LegacyOrdersAreAcknowledged()
        {
            var (api, events, cert) = LoggedIn("A123456789", "pass1234");
            using var certificate = cert;
            var sent = api.legacy_StockOrder(OrderAction.NewOrder, "1234567", "A", OrderLotType.OddLot, OrderType.Ordinary, SideFlag.Sell,
                DayTrade.Unable, "2317", "10", "100", PriceFlag.LimitPrice, "", "");
            string netNo = Acknowledged(events, sent);
            Assert.Equal(OrderLotType.OddLot, events.Report(r => r.OrigClOrdID == netNo).ExcReport.OrdLotType);
            api.Logout();
        }

        [Fact]
        public void SignEnhancedUsersSignOncePerLogin()
        {
            var gateway = Stand.Host.Gateway;
            for (int login = 0; login < 2; login++)
            {
                var (api, events, cert) = LoggedIn("B123456789", "pass5678");
                using var certificate = cert;
                // The first order of each login uses a different symbol, 2330 then 2454, so the
                // two logins' signed texts differ and the check can tell that each login signs
                // anew.
                Acknowledged(events, Order(api, OrderAction.NewOrder, "7654321", "B", login == 0 ? "2330" : "2454", "1", "500"));
                Acknowledged(events, Order(api, OrderAction.NewOrder, "7654321", "B", "2317", "1", "100"));
                api.Logout();
            }
            // These are B's last four orders in sending order; the second order of each login
            // carries the first order's tags 21001 and 21002 unchanged, though its symbol is 2317.
            var signed = gateway.ReceivedOrders.Where(o => o[21004] == "B123456789").TakeLast(4).ToList();
            Assert.Equal("IB7654321" + "2330B1500", signed[0][21001]);
            Assert.Equal(signed[0][21001], signed[1][21001]);
            Assert.Equal(signed[0][21002], signed[1][21002]);
            Assert.Equal("IB7654321" + "2454B1500", signed[2][21001]);
            Assert.Equal(signed[2][21001], signed[3][21001]);

            var cms = new SignedCms();
            cms.Decode(Convert.FromBase64String(signed[2][21002]));
            // Passing true checks the signature only, not the certificate chain; the signed
            // content must equal tag 21001, and the signer's serial number must equal tag 21003.
            cms.CheckSignature(true);
            Assert.Equal(signed[2][21001], Encoding.UTF8.GetString(cms.ContentInfo.Content));
            Assert.Equal(cms.Certificates[0].SerialNumber, signed[2][21003]);
        }

        [Fact]
        public void RecoveryReplaysTheAccountsReports()
        {
            var (api, events, cert) = LoggedIn("A123456789", "pass1234");
            using var certificate = cert;
            string netNo = Acknowledged(events, Order(api, OrderAction.NewOrder, "1234567", "A", "2330", "1", "500"));
            events.Report(r => r.OrigClOrdID == netNo);

            var replay = new TradeAPI();
            var replayed = new Recorder(replay);
            Assert.True(replay.LoginWithoutTrade("A123456789", "pass1234", "127.0.0.1", out _));
            replayed.Wait("[註冊成功]");
            // Recovery for an account that is not the user's returns false at once; for the user's
            // own account the replay holds the report of the order sent by the other session.
            Assert.False(replay.StockOrderRecover("A", "7654321"));
            Assert.True(replay.StockOrderRecover("A", "1234567"));
            replayed.Wait("[回補請求]: 作業完成 共");
            replayed.Report(r => r.OrigClOrdID == netNo);
            replay.Logout();
            api.Logout();
        }

        [Fact]
        public void BulletinsReachEveryPushConnection()
        {
            var api = new TradeAPI();
            var events = new Recorder(api);
            // A login without trade is enough to receive the bulletin, whose subject and text
            // arrive as two separate events.
            Assert.True(api.LoginWithoutTrade("C123456789", "pass0000", "127.0.0.1", out _));
            events.Wait("[註冊成功]");
            Stand.Host.Gateway.Bulletin("颱風停班", "今日停止交易");
            events.Wait("公告主旨:颱風停班");
            events.Wait("公告內文:今日停止交易");
            api.Logout();
        }

        static void Push(NetworkStream stream, string plain, string key)
        {
            // Encrypts with the given key, then writes the Big5 bytes of the result; the push test
            // uses DefaultKey for the login reply and the key session for every later frame.
            var bytes = Encoding.GetEncoding("big5").GetBytes(MsgHelper.ComposeEncryptMessage(plain, MsgHelper.CreateEncryptor(key)));
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// The length field counts the tail in Big5 bytes as five digits, so a 12-byte tail gives
        /// 9=00012, and each Chinese character counts as two bytes.
        /// </summary>
        static string Frame(string tail) => $"8=Dornerels|9={Encoding.GetEncoding("big5").GetByteCount(tail):00000}{tail}";

        [Fact]
        public void FillsAndPReportsFromPushAreRead()
        {
            // The test listens on 9202 and acts as the push server for T123456789; the listener is
            // stopped in finally so the port is freed even when an assertion fails.
            var listener = new TcpListener(IPAddress.Loopback, 9202);
            listener.Start();
            try
            {
                var api = new TradeAPI();
                var events = new Recorder(api);
                Assert.True(api.LoginWithoutTrade("T123456789", "pass4321", "127.0.0.1", out _));
                Assert.True(listener.Pending() || listener.Server.Poll(5_000_000, SelectMode.SelectRead));
                using (var client = listener.AcceptTcpClient())
                {
                    var stream = client.GetStream();
                    // The login reply, encrypted with DefaultKey, hands out the key session, which
                    // encrypts every later frame.
                    Push(stream, MsgHelper.ComposeServerRspMsg("A", "登入成功", "0", "session"), MsgHelper.DefaultKey);
                    events.Wait("[回報登入驗證成功]");
                    // A fill, exec type F, of quantity 2 at 499.5 with match M00001; its timestamp
                    // with milliseconds comes back as a 15-character TransactTime.
                    Push(stream, Frame("|35=8|60=20261213-093015123|11=AA0009|41=AA0009|37=W0009|50=A|1=9999999|55=2330|54=S|38=3|44=500|57=0|10001=0|40=2|59=0|20003=Y|150=F|32=2|31=499.5|17=M00001"), "session");
                    Push(stream, Frame("|35=P|11=AA0010|41=AA0010|37=W0010|1=9999999|55=2317|54=S|44=100|20003=Y"), "session");
                    Push(stream, Frame("|35=P|11=AA0011|41=AA0011|37=W0011|1=9999999|55=2317|54=B|44=100|20003=Y"), "session");

                    var fill = events.Report(r => r.ExecType == "F").ExcReport;
                    // A sell with tag 20003 set to Y reads as 現賣沖, while a buy with the same tag
                    // reads as 買進, so the tag changes only the sell side's text.
                    Assert.Equal(("2", "499.5", "M00001", "現賣沖", "01151213-093015"), (fill.LastQty, fill.LastPx, fill.MatchNo, fill.Side, fill.TransactTime));
                    var p = events.Report(r => r.ExecType == "P");
                    Assert.Equal(("AA0010", "W0010", "2317", "100", "現賣沖"), (p.ClOrdID, p.ExcReport.OrderID, p.ExcReport.Symbol, p.ExcReport.Price, p.ExcReport.Side));
                    Assert.Equal("買進", events.Wait<OrderResult>(r => r.ClOrdID == "AA0011").ExcReport.Side);
                }
                api.Logout();
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
