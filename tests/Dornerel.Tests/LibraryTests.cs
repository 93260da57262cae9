/*
 * Tests that drive the library's framing, message, verification and numbering helpers directly,
 * without connecting to a server. The framing tests feed Big5 byte chunks into a client's
 * HandleReceive and collect what its OnReceiveMsg callback delivers. The message tests compose
 * messages and parse them back into dictionaries keyed by numeric tag. The verification tests
 * start from one order that passes, change a single tag, and expect one exact refusal text. The
 * number tests exercise the base-62 helpers and the network-number generator, which reads and
 * rewrites NetNo.xml in the working directory; parallel runs are turned off for the assembly, so
 * moving that file cannot collide with another test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Dornerel.API.Client.Stock.TradeAPI;
using Dornerel.API.Library.Helper;
using Dornerel.API.Library.IOCP;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dornerel.Tests
{
    public class FramingTests
    {
        /// <summary>
        /// Frames are counted in Big5 bytes, so test input is built with the same code page. On
        /// .NET Core, GetEncoding("big5") throws unless a code-pages encoding provider has been
        /// registered.
        /// </summary>
        static byte[] Big5(string s) => Encoding.GetEncoding("big5").GetBytes(s);

        [Fact]
        public void DornerelClientDeliversWholeFramesAcrossAndWithinReads()
        {
            var got = new List<string>();
            // The endpoint is never connected to, because HandleReceive is called directly; it
            // only satisfies the constructor.
            var client = new DornerelClient(new System.Net.DnsEndPoint("127.0.0.1", 1)) { OnReceiveMsg = got.Add };
            string first = MsgHelper.ComposeRegisterMsg("A1234567"), second = MsgHelper.ComposeHBMsg();
            var bytes = Big5(first);

            // The register message is cut at byte 10 and byte 25. Neither of the first two chunks
            // completes the frame, so nothing may be delivered until the third chunk arrives.
            client.HandleReceive(bytes.Take(10).ToArray());
            client.HandleReceive(bytes.Skip(10).Take(15).ToArray());
            Assert.Empty(got);
            client.HandleReceive(bytes.Skip(25).ToArray());
            Assert.Equal(new[] { first }, got);

            got.Clear();
            // The leading text is not delivered. The two heartbeat frames arrive in a single read
            // and must still come out as two separate messages.
            client.HandleReceive(Big5("8=Dornerels|9=0x005|35=0" + second + second));
            Assert.Equal(new[] { second, second }, got);
        }

        [Fact]
        public void SessionClientDeliversBodiesOnly()
        {
            var got = new List<string>();
            var client = new SessionClient(new System.Net.DnsEndPoint("127.0.0.1", 1)) { OnReceiveMsg = got.Add };
            var frame = MsgHelper.ComposeEncryptMessage("中文 message", MsgHelper.CreateEncryptor(MsgHelper.DefaultKey));
            var bytes = Big5(frame + frame);

            // Two frames arrive in two reads that are cut at byte 30. Both bodies must still be
            // delivered.
            client.HandleReceive(bytes.Take(30).ToArray());
            client.HandleReceive(bytes.Skip(30).ToArray());

            Assert.Equal(2, got.Count);
            // SessionClient hands over only the encrypted body, so each delivered string is
            // decrypted with the default key and compared with the plaintext.
            Assert.All(got, body => Assert.Equal("中文 message", MsgHelper.Decrypt(body, MsgHelper.CreateDecryptor(MsgHelper.DefaultKey))));
        }

        [Fact]
        public void LocateFindsOverlappingOffsetsAndNothingInShortInput()
        {
            // Locate reports every start offset, including overlapping ones: in {1,1,1} the
            // pattern {1,1} starts at 0 and at 1. Input shorter than the pattern, or a null array,
            // yields an empty result rather than an exception.
            Assert.Equal(new[] { 0, 1 }, new byte[] { 1, 1, 1 }.Locate(new byte[] { 1, 1 }));
            Assert.Empty(new byte[] { 1 }.Locate(new byte[] { 1, 1 }));
            Assert.Empty(((byte[])null).Locate(new byte[] { 1 }));
        }
    }

    public class MessageTests
    {
        [Fact]
        public void ComposedMessagesParseBack()
        {
            // The true flag comes back as Y in tag 555. GetAttribute returns an empty string for a
            // tag that is absent instead of throwing.
            var login = MsgHelper.ParseMessageToDic(MsgHelper.ComposeLoginMsg("A123", "md5", true, "1.0.0.0"));
            Assert.Equal("A", login[35]);
            Assert.Equal("A123", login[553]);
            Assert.Equal("Y", login[555]);
            Assert.Equal("", MsgHelper.GetAttribute(login, 999));

            // Push fields are split on ^, and each field only at its first =, so tag 58 keeps
            // "a=b". The field without = is dropped, which leaves tags 35, 147 and 58, three
            // entries.
            var push = MsgHelper.ParsePushMessageToDic("35=C^147=主旨^58=a=b^bad");
            Assert.Equal("a=b", push[58]);
            Assert.Equal(3, push.Count);

            var rsp = MsgHelper.ComposeServerRspMsg("I", "拒絕", "1", "guid");
            // Tag 9 holds the message's Big5 byte count minus the 19 leading bytes. The Chinese
            // text makes the byte count differ from the character count, which is why Big5 bytes
            // are counted here.
            Assert.Equal(Encoding.GetEncoding("big5").GetByteCount(rsp) - 19, int.Parse(MsgHelper.ParseMessageToDic(rsp)[9]));
        }

        [Fact]
        public void ParseXmlReadsRowsRefusalsAndBadXml()
        {
            // ParseXML returns respcode. On 000 the out value is the l elements' texts joined with
            // \n in document order. On any other code it is the respmsg text. XML that cannot be
            // parsed gives 999 with a fixed message.
            Assert.Equal("000", MsgHelper.ParseXML("<r><respcode>000</respcode><respmsg/><l>a,1</l><l>b,2</l></r>", out string rows));
            Assert.Equal("a,1\nb,2", rows);
            Assert.Equal("901", MsgHelper.ParseXML("<r><respcode>901</respcode><respmsg>密碼錯誤</respmsg></r>", out string refusal));
            Assert.Equal("密碼錯誤", refusal);
            Assert.Equal("999", MsgHelper.ParseXML("<r><respcode>", out string bad));
            Assert.Equal("非預期錯誤", bad);
        }

        [Fact]
        public void ReplaceMsgNumbersTheOrderAndRecoverMessagesAreTold()
        {
            var order = MsgHelper.ComposeNewOrderMsg("A", "1234567", "0", "0", "2330", "B", "g", "1", "500", "", "", "", "A123", "N", "", "Z");
            // ReplaceMsg writes the network number into tag 11 and its third argument into tag
            // 20000.
            var replaced = MsgHelper.ReplaceMsg(order, "AA0001", "127.0.0.1");
            var dic = MsgHelper.ParseMessageToDic(replaced);
            Assert.Equal("AA0001", dic[11]);
            Assert.Equal("127.0.0.1", dic[20000]);
            Assert.Equal("0", dic[59]);
            // After ReplaceMsg adds fields, tag 9 is recomputed to the new Big5 byte count minus
            // 19.
            Assert.Equal(Encoding.GetEncoding("big5").GetByteCount(replaced) - 19, int.Parse(dic[9]));
            // A field appended after the composed order, here 20011, survives the rewrite.
            Assert.Equal("CL", MsgHelper.ParseMessageToDic(MsgHelper.ReplaceMsg(order + "|20011=CL", "AA0001", "127.0.0.1"))[20011]);

            // CheckRecoverMsg is true for a request-to-recover message and false for a plain
            // recover message.
            Assert.True(MsgHelper.CheckRecoverMsg(MsgHelper.ParseMessageToDic(MsgHelper.ComposeRequestRecoverMsg("A", "1234567"))));
            Assert.False(MsgHelper.CheckRecoverMsg(MsgHelper.ParseMessageToDic(MsgHelper.ComposeRecoverMsg("1", "1"))));
        }

        [Fact]
        public void EncryptedMessagesOpenOnlyUnderTheirKey()
        {
            string plain = MsgHelper.ComposeRegisterMsg("A1234567");
            // The round trip is checked under both the default key and a random one, so the test
            // does not depend on the key's value.
            foreach (var key in new[] { MsgHelper.DefaultKey, Guid.NewGuid().ToString() })
            {
                var frame = MsgHelper.ComposeEncryptMessage(plain, MsgHelper.CreateEncryptor(key));
                var body = frame.Substring(19);
                // The first 19 characters are the header. Characters 14 to 18 hold the body length
                // as five digits, and the body follows.
                Assert.Equal(body.Length, int.Parse(frame.Substring(14, 5)));
                Assert.Equal(plain, MsgHelper.Decrypt(body, MsgHelper.CreateDecryptor(key)));
                Assert.NotEqual(plain, MsgHelper.Decrypt(body, MsgHelper.CreateDecryptor("another key")));
            }
        }
    }

    public class VerificationTests
    {
        /// <summary>
        /// Builds a stock order that SOrderVerification accepts, then overwrites the listed tags.
        /// Each case therefore differs from a valid order only in the fields it names.
        /// </summary>
        static Dictionary<uint, string> Stock(params (uint, string)[] changes)
        {
            var dic = MsgHelper.ParseMessageToDic(MsgHelper.ComposeNewOrderMsg("A", "1234567", "0", "0", "2330", "S", "g", "1", "500", "", "", "", "A123", "N", "", "Z"));
            foreach (var (tag, value) in changes) dic[tag] = value;
            return dic;
        }

        [Theory]
        [InlineData(50u, "AB", "分公司碼長度不為1")]
        [InlineData(55u, "", "股票代號格式錯誤: 數值為空值")]
        [InlineData(55u, "233", "股票代號長度錯誤: 超過6碼或小於4碼")]
        [InlineData(55u, "2330000", "股票代號長度錯誤: 超過6碼或小於4碼")]
        [InlineData(38u, "x", "委託數量錯誤: 非數值格式")]
        [InlineData(38u, "123456789", "委託數量錯誤: 長度大於8碼")]
        [InlineData(44u, "abc", "委託價格錯誤:非數值格式")]
        [InlineData(44u, "-1", "委託價格錯誤:數值為負數")]
        [InlineData(44u, "12345678", "委託價格錯誤: 長度大於7")]
        [InlineData(35u, "D", "未帶原網單或委託書號")]
        public void SOrderVerificationRefusesBadStockOrders(uint tag, string value, string reason)
        {
            // Each theory row breaks one field of the valid order. The row with 35=D shows that a
            // change message without the original order references (tags 41 and 37) is refused.
            Assert.False(MsgHelper.SOrderVerification(Stock((tag, value)), out string err));
            Assert.Equal(reason, err);
        }

        [Fact]
        public void SOrderVerificationAcceptsGoodOrdersAndChecksDayTradeAndChanges()
        {
            Assert.True(MsgHelper.SOrderVerification(Stock(), out string err));
            Assert.Equal("", err);
            // A change message passes with a six-character tag 41 and fails with seven characters.
            Assert.True(MsgHelper.SOrderVerification(Stock((35, "D"), (41, "AA0001"), (37, "X0001")), out _));
            Assert.False(MsgHelper.SOrderVerification(Stock((35, "D"), (41, "AA00001"), (37, "X0001")), out err));
            Assert.Equal("原網單錯誤: 長度大於6", err);
            // With tag 20003 set to Y, side B in tag 54 is refused.
            Assert.False(MsgHelper.SOrderVerification(Stock((20003, "Y"), (54, "B")), out err));
            Assert.Equal("買賣別錯誤: 開啟現賣沖，買賣別不可為買", err);
            // Tag 20021 set to U is refused while the base order still carries its price of 500.
            Assert.False(MsgHelper.SOrderVerification(Stock((20021, "U")), out err));
            Assert.Equal("價格註記錯誤: 非限價不用帶價格", err);
        }

        /// <summary>
        /// Builds a futures order that FOrderVerification accepts; each theory row overrides one
        /// tag.
        /// </summary>
        static Dictionary<uint, string> Futures(params (uint, string)[] changes)
        {
            var dic = new Dictionary<uint, string>
            {
                [56] = "F", [35] = "01", [40] = "1", [50] = "F01", [1] = "1234567", [54] = "B", [55] = "TXFA6",
                [38] = "1", [44] = "20000", [20004] = "+", [59] = "R", [77] = "0", [60] = "20260105", [20000] = "127.0.0.1", [21004] = "A123",
            };
            foreach (var (tag, value) in changes) dic[tag] = value;
            return dic;
        }

        [Theory]
        [InlineData(56u, "X", "市場別代碼錯誤")]
        [InlineData(35u, "09", "訊息種類輸入錯誤")]
        [InlineData(35u, "02", "未帶原網單或委託書號")]
        [InlineData(1u, "12345a7", "客戶帳號不是純數字")]
        [InlineData(20004u, "*", "委託價格正負號不是+或-")]
        [InlineData(77u, "5", "沖銷別內容錯誤")]
        [InlineData(55u, "TXF", "商品代號長度不足5碼")]
        [InlineData(38u, "0", "委託數量內容不能為0或是空白")]
        [InlineData(44u, "-5", "委託單價內容不能小於零")]
        [InlineData(21004u, "", "身分證不能為空白")]
        public void FOrderVerificationRefusesBadFuturesOrders(uint tag, string value, string reason)
        {
            // Checking the unchanged order first proves that the refusal comes from the single
            // altered field.
            Assert.True(MsgHelper.FOrderVerification(Futures(), out _));
            Assert.False(MsgHelper.FOrderVerification(Futures((tag, value)), out string err));
            Assert.Equal(reason, err);
        }

        /// <summary>
        /// Builds a foreign order that FFOrderVerification accepts; tags 20027–20030 hold the
        /// numerator and denominator parts of the two prices.
        /// </summary>
        static Dictionary<uint, string> Foreign(params (uint, string)[] changes)
        {
            var dic = new Dictionary<uint, string>
            {
                [35] = "01", [50] = "F01", [1] = "1234567", [20025] = "F", [40] = "LMT", [60] = "20260105", [20015] = "F",
                [20012] = "B", [20011] = "CL", [20021] = "202602", [38] = "1", [20046] = "1", [44] = "70.5", [20027] = "0", [20028] = "0",
                [99] = "0", [20029] = "0", [20030] = "0",
            };
            foreach (var (tag, value) in changes) dic[tag] = value;
            return dic;
        }

        [Theory]
        [InlineData(35u, "02", "委託書號長度不為6碼")]
        [InlineData(50u, "F1", "分公司碼長度不為3")]
        [InlineData(20011u, "CLCLCLCL", "商品代號超過7碼")]
        [InlineData(20021u, "2026", "商品年月不為6碼")]
        [InlineData(38u, "", "委託數量內容不能為0或是空白")]
        [InlineData(44u, "1.1234567", "委託價格式錯誤")]
        [InlineData(20027u, "123", "限價(分子)格式錯誤")]
        [InlineData(20030u, "1000", "停損價(分母)格式錯誤")]
        public void FFOrderVerificationRefusesBadForeignOrders(uint tag, string value, string reason)
        {
            Assert.True(MsgHelper.FFOrderVerification(Foreign(), out _));
            Assert.False(MsgHelper.FFOrderVerification(Foreign((tag, value)), out string err));
            Assert.Equal(reason, err);
        }
    }

    public class NumberTests
    {
        [Fact]
        public void NetNumbersAdvanceAndTakeTheNextBlockFromTheCheckpoint()
        {
            string prev = NetNoHelper2.GetNetNo();
            // Draws numbers until the last four characters reach the top of their block. Each
            // number must be the previous one plus 1 in base 62, with the two-character prefix
            // unchanged. A block spans the last two characters, 62×62 = 3844 values, which bounds
            // the loop.
            for (int i = 0; i <= 3844 && prev.Substring(2) != NetNoHelper2.MaxCurrentBlock(prev.Substring(2)); i++)
            {
                string next = NetNoHelper2.GetNetNo();
                Assert.Equal(prev.Substring(0, 2) + NetNoHelper2.Add(prev.Substring(2), 1), next);
                prev = next;
            }
            Assert.Equal(NetNoHelper2.MaxCurrentBlock(prev.Substring(2)), prev.Substring(2));
            // The next block is read from the file: without it no number is handed out.
            File.Move("NetNo.xml", "NetNo.away");
            // The finally block puts the file back even when the assertion fails, so later calls
            // still find it.
            try
            {
                Assert.Throws<InvalidOperationException>(() => NetNoHelper2.GetNetNo());
            }
            finally
            {
                File.Move("NetNo.away", "NetNo.xml");
            }
            string first = NetNoHelper2.GetNetNo();
            // With the file back, the first number comes from the next block. The file is
            // rewritten to hold the block after that, so the checkpoint stays one block ahead of
            // the numbers handed out.
            Assert.Equal(prev.Substring(0, 2) + NetNoHelper2.NextBlock(prev.Substring(2)), first);
            var doc = new XmlDocument();
            doc.Load("NetNo.xml");
            Assert.Equal(first.Substring(0, 2) + NetNoHelper2.NextBlock(first.Substring(2)), doc.SelectSingleNode("//SNetNo").InnerText);
        }

        [Fact]
        public void BaseSixtyTwoRoundTripsAndBlockEdges()
        {
            // "1A" is 1×62 + 10 = 72, so digits run 0–9, then A–Z, then a–z. NetNoHelper2 pads to
            // four characters, and "zzzz" is 62⁴ − 1 = 14776335.
            Assert.Equal(72, SixTwoHelper.ToDec("1A"));
            Assert.Equal("1A", SixTwoHelper.ToSixTwo(72));
            Assert.Equal("001A", NetNoHelper2.ToSixTwo(72));
            Assert.Equal(14776335, NetNoHelper2.ToDec("zzzz"));
            foreach (var n in new[] { 0, 61, 62, 3843, 3844, 14776335 })
                Assert.Equal(n, SixTwoHelper.ToDec(SixTwoHelper.ToSixTwo(n)));
            // Adding 1 to "zzzz" wraps to "0001", skipping "0000". NextBlock raises the first two
            // characters and restarts at "01". MaxCurrentBlock keeps the first two characters and
            // fills the rest with "zz".
            Assert.Equal("0001", SixTwoHelper.Add("zzzz", 1));
            Assert.Equal("0001", NetNoHelper2.Add("zzzz", 1));
            Assert.Equal("0201", SixTwoHelper.NextBlock("01AB"));
            Assert.Equal("0201", NetNoHelper2.NextBlock("01AB"));
            Assert.Equal("01zz", SixTwoHelper.MaxCurrentBlock("01AB"));
            Assert.Equal("01zz", NetNoHelper2.MaxCurrentBlock("01AB"));
        }

        [Fact]
        public void TransactionTimesConvertBothWays()
        {
            // ToTransactionTime subtracts 1911 from the year, pads it to four digits and drops the
            // milliseconds; the reverse adds 1911 back and appends 000. Input that is too short,
            // or whose year is not numeric, comes back unchanged.
            Assert.Equal("01130115-093000", CTHelper.ToTransactionTime("20240115-093000123"));
            Assert.Equal("20240115-093000000", CTHelper.ToCT_TransactionTime("01130115-093000"));
            Assert.Equal("2024", CTHelper.ToTransactionTime("2024"));
            Assert.Equal("abcd0115-093000", CTHelper.ToCT_TransactionTime("abcd0115-093000"));
        }
    }
}
