/*
 * Turns pipe-delimited tag=value text into dictionaries keyed by numeric tag, checks order fields
 * in those dictionaries, and builds outgoing messages. Incoming text goes through
 * ParseMessageToDic or ParsePushMessageToDic, and GetAttribute, CheckRecoverMsg and the three
 * verification methods then read the result. Each composer builds a tail that starts with "|35=".
 * It then fills the "9=" header field with the Big5 byte length of that tail, padded to five
 * digits. ReplaceMsg edits a composed tail and recomputes that header. The encryption region
 * derives a matching transform pair from one key string and wraps UTF-16 text in Base64;
 * ComposeEncryptMessage puts that cipher text after a header.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using Dornerel.SDK.Logging;
using System.Xml;

namespace Dornerel.API.Library.Helper
{
    public static class MsgHelper
    {
        /// <summary>
        /// Separates fields in incoming and outgoing messages; push messages use '^' instead, so
        /// passing push text to ParseMessageToDic would leave it as a single field.
        /// </summary>
        static char fieldSplitChar = '|';
        /// <summary>
        /// Separates tag from value; because the split is limited to two pieces, further '=' stay
        /// in the value, so "20102=a=b" yields tag 20102 with value "a=b".
        /// </summary>
        static char dataSplitChar = '=';
        /// <summary>
        /// Public and writable, so an assignment anywhere changes the value every later reader
        /// sees; nothing in this class reads it.
        /// </summary>
        public static string DefaultKey = "00000000-AAAA-BBBB-CCCC-0000FFFF0000";

        /// <summary>
        /// 解析收到的委託主機電文
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public static Dictionary<uint, string> ParseMessageToDic(string message)
        {
            // A null message throws inside the try, is logged, and comes back as an empty
            // dictionary; on other failures the tags parsed so far are kept.
            Dictionary<uint, string> dicMsg = new Dictionary<uint, string>();

            // Declared outside the try so the catch can log the last tag handled; TryParse sets it
            // to 0 when a tag is not numeric.
            uint thisTag = 0;
            try
            {
                string[] fields = message.Split(fieldSplitChar);
                foreach (string field in fields)
                {
                    string[] datas = field.Split(new[] { dataSplitChar }, 2);
                    // Skips pieces without '=', including the empty piece a leading '|' produces:
                    // "|35=0" splits into "" and "35=0".
                    if (datas.Length != 2) continue;

                    // Tags that are negative, non-numeric or above uint.MaxValue are dropped
                    // without any log entry.
                    if (!UInt32.TryParse(datas[0], out thisTag)) continue;

                    // TryAdd keeps the first value of a repeated tag, so "35=A|35=B" gives 35 ->
                    // "A".
                    dicMsg.TryAdd(thisTag, datas[1]);
                }
            }
            catch (Exception ee)
            {
                DornerelLogger.Logger.Error(string.Format("電文解析錯誤: Tag = {0}", thisTag), ee);
            }

            return dicMsg;
        }


        /// <summary>
        /// 解析報價推播訊息字串並轉換為Dictionary
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public static Dictionary<uint, string> ParsePushMessageToDic(string message)
        {
            // Same tag=value rules as ParseMessageToDic, but fields split on '^' and there is no
            // try, so a null message throws to the caller.
            Dictionary<uint, string> dicMsg = new Dictionary<uint, string>();

            string[] fields = message.Split('^');
            foreach (string field in fields)
            {
                string[] datas = field.Split(new[] { dataSplitChar }, 2);
                if (datas.Length != 2) continue;

                uint thisTag;
                if (!UInt32.TryParse(datas[0], out thisTag)) continue;

                // Add throws ArgumentException on a repeated tag, so "1=a^1=b" fails the whole
                // parse instead of keeping the first value.
                dicMsg.Add(thisTag, datas[1]);
            }

            return dicMsg;
        }

        /// <summary>
        /// Returns "" for a missing tag, so a caller cannot tell an absent tag from one sent empty,
        /// such as "44=".
        /// </summary>
        public static string GetAttribute(Dictionary<uint, string> dicMsg, uint key)
        {
            if (dicMsg.ContainsKey(key))
            {
                return dicMsg[key];
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// 解析API查詢回覆訊息之XML字串
        /// </summary>
        /// <param name="strXML"></param>
        /// <returns></returns>
        public static string ParseXML(string strXML, out string strRtnContent)
        {
            // Returns the respcode text. On success the out value joins the text of every <l>
            // element with newlines; otherwise it carries the respmsg text.
            string strRespCode = "";
            strRtnContent = "";

            try
            {
                XmlDocument xDoc = new XmlDocument();
                // With the resolver cleared, LoadXml does not fetch external DTDs or entities that
                // the incoming text references.
                xDoc.XmlResolver = null;
                xDoc.LoadXml(strXML);

                //回應代碼
                strRespCode = xDoc.SelectSingleNode("//respcode").InnerText;

                // Only the exact string "000" counts as success. A document without respcode makes
                // SelectSingleNode return null, the InnerText call throws, and the catch reports
                // "999".
                if (strRespCode == "000")
                {
                    XmlNodeList nodes = xDoc.SelectNodes("//l");
                    foreach (XmlNode node in nodes)
                    {
                        // Each <l> anywhere in the tree adds one line; nodes "a" and "b" give
                        // "a\nb\n", which the TrimEnd below reduces to "a\nb".
                        strRtnContent += node.InnerText + "\n";
                    }
                    // TrimEnd removes every trailing newline, including newlines that belong to
                    // the last node's own text.
                    strRtnContent = strRtnContent.TrimEnd('\n');
                }
                else
                {
                    //回應訊息
                    strRtnContent = xDoc.SelectSingleNode("//respmsg").InnerText;
                }

                return strRespCode;
            }
            catch (Exception ex)
            {
                // Any failure collapses to code "999" with a fixed message, from malformed XML to
                // a missing respmsg in the error branch; any respcode already read is overwritten.
                strRespCode = "999";
                strRtnContent = "非預期錯誤";
                DornerelLogger.Logger.Error("ParseXML Error", ex);
            }

            return strRespCode;
        }


        /// <summary>
        /// 組CERTIFY回覆訊息電文
        /// </summary>
        /// <returns></returns>
        public static string ComposeHBMsg()
        {
            // The length field is fixed here: the tail "|35=0" is five Big5 bytes, which matches
            // the "00005" the other composers would compute.
            return "8=Dornerels|9=00005|35=0";
        }

        /// <summary>
        ///  組《報價遞送》電文
        /// </summary>
        /// <param name="Msg">遞送訊息(自己輸入)</param>
        /// <param name="SubCode">遞送代碼( 請於連線時輸入 )</param>
        /// <param name="MsgType">"4004"緊急急件" 或 "4005"一般訊息</param>
        /// <returns></returns>
        public static string ComposePusgMsg(string Msg, string SubCode, string MsgType)
        {
            // The {0} placeholder is filled only after the tail is built, because the length
            // counts the bytes of the finished tail.
            string fmt = "8=Dornerels|9={0}";
            // Tag 20101 is always "N" here. Msg is appended as is, so a '|' inside it would become
            // an extra field when the text is parsed.
            string strTail = "|35=" + MsgType + "|52=" + DateTime.Now.ToString("yyyyMMdd-HH:mm:ss.fff") + "|20100=" + SubCode + "|20101=" + "N" + "|20102=" + Msg;

            // The length counts Big5 bytes, not characters: a tail of 40 ASCII characters plus two
            // Chinese characters is 44 bytes and gives "00044". PadLeft only pads, so a tail over
            // 99999 bytes gives a six-digit length.
            fmt = string.Format(fmt, Encoding.GetEncoding("Big5").GetBytes(strTail).Length.ToString().PadLeft(5, '0'));
            return fmt + strTail;
        }
        /// <summary>
        /// 組《LOGIN請求》電文
        /// </summary>
        /// <param name="IDNO">身分證號</param>
        /// <param name="md5_PWS">MD5加密密碼(使用本元件獲得的密文)</param>
        /// <param name="isVerifyMode">是否為flash模式</param>
        /// <returns></returns>
        public static string ComposeLoginMsg(string IDNO, string md5_PWS, bool isVerifyMode, string Version)
        {
            // Builds a 35=A message. isVerifyMode becomes "Y" or "N" in tag 555, and Version goes
            // last in tag 58.
            string fmt = "8=Dornerels|9={0}";
            string strFlash = isVerifyMode ? "Y" : "N";
            string strTail = "|35=A|52=" + DateTime.Now.ToString("yyyyMMdd-HH:mm:ss.fff") + "|553=" + IDNO + "|554="
                            + md5_PWS + "|555=" + strFlash + "|58=" + Version;

            fmt = string.Format(fmt, Encoding.GetEncoding("Big5").GetBytes(strTail).Length.ToString().PadLeft(5, '0'));

            return fmt + strTail;
        }


        /// <summary>
        /// Same layout as the other composers with a caller-chosen type. Unlike them, it also
        /// writes the full composed message, content included, to the info log before returning.
        /// </summary>
        public static string ComposeServerRspMsg(string MsgType, string Content, string Code, string GUID)
        {
            string fmt = "8=Dornerels|9={0}";
            string strTail = "|35=" + MsgType + "|52=" + DateTime.Now.ToString("yyyyMMdd-HH:mm:ss.fff") + "|20101=" + Code + "|20102=" + Content + "|20103=" + GUID;

            //organize the length
            fmt = string.Format(fmt, Encoding.GetEncoding("Big5").GetBytes(strTail).Length.ToString().PadLeft(5, '0'));

            DornerelLogger.Logger.Info(string.Format("Session Guid:{0} 回應電文:{1}", GUID, fmt + strTail));

            return fmt + strTail;
        }

        /// <summary>
        /// 下單電文簡易風控
        /// </summary>
        /// <param name="dicMsg"></param>
        /// <param name="ErrMsg"></param>
        /// <returns></returns>
        public static bool SOrderVerification(Dictionary<uint, string> dicMsg, out string ErrMsg)
        {
            // Checks run in a fixed order, and the first failure sets ErrMsg and returns false, so
            // each call reports one problem. Tags 35, 50, 1, 55, 54, 38 and 44 are read with the
            // indexer and throw KeyNotFoundException when absent; the other tags use TryGetValue.
            DornerelLogger.Logger.Debug("[簡易風控] 開始");

            bool result = true;
            ErrMsg = "";
            string msgType = dicMsg[35].Trim();
            string orgNo = "";
            // When tag 41 is missing, TryGetValue writes null over the "" initializer; the
            // IsNullOrEmpty check below handles that, and the same holds for tags 37, 20003 and
            // 20021.
            dicMsg.TryGetValue(41, out orgNo);
            string entrustNo = "";
            dicMsg.TryGetValue(37, out entrustNo);
            string branchNO = dicMsg[50].Trim();//分公司代號
            string account = dicMsg[1];
            string symbol = dicMsg[55].Trim();
            string bs = dicMsg[54].Trim();
            string daytrade = "";
            dicMsg.TryGetValue(20003, out daytrade);
            string qty = dicMsg[38].Trim();
            string price = dicMsg[44].Trim();

            string StopPx = "";
            dicMsg.TryGetValue(20021, out StopPx);

            // Every type except "I", which ComposeNewOrderMsg writes, must name the original
            // order: tag 41 with at most 6 characters and tag 37 with at most 5.
            if (msgType != "I")
            {
                if (string.IsNullOrEmpty(orgNo) || string.IsNullOrEmpty(entrustNo))
                {
                    ErrMsg = "未帶原網單或委託書號";
                    return false;
                }
                if (orgNo.Length > 6)
                {
                    ErrMsg = "原網單錯誤: 長度大於6";
                    return false;
                }
                if (entrustNo.Length > 5)
                {
                    ErrMsg = "委託書號錯誤: 長度大於5";
                    return false;
                }
            }

            // The branch code must be exactly one character after trimming.
            if (branchNO.Length != 1)
            {
                ErrMsg = "分公司碼長度不為1";
                return false;
            }

            if (symbol == "")
            {
                ErrMsg = "股票代號格式錯誤: 數值為空值";
                return false;
            }
            // The symbol must have 4 to 6 characters, so "1234" passes while "12" and "1234567"
            // fail.
            if (symbol.Length > 6 || symbol.Length < 4)
            {
                ErrMsg = "股票代號長度錯誤: 超過6碼或小於4碼";
                return false;
            }
            // With tag 20003 set to "Y", side "B" is rejected; any other side passes this check.
            if (daytrade == "Y" && bs == "B")
            {
                ErrMsg = "買賣別錯誤: 開啟現賣沖，買賣別不可為買";
                return false;
            }
            decimal _price = 0;
            // The length is checked before parsing, so at most 8 digits reach TryParse; 99999999
            // fits in a uint, and a value such as "-1" fails TryParse.
            if (qty.Length > 8)
            {
                ErrMsg = "委託數量錯誤: 長度大於8碼";
                return false;
            }

            uint _qty = 0;
            if (!UInt32.TryParse(qty, out _qty))
            {
                ErrMsg = "委託數量錯誤: 非數值格式";
                return false;
            }

            // When tag 20021 is present with any value, the price must be exactly the string "0";
            // "0.0" is rejected here.
            if (!string.IsNullOrEmpty(StopPx) && price != "0")
            {
                ErrMsg = "價格註記錯誤: 非限價不用帶價格";
                return false;

            }
            // The price may have 7 characters, counting the decimal point, so "1234.50" passes and
            // "12345.67" fails. Zero passes, and negative values fail below.
            if (price.Length > 7)
            {
                ErrMsg = "委託價格錯誤: 長度大於7";
                return false;
            }
            if (!decimal.TryParse(price, out _price))
            {
                ErrMsg = "委託價格錯誤:非數值格式";
                return false;
            }
            if (_price < 0)
            {
                ErrMsg = "委託價格錯誤:數值為負數";
                return false;
            }
            return result;
        }
        /// <summary>
        /// 海期下單電文簡易風控
        /// </summary>
        /// <param name="dicMsg"></param>
        /// <param name="ErrMsg"></param>
        /// <returns></returns>
        public static bool FOrderVerification(Dictionary<uint, string> dicMsg, out string ErrMsg)
        {
            // Validates an order dictionary against fixed field rules and returns at the first
            // failure, with its message in ErrMsg. Fifteen tags are read by indexer before any
            // rule runs, so a missing one throws KeyNotFoundException; only tags 41 and 37 are
            // optional.
            bool result = true;
            ErrMsg = "";

            string MarketID = dicMsg[56].Trim();//市場別
            string msgType = dicMsg[35].Trim();//訊息種類
            string OrgNo = "";
            dicMsg.TryGetValue(41, out OrgNo);
            string entrustNo = "";
            dicMsg.TryGetValue(37, out entrustNo);
            string priceMark = dicMsg[40].Trim();
            string branchNo = dicMsg[50].Trim();
            string account = dicMsg[1].Trim();
            string bs = dicMsg[54].Trim();
            string SubscrSymbol = dicMsg[55].Trim();
            string OrdQty = dicMsg[38].Trim();//委託數量
            string Price = dicMsg[44].Trim();//委託單價
            string AD_Code = dicMsg[20004].Trim();
            string OrdCondition = dicMsg[59].Trim();
            string OffsetCode = dicMsg[77].Trim();
            string TradeDate = dicMsg[60].Trim();//交易日
            string client_IP = dicMsg[20000].Trim();
            string userID = dicMsg[21004].Trim();

            // The market must be "F" or "O"; the length check and the switch both reject anything
            // else, each with its own message.
            if (MarketID.Length != 1)
            {
                ErrMsg = "市場別長度不為1";
                return false;
            }
            switch (MarketID)
            {
                case "F":
                case "O":
                    break;
                default:
                    ErrMsg = "市場別代碼錯誤";
                    return false;
            }

            #region 訊息種類
            // Accepted types are "01", "02", "03" and "06"; every type except "01" must also carry
            // the original references checked below.
            if (msgType.Length != 2)
            {
                ErrMsg = "訊息種類長度不為2";
                return false;
            }
            switch (msgType)
            {
                case "01":
                case "02":
                case "03":
                case "06":
                    break;
                default:
                    ErrMsg = "訊息種類輸入錯誤";
                    return false;
            }
            #endregion
            if (msgType != "01")
            {
                if (string.IsNullOrEmpty(OrgNo) || string.IsNullOrEmpty(entrustNo))
                {
                    ErrMsg = "未帶原網單或委託書號";
                    return false;
                }
                // The original number may have up to 11 characters here, against 6 in
                // SOrderVerification.
                if (OrgNo.Length > 11)
                {
                    ErrMsg = "原網單錯誤: 長度大於11";
                    return false;
                }
                if (entrustNo.Length > 5)
                {
                    ErrMsg = "委託書號錯誤: 長度大於5";
                    return false;
                }
            }
            if (branchNo.Length != 3)
            {
                ErrMsg = "分公司碼長度不為3";
                return false;
            }
            // The account must be exactly 7 characters that int.TryParse accepts, so "0012345"
            // passes and "12A4567" fails.
            if (account.Length != 7)
            {
                ErrMsg = "客戶帳號不為7碼";
                return false;
            }
            int iCustomNumber = 0;
            if (!int.TryParse(account, out iCustomNumber))
            {
                ErrMsg = "客戶帳號不是純數字";
                return false;
            }
            if (priceMark.Length != 1)
            {
                ErrMsg = "委託方式長度不為1碼";
                return false;
            }
            if (AD_Code.Length != 1)
            {
                ErrMsg = "委託價格正負號長度不為1碼";
                return false;
            }
            // The price sign travels separately in tag 20004 as "+" or "-", while the price itself
            // must not be negative below.
            if (AD_Code != "+" && AD_Code != "-")
            {
                ErrMsg = "委託價格正負號不是+或-";
                return false;
            }
            if (OrdCondition.Length != 1)
            {
                ErrMsg = "委託條件長度不為1碼";
                return false;
            }
            #region 沖銷別
            // The offset code may be empty, "0", "1" or "2"; an empty value passes both the length
            // check and the switch.
            if (OffsetCode.Length > 1)
            {
                ErrMsg = "沖銷別長度大於1碼";
                return false;
            }
            //檢查沖銷別
            switch (OffsetCode)
            {
                case "0": //新倉 (辨識碼:0)
                case "1": //沖銷 (辨識碼:1)
                case "2": //自動 (辨識碼:2)
                case "": //未輸入
                    break;
                default: // 沖銷別內容錯誤
                    ErrMsg = "沖銷別內容錯誤";
                    return false;
            }
            #endregion
            // Only the length of the trade date is checked, not whether it is a real date.
            if (TradeDate.Length != 8)
            {
                ErrMsg = "交易日期長度不為8碼";
                return false;
            }
            // The symbol length must be between 5 and 20 characters.
            if (SubscrSymbol.Length > 20)
            {
                ErrMsg = "商品代號長度超過20碼";
                return false;
            }
            if (SubscrSymbol.Length < 5)
            {
                ErrMsg = "商品代號長度不足5碼";
                return false;
            }
            if (SubscrSymbol == "" || SubscrSymbol == "0")
            {
                ErrMsg = "商品代號內容不能為0或是空白";
                return false;
            }
            if (bs.Length != 1)
            {
                ErrMsg = "買賣別長度不為1碼";
                return false;
            }
            int iQty = 0;
            // The quantity may have at most 4 characters, must not be blank or the exact string
            // "0", and must parse as an int, so "9999" is the largest accepted value.
            if (OrdQty.Length > 4)
            {
                ErrMsg = "委託數量長度超過4碼";
                return false;
            }
            if (OrdQty == "" || OrdQty == "0")
            {
                ErrMsg = "委託數量內容不能為0或是空白";
                return false;
            }
            if (!int.TryParse(OrdQty, out iQty))
            {
                ErrMsg = "委託數量不是純數字";
                return false;
            }
            decimal dPrice = 0;
            // The price may have at most 9 characters, must not be blank, must parse as a decimal
            // and must not be negative, so "123456.78" passes and "-1" fails.
            if (Price.Length > 9)
            {
                ErrMsg = "委託單價長度超過9碼";
                return false;
            }
            if (Price.Trim() == "")
            {
                ErrMsg = "委託單價內容不能為空白";
                return false;
            }
            else
            {
                if (decimal.TryParse(Price, out dPrice))
                {
                    if (dPrice < 0)
                    {
                        ErrMsg = "委託單價內容不能小於零";
                        return false;
                    }
                }
                else
                {
                    ErrMsg = "委託單價非數值格式";
                    return false;
                }
            }
            // The client IP in tag 20000 may be empty but no longer than 25 characters; the user
            // id in tag 21004 must not be empty.
            if (client_IP.Length > 25)
            {
                ErrMsg = "客戶端IP長度超過25碼";
                return false;
            }
            if (userID == "")
            {
                ErrMsg = "身分證不能為空白";
                return false;
            }
            return result;
        }
        /// <summary>
        /// 海期海選下單電文簡易風控
        /// </summary>
        /// <param name="dicMsg"></param>
        /// <param name="ErrMsg"></param>
        /// <returns></returns>
        public static bool FFOrderVerification(Dictionary<uint, string> dicMsg, out string ErrMsg)
        {
            // Validates a second order layout and stops at the first failing rule. Type "01" reads
            // the quantity from tag 38, and every other type reads it from tag 20046. Every field
            // except tag 37 is read by indexer and throws when missing.
            bool result = true;
            ErrMsg = "";
            string msgType = dicMsg[35].Trim();//訊息種類
            string entrustNo = "";
            dicMsg.TryGetValue(37, out entrustNo);
            string branchNo = dicMsg[50].Trim();
            string account = dicMsg[1].Trim();
            string symbol = dicMsg[20025].Trim();
            string priceMark = dicMsg[40].Trim();
            string txnTime = dicMsg[60].Trim();
            string symbol_Month = dicMsg[20015].Trim();
            string symbol_Date = dicMsg[20012].Trim();
            string symbol_Code = dicMsg[20011].Trim();
            string symbol_Date2 = dicMsg[20021].Trim();
            string OrdQty = "";
            if (msgType == "01")
            {
                OrdQty = dicMsg[38].Trim();
            }
            else
            {
                OrdQty = dicMsg[20046].Trim();
            }
            string OrdPrice = dicMsg[44].Trim();
            string OrdPrice1 = dicMsg[20027].Trim();
            string OrdPrice2 = dicMsg[20028].Trim();
            string StopPrice = dicMsg[99].Trim();
            string StopPrice1 = dicMsg[20029].Trim();
            string StopPrice2 = dicMsg[20030].Trim();

            // For types other than "01", tag 37 must be present and exactly 6 characters; a
            // missing tag leaves entrustNo null, which the null test catches.
            if (msgType != "01" && (entrustNo == null || entrustNo.Length != 6))
            {
                ErrMsg = "委託書號長度不為6碼";
                return false;
            }
            if (branchNo.Length != 3)
            {
                ErrMsg = "分公司碼長度不為3";
                return false;
            }
            if (account.Length != 7)
            {
                ErrMsg = "客戶帳號不為7碼";
                return false;
            }
            int iCustomNumber = 0;
            if (!int.TryParse(account, out iCustomNumber))
            {
                ErrMsg = "客戶帳號不是純數字";
                return false;
            }
            // Tag 20025 must be one character, tag 40 three, and tags 20012 and 20015 one each;
            // each check reports its own fixed message.
            if (symbol.Length != 1)
            {
                ErrMsg = "市場別長度不為1碼";
                return false;
            }
            if (priceMark.Length != 3)
            {
                ErrMsg = "市場別長度不為3碼";
                return false;
            }
            if (symbol_Date.Length != 1)
            {
                ErrMsg = "買賣別長度不為1碼";
                return false;
            }
            if (symbol_Month.Length != 1)
            {
                ErrMsg = "商品類別長度不為1";
                return false;
            }
            // Tag 20011 must be non-blank and at most 7 characters, and tag 20021 exactly 6.
            if (symbol_Code.Length > 7)
            {
                ErrMsg = "商品代號超過7碼";
                return false;
            }
            if (symbol_Code.Trim() == "")
            {
                ErrMsg = "商品代號不能為空白";
                return false;
            }
            if (symbol_Date2.Length != 6)
            {
                ErrMsg = "商品年月不為6碼";
                return false;
            }
            if (txnTime.Length != 8)
            {
                ErrMsg = "交易日期長度不為8碼";
                return false;
            }
            int iQty = 0;
            // Same quantity rules as FOrderVerification: at most 4 characters, not blank or "0",
            // and parseable as an int.
            if (OrdQty.Length > 4)
            {
                ErrMsg = "委託數量長度超過4碼";
                return false;
            }
            if (OrdQty.Trim() == "" || OrdQty == "0")
            {
                ErrMsg = "委託數量內容不能為0或是空白";
                return false;
            }
            if (!int.TryParse(OrdQty, out iQty))
            {
                ErrMsg = "委託數量不是純數字";
                return false;
            }
            decimal dPrice = 0;
            // Each price is checked twice, by decimal.TryParse first and then by a pattern. The
            // main price needs 1 to 6 digits and, optionally, a point with 1 to 6 decimals, so
            // "123456.5" passes while ".5" and "1234567" parse but fail the pattern.
            if (!decimal.TryParse(OrdPrice, out dPrice))
            {
                ErrMsg = "委託價不是純數字";
                return false;
            }
            string dPattern = @"^\d{1,6}(\.\d{1,6})?$";
            if (!Regex.IsMatch(OrdPrice, dPattern))
            {
                ErrMsg = "委託價格式錯誤";
                return false;
            }
            if (!decimal.TryParse(OrdPrice1, out dPrice))
            {
                ErrMsg = "限價(分子)不是純數字";
                return false;
            }
            // The numerator allows 1 to 2 digits with up to 2 decimals, so "12.25" passes and
            // "123" fails.
            if (!Regex.IsMatch(OrdPrice1, @"^\d{1,2}(\.\d{1,2})?$"))
            {
                ErrMsg = "限價(分子)格式錯誤";
                return false;
            }
            if (!decimal.TryParse(OrdPrice2, out dPrice))
            {
                ErrMsg = "限價(分母)不是純數字";
                return false;
            }
            // The denominator must parse and have at most 3 characters, so "128" passes; no
            // pattern is applied.
            if (OrdPrice2.Length > 3)
            {
                ErrMsg = "限價(分母)格式錯誤";
                return false;
            }
            // Tags 99, 20029 and 20030 follow the same rules as the limit price and its numerator
            // and denominator; each is required, and an empty value fails the parse.
            if (!decimal.TryParse(StopPrice, out dPrice))
            {
                ErrMsg = "停損價不是純數字";
                return false;
            }
            dPattern = @"^\d{1,6}(\.\d{1,6})?$";
            if (!Regex.IsMatch(StopPrice, dPattern))
            {
                ErrMsg = "停損價格式錯誤";
                return false;
            }
            if (!decimal.TryParse(StopPrice1, out dPrice))
            {
                ErrMsg = "停損價(分子)不是純數字";
                return false;
            }
            if (!Regex.IsMatch(StopPrice1, @"^\d{1,2}(\.\d{1,2})?$"))
            {
                ErrMsg = "停損價(分子)格式錯誤";
                return false;
            }
            if (!decimal.TryParse(StopPrice2, out dPrice))
            {
                ErrMsg = "停損價(分母)不是純數字";
                return false;
            }
            if (StopPrice2.Length > 3)
            {
                ErrMsg = "停損價(分母)格式錯誤";
                return false;
            }
            return result;
        }


        /// <summary>
        /// 組下單電文
        /// </summary>
        /// <param name="BHNO"></param>
        /// <param name="account"></param>
        /// <param name="ECode"></param>
        /// <param name="OType"></param>
        /// <param name="symbol"></param>
        /// <param name="BS"></param>
        /// <param name="GUID"></param>
        /// <param name="OrdQty"></param>
        /// <param name="OrdPrice"></param>
        /// <param name="PlainText"></param>
        /// <param name="Signature"></param>
        /// <param name="CerNO"></param>
        /// <param name="IDNO"></param>
        /// <param name="DayTrade"></param>
        /// <param name="PCND"></param>
        /// <param name="Origin"></param>
        /// <returns></returns>
        public static string ComposeNewOrderMsg(string BHNO, string account, string ECode, string OType, string symbol, string BS,
            string GUID, string OrdQty, string OrdPrice, string PlainText, string Signature, string CerNO, string IDNO,
            string DayTrade, string PCND, string Origin)
        {
            string fmt = "8=Dornerels|9={0}";

            string strTail = "|35=I" + "|52=" + DateTime.Now.ToString("yyyyMMdd-HH:mm:ss.fff")
                                     + "|60=" + DateTime.Now.ToString("yyyyMMdd")
                                     + "|11="
                                     + "|50=" + BHNO
                                     + "|1=" + account
                                     + "|56=T"     //目前只開放T股票現股(T存股部位請見次項說明)
                                     + "|57=" + ECode
                                     + "|10001=" + OType
                                     + "|55=" + symbol
                                     + "|54=" + BS
                                     + "|40=2|38=" + OrdQty
                                     + "|44=" + OrdPrice
                                     + "|10000=" + Origin
                                     + "|20000="
                                     + "|20001="
                                     + "|20103=" + GUID
                                     + "|21000=Y"
                                     + "|21001=" + PlainText    //原始交易訊息
                                     + "|21002=" + Signature    //數位簽章
                                     + "|21003=" + CerNO        //憑證序號
                                     + "|21004=" + IDNO         //交易人統編 00000000表示登入ID
                                     + "|20003=" + DayTrade      //現股當沖旗標
                                     + "|20021=" + PCND
                                    ;
            fmt = string.Format(fmt, Encoding.GetEncoding("Big5").GetBytes(strTail).Length.ToString().PadLeft(5, '0'));
            return fmt + strTail;
        }


        /// <summary>
        /// 刪改量下單電文
        /// </summary>
        /// <param name="BHNO"></param>
        /// <param name="account"></param>
        /// <param name="ECode"></param>
        /// <param name="OType"></param>
        /// <param name="symbol"></param>
        /// <param name="BS"></param>
        /// <param name="GUID"></param>
        /// <param name="OrdQty"></param>
        /// <param name="OrdPrice"></param>
        /// <param name="PlainText"></param>
        /// <param name="Signature"></param>
        /// <param name="CerNO"></param>
        /// <param name="IDNO"></param>
        /// <param name="DayTrade"></param>
        /// <param name="PCND"></param>
        /// <param name="Origin"></param>
        /// <returns></returns>
        public static string ComposeOrederMsg(string OrderAction, string SEQNO, string DSEQ, string BHNO, string account, string ECode, string OType, string symbol,
            string BS, string GUID, string OrdQty, string OrdPrice, string PlainText, string Signature, string CerNO, string IDNO,
            string DayTrade, string PCND, string Origin)
        {
            // Same layout as ComposeNewOrderMsg, but the type comes from OrderAction, and tags 41
            // and 37 carry the original references that SOrderVerification requires for every type
            // other than "I".
            string fmt = "8=Dornerels|9={0}";

            string strTail = "|35=" + OrderAction + "|52=" + DateTime.Now.ToString("yyyyMMdd-HH:mm:ss.fff")
                                     + "|60=" + DateTime.Now.ToString("yyyyMMdd")
                                     + "|11="
                                     + "|41=" + SEQNO
                                     + "|37=" + DSEQ
                                     + "|50=" + BHNO
                                     + "|1=" + account
                                     + "|56=T"     //目前只開放T股票現股(T存股部位請見次項說明)
                                     + "|57=" + ECode
                                     + "|10001=" + OType
                                     + "|55=" + symbol
                                     + "|54=" + BS
                                     + "|40=2|38=" + OrdQty
                                     + "|44=" + OrdPrice
                                     + "|10000=" + Origin
                                     + "|20000="
                                     + "|20001="
                                     + "|20103=" + GUID
                                     + "|21000=Y"
                                     + "|21001=" + PlainText    //原始交易訊息
                                     + "|21002=" + Signature    //數位簽章
                                     + "|21003=" + CerNO        //憑證序號
                                     + "|21004=" + IDNO         //交易人統編 00000000表示登入ID
                                     + "|20003=" + DayTrade      //現股當沖旗標
                                     + "|20021=" + PCND
                                    ;
            fmt = string.Format(fmt, Encoding.GetEncoding("Big5").GetBytes(strTail).Length.ToString().PadLeft(5, '0'));
            return fmt + strTail;
        }

        public static string ComposeSEQNOMsg(string NetNo, string GUID, string ErrorMsg)
        {
            string fmt = "8=Dornerels|9={0}";
            string strTail = "|35=8|52=" + DateTime.Now.ToString("yyyyMMdd-HH:mm:ss.fff") +
                             "|150=I|20102=" + ErrorMsg + "|20103=" + GUID + "|11=" + NetNo;

            fmt = string.Format(fmt, Encoding.GetEncoding("Big5").GetBytes(strTail).Length.ToString().PadLeft(5, '0'));
            return fmt + strTail;
        }

        /// <summary>
        /// Rewrites a composed message: everything before the first "|35=", the old header, is
        /// dropped, and a new header is computed for the edited tail. A message without "|35="
        /// makes IndexOf return -1, and Substring then throws.
        /// </summary>
        public static string ReplaceMsg(string orginMsg, string NetNo, string ClientIP)
        {
            NetNo = "11=" + NetNo;

            ClientIP = "20000=" + ClientIP;
            string fmt = "8=Dornerels|9={0}";
            string strTail = orginMsg.Substring(orginMsg.IndexOf("|35="));

            // Replace acts on every "|11=" and "|20000=" and puts the value right after the tag,
            // so with NetNo "A1" the empty marker "|11=|50=" becomes "|11=A1|50=".
            strTail = strTail.Replace("|11=", "|" + NetNo);
            strTail = strTail.Replace("|20000=", "|" + ClientIP);

            // Tag 59 is appended as "0" only when absent; the CT_ composers already write it.
            if (strTail.IndexOf("|59=") == -1)
            {
                strTail += "|59=0";
            }

            // The length is recomputed after both replacements and the append, because each one
            // changes the byte count.
            fmt = string.Format(fmt, Encoding.GetEncoding("Big5").GetBytes(strTail).Length.ToString().PadLeft(5, '0'));

            return fmt + strTail;
        }

        /// <summary>
        /// 組交易《註冊選股價》訊息
        /// </summary>
        /// <param name="RegisterCode"></param>
        /// <returns></returns>
        public static string ComposeRegisterMsg(string RegisterCode)
        {
            // Builds a 35=r message with the code in tag 20100, the same tag ComposePusgMsg uses
            // for its code.
            string fmt = "8=Dornerels|9={0}";
            string strTail = "|35=r|52=" + DateTime.Now.ToString("yyyyMMdd-HH:mm:ss.fff") + "|20100=" + RegisterCode;

            fmt = string.Format(fmt, Encoding.GetEncoding("Big5").GetBytes(strTail).Length.ToString().PadLeft(5, '0'));
            return fmt + strTail;
        }


        /// <summary>
        /// Unlike the other recover composers, this one writes no tag 52 timestamp; the range goes
        /// in tags 7 and 16.
        /// </summary>
        public static string ComposeTCRecoverMsg(string StartNo, string EndNo)
        {
            string fmt = "8=Dornerels|9={0}";
            string strTail = "|35=2|7=" + StartNo + "|16=" + EndNo;

            fmt = string.Format(fmt, Encoding.GetEncoding("Big5").GetBytes(strTail).Length.ToString().PadLeft(5, '0'));
            return fmt + strTail;
        }

        /// <summary>
        /// 組成《回補請求》
        /// </summary>
        /// <param name="corrent"></param>
        /// <param name="total"></param>
        /// <returns></returns>
        public static string ComposeRecoverMsg(string corrent, string total)
        {
            // Puts the current and total counts in tags 82 and 83 rather than 7 and 16, so this
            // message shape does not satisfy CheckRecoverMsg.
            string fmt = "8=Dornerels|9={0}";
            string strTail = "|35=2|52="
                             + DateTime.Now.ToString("yyyyMMdd-HH:mm:ss.fff")
                             + "|82=" + corrent
                             + "|83=" + total;

            fmt = string.Format(fmt, Encoding.GetEncoding("Big5").GetBytes(strTail).Length.ToString().PadLeft(5, '0'));
            return fmt + strTail;

        }

        /// <summary>
        /// 電文回補檢查
        /// </summary>
        /// <param name="dicMsg">解析後的電文</param>
        /// <returns>True 跳過檢查 ; False 執行檢查</returns>
        public static bool CheckRecoverMsg(Dictionary<uint, string> dicMsg)
        {
            // True only when tags 50, 1, 7 and 16 are all present, which is the set
            // ComposeRequestRecoverMsg writes.
            return dicMsg.ContainsKey(50) && dicMsg.ContainsKey(1) && dicMsg.ContainsKey(7) && dicMsg.ContainsKey(16);
        }


        /// <summary>
        /// Builds a 35=2 request for a branch and account with tags 7 and 16 both fixed at "0";
        /// once parsed, it satisfies CheckRecoverMsg.
        /// </summary>
        public static string ComposeRequestRecoverMsg(string BHNO, string CSEQ)
        {
            string fmt = "8=Dornerels|9={0}";
            string strTail = "|35=2|52=" + DateTime.Now.ToString("yyyyMMdd-HH:mm:ss.fff") + "|50=" + BHNO + "|1=" + CSEQ + "|7=0|16=0";
            fmt = string.Format(fmt, Encoding.GetEncoding("Big5").GetBytes(strTail).Length.ToString().PadLeft(5, '0'));

            return fmt + strTail;

        }


        #region Dornerel-SDK-Message

        /// <summary>
        /// Encrypts the whole plain message and puts it straight after the header with no '|'
        /// between them. Base64 output is ASCII, so its Big5 byte count equals its length: 24
        /// characters give "00024". When Encrypt fails it returns "", and the header then reads
        /// "00000".
        /// </summary>
        public static string ComposeEncryptMessage(string strMsg, ICryptoTransform Encryptor)
        {
            string strEncryptMessage = Encrypt(strMsg, Encryptor);

            string fmt = "8=Dornerels|9={0}";
            fmt = string.Format(fmt, Encoding.GetEncoding("Big5").GetBytes(strEncryptMessage).Length.ToString().PadLeft(5, '0'));

            return fmt + strEncryptMessage;
        }

        /// <summary>
        /// The key string is taken as UTF-16 bytes and hashed with MD5 to 16 bytes, which gives a
        /// 128-bit key. The vector is hashed from the same bytes and fits the default 128-bit
        /// block. CreateDecryptor repeats this derivation, so both sides need only the same key
        /// string.
        /// </summary>
        public static ICryptoTransform CreateEncryptor(string key)
        {
            RijndaelManaged aesAlg = new RijndaelManaged();

            // Generate a Key.
            MD5CryptoServiceProvider md5Key = new MD5CryptoServiceProvider();//md5 128,sha 160,256,512
            var RealKey = Encoding.Unicode.GetBytes(key);
            var Key = md5Key.ComputeHash(RealKey);               //用md5 把key加密壓縮到128|192|256 bit

            // Generate a Vector
            MD5CryptoServiceProvider md5Vector = new MD5CryptoServiceProvider();
            var vector = md5Vector.ComputeHash(RealKey);

            return aesAlg.CreateEncryptor(Key, vector);
        }

        /// <summary>
        /// Needs the same key string that was given to CreateEncryptor; any other string derives
        /// different bytes, and decryption then usually fails on padding, which Decrypt turns into
        /// "".
        /// </summary>
        public static ICryptoTransform CreateDecryptor(string key)
        {
            // Declare the RijndaelManaged object
            // used to decrypt the data.
            RijndaelManaged aesAlg = new RijndaelManaged();

            // Generate a Key.
            MD5CryptoServiceProvider md5Key = new MD5CryptoServiceProvider();//md5 128,sha 160,256,512
            var RealKey = Encoding.Unicode.GetBytes(key);
            var Key = md5Key.ComputeHash(RealKey);   //用md5 把key加密壓縮到128|192|256 bit

            // Generate a Vector
            MD5CryptoServiceProvider md5Vector = new MD5CryptoServiceProvider();
            var vector = md5Vector.ComputeHash(RealKey);

            return aesAlg.CreateDecryptor(Key, vector);
        }

        /// <summary>
        /// Text is encoded as UTF-16, so "AB" becomes 4 bytes, is padded into one 16-byte block,
        /// and comes out as 24 Base64 characters; TransformFinalBlock processes the whole buffer in
        /// one call.
        /// </summary>
        public static string Encrypt(string plainText, ICryptoTransform Encryptor)
        {
            string str = string.Empty;

            try
            {
                byte[] _buffer = Encoding.Unicode.GetBytes(plainText);

                //  RETURN base64()
                byte[] encrypted = Encryptor.TransformFinalBlock(_buffer, 0, _buffer.Length);
                str = Convert.ToBase64String(encrypted);
            }
            catch (Exception ex)
            {
                // On failure the method logs, raises an alert with code "9999", and returns
                // string.Empty.
                DornerelLogger.Logger.Error("明文加密錯誤:" + ex.ToString());
                DornerelLogger.Alert("9999", "明文加密錯誤", ex.ToString());
            }

            return str;
        }

        public static string Decrypt(string cipherText, ICryptoTransform Decryptor)
        {
            string str = "";

            try
            {
                // Mirrors Encrypt in reverse order: Base64 decoding, then the transform, then
                // UTF-16 decoding. Invalid Base64 or a wrong key throws; the error is logged with
                // the cipher text and alerted, and the method returns "".
                byte[] _buffer = Convert.FromBase64String(cipherText);
                // to decrypt

                byte[] decrypted = Decryptor.TransformFinalBlock(_buffer, 0, _buffer.Length);
                str = Encoding.Unicode.GetString(decrypted);
            }
            catch (Exception ex)
            {
                DornerelLogger.Logger.Error(string.Format("密文:{0},解密錯誤:", cipherText) + ex.ToString());
                DornerelLogger.Alert("9999", "密文解密錯誤", string.Format("密文:{0} 解密錯誤: {1}", cipherText, ex.ToString()));
            }

            return str;

        }
        #endregion

        /// <summary>
        /// Same tag order as ComposeNewOrderMsg, except that tag 40 comes from OrdPriceType instead
        /// of the fixed "2" and tag 59 is added from TimeInForce. "|11=" followed by the formatted
        /// "|50=" still leaves tag 11 empty for ReplaceMsg.
        /// </summary>
        public static string CT_ComposeNewOrderMsg(
            string BHNO, string account, string ECode, string OType, string symbol, string BS,
            string GUID, string OrdPriceType, string TimeInForce, string OrdQty, string OrdPrice, string PlainText, string Signature, string CerNO, string IDNO,
            string DayTrade, string PCND, string Origin)
        {
            string fmt = "8=Dornerels|9={0}";

            string strTail = "|35=I"
                             + string.Format("|52={0}", DateTime.Now.ToString("yyyyMMdd-HH:mm:ss.fff"))
                             + string.Format("|60={0}", DateTime.Now.ToString("yyyyMMdd"))
                             + "|11=" + string.Format("|50={0}", BHNO)
                             + string.Format("|1={0}", account)
                             + "|56=T"     //目前只開放T股票現股(T存股部位請見次項說明)
                             + string.Format("|57={0}", ECode)
                             + string.Format("|10001={0}", OType)
                             + string.Format("|55={0}", symbol)
                             + string.Format("|54={0}", BS)
                             + string.Format("|40={0}", OrdPriceType)
                             + string.Format("|59={0}", TimeInForce)
                             + string.Format("|38={0}", OrdQty)
                             + string.Format("|44={0}", OrdPrice)
                             + string.Format("|10000={0}", Origin)
                             + "|20000=" + "|20001="
                             + string.Format("|20103={0}", GUID)
                             + "|21000=Y"
                             + string.Format("|21001={0}", PlainText)    //原始交易訊息
                             + string.Format("|21002={0}", Signature)    //數位簽章
                             + string.Format("|21003={0}", CerNO)        //憑證序號
                             + string.Format("|21004={0}", IDNO)         //交易人統編 00000000表示登入ID
                             + string.Format("|20003={0}", DayTrade)      //現股當沖旗標
                             + string.Format("|20021={0}", PCND)
                             ;
            fmt = string.Format(fmt, Encoding.GetEncoding("Big5").GetBytes(strTail).Length.ToString().PadLeft(5, '0'));
            return fmt + strTail;
        }

        /// <summary>
        /// Counterpart of ComposeOrederMsg with caller-chosen tags 40 and 59; tags 41 and 37 follow
        /// the empty tag 11, just as there.
        /// </summary>
        public static string CT_ComposeOrederMsg(
            string OrderAction, string SEQNO, string DSEQ,
            string BHNO, string account, string ECode, string OType, string symbol, string BS,
            string GUID, string OrdPriceType, string TimeInForce, string OrdQty, string OrdPrice, string PlainText, string Signature, string CerNO, string IDNO,
            string DayTrade, string PCND, string Origin)
        {
            string fmt = "8=Dornerels|9={0}";

            string strTail = string.Format("|35={0}", OrderAction)
                             + string.Format("|52={0}", DateTime.Now.ToString("yyyyMMdd-HH:mm:ss.fff"))
                             + string.Format("|60={0}", DateTime.Now.ToString("yyyyMMdd"))
                             + "|11=" + string.Format("|41={0}", SEQNO)
                             + string.Format("|37={0}", DSEQ)
                             + string.Format("|50={0}", BHNO)
                             + string.Format("|1={0}", account)
                             + "|56=T"     //目前只開放T股票現股(T存股部位請見次項說明)
                             + string.Format("|57={0}", ECode)
                             + string.Format("|10001={0}", OType)
                             + string.Format("|55={0}", symbol)
                             + string.Format("|54={0}", BS)
                             + string.Format("|40={0}", OrdPriceType)
                             + string.Format("|59={0}", TimeInForce)
                             + string.Format("|38={0}", OrdQty)
                             + string.Format("|44={0}", OrdPrice)
                             + string.Format("|10000={0}", Origin)
                             + "|20000=" + "|20001="
                             + string.Format("|20103={0}", GUID)
                             + "|21000=Y"
                             + string.Format("|21001={0}", PlainText)    //原始交易訊息
                             + string.Format("|21002={0}", Signature)    //數位簽章
                             + string.Format("|21003={0}", CerNO)        //憑證序號
                             + string.Format("|21004={0}", IDNO)         //交易人統編 00000000表示登入ID
                             + string.Format("|20003={0}", DayTrade)      //現股當沖旗標
                             + string.Format("|20021={0}", PCND)
                             ;
            // The length is the Big5 byte count of the full tail, taken only after every tag has
            // been appended.
            fmt = string.Format(fmt, Encoding.GetEncoding("Big5").GetBytes(strTail).Length.ToString().PadLeft(5, '0'));
            return fmt + strTail;
        }
    }
}
