/*
 * Verifies API logins for securities, futures and futures-subaccount clients, and keeps two
 * process-wide maps that gate them. Each login method reads the account, password and flags from
 * the numbered login fields. It rejects a retry within one second through CheckRepeatedTryLogin,
 * loads limits from the database, and refuses the login if the stored count would go over the
 * connection limit. Only then does it ask the back-end service to check the password. A success
 * raises the shared count through CheckCusConnNum and sets the ref outputs, and every path returns
 * a text message. ConnNumDic and CusLoginTime are static and shared by all callers, so both must
 * be created before any login method runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using Dornerel.SDK.Logging;

namespace Dornerel.API.Library.Helper
{
    public class LoginVerifyHelper
    {
        /// <summary>
        /// Key為客戶帳號。
        /// Value為登入次數以累計登入次數。
        /// </summary>
        public static ConcurrentDictionary<string, int> ConnNumDic;
        /// <summary>
        /// Key為客戶帳號。
        /// Value為客戶登入時間。
        /// </summary>
        public static ConcurrentDictionary<string, DateTime> CusLoginTime;

        /// <summary>
        /// 證券登入驗證。
        /// </summary>
        /// <param name="dicLoginMsg"></param>
        /// <param name="SqlConn"></param>
        /// <param name="ServcieUrl"></param>
        /// <param name="m_RtnCode"></param>
        /// <param name="CusIDNO"></param>
        /// <param name="OrdLimit"></param>
        /// <param name="IsLogined"></param>
        /// <returns></returns>
        public static string S_Login(Dictionary<uint, string> dicLoginMsg, string SqlConn, string ServcieUrl,
            ref string m_RtnCode, ref string CusIDNO, ref ushort OrdLimit, ref bool IsLogined)
        {
            #region 驗證
            // Fields 553 and 554 are read through GetAttribute here, while F_Login and FF_Login
            // index the dictionary directly; 554 is passed on as the password.
            CusIDNO = MsgHelper.GetAttribute(dicLoginMsg, 553); // DornerelConst.Fid_AccountID
            string PWD = MsgHelper.GetAttribute(dicLoginMsg, 554);

            //若在允許時間內重複更新，回傳”短時間重複登入驗證”並剔退連線。
            string API_VerType = MsgHelper.GetAttribute(dicLoginMsg, 555);

            string strErrCode = "";
            string result = "";
            // Stays "-1" on every early return; only a service code of "000" turns it into "0".
            m_RtnCode = "-1";

            // Runs before any other check, so an attempt that passes it and is later refused for
            // limits or password still restarts the one-second window.
            if (CheckRepeatedTryLogin(CusIDNO) == true)
            {
                DornerelLogger.Logger.Info(string.Format("客戶:{0} - 短時間重複登入驗證 剔退", CusIDNO));

                return "短時間重複登入驗證 剔退";
            }

            // Type "S" selects the securities record, which supplies ConnectionCount and
            // PerSecOrdCount. Any non-empty error code ends the login with that code in the
            // message.
            var Res = AccessDBHelper.Query_CusConnectionInfo(SqlConn, "S", CusIDNO, API_VerType, ref strErrCode);

            if (strErrCode != "")
            {
                return string.Format("客戶API帳號資訊錯誤:{0}", strErrCode);
            }

            //驗證API Stress用客戶登入次數
            ushort intConnLimit = ushort.Parse(Res["ConnectionCount"]);

            // ushort.Parse throws on a non-numeric value or one above 65535, and the exception is
            // not caught here.
            OrdLimit = ushort.Parse(Res["PerSecOrdCount"]);

            // Rejects when one more login would pass the limit: with a limit of 2 and a count of
            // 2, 3 > 2 fails. An account with no entry yet is never rejected here, whatever the
            // limit.
            if (ConnNumDic.ContainsKey(CusIDNO) && ConnNumDic[CusIDNO] + 1 > intConnLimit)
            {
                return string.Format("登入次數超過上限: {0} 次", intConnLimit);
            }

            string Msg = "";
            //檢查密碼，並回傳結果
            string ret = ServiceHelper.SYS_Login(ServcieUrl, CusIDNO, PWD, "S", out Msg);

            // The count is raised only after the service accepts the password, so failed attempts
            // don't use up the connection limit.
            if (ret == "000")
            {
                IsLogined = true;
                //記錄客戶連線次數
                CheckCusConnNum(CusIDNO);
                result = "成功";
                m_RtnCode = "0";
            }
            else
            {
                // On failure the service message is returned as is and m_RtnCode stays "-1".
                result = Msg;
            }
            #endregion

            return result;
        }

        /// <summary>
        /// 期貨登入驗證
        /// </summary>
        /// <param name="dicLoginMsg">登入資訊</param>
        /// <param name="ServiceUrl">後台Service路徑</param>
        /// <param name="SqlConnString">DBConnect</param>
        /// <param name="RtnCode">回傳代碼</param>
        /// <param name="strIDNO">ID</param>
        /// <param name="intOrdLimit">下單上限</param>
        /// <param name="isLogin">是否登入成功</param>
        public static string F_Login(Dictionary<uint, string> dicLoginMsg, string ServiceUrl, string SqlConnString,
            ref string RtnCode, ref string strIDNO, ref int intOrdLimit, ref bool isLogin)
        {
            // 553 and 554 are read with the indexer, so a message without them throws
            // KeyNotFoundException. The optional fields fall back to "N" or an empty version.
            strIDNO = dicLoginMsg[553];  //DornerelConst.Fid_AccountID
            string PWD = dicLoginMsg[554];
            string API_VerType = dicLoginMsg.ContainsKey(555) ? dicLoginMsg[555] : "N"; // MD5加密代號
            string Login2 = dicLoginMsg.ContainsKey(556) ? dicLoginMsg[556] : "N"; // Login2加密代號
            string custField = "";          // 可否異動保證金
            string Version = dicLoginMsg.ContainsKey(58) ? dicLoginMsg[58] : "";
            string Msg = "";
            RtnCode = "-1";

            if (CheckRepeatedTryLogin(strIDNO) == true)
            {
                DornerelLogger.Logger.Info(string.Format("客戶:{0} - 短時間重複登入驗證 剔退", strIDNO));
                return "短時間重複登入驗證 剔退";
            }

            string strErrCode = "";

            // Unlike S_Login, the raw error code itself is returned as the message.
            var Res = AccessDBHelper.Query_CusConnectionInfo(SqlConnString, "F", strIDNO, API_VerType, ref strErrCode);

            if (strErrCode != "")
            {
                return strErrCode;
            }

            //驗證下單限制
            intOrdLimit = int.Parse(Res["PerSecOrdCount"]);

            //登入使用者數限制
            int intConnLimit = int.Parse(Res["ConnectionCount"]);

            //取得客戶期貨異動保證金權限
            custField = Res["CustField"];

            //期貨子帳號(MultiNight)及歷史報價
            string MultiFlag = Res["IsMulti"];

            // Same rule as S_Login: count + 1 must not exceed ConnectionCount, and a new account
            // always passes.
            if (ConnNumDic.ContainsKey(strIDNO) && ConnNumDic[strIDNO] + 1 > intConnLimit)
            {
                return string.Format("登入次數超過上限: {0} 次", intConnLimit);
            }

            // Login2 "N" checks the password with SYS_Login. Any other value sends fields 557 and
            // 558 to SYS_Login2 and reshapes its reply with ComposeResult.
            if (Login2 == "N")
            {
                //檢查密碼，並回傳結果
                RtnCode = ServiceHelper.SYS_Login(ServiceUrl, strIDNO, PWD, "F", out Msg);

                //回傳多子帳號
                if (RtnCode == "000" && MultiFlag == "Y")
                {
                    // The service reply is discarded and rebuilt from Query_MultiAccount, one line
                    // per row from its first four columns.
                    Msg = "";
                    //重新查詢多帳號
                    DataTable mulTbl = AccessDBHelper.Query_MultiAccount(SqlConnString, "F", strIDNO, ref strErrCode);
                    // Version 2.x clients get extra trailing fields per account line.
                    if (Version != "" && Version.StartsWith("2."))
                    {
                        // Version 2.x format: a row A,B,C,D with custField Y gives
                        // "F,A,B,C,D,,N,Y".
                        foreach (DataRow row in mulTbl.Rows)
                        {
                            Msg += "F," + row[0].ToString() + "," +
                                    row[1].ToString() + "," + row[2].ToString() + "," + row[3].ToString() + ",,N,";
                            Msg += custField + "\n";
                        }
                    }
                    else
                    {
                        // Older format: the same row gives "F,A,B,C,D,,NY", with custField
                        // following N and no comma between them.
                        foreach (DataRow row in mulTbl.Rows)
                        {
                            Msg += "F," + row[0].ToString() + "," +
                                    row[1].ToString() + "," + row[2].ToString() + "," + row[3].ToString() + ",,N";
                            Msg += custField + "\n";
                        }
                    }
                    // Removes the newline after the last row; with no rows Msg stays empty.
                    Msg = Msg.TrimEnd('\n');
                }
                else if (RtnCode == "000" && Version != "" && Version.StartsWith("2."))
                {
                    // Without the multi flag, 2.x clients still receive custField: each line of
                    // the service reply gets ",custField" appended.
                    string TempMsg = "";
                    //為了回傳custField，整理原先格式
                    foreach (string item in Msg.Split('\n'))
                    {
                        TempMsg += item + "," + custField + "\n";
                    }
                    // Only the end of the whole text is trimmed. With reply "a\nb" and an empty
                    // custField the result is "a,\nb": the last comma is removed but not the
                    // first.
                    Msg = TempMsg.TrimEnd('\n').TrimEnd(',');
                }
            }
            else
            {
                string SubCSEQ = dicLoginMsg.ContainsKey(557) ? dicLoginMsg[557] : "";
                string Platform = dicLoginMsg.ContainsKey(558) ? dicLoginMsg[558] : "";

                // SYS_Login2 returns an empty message when the service reports failure, and
                // ComposeResult turns that into an empty string.
                RtnCode = ServiceHelper.SYS_Login2(ServiceUrl, SubCSEQ, Platform, PWD, "F", out Msg);

                Msg = ComposeResult(Msg);
            }

            if (RtnCode != "000")
            {
                // "999" is the code ServiceHelper sets when the service call throws. Other
                // failures return Msg, which is empty after a failed SYS_Login2.
                return (RtnCode == "999") ? "非預期錯誤" : Msg;
            }

            // The service's "000" is replaced by "0" for the caller.
            RtnCode = "0";
            isLogin = true;
            //紀錄客戶連線次數
            CheckCusConnNum(strIDNO);

            return Msg;
        }

        /// <summary>
        /// 期貨子帳號登入驗證
        /// </summary>
        /// <param name="dicLoginMsg"></param>
        /// <param name="ServiceUrl"></param>
        /// <param name="SqlConnString"></param>
        /// <param name="SessionGUID"></param>
        /// <param name="RtnCode"></param>
        /// <param name="strIDNO"></param>
        /// <param name="intOrdLimit"></param>
        /// <param name="isLogin"></param>
        public static string FF_Login(Dictionary<uint, string> dicLoginMsg, string ServiceUrl, string SqlConnString, string SessionGUID,
            ref string RtnCode, ref string strIDNO, ref string strSUBCSEQ, ref int intOrdLimit, ref bool isLogin)
        {
            string Msg = "";
            RtnCode = "-1";

            //僅期貨子帳號
            strIDNO = dicLoginMsg[553]; //DornerelConst.Fid_AccountID
            string PWD = dicLoginMsg[554];

            string API_VerType = dicLoginMsg.ContainsKey(555) ? dicLoginMsg[555] : "N"; // MD5加密代號
            string Login2 = dicLoginMsg.ContainsKey(556) ? dicLoginMsg[556] : "N"; // Login2加密代號
            string SubCSEQ = "";
            string SubAccountFlag = "";
            string Version = "";

            #region FidIDs
            // strSUBCSEQ is set only when field 20048 is present; otherwise the caller's value is
            // left as it was.
            if (dicLoginMsg.ContainsKey(20048))
            {
                SubCSEQ = dicLoginMsg[20048];
                strSUBCSEQ = dicLoginMsg[20048];
            }

            if (dicLoginMsg.ContainsKey(20104))
            {
                SubAccountFlag = dicLoginMsg[20104];
            }

            if (dicLoginMsg.ContainsKey(58))
            {
                Version = dicLoginMsg[58];
            }
            #endregion

            // The one-second window is keyed on the account alone, so a subaccount login and its
            // parent account's login share it.
            if (CheckRepeatedTryLogin(strIDNO) == true)
            {
                DornerelLogger.Logger.Info(string.Format("客戶:{0} - 短時間重複登入驗證 剔退", strIDNO));

                return "短時間重複登入驗證 剔退";
            }

            string strErrCode = "";
            string custField = "";          // 可否異動保證金
            string MultiFlag = "N";

            // "S" or "M" in field 20104 takes the subaccount path, whose limits come from
            // Query_SubAccount instead of the connection-info query.
            if (SubAccountFlag == "S" || SubAccountFlag == "M")
            {
                DornerelLogger.Logger.Debug("母子帳登入驗證");
                DornerelLogger.Logger.Debug("IDNO=" + strIDNO + " SubCSEQ=" + SubCSEQ);

                DataTable dt = AccessDBHelper.Query_SubAccount(SqlConnString, strIDNO, SubCSEQ, ref strErrCode);

                // Only the first row is used: column 0 is the order limit, column 1 the connection
                // limit and column 2 custField.
                if (dt.Rows.Count > 0)
                {
                    intOrdLimit = int.Parse(dt.Rows[0][0].ToString());
                    int intConnLimit = int.Parse(dt.Rows[0][1].ToString());
                    custField = dt.Rows[0][2].ToString();

                    // The subaccount's own limit, against its logins, which are counted under IDNO
                    // plus SubCSEQ.
                    if (ConnNumDic.ContainsKey(strIDNO + SubCSEQ) && ConnNumDic[strIDNO + SubCSEQ] + 1 > intConnLimit)
                    {
                        return string.Format("登入次數超過上限: {0} 次", intConnLimit);
                    }

                    // The fourth entry is the error code left by Query_SubAccount, passed to
                    // SYS_SubLogin as the fourth query parameter.
                    string[] arQryPara = new string[] { strIDNO, SubCSEQ, PWD, strErrCode };
                    string strLoginMsg = "";
                    string strRtnCode = ServiceHelper.SYS_SubLogin(ServiceUrl, arQryPara, Version, custField, out strLoginMsg);
                    if (strRtnCode == "000")
                    {
                        Msg = strLoginMsg;
                        RtnCode = "0";
                        isLogin = true;
                        // Counted under the joined key: account A1 with subaccount 02 counts under
                        // "A102", apart from A1's own logins.
                        CheckCusConnNum(strIDNO + SubCSEQ);
                    }
                    else
                    {
                        // On failure RtnCode stays "-1" and Msg is returned at the end of the
                        // method.
                        Msg = ((strRtnCode == "999") ? "非預期錯誤" : strLoginMsg);
                    }
                }
                else
                {
                    // No subaccount row: the login fails with this message and RtnCode "-1".
                    Msg = "無符合之資料";
                }
            }
            else
            {
                //驗證API Stress用客戶登入次數
                var Res = AccessDBHelper.Query_CusConnectionInfo(SqlConnString, "FF", strIDNO, API_VerType, ref strErrCode);

                // This path follows F_Login, but queries with type "FF" and starts each rebuilt
                // account line with "FF".
                if (strErrCode != "")
                {
                    return strErrCode;
                }

                //下單限制
                intOrdLimit = int.Parse(Res["PerSecOrdCount"]);

                //登入使用者數限制
                int intConnLimit = int.Parse(Res["ConnectionCount"]);

                //取得客戶期貨異動保證金權限
                custField = Res["CustField"];
                DornerelLogger.Logger.Debug("intConnLimit=" + intConnLimit);
                //期貨子帳號(MultiNight)及歷史報價
                MultiFlag = Res["IsMulti"];

                if (ConnNumDic.ContainsKey(strIDNO) && ConnNumDic[strIDNO] + 1 > intConnLimit)
                {
                    return string.Format("登入次數超過上限: {0} 次", intConnLimit);
                }

                if (Login2 == "N")
                {
                    //檢查密碼，並回傳結果
                    RtnCode = ServiceHelper.SYS_Login(ServiceUrl, strIDNO, PWD, "F", out Msg);

                    //回傳多子帳號
                    if (RtnCode == "000" && MultiFlag == "Y")
                    {
                        Msg = "";
                        //重新查詢多帳號
                        DataTable mulTbl = AccessDBHelper.Query_MultiAccount(SqlConnString, "FF", strIDNO, ref strErrCode);
                        if (Version != "" && Version.StartsWith("2."))
                        {
                            foreach (DataRow row in mulTbl.Rows)
                            {
                                // 2.x format: a row A,B,C,D with custField Y gives
                                // "FF,A,B,C,D,,N,,,,Y".
                                Msg += "FF," + row[0].ToString() + "," +
                                        row[1].ToString() + "," + row[2].ToString() + "," + row[3].ToString() +
                                        ",";//不回傳密碼
                                Msg += ",N,,,,";
                                Msg += custField + "\n";
                            }
                        }
                        else
                        {
                            foreach (DataRow row in mulTbl.Rows)
                            {
                                // Older format: the same row gives "FF,A,B,C,D,,NY", with
                                // custField right after N.
                                Msg += "FF," + row[0].ToString() + "," +
                                        row[1].ToString() + "," + row[2].ToString() + "," + row[3].ToString() +
                                        ",";//不回傳密碼
                                Msg += ",N";
                                Msg += custField + "\n";
                            }
                        }
                        Msg = Msg.TrimEnd('\n');
                    }
                    else if (RtnCode == "000" && Version != "" && Version.StartsWith("2."))
                    {
                        string TempMsg = "";
                        //為了回傳custField，整理原先格式
                        foreach (string item in Msg.Split('\n'))
                        {
                            // Each reply line gets four empty fields and then custField. Only
                            // trailing newlines are trimmed, so an empty custField leaves every
                            // comma in place.
                            TempMsg += item + ",,,," + custField + "\n";
                        }
                        Msg = TempMsg.TrimEnd('\n');
                    }
                }
                else
                {
                    string SubCSEQ2 = dicLoginMsg.ContainsKey(557) ? dicLoginMsg[557] : "";
                    string Platform = dicLoginMsg.ContainsKey(558) ? dicLoginMsg[558] : "";

                    RtnCode = ServiceHelper.SYS_Login2(ServiceUrl, SubCSEQ2, Platform, PWD, "F", out Msg);

                    Msg = ComposeResult(Msg);
                }

                if (RtnCode != "000")
                {
                    return (RtnCode == "999") ? "非預期錯誤" : Msg;
                }

                RtnCode = "0";
                isLogin = true;
                //紀錄客戶連線次數
                CheckCusConnNum(strIDNO);

            }

            // The subaccount path reaches here on both success and failure, while the other path
            // reaches here only on success.
            return Msg;
        }

        /// <summary>
        /// 累計客戶登入次數
        /// </summary>
        private static void CheckCusConnNum(string IDNO)
        {
            // A new key starts at 1 and an existing one goes up by 1. AddOrUpdate retries its
            // update under contention, so concurrent increments are not lost.
            ConnNumDic.AddOrUpdate(IDNO, 1, (key, count) => count + 1);
        }

        /// <summary>
        /// 檢查短時間重複登入
        /// </summary>
        private static bool CheckRepeatedTryLogin(string IDNO)
        {
            DateTime nowDateTime = DateTime.Now;

            if (CusLoginTime.ContainsKey(IDNO))
            {
                TimeSpan diffResult = nowDateTime.Subtract(CusLoginTime[IDNO]);
                // Attempts less than one second apart are rejected and the stored time is left
                // unchanged. The window is therefore measured from the last attempt let through:
                // attempts at 0 s, 0.5 s and 1.0 s give allow, reject, allow.
                if (diffResult.TotalSeconds < 1)
                {
                    DornerelLogger.Logger.Info(string.Format("客戶上次登入時間:{0} - 本次登入時間:{1} ", CusLoginTime[IDNO].ToString("HH:mm:ss.ffffff"), nowDateTime.ToString("HH: mm:ss.ffffff")));
                    return true;
                }

                CusLoginTime[IDNO] = nowDateTime;
                return false;
            }

            // First attempt for this account: record the time and let it through.
            CusLoginTime.TryAdd(IDNO, nowDateTime);
            return false;
        }

        /// <summary>
        /// 重組Login2，只取F開頭的回傳值資料，並將換行符號改為逗號
        /// </summary>
        private static string ComposeResult(string content)
        {
            DornerelLogger.Logger.Info(string.Format("重組Login2 content:{0}", content));

            string[] line = content.Split('\n');

            if (line.Length < 1) return "";

            string result = "";

            // Only the first line whose first field is exactly "F" is used. Other lines are
            // skipped, and if none matches the result is empty.
            foreach (string target in line)
            {
                string[] strs = target.Split(',');

                if (strs[0] == "F")
                {
                    // Fields 0-3, 5 and 6 are kept with a trailing comma, field 10 becomes "N",
                    // and fields 4, 7-9 and from 11 on are dropped. For example,
                    // "F,a,b,c,d,e,f,g,h,i,j" gives "F,a,b,c,e,f,N".
                    for (int i = 0; i < strs.Length; i++)
                    {
                        switch (i)
                        {
                            case 0:
                            case 1:
                            case 2:
                            case 3:
                            case 5:
                            case 6:
                                result += strs[i] + ",";
                                break;
                            case 10:
                                result += "N";
                                break;
                        }
                    }

                    // Matters when the line has fewer than 11 fields: "F,a,b,c,d,e,f" ends in
                    // "e,f," before this trim.
                    result = result.TrimEnd(',');

                    // Stops after the first matching line.
                    break;
                }
            }

            DornerelLogger.Logger.Info(string.Format("result:{0}", result));

            return result;
        }
    }
}
