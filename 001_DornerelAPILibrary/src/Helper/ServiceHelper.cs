/*
 * Wraps the back-end bill-service calls used during login and turns each XML reply into a response
 * code and a message. SYS_Login and SYS_Login2 leave parsing to MsgHelper.ParseXML, while
 * SYS_SubLogin parses the XML itself and builds one line per result node. Each method catches
 * every exception, logs it, raises an alert and returns code "999" with a generic message, which
 * the login helpers map to their own error text. "000" is the success code that callers check.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Dornerel.SDK.Logging;

namespace Dornerel.API.Library.Helper
{
    public class ServiceHelper
    {
        /// <summary>
        /// Service功能查詢表
        /// </summary>
        public static Dictionary<string, string> StockServices = new Dictionary<string, string>()
        {
            { "S_QRealDelivery", "即時交割金額試算" },
            { "S_QThreeDayDelivery", "證券近3日應收付資料" },
            { "S_QHisDelivery", "證券歷史對帳單" },
            { "S_QHisPL", "證券已實現損益彙總" },
            { "S_QRealPL", "證券未實現損益彙總" },
            { "S_QMaintain", "證券維持率彙總試算" },
        };

        #region Function

        /// <summary>
        /// 交易系統 登入
        /// </summary>
        /// <param name="ServcieUrl">後台Service路徑</param>
        /// <param name="IDNO">帳號</param>
        /// <param name="md5_PWD">密碼</param>
        /// <param name="MType">證期別 目前為固定</param>
        /// <param name="rtnMsg">驗證成失敗訊息</param>
        public static string SYS_Login(string ServcieUrl, string IDNO, string md5_PWD, string MType, out string rtnMsg)
        {
            DornerelLogger.Logger.Debug("SYS_Login Service Begin");

            rtnMsg = "";
            string respMsg = "";
            string respCode = "";

            // Query order sent to SYS_Login: account, an empty field, password, type, then "1".
            string[] QueryParameter = new string[] { IDNO, "", md5_PWD, MType, "1" };

            try
            {
                //執行service
                string strCoreObj = SDK.Utility.BillCenterHelper.GetBillData(ServcieUrl, "API", "SYS_Login", QueryParameter);

                // ParseXML returns the response code and hands back the message through its out
                // parameter.
                respCode = MsgHelper.ParseXML(strCoreObj, out respMsg);

                rtnMsg = respMsg;

                if (respCode != "000")
                {
                    DornerelLogger.Logger.Error(string.Format("客戶:{0} 驗證失敗:{1}", IDNO, rtnMsg));
                }
            }
            catch (Exception ex)
            {
                // Callers treat "999" as an unexpected failure and return their own text for it.
                respCode = "999";
                rtnMsg = "非預期錯誤";

                DornerelLogger.Logger.Error(string.Format("SYS_Login 錯誤:{0}", ex));
                DornerelLogger.Alert("9999", "SYS_Login 錯誤", ex.ToString());
            }

            DornerelLogger.Logger.Info(string.Format("SYS_Login Service result :{0}", rtnMsg));

            return respCode;
        }

        /// <summary>
        /// 交易系統 登入2
        /// </summary>
        /// <param name="ServcieUrl">後台Service路徑</param>
        /// <param name="bhno">帳號</param>
        /// <param name="account">子帳號或轉介代碼</param>
        /// <param name="md5_PWD">密碼</param>
        /// <param name="MType">證期別 目前為固定</param>
        /// <param name="rtnMsg">驗證成失敗訊息</param>
        public static string SYS_Login2(string ServcieUrl, string bhno, string account, string md5_PWD, string MType, out string rtnMsg)
        {
            DornerelLogger.Logger.Debug("SYS_Login2 Service Begin");

            string respCode = "";
            string respMsg = "";

            // Query order sent to SYS_Login2: an empty field, then bhno, account, password, type
            // and "4".
            string[] QueryParameter = new string[] { "", bhno, account, md5_PWD, MType, "4" };

            try
            {
                //執行service
                string strCoreObj = SDK.Utility.BillCenterHelper.GetBillData(ServcieUrl, "API", "SYS_Login2", QueryParameter);

                respCode = MsgHelper.ParseXML(strCoreObj, out respMsg);

                rtnMsg = respMsg;

                if (respCode != "000")
                {
                    DornerelLogger.Logger.Error(string.Format("客戶:{0}-{1} 驗證失敗:{2}", bhno, account, rtnMsg));
                    // On a failed code the message is cleared after logging, so callers get an
                    // empty message instead of the service text.
                    rtnMsg = "";
                }
            }
            catch (Exception ex)
            {
                respCode = "999";
                rtnMsg = "非預期錯誤";

                DornerelLogger.Logger.Error(string.Format("SYS_Login2 錯誤:{0}", ex));
                DornerelLogger.Alert("9999", "SYS_Login2 錯誤", ex.ToString());
            }

            DornerelLogger.Logger.Info(string.Format("SYS_Login2 Service result :{0}", rtnMsg));

            return respCode;
        }

        /// <summary>
        /// 期貨子帳號登入
        /// </summary>
        /// <param name="QueryParameter"></param>
        public static string SYS_SubLogin(string BCUrl, string[] QueryParameter, string strVersion, string CustField, out string strLoginMsg)
        {
            DornerelLogger.Logger.Debug("SYS_SubLogin Service Begin");

            string respCode = "";
            strLoginMsg = "";

            XmlDocument xmlDoc = new XmlDocument();
            // A null resolver stops LoadXml from fetching external resources referenced by the
            // reply.
            xmlDoc.XmlResolver = null;
            try
            {
                string strCoreObj = SDK.Utility.BillCenterHelper.GetBillData(BCUrl, "API", "SYS_SubLogin", QueryParameter);

                xmlDoc.LoadXml(strCoreObj);
                // If the reply has no respcode or respmsg node, SelectSingleNode returns null, and
                // the exception that follows lands in the catch as code "999".
                respCode = xmlDoc.SelectSingleNode("//respcode").InnerText;
                if (respCode == "000")
                {
                    XmlNode respMsg = xmlDoc.SelectSingleNode("//respmsg");
                    // Each l element becomes one line of the returned message.
                    XmlNodeList l = xmlDoc.SelectNodes("//l");

                    if (strVersion != "" && strVersion.StartsWith("2."))
                    {
                        // 2.x clients get ",CustField" after every line: node text "x" with
                        // CustField "Y" gives "x,Y".
                        foreach (XmlNode node in l)
                        {
                            //僅期貨回傳異動位掩碼與加密方式標記, 跟在後方以逗號隔開
                            strLoginMsg += node.InnerText + "," + CustField + '\n';
                        }
                    }
                    else
                    {
                        foreach (XmlNode node in l)
                        {
                            strLoginMsg += node.InnerText + '\n';
                        }
                    }
                    // Drops the final newline; with no l nodes the message is empty despite code
                    // "000".
                    strLoginMsg = strLoginMsg.TrimEnd('\n');
                }
                else
                {
                    // On a non-success code the respmsg text becomes the message.
                    strLoginMsg = xmlDoc.SelectSingleNode("//respmsg").InnerText;
                }
            }
            catch (Exception ex)
            {
                respCode = "999";
                strLoginMsg = "非預期錯誤";

                DornerelLogger.Logger.Error("SYS_SubLogin錯誤，錯誤訊息：" + ex.ToString());
                DornerelLogger.Alert("9999", "SYS_SubLogin錯誤 錯誤", ex.ToString());
            }

            DornerelLogger.Logger.Debug(string.Format("SYS_SubLogin Service result :{0}", strLoginMsg));

            return respCode;
        }

        #endregion
    }
}
