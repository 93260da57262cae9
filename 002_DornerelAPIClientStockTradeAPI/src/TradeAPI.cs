/*
 * Runs a COM-visible stock trading client: it logs in through an HTTP query service, opens two
 * encrypted socket sessions, signs and sends orders, and turns server pushes into events. Login
 * follows a fixed chain (version, certificate, account login, API settings, optional multi-account
 * list). Only then does it open the push socket and, except in the no-trade variant, the order
 * socket. Each socket starts on a default cipher, logs in on connect, switches to the key from the
 * server's reply, and sends heartbeats every 30 seconds. Orders leave on the order socket, reports
 * arrive on the push socket, and account queries share the HTTP service.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Timers;
using Dornerel.API.Client.Stock.TradeAPI.RetunClass;
using Dornerel.API.Library.Helper;
using Dornerel.SDK.IOCPHelper;
using Dornerel.SDK.Logging;
using Dornerel.SDK.Utility;
using DornerelsCAPIATLLib;

namespace Dornerel.API.Client.Stock.TradeAPI
{
    /// <summary>
    /// Exposed to COM with ITradeAPIEvent as its event source interface, so COM clients can receive
    /// the events declared below. One instance holds one login at a time: g_IsLogin blocks a second
    /// Login until Logout or a rejected socket login clears it.
    /// </summary>
    [ComVisible(true)]
    [Guid("52FCC451-E19C-46EF-B39F-13858051404E")]
    [ComSourceInterfaces(typeof(ITradeAPIEvent))]
    public class TradeAPI : ITradeAPI
    {
        //Socket 
        SessionClient PushClient = null;
        /// <summary>
        /// Order socket client, created only by ConnectGW, so LoginWithoutTrade never creates one;
        /// both order methods return before touching it in that mode.
        /// </summary>
        SessionClient SOrderSend = null;

        //消息處理
        ConcurrentDictionary<string, List<string>> g_dicCusAccountInfo;

        //元件
        DornerelsCAPI CAPI = new DornerelsCAPI();

        #region - 變數 -
        /// <summary>
        /// Set only after the whole login chain succeeds; cleared by Logout and by a rejected
        /// socket login reply on either channel. Every order, recovery and query entry point checks
        /// it before doing any work.
        /// </summary>
        bool g_IsLogin = false;
        /// <summary>
        /// Set during Login when the certificate's expiry lies after the current time;
        /// LoginWithoutTrade forces it false.
        /// </summary>
        bool g_isCertValid = false;
        /// <summary>
        /// Read from column 7 of the API account settings, true only for exactly "Y". When true,
        /// orders reuse one cached signature instead of signing each order.
        /// </summary>
        bool g_isSignEnhance = false;
        /// <summary>
        /// Read from column 6 of the API account settings; when true, Login also loads the
        /// multi-account list into the same dictionary.
        /// </summary>
        bool g_isMulti = false;
        /// <summary>
        /// Chooses SYS_VerifyQAccount for the settings query, is passed inside each socket login
        /// message, and sets the order verify tag to "Verify" instead of "Z". Set by
        /// SetApplyVerifyMode or forced by LoginWithoutTrade, and reset by Logout.
        /// </summary>
        bool g_isVerifyMode = false;    //是否為測試模式(測試模式則頻寬水位較低)
        /// <summary>
        /// When true, only the push socket is opened and both order methods return StatusCode 1 at
        /// once without raising an event.
        /// </summary>
        bool g_isWithoutTrade = false;  //是否為無交易登入

        //多執行緒鎖
        object OrderMsgComposeLock;

        //HBTimer
        System.Timers.Timer _time_Push;
        /// <summary>
        /// Heartbeat timers are created on the first successful connect of each socket and
        /// afterwards only stopped and restarted, so repeated logins reuse the same timer objects.
        /// </summary>
        System.Timers.Timer _time_SOrd;

        //加解密
        public ICryptoTransform Push_Encryptor;
        /// <summary>
        /// Current cipher pair for each socket. They start as the default-key pair, are replaced
        /// with the session key from a successful login reply, and fall back to the default pair
        /// when that socket's connection fails.
        /// </summary>
        public ICryptoTransform Push_Decryptor;
        public ICryptoTransform Order_Encryptor;
        public ICryptoTransform Order_Decryptor;
        /// <summary>
        /// Default-key cipher pair shared by both sockets while no session key is known; the first
        /// login message on each socket is encrypted with these.
        /// </summary>
        ICryptoTransform InitEncryptor = MsgHelper.CreateEncryptor(MsgHelper.DefaultKey);
        ICryptoTransform InitDecryptor = MsgHelper.CreateDecryptor(MsgHelper.DefaultKey);

        //Version
        string g_Version = "";

        //簽章
        string g_SignEnhancePlainText = "";
        /// <summary>
        /// Signature cache for sign-enhance mode: filled by the first successful signature after
        /// login and reused for every later order until Logout empties it.
        /// </summary>
        string g_SignEnhanceSignature = "";
        string g_SignEnhanceCerNo = "";

        //個人登入資料
        string g_IDNO = "";
        /// <summary>
        /// Lowercase hex MD5 of the password, stored only after the login chain succeeds and sent
        /// in each socket login message.
        /// </summary>
        string g_md5_PWD = "";
        /// <summary>
        /// The same host serves the HTTP query service on port 8080 and both sockets on the ports
        /// taken from the account settings.
        /// </summary>
        string g_strConnectGW_IP = "";  //GW位址
        string g_strServiceUrl = "";    //Billcenter位址
        /// <summary>
        /// Ports come from columns 1 (push) and 0 (order) of the API account settings reply.
        /// </summary>
        ushort g_PushServer_Port = 0;   //回報位址
        ushort g_SOrderSend_Port = 0;   //委託位址

        //回補查詢次數計算
        DateTime CurrentQueryTime = DateTime.Now;
        /// <summary>
        /// Query spacing timestamps. Both start at construction time, so a query within one second
        /// of creating the object is refused; see Get_HttpService.
        /// </summary>
        DateTime BeforeQueryTime = DateTime.Now;
        #endregion

        /// <summary>
        /// Raised on socket connect, connect failure and non-heartbeat send failure; side is
        /// Receive for the push socket and Send for the order socket.
        /// </summary>
        public delegate void dlgSocketStatusEvent(StatusCode.ConnectionWay side, String message);
        public event dlgSocketStatusEvent SocketStatusEvent = null;

        /// <summary>
        /// Carries login, registration and recovery progress text for both sockets.
        /// </summary>
        public delegate void dlgGeneralEvent(String Msg);
        public event dlgGeneralEvent GeneralEvent = null;

        /// <summary>
        /// OrigMsg is the decrypted raw message for server replies, or a short local reason text
        /// when a local pre-send check fails.
        /// </summary>
        public delegate void dlgOrderReportEvent(OrderResult oresult, String OrigMsg);
        public event dlgOrderReportEvent OrderReportEvent = null;

        /// <summary>
        /// Raised twice per bulletin message: once with the subject and once with the body.
        /// </summary>
        public delegate void dlgBulletinEvent(String Msg);
        public event dlgBulletinEvent BulletinEvent = null;

        /// <summary>
        /// Must be called before Login to take effect, because the flag is read during the settings
        /// query and the socket login; Logout clears it again.
        /// </summary>
        internal void SetApplyVerifyMode(bool isVerifyMode)
        {
            g_isVerifyMode = isVerifyMode;
        }

        /// <summary>
        /// Runs the full login chain and returns true only when every step passes; m_rtnMsg carries
        /// the first failure's text or "成功". A second call while logged in returns false with
        /// "重複登入" and changes nothing. Sockets are started at the end without waiting, so true
        /// means the HTTP checks passed, not that the sockets are logged in; their outcome arrives
        /// through SocketStatusEvent and GeneralEvent.
        /// </summary>
        public bool Login(string id, string password, string ip, out string m_rtnMsg)
        {
            bool isLogin = false;
            string strPWD = "";
            m_rtnMsg = "成功";
            if (!g_IsLogin)
            {
                g_isWithoutTrade = false;
                //物件初始化
                g_dicCusAccountInfo = new ConcurrentDictionary<string, List<string>>();
                // A fresh dictionary and lock are made on every attempt, so accounts from an
                // earlier login do not carry over; QLogin and QSMultiAccount fill the dictionary.
                OrderMsgComposeLock = new object();
                //登入開始
                DornerelLogger.Logger.Info($"=========================================");
                DornerelLogger.Logger.Info($"[Login]-使用者:{id} 進行登入");
                DornerelLogger.Logger.Info($"[Login]-連線Server:{ip}");

                // MD5 over the password's bytes in the system default encoding, written as two
                // lowercase hex digits per byte: 16 bytes give a 32-character string, and a byte
                // 0x0A becomes "0a".
                MD5 md5 = new MD5CryptoServiceProvider();
                byte[] hash = md5.ComputeHash(Encoding.Default.GetBytes(password));
                for (int i = 0; i < hash.Length; i++)
                {
                    strPWD += hash[i].ToString("x2");
                }

                //初始化變數
                g_IDNO = id;
                // ID and host are stored before the checks because QVersion, QLogin and QSAccount
                // read them from fields; a failed attempt leaves them set until the next Login or
                // Logout.
                g_strConnectGW_IP = ip;
                g_strServiceUrl = $"http://{g_strConnectGW_IP}:8080/QueryService.aspx";
                // The local version is the file version of this assembly; QVersion compares it
                // with the minimum version returned by the server.
                var ver = new Version(System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion);
                g_Version = ver.ToString();

                //檢核Version
                DornerelLogger.Logger.Info($"[Login]-API 元件版本:{ver}");
                if (!QVersion(ver, out m_rtnMsg))
                {
                    DornerelLogger.Logger.Info($"[Login]-元件版本驗證錯誤!! Err:{m_rtnMsg}");
                    return false;
                }

                //檢核憑證是否過期
                string status_code = "";
                string dExpired_date = "";
                // GetCertStatus returns "000" on success; its second out argument receives the
                // certificate start date and the third the expiry date, both as "yyyy/MM/dd
                // HH:mm:ss" text.
                if (GetCertStatus(g_IDNO, out status_code, out dExpired_date).Equals("000"))
                {
                    // Expiry must be strictly later than now; an expiry equal to the current
                    // moment fails the login.
                    if (DateTime.Compare(DateTime.Parse(dExpired_date), DateTime.Now) > 0)
                        g_isCertValid = true;
                    else
                    {
                        DornerelLogger.Logger.Error($"[Login]-憑證驗證日期過期");
                        m_rtnMsg = "憑證驗證日期過期";
                        return false;
                    }
                }
                else
                {
                    DornerelLogger.Logger.Error($"[Login]-取得憑證狀態失敗");
                    m_rtnMsg = "取得憑證狀態失敗";
                    return false;
                }

                //檢核帳務是否登入成功
                if (!QLogin(strPWD, out m_rtnMsg))
                {
                    DornerelLogger.Logger.Info($"[Login]-登入失敗!! Err:{m_rtnMsg}");
                    return false;
                }
                //檢核帳號是否成功設定
                if (!QSAccount(out m_rtnMsg))
                {
                    DornerelLogger.Logger.Info($"[Login]-API權限驗證失敗!! Err:{m_rtnMsg}");
                    return false;
                }
                //檢核多帳號是否成功設定
                if (g_isMulti && !QSMultiAccount(out m_rtnMsg))
                {
                    DornerelLogger.Logger.Info($"[Login]-多帳號設定失敗!! Err:{m_rtnMsg}");
                    return false;
                }

                //確認登入成功
                isLogin = true;
                // g_isMulti is only known after QSAccount, which is why QSMultiAccount runs last;
                // the state flags change only once every check has passed.
                g_IsLogin = true;
                g_md5_PWD = strPWD;

                //加密初始化
                Push_Encryptor = InitEncryptor;
                // Both sockets begin on the default-key ciphers so their login messages use the
                // default key; any session key left from an earlier login is discarded here.
                Push_Decryptor = InitDecryptor;
                Order_Encryptor = InitEncryptor;
                Order_Decryptor = InitDecryptor;

                //連線主機
                ConnectGW();
            }
            else
            {
                m_rtnMsg = "重複登入";
                DornerelLogger.Logger.Error($"[Login]-重複登入");
            }
            return isLogin;
        }

        /// <summary>
        /// Same chain as Login but without the certificate check, and it forces test mode and
        /// no-trade mode. Only the push socket is opened, so reports, bulletins, recovery and
        /// queries work while both order methods refuse.
        /// </summary>
        public bool LoginWithoutTrade(string id, string password, string ip, out string m_rtnMsg)
        {
            bool isLogin = false;
            string strPWD = "";
            m_rtnMsg = "成功";
            if (!g_IsLogin)
            {
                g_isWithoutTrade = true;
                // Forcing verify mode here makes the settings query use SYS_VerifyQAccount and the
                // socket login announce test mode; Logout resets it.
                g_isVerifyMode = true;
                //物件初始化
                g_dicCusAccountInfo = new ConcurrentDictionary<string, List<string>>();
                OrderMsgComposeLock = new object();
                //登入開始
                DornerelLogger.Logger.Info($"=========================================");
                DornerelLogger.Logger.Info($"[Login]-使用者:{id} 進行登入");
                DornerelLogger.Logger.Info($"[Login]-連線Server:{ip}");

                MD5 md5 = new MD5CryptoServiceProvider();
                byte[] hash = md5.ComputeHash(Encoding.Default.GetBytes(password));
                for (int i = 0; i < hash.Length; i++)
                {
                    strPWD += hash[i].ToString("x2");
                }

                //初始化變數
                g_IDNO = id;
                g_strConnectGW_IP = ip;
                g_strServiceUrl = $"http://{g_strConnectGW_IP}:8080/QueryService.aspx";
                var ver = new Version(System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion);
                g_Version = ver.ToString();

                DornerelLogger.Logger.Info($"[Login]-API 元件版本:{ver}");

                //檢核Version
                if (!QVersion(ver, out m_rtnMsg))
                {
                    DornerelLogger.Logger.Info($"[Login]-元件版本驗證錯誤!! Err:{m_rtnMsg}");
                    return false;
                }

                //檢核憑證是否過期
                g_isCertValid = false;

                //檢核帳務是否登入成功
                if (!QLogin(strPWD, out m_rtnMsg))
                {
                    DornerelLogger.Logger.Info($"[Login]-登入失敗!! Err:{m_rtnMsg}");
                    return false;
                }
                //檢核帳號是否成功設定
                if (!QSAccount(out m_rtnMsg))
                {
                    DornerelLogger.Logger.Info($"[Login]-API權限驗證失敗!! Err:{m_rtnMsg}");
                    return false;
                }
                //檢核多帳號是否成功設定
                if (g_isMulti && !QSMultiAccount(out m_rtnMsg))
                {
                    DornerelLogger.Logger.Info($"[Login]-多帳號設定失敗!! Err:{m_rtnMsg}");
                    return false;
                }

                //確認登入成功
                isLogin = true;
                g_IsLogin = true;
                g_md5_PWD = strPWD;

                //加密初始化
                Push_Encryptor = InitEncryptor;
                Push_Decryptor = InitDecryptor;
                Order_Encryptor = InitEncryptor;
                Order_Decryptor = InitDecryptor;

                //連線主機
                ConnectGWWithoutTrade();
            }
            else
            {
                m_rtnMsg = "重複登入";
                DornerelLogger.Logger.Error($"[Login]-重複登入");
            }
            return isLogin;
        }

        /// <summary>
        /// Tears down both sockets, stops their timers and resets all session state, returning true
        /// unless something throws. The timers are kept for reuse. It does not check g_IsLogin, so
        /// it can be called at any time, including after a failed login.
        /// </summary>
        public bool Logout()
        {
            bool isLogout = false;
            try
            {
                if (PushClient != null)
                {
                    // The failure handler is detached before Dispose so that it no longer reacts
                    // to this client once it is closed.
                    PushClient.OnConnectFail -= PushClient_ConnectFail;
                    PushClient.Dispose();
                    PushClient = null;
                    _time_Push?.Stop();
                }
                if (SOrderSend != null)
                {
                    SOrderSend.OnConnectFail -= SOrderSend_ConnectFail;
                    SOrderSend.Dispose();
                    SOrderSend = null;
                    _time_SOrd?.Stop();
                }

                //初始化參數
                g_IDNO = "";
                g_md5_PWD = "";
                g_strConnectGW_IP = "";
                g_strServiceUrl = "";
                g_PushServer_Port = 0;
                g_SOrderSend_Port = 0;
                Push_Encryptor = null;
                Push_Decryptor = null;
                Order_Encryptor = null;
                Order_Decryptor = null;
                g_SignEnhancePlainText = "";
                g_SignEnhanceSignature = "";
                g_SignEnhanceCerNo = "";
                // Entry points test g_IsLogin before reading the dictionary, so after Logout they
                // stop at the login check rather than reaching the null dictionary.
                g_dicCusAccountInfo = null;
                g_IsLogin = false;
                g_isCertValid = false;
                g_isMulti = false;
                g_isSignEnhance = false;
                g_isVerifyMode = false;  //離開時回復將變數初始化
                DornerelLogger.Logger.Info($"[Logout]-使用者 登出");
                DornerelLogger.Logger.Info($"=========================================");
                isLogout = true;
            }
            catch (Exception ex)
            {
                DornerelLogger.Logger.Info($"[Logout]-使用者 登出發生錯誤:{ex}");
            }
            return isLogout;
        }

        #region - 登入 -

        private bool QVersion(Version ver, out string result)
        {
            bool isSuccess = false;
            string strRtnContent = "";
            string[] Parameters ={ "S", Convert.ToString(ver.Major), g_IDNO };

            // ParseXML returns the result code and writes the payload into strRtnContent; the HTTP
            // call sits before the try, so its exceptions go straight to the caller.
            string code = MsgHelper.ParseXML(BillCenterHelper.GetBillData(g_strServiceUrl, "API", "SYS_QVersion", Parameters), out strRtnContent);
            try
            {
                if (code == "000")
                {
                    var ver_server = new Version(strRtnContent);
                    if (ver.CompareTo(ver_server) >= 0)
                    {
                        isSuccess = true;
                        result = "成功";              
                    }
                    else
                    {
                        result = "版本驗證:版本過舊";
                    }
                }
                else
                {
                    result = strRtnContent;
                }
            }
            catch (Exception ex)
            {
                result = "版本驗證:非預期錯誤";
                DornerelLogger.Logger.Error($"QVersion Error:{ex}");
            }

            return isSuccess;
        }

        /// <summary>
        /// Posts the ID, an empty field, the password hash and two fixed flags to SYS_Login. On
        /// "000", each newline-separated row is split on commas and keyed by column 4 (logged as
        /// CSEQ), with columns 2 and 3 (the latter logged as BHNO) stored as the value list. A row
        /// with fewer than five columns throws and turns the whole step into a failure, even though
        /// earlier rows were already added.
        /// </summary>
        private bool QLogin(string pwd, out string result)
        {
            bool isSuccess = false;
            string strRtnContent = "";
            string[] Parameters ={ g_IDNO, "", pwd, "S", "1" };

            string code = MsgHelper.ParseXML(BillCenterHelper.GetBillData(g_strServiceUrl, "API", "SYS_Login", Parameters), out strRtnContent);
            try
            {
                if (code == "000")
                {
                    string[] rows = strRtnContent.Split('\n');
                    foreach (string row in rows)
                    {
                        string[] column = row.Split(',');
                        DornerelLogger.Logger.Debug($"[登入資訊]-CSEQ:{column[4]} , BHNO:{column[3]}");

                        List<string> lstAccountInfo = new List<string>();
                        lstAccountInfo.Add(column[2]);
                        lstAccountInfo.Add(column[3]);
                        // TryAdd keeps the first row for a repeated key and ignores later ones;
                        // this key is the account number that every authorization check looks up.
                        g_dicCusAccountInfo.TryAdd(column[4], lstAccountInfo);
                    }
                    isSuccess = true;
                    result = "成功";
                }
                else
                {
                    result = "帳號驗證:" + strRtnContent;
                }
            }
            catch (Exception ex)
            {
                result = "帳號驗證:非預期錯誤";
                DornerelLogger.Logger.Error($"[Login]-SYS_Login Error:{ex}");
            }

            return isSuccess;
        }

        /// <summary>
        /// Reads the API account settings row: column 0 is the order port, column 1 the push port,
        /// column 6 the multi-account flag and column 7 the sign-enhance flag. A port above 65535,
        /// non-numeric text, or fewer than eight columns throws inside the try and yields failure.
        /// </summary>
        private bool QSAccount(out string result)
        {
            bool isSuccess = false;
            string strRtnContent = "";
            string[] Parameters ={"S", g_IDNO };

            string function = "SYS_QAccountInfo"; //一般設定
            // Either test mode or no-trade mode switches to the verify settings query; both lines
            // choose the same function name.
            if (g_isVerifyMode) function = "SYS_VerifyQAccount"; //測試env設定，檔後無"+"
            if (g_isWithoutTrade) function = "SYS_VerifyQAccount"; //測試env設定，檔後無"+"

            string code = MsgHelper.ParseXML(BillCenterHelper.GetBillData(g_strServiceUrl, "API", function, Parameters), out strRtnContent);
            string[] column = strRtnContent.Split(',');
            try
            {
                if (code == "000")
                {
                    g_SOrderSend_Port = Convert.ToUInt16(column[0]);
                    g_PushServer_Port = Convert.ToUInt16(column[1]);
                    g_isMulti = column[6] == "Y";
                    g_isSignEnhance = column[7] == "Y";

                    result = "成功";
                    isSuccess = true;
                }
                else
                {
                    result = "API帳號資訊:" + strRtnContent;
                }
            }
            catch (Exception ex)
            {
                result = "API帳號資訊:非預期錯誤";
                DornerelLogger.Logger.Error($"[Login]-QSAccount Error:{ex}");
            }
            return isSuccess;
        }

        /// <summary>
        /// Adds rows from SYS_QMulitiAccount to the same dictionary, keyed by column 3 with columns
        /// 1 and 2 as the value, so list positions line up with QLogin's (index 1 holds the branch
        /// logged as BHNO). Code "925" means no extra accounts and still counts as success. A key
        /// already added by QLogin keeps its QLogin value.
        /// </summary>
        private bool QSMultiAccount(out string result)
        {
            bool isSuccess = false;
            string strRtnContent = "";
            string[] Parameters ={ "S", g_IDNO };

            string code = MsgHelper.ParseXML(BillCenterHelper.GetBillData(g_strServiceUrl, "API", "SYS_QMulitiAccount", Parameters), out strRtnContent);

            try
            {
                if (code == "000")
                {
                    string[] rows = strRtnContent.Split('\n');
                    foreach (string row in rows)
                    {
                        string[] column = row.Split(',');
                        DornerelLogger.Logger.Debug($"[登入資訊多帳號]-CSEQ:{column[3]} , BHNO:{column[2]}");

                        List<string> lstAccountInfo = new List<string>();
                        lstAccountInfo.Add(column[1]);
                        lstAccountInfo.Add(column[2]);
                        g_dicCusAccountInfo.TryAdd(column[3], lstAccountInfo);
                    }

                    isSuccess = true;
                    result = "成功";
                }
                else if (code == "925")
                {
                    //無多帳號資料
                    isSuccess = true;
                    result = "無多帳號資料";
                }
                else
                {
                    result = "多帳號資訊:" + strRtnContent;
                }
            }
            catch (Exception ex)
            {
                result = "多帳號資訊:非預期錯誤";
                DornerelLogger.Logger.Error($"[Login]-QSAccount Error:{ex}");
            }
            return isSuccess;
        }

        #endregion

        #region - 客戶端Socket -
        /// <summary>
        /// Builds both socket clients on the gateway host, wires their callbacks and starts
        /// connecting. DoConnect does not wait for the session login: the connect callback later
        /// sends the login message, and the reply is handled by the receive callback. An order
        /// client from an earlier login is disposed first, with its failure handler detached.
        /// </summary>
        private void ConnectGW()
        {
            //push
            DnsEndPoint pushEndPoint = new DnsEndPoint(g_strConnectGW_IP, g_PushServer_Port);
            PushClient = new SessionClient(pushEndPoint);
            PushClient.OnConnect += PushClient_Connect;
            PushClient.OnConnectFail += PushClient_ConnectFail;
            PushClient.OnReceiveMsg += ReceiveFromPushClient;
            PushClient.OnReceiveFailMsg += ReceiveFromPushClientFail;
            PushClient.OnSendMsg += SendToPushClient;
            PushClient.OnSendFailMsg += SendToPushClientFail;
            PushClient.DoConnect();

            //委託，先關閉前次登入留下的連線
            if (SOrderSend != null)
            {
                SOrderSend.OnConnectFail -= SOrderSend_ConnectFail;
                SOrderSend.Dispose();
            }
            DnsEndPoint orderEndPoint = new DnsEndPoint(g_strConnectGW_IP, g_SOrderSend_Port);
            SOrderSend = new SessionClient(orderEndPoint);
            SOrderSend.NoDelay = true;
            SOrderSend.OnConnect += SOrderSend_Connect;
            SOrderSend.OnConnectFail += SOrderSend_ConnectFail;
            SOrderSend.OnReceiveMsg += ReceiveFromSOrderSend;
            SOrderSend.OnSendMsg += SendToSOrderSend;
            SOrderSend.OnSendFailMsg += SendToSOrderSendFail;
            SOrderSend.DoConnect();
        }

        /// <summary>
        /// Push-only variant used by LoginWithoutTrade; SOrderSend is left untouched.
        /// </summary>
        private void ConnectGWWithoutTrade()
        {
            //push
            DnsEndPoint pushEndPoint = new DnsEndPoint(g_strConnectGW_IP, g_PushServer_Port);
            PushClient = new SessionClient(pushEndPoint);
            PushClient.OnConnect += PushClient_Connect;
            PushClient.OnConnectFail += PushClient_ConnectFail;
            PushClient.OnReceiveMsg += ReceiveFromPushClient;
            PushClient.OnReceiveFailMsg += ReceiveFromPushClientFail;
            PushClient.OnSendMsg += SendToPushClient;
            PushClient.OnSendFailMsg += SendToPushClientFail;
            PushClient.DoConnect();
        }

        #region Push
        /// <summary>
        /// On connect, sends the encrypted login message (ID, password hash, test flag, component
        /// version) with the current push cipher, then starts the heartbeat. The server's answer
        /// comes back as type "A" in ReceiveFromPushClient.
        /// </summary>
        private void PushClient_Connect()
        {
            DornerelLogger.Logger.Info($"[Socket]PushServer : 連線成功");
            SocketStatusEvent?.Invoke(StatusCode.ConnectionWay.Receive, "連線成功");

            PushClient.SendMessage(MsgHelper.ComposeEncryptMessage(MsgHelper.ComposeLoginMsg(g_IDNO, g_md5_PWD, g_isVerifyMode, g_Version), Push_Encryptor));

            if (_time_Push == null)
            {
                _time_Push = new System.Timers.Timer();
                // 30000 ms gives one heartbeat every 30 seconds; Elapsed runs on a thread-pool
                // thread, not on the thread that called Login.
                _time_Push.Interval = 30000;
                _time_Push.Elapsed += SendHBToPush;
            }
            _time_Push.Start();
        }

        /// <summary>
        /// Reverting to the default ciphers makes the next login message on this socket go out
        /// under the default key again, as on the first connect.
        /// </summary>
        private void PushClient_ConnectFail(String strErrMsg)
        {
            Push_Encryptor = InitEncryptor;
            Push_Decryptor = InitDecryptor;

            SocketStatusEvent?.Invoke(StatusCode.ConnectionWay.Receive, "連線失敗");
            _time_Push?.Stop();

            DornerelLogger.Logger.Error($"[Socket]PushServer : 連線失敗-{strErrMsg}");
        }

        /// <summary>
        /// Decrypts with the current push cipher, splits the message into a tag-number-to-text
        /// dictionary and dispatches on tag 35. Required tags are read with the indexer, so a
        /// missing one throws KeyNotFoundException, which the catch logs, and the message is
        /// dropped without any event. Optional tags are read through GetAttribute.
        /// </summary>
        private void ReceiveFromPushClient(String strMsg)
        {
            //E電文解密
            strMsg = MsgHelper.Decrypt(strMsg, Push_Decryptor);
            DornerelLogger.Logger.Info($"[Socket]接收至 PUSH :{strMsg}");

            Dictionary<uint, String> sRET = MsgHelper.ParseMessageToDic(strMsg);

            if (sRET.ContainsKey(35))
            {
                try
                {
                    switch (sRET[35])
                    {
                        case "0":
                            //HB
                            break;
                        case "A":
                            string status_title = "失敗";
                            // Tag 20101 equal to "0" means accepted; tag 20102 is the text shown
                            // in either case.
                            string Msg = sRET[20102];
                            if (sRET[20101] == "0")
                            {
                                // The session key arrives in tag 20103 and is trimmed before use;
                                // from here on, push messages in both directions use it.
                                string EncryptKey = MsgHelper.GetAttribute(sRET, 20103).Trim();
                                Push_Encryptor = MsgHelper.CreateEncryptor(EncryptKey);
                                Push_Decryptor = MsgHelper.CreateDecryptor(EncryptKey);
                                status_title = "成功";

                                //驗證成功則申請帳號權限
                                string now_branch_account = "";

                                // Registers all authorized accounts in one message, writing branch
                                // (value index 1) then account number for each entry, comma-joined
                                // with the last comma trimmed. Example: entries 1234567 → [x,
                                // 9A00] and 7654321 → [y, 9A01] give "9A001234567,9A017654321", in
                                // the dictionary's enumeration order.
                                foreach (KeyValuePair<string, List<string>> row in g_dicCusAccountInfo)
                                {
                                    now_branch_account += row.Value[1] + row.Key + ",";
                                }
                                PushClient.SendMessage(MsgHelper.ComposeEncryptMessage(MsgHelper.ComposeRegisterMsg(now_branch_account.TrimEnd(',')), Push_Encryptor));
                            }
                            else
                            {
                                DornerelLogger.Logger.Info($"[回報登入驗證]失敗:{Msg}");
                                // A rejected push login ends the session: the client is disposed
                                // and g_IsLogin cleared, so order, recovery and query calls refuse
                                // until Login runs again.
                                PushClient.Dispose();
                                PushClient = null;
                                _time_Push?.Stop();
                                g_IsLogin = false;
                            }
                            GeneralEvent?.Invoke($"[回報登入驗證{status_title}]:{Msg}");

                            break;
                        // Registration reply, using the same convention of tag 20101 "0" for
                        // success.
                        case "r":
                            string status = (sRET[20101] == "0") ? "成功" : "失敗";
                            GeneralEvent?.Invoke($"[註冊{status}]:{sRET[20102]}");
                            break;
                        case "2":
                            //回補請求。若Tag CODE 與 CNT 相同，表示回傳結束
                            if (sRET[82] == sRET[83])
                            {
                                // Example: tags 82 and 83 both "15" report completion with 15
                                // records; while they differ, nothing is raised. The comparison is
                                // on text, so "15" and "015" count as different.
                                GeneralEvent?.Invoke($"[回補請求]: 作業完成 共 {sRET[83]} 筆");
                            }
                            break;
                        // Order and execution reports: common fields are filled first, then tag
                        // 150 picks which quantity, price and status fields apply, and four
                        // further tags map to enums. Each known tag-150 value sets ResultType "1",
                        // and the decrypted text is passed as OrigMsg.
                        case "8":
                        case "9":
                            OrderResult oresult = new OrderResult();
                            ExecutionReport excReport = new ExecutionReport();


                            excReport.OrigClOrdID = MsgHelper.GetAttribute(sRET, 41);
                            excReport.OrderID = MsgHelper.GetAttribute(sRET, 37);
                            excReport.BranchNo = MsgHelper.GetAttribute(sRET, 50);
                            excReport.Account = MsgHelper.GetAttribute(sRET, 1);
                            excReport.Symbol = MsgHelper.GetAttribute(sRET, 55);
                            // Tag 60 is converted twice by CTHelper, once for each of the two time
                            // fields the report exposes.
                            excReport.TransactTime = CTHelper.ToTransactionTime(MsgHelper.GetAttribute(sRET, 60));
                            excReport.CT_TransactionTime = CTHelper.ToCT_TransactionTime(MsgHelper.GetAttribute(sRET, 60));
                            excReport.DayTrade = (MsgHelper.GetAttribute(sRET, 20003) == "Y") ? StatusCode.DayTrade.Enable : StatusCode.DayTrade.Unable;
                            // Any side other than "B" counts as a sell; a sell marked day-trade
                            // (tag 20003 "Y") becomes "現賣沖".
                            var origSide = (MsgHelper.GetAttribute(sRET, 54) == "B") ? "買進" : "賣出";

                            excReport.Side = (origSide.Equals("賣出") && excReport.DayTrade == StatusCode.DayTrade.Enable) ? "現賣沖" : origSide;

                            switch (MsgHelper.GetAttribute(sRET, 150))
                            {
                                // Rejections get StatusCode -1 and CodeDesc "[tag 103]: tag 58".
                                case "8":
                                case "P8":
                                    //委託失敗
                                    oresult.ClOrdID = MsgHelper.GetAttribute(sRET, 11);
                                    oresult.ResultType = "1";
                                    oresult.StatusCode = -1;
                                    oresult.CodeDesc = $"[{MsgHelper.GetAttribute(sRET, 103)}]: {MsgHelper.GetAttribute(sRET, 58)}";
                                    excReport.ExecType = MsgHelper.GetAttribute(sRET, 150);
                                    excReport.OrderQty = MsgHelper.GetAttribute(sRET, 38);
                                    // Tag 20053 holds the actual quantity when present; an empty
                                    // value falls back to the ordered quantity in tag 38.
                                    excReport.ActualOrderQty = MsgHelper.GetAttribute(sRET, 20053);
                                    if (excReport.ActualOrderQty == "")
                                    {
                                        excReport.ActualOrderQty = MsgHelper.GetAttribute(sRET, 38);
                                    }
                                    excReport.Price = MsgHelper.GetAttribute(sRET, 44);
                                    break;
                                // Fills carry only the last quantity (tag 32), last price (tag 31)
                                // and match number (tag 17); ClOrdID is not set on this path.
                                case "F":
                                    //成交回報
                                    oresult.ResultType = "1";
                                    oresult.StatusCode = 0;
                                    excReport.ExecType = MsgHelper.GetAttribute(sRET, 150);
                                    excReport.LastQty = MsgHelper.GetAttribute(sRET, 32);
                                    excReport.LastPx = MsgHelper.GetAttribute(sRET, 31);
                                    excReport.MatchNo = MsgHelper.GetAttribute(sRET, 17);
                                    break;
                                // Accepted and confirmation reports. CodeDesc is filled only when
                                // tag 103 exists, and then tag 58 must also be present.
                                case "0":
                                case "4":
                                case "5":
                                case "M":
                                case "P0":
                                case "P4":
                                    //單筆電文業務定義 O0 訂單確認 , O4 櫃買端被拒絕 
                                    //One Shop 業務定義 P0 訂單確認 , P5 櫃買端被拒絕 
                                    //電文驗證成功之後的回文，再交易系統裡會紀錄我方訂單編號
                                    oresult.ClOrdID = MsgHelper.GetAttribute(sRET, 11);
                                    oresult.ResultType = "1";
                                    oresult.StatusCode = 0;
                                    if (sRET.ContainsKey(103))
                                        oresult.CodeDesc = $"[{sRET[103]}]: {sRET[58]}";

                                    // For P0 and P4 the exec type is tag 150 itself; for the
                                    // others it comes from tag 10002.
                                    if (MsgHelper.GetAttribute(sRET, 150) == "P0" || MsgHelper.GetAttribute(sRET, 150) == "P4")
                                    {
                                        excReport.ExecType = MsgHelper.GetAttribute(sRET, 150);
                                    }
                                    else
                                    {
                                        excReport.ExecType = MsgHelper.GetAttribute(sRET, 10002);
                                    }
                                    excReport.OrderQty = MsgHelper.GetAttribute(sRET, 38);
                                    excReport.ActualOrderQty = MsgHelper.GetAttribute(sRET, 20053);
                                    if (excReport.ActualOrderQty == "")
                                    {
                                        excReport.ActualOrderQty = MsgHelper.GetAttribute(sRET, 38);
                                    }
                                    excReport.Price = MsgHelper.GetAttribute(sRET, 44);
                                    break;
                                // An unknown tag 150 is only logged; the report is still raised
                                // below with the remaining fields.
                                default:
                                    DornerelLogger.Logger.Error($"Unhandle message type: {strMsg}");
                                    break;
                            }

                            // The three enum switches after this one behave the same way: an
                            // unexpected value is logged, the field keeps its default, and the
                            // report is still raised.
                            switch (MsgHelper.GetAttribute(sRET, 57))
                            {
                                case "0":
                                    excReport.OrdLotType = StatusCode.OrderLotType.RoundLot;
                                    break;
                                case "2":
                                    excReport.OrdLotType = StatusCode.OrderLotType.OddLot;
                                    break;
                                case "3":
                                    excReport.OrdLotType = StatusCode.OrderLotType.FixedPrice;
                                    break;
                                default:
                                    DornerelLogger.Logger.Error($"解析Push電文錯誤: Tag-50 交易別:{MsgHelper.GetAttribute(sRET, 57)}");
                                    break;
                            }
                            switch (MsgHelper.GetAttribute(sRET, 10001))
                            {
                                case "0":
                                    excReport.OrdType = StatusCode.OrderType.Ordinary;
                                    break;
                                case "3":
                                    excReport.OrdType = StatusCode.OrderType.Margin;
                                    break;
                                case "4":
                                    excReport.OrdType = StatusCode.OrderType.Short;
                                    break;
                                default:
                                    DornerelLogger.Logger.Error($"解析Push電文錯誤: Tag-10001 委託別:{MsgHelper.GetAttribute(sRET, 10001)}");
                                    break;
                            }
                            switch (MsgHelper.GetAttribute(sRET, 40))
                            {
                                case "1":
                                    excReport.OrdPriceType = StatusCode.OrderPriceType.Market;
                                    break;
                                case "2":
                                    excReport.OrdPriceType = StatusCode.OrderPriceType.Limit;
                                    break;
                                default:
                                    DornerelLogger.Logger.Error($"解析Push電文錯誤: Tag-40 委託方式:{MsgHelper.GetAttribute(sRET, 40)}");
                                    break;
                            }
                            switch (MsgHelper.GetAttribute(sRET, 59))
                            {
                                case "0":
                                    excReport.TimeInForce = StatusCode.TimeInForce.ROD;
                                    break;
                                case "3":
                                    excReport.TimeInForce = StatusCode.TimeInForce.IOC;
                                    break;
                                case "4":
                                    excReport.TimeInForce = StatusCode.TimeInForce.FOK;
                                    break;
                                default:
                                    // A missing or unknown tag 59 is reported as ROD.
                                    excReport.TimeInForce = StatusCode.TimeInForce.ROD; //逐筆環境不會有此tag
                                    DornerelLogger.Logger.Error($"解析Push電文錯誤(逐筆環境才算錯): Tag-59 委託條件:{MsgHelper.GetAttribute(sRET, 59)}");
                                    break;
                            }

                            //呼叫事件
                            oresult.ExcReport = excReport;
                            OrderReportEvent?.Invoke(oresult, strMsg);

                            break;
                        // Type "P" is built with indexer reads throughout, so tags 11, 41, 37, 1,
                        // 55, 54 and 44 must all be present. Tag 20003 is optional through
                        // TryGetValue, which leaves null when it is absent, and null never equals
                        // "Y".
                        case "P":
                            //影分身註冊成功回應
                            OrderResult oresult_P = new OrderResult();
                            ExecutionReport excReport_P = new ExecutionReport();

                            oresult_P.ResultType = "委託回報";
                            oresult_P.ClOrdID = sRET[11];

                            excReport_P.ExecType = "P";
                            excReport_P.OrigClOrdID = sRET[41];
                            excReport_P.OrderID = sRET[37];
                            excReport_P.Account = sRET[1];
                            excReport_P.Symbol = sRET[55];
                            string strDayTrade = "";
                            string strSide = (sRET[54] == "B") ? "買進" : "賣出";

                            sRET.TryGetValue(20003, out strDayTrade);

                            excReport_P.Side = (strDayTrade == "Y" && strSide == "賣出") ? "現賣沖" : strSide;
                            excReport_P.Price = sRET[44];

                            //呼叫事件
                            oresult_P.ExcReport = excReport_P;
                            OrderReportEvent?.Invoke(oresult_P, strMsg);

                            break;
                        // The subject is raised before tag 58 is read, so a bulletin without tag
                        // 58 still delivers its subject before the catch logs the error.
                        case "C":
                            BulletinEvent?.Invoke($"公告主旨:{sRET[147]}");
                            BulletinEvent?.Invoke($"公告內文:{sRET[58]}");
                            break;
                        default:
                            DornerelLogger.Logger.Error($"收到未知格式Push電文:{strMsg}");
                            break;
                    }
                }
                catch (Exception ex)
                {
                    DornerelLogger.Logger.Error($"解析Push電文錯誤:{ex}");
                }
            }
            else
            {
                DornerelLogger.Logger.Error($"收到未知格式Push電文:{strMsg}");
            }
        }

        private void ReceiveFromPushClientFail(String errMsg)
        {
            DornerelLogger.Logger.Info($"[Socket]接收至 PUSH 失敗 :{errMsg}");
        }

        private void SendToPushClient(string strMsg)
        {
            DornerelLogger.Logger.Info($"[Socket]傳送至 PUSH :{strMsg}");
        }

        private void SendToPushClientFail(string strMsg)
        {
            // A failed heartbeat send is neither logged nor raised; any other failed send reports
            // the push side as disconnected.
            if (strMsg != MsgHelper.ComposeHBMsg())
            {
                DornerelLogger.Logger.Error($"[Socket]傳送至 PUSH 失敗:{strMsg}");
                SocketStatusEvent?.Invoke(StatusCode.ConnectionWay.Receive, "連線失敗");
            }
        }
        #endregion

        #region SOrderSend S_OS
        /// <summary>
        /// Mirrors PushClient_Connect for the order socket: a login message under the order cipher,
        /// then its own 30-second heartbeat timer.
        /// </summary>
        private void SOrderSend_Connect()
        {
            DornerelLogger.Logger.Info($"[Socket]SOrderSend : 連線成功");
            SocketStatusEvent?.Invoke(StatusCode.ConnectionWay.Send, "連線成功");

            SOrderSend.SendMessage(MsgHelper.ComposeEncryptMessage(MsgHelper.ComposeLoginMsg(g_IDNO, g_md5_PWD, g_isVerifyMode, g_Version), Order_Encryptor));

            if (_time_SOrd == null)
            {
                _time_SOrd = new System.Timers.Timer();
                _time_SOrd.Interval = 30000;
                _time_SOrd.Elapsed += SendHBToSOrd;
            }
            _time_SOrd.Start();
        }

        /// <summary>
        /// Same handling as the push side: back to the default order ciphers, with the heartbeat
        /// stopped.
        /// </summary>
        private void SOrderSend_ConnectFail(string strErrMsg)
        {
            Order_Encryptor = InitEncryptor;
            Order_Decryptor = InitDecryptor;

            SocketStatusEvent?.Invoke(StatusCode.ConnectionWay.Send, "連線失敗");
            _time_SOrd?.Stop();

            DornerelLogger.Logger.Error($"[Socket]SOrderSend : 連線失敗-{strErrMsg}");
        }

        /// <summary>
        /// Handles replies on the order socket, which acknowledge or reject what the order methods
        /// sent; fills and later statuses arrive on the push socket. Nothing here catches, so every
        /// tag a branch reads with the indexer must be present or the exception leaves this
        /// handler.
        /// </summary>
        private void ReceiveFromSOrderSend(String strMsg)
        {
            //E電文解密
            strMsg = MsgHelper.Decrypt(strMsg, Order_Decryptor);
            DornerelLogger.Logger.Info($"[Socket]接收至S_OS:{strMsg}");
            Dictionary<uint, String> sRET = MsgHelper.ParseMessageToDic(strMsg);
            if (sRET.ContainsKey(35))
            {
                switch (sRET[35])
                {
                    case "0":
                        // HB
                        break;
                    case "A":
                        string status_title = "失敗";
                        string Msg = sRET[20102];
                        if (sRET[20101] == "0")
                        {
                            // The order session key is used as received, without trimming.
                            string EncryptKey = MsgHelper.GetAttribute(sRET, 20103);
                            Order_Encryptor = MsgHelper.CreateEncryptor(EncryptKey);
                            Order_Decryptor = MsgHelper.CreateDecryptor(EncryptKey);
                            status_title = "成功";
                        }
                        else
                        {
                            DornerelLogger.Logger.Info($"[委託登入驗證]失敗:{Msg}");
                            // A rejected order login disposes the order socket and clears
                            // g_IsLogin, so every entry point refuses until Login runs again,
                            // although the push socket stays open.
                            SOrderSend.Dispose();
                            SOrderSend = null;
                            _time_SOrd?.Stop();
                            g_IsLogin = false;
                        }
                        GeneralEvent?.Invoke($"[委託登入驗證{status_title}]:{Msg}");
                        break;
                    case "8": //主要是收到這個請通常是筆電文 會是訂單有問題

                        // Acknowledgement of a sent order with ResultType "0". OrderGuid comes
                        // from tag 20103, the same property the order methods fill with the GUID
                        // they generated.
                        OrderResult oresult_O8 = new OrderResult();

                        oresult_O8.ResultType = "0";
                        oresult_O8.OrderGuid = sRET[20103];

                        //判斷ClOrdID 是否為0決定資料型態  0則辨識失敗 反之為成功
                        if (sRET[11].Equals("0"))
                        {
                            // Tag 11 equal to "0" marks a rejection, with the reason in tag 20102;
                            // any other value is taken as the assigned ClOrdID.
                            oresult_O8.StatusCode = -1;
                            oresult_O8.CodeDesc = sRET[20102];
                        }
                        else
                        {
                            oresult_O8.StatusCode = 0;
                            oresult_O8.ClOrdID = sRET[11];
                        }
                        //呼叫事件
                        OrderReportEvent?.Invoke(oresult_O8, strMsg);

                        break;
                    case "I":   //債550001 錯誤原因: 債券交易時間
                    case "C":
                    case "D":
                    case "P":
                        // Replies typed I, C, D or P share the letters the order methods use for
                        // new, modify-quantity, cancel and modify-price actions, and all are
                        // reported as failures with the text from tag 20102.
                        OrderResult oresult = new OrderResult();

                        oresult.ResultType = "0";
                        oresult.StatusCode = -1;
                        oresult.CodeDesc = sRET[20102];
                        oresult.OrderGuid = sRET[20103];

                        //呼叫事件
                        OrderReportEvent?.Invoke(oresult, strMsg);
                        break;
                    default:
                        DornerelLogger.Logger.Info($"收到未知格式OS電文:{strMsg}");
                        break;
                }
            }
        }

        private void SendToSOrderSend(string strMsg)
        {
            DornerelLogger.Logger.Info($"[Socket]傳送至S_OS:{strMsg}");
        }

        /// <summary>
        /// Heartbeat failures are skipped; any other failure reports the full failed message text
        /// on the Send side.
        /// </summary>
        private void SendToSOrderSendFail(string strMsg)
        {
            if (strMsg != MsgHelper.ComposeHBMsg())
            {
                DornerelLogger.Logger.Error($"[Socket]傳送至S_OS失敗:{strMsg}");
                SocketStatusEvent?.Invoke(StatusCode.ConnectionWay.Send, $"[傳送失敗]:電文{strMsg}");
            }
        }
        #endregion

        #region HeartBeat
        /// <summary>
        /// Sends only while connected; the heartbeat uses whichever push cipher is current when the
        /// timer fires.
        /// </summary>
        private void SendHBToPush(object sender, ElapsedEventArgs e)
        {
            //20200217 - 避免時間差發送時已非連線狀態
            if (PushClient.ClientConnectState == ConnectState.Connected)
            {
                PushClient.SendMessage(MsgHelper.ComposeEncryptMessage(MsgHelper.ComposeHBMsg(), Push_Encryptor));
            }
        }

        /// <summary>
        /// Order-socket counterpart of SendHBToPush, using the order cipher.
        /// </summary>
        private void SendHBToSOrd(object sender, ElapsedEventArgs e)
        {
            if (SOrderSend.ClientConnectState == ConnectState.Connected)
            {
                SOrderSend.SendMessage(MsgHelper.ComposeEncryptMessage(MsgHelper.ComposeHBMsg(), Order_Encryptor));
            }
        }
        #endregion

        #endregion

        #region StockOrderRecover
        /// <summary>
        /// Asks the push socket to resend past reports for one account. It requires a finished
        /// login and an account number present in the authorized dictionary; branchNo is passed
        /// through as given. True only means the request was handed to the socket; progress and
        /// completion arrive as type "2" messages.
        /// </summary>
        public bool StockOrderRecover(string branchNo, string account)
        {
            if (!g_IsLogin)
            {
                GeneralEvent?.Invoke($"[回補請求]: 失敗-尚未登入成功");
                return false;
            }

            //20200217，防止收到非授權帳戶的回補
            if (!g_dicCusAccountInfo.ContainsKey(account))
            {
                GeneralEvent?.Invoke($"[回補請求]: 失敗-非授權之帳號");
                return false;
            }

            try
            {
                // This uses only the push socket, so it also works after LoginWithoutTrade.
                PushClient.SendMessage(MsgHelper.ComposeEncryptMessage(MsgHelper.ComposeRequestRecoverMsg(branchNo, account), Push_Encryptor));
            }
            catch (Exception ex)
            {
                GeneralEvent?.Invoke($"[回補請求]: 失敗-回補請求發出失敗");
                DornerelLogger.Logger.Error($"[回補請求]: 失敗-回補請求發出失敗-{ex}");
                return false;
            }
            GeneralEvent?.Invoke($"[回補請求]: 發出回補成功");
            return true;
        }
        #endregion

        #region StockOrder 委託作業 已移除FastSubmit交易
        /// <summary>
        /// Order path with the same checks, signing and result conventions as StockOrder. It
        /// composes messages with ComposeNewOrderMsg and ComposeOrederMsg, which take no price type
        /// or time-in-force, and it does not zero the price or quantity for modify actions.
        /// </summary>
        public OrderResult legacy_StockOrder(StatusCode.OrderAction ordAction, string account,
                    string branchNo, StatusCode.OrderLotType ordLotType, StatusCode.OrderType ordType,
                    StatusCode.SideFlag side, StatusCode.DayTrade DTrade, string symbol,
                    string ordQty, string ordPrice, StatusCode.PriceFlag PFlag, string origNetNo, string ordID)
        {
            // No-trade mode answers StatusCode 1 without raising an event; the other early
            // failures below use -1 and also raise OrderReportEvent.
            if(g_isWithoutTrade) return new OrderResult() { ResultType = "0", StatusCode = 1, CodeDesc = "帳務登入無交易功能" };
            
            DornerelLogger.Logger.Debug("[委託開始]");
            OrderResult oresult = new OrderResult();
            oresult.ResultType = "0";
            oresult.StatusCode = -1;

            #region - 委託前檢查 -
            if (!g_IsLogin)
            {
                oresult.CodeDesc = "尚未成功登入";
                OrderReportEvent?.Invoke(oresult, "尚未成功登入");
                DornerelLogger.Logger.Error("[委託失敗]:尚未成功登入");
                return oresult;
            }

            // The login check must come first: a rejected order login sets SOrderSend to null and
            // clears g_IsLogin together.
            if (SOrderSend.ClientConnectState != ConnectState.Connected)
            {
                oresult.CodeDesc = "與中台斷線";
                OrderReportEvent?.Invoke(oresult, "與中台斷線");
                DornerelLogger.Logger.Error("[委託失敗]-與中台斷線");
                return oresult;
            }

            // Authorization uses the account number alone (the dictionary key); branchNo is not
            // compared with the stored branch.
            if (!g_dicCusAccountInfo.ContainsKey(account))
            {
                oresult.CodeDesc = "非授權帳號";
                OrderReportEvent?.Invoke(oresult, $"非授權帳號{account}");
                DornerelLogger.Logger.Error($"[委託失敗]:非授權帳號:{account}");
                return oresult;
            }
            #endregion

            #region - 參數凌駕 -
            //設定買賣別
            string strSide = (side == StatusCode.SideFlag.Buy) ? "B" : "S";
            //設定委託別
            string strOrdAction = "";
            //設定價格特殊條件
            string strOrdSpecPrice = "";
            //設定當沖
            string strDayTrade = (DTrade == StatusCode.DayTrade.Enable) ? "Y" : "N";
            //設定測試變數
            string verify_tag = "";

            switch (ordAction)
            {
                case StatusCode.OrderAction.NewOrder:
                    strOrdAction = "I";
                    break;
                case StatusCode.OrderAction.CancelOrder:
                    strOrdAction = "D";
                    break;
                case StatusCode.OrderAction.ModifyQty:
                    strOrdAction = "C";
                    break;
                case StatusCode.OrderAction.MofifyPrice:
                    strOrdAction = "P";
                    break;
            }
            // Special price flags send price "0" with a code: U for limit up, D for limit down, C
            // for unchanged. LimitPrice keeps the caller's price.
            switch (PFlag)
            {
                case StatusCode.PriceFlag.LimitPrice:
                    break;
                case StatusCode.PriceFlag.LimitUp:
                    strOrdSpecPrice = "U";
                    ordPrice = "0";
                    break;
                case StatusCode.PriceFlag.LimitDown:
                    strOrdSpecPrice = "D";
                    ordPrice = "0";
                    break;
                case StatusCode.PriceFlag.Unchange:
                    strOrdSpecPrice = "C";
                    ordPrice = "0";
                    break;
            }
            #endregion

            string msg = "";
            string plain_text = "";
            string signature_text = "";
            string cer_text = "";
            // A fresh GUID per call is embedded in the message and returned as OrderGuid on
            // success.
            string GUID = Guid.NewGuid().ToString(); //為Legacy保留

            verify_tag = g_isVerifyMode ? "Verify" : "Z";

            // The lock serializes signing and access to the sign-enhance cache, so two concurrent
            // orders cannot both fill the cache.
            lock (OrderMsgComposeLock)
            {
                if (!g_isSignEnhance)
                {
                    // Example: a limit-up sell of "2" for branch "B1", account "A1" and symbol
                    // "S1" gives "IB1A1S1S2U0", because the price was forced to "0" above.
                    plain_text = $"{strOrdAction}{branchNo}{account}{symbol}{strSide}{ordQty.ToString()}{strOrdSpecPrice}{ordPrice.ToString()}";
                    // GetSignature returns "120" only on success; both "220" and the empty string
                    // returned after an exception fail the order.
                    if (GetSignature(g_IDNO, plain_text, out signature_text, out cer_text) != "120")
                    {
                        oresult.CodeDesc = "簽章失敗";
                        OrderReportEvent?.Invoke(oresult, "[委託作業]:簽章失敗");
                        DornerelLogger.Logger.Error("[委託作業]:簽章失敗");
                        return oresult;
                    }
                }
                else
                {
                    #region


                    // Once a signature is cached, every later order sends that cached plain text,
                    // signature and certificate number, whatever its own fields are, until Logout
                    // clears the cache.
                    if (g_SignEnhancePlainText != "")
                    {
                        plain_text = g_SignEnhancePlainText;
                        signature_text = g_SignEnhanceSignature;
                        cer_text = g_SignEnhanceCerNo;
                    }
                    else
                    {
                        plain_text = $"{strOrdAction}{branchNo}{account}{symbol}{strSide}{ordQty.ToString()}{strOrdSpecPrice}{ordPrice.ToString()}";
                        if (GetSignature(g_IDNO, plain_text, out signature_text, out cer_text) == "120")
                        {
                            //將簽章內容記錄，下次紀錄用
                            g_SignEnhancePlainText = plain_text;
                            g_SignEnhanceSignature = signature_text;
                            g_SignEnhanceCerNo = cer_text;
                        }
                        else
                        {
                            oresult.CodeDesc = "簽章失敗";
                            OrderReportEvent?.Invoke(oresult, "[委託作業]:簽章失敗");
                            DornerelLogger.Logger.Error("[委託作業]:簽章失敗");
                            return oresult;
                        }
                    }

                    #endregion
                }
            }

            //組合委託內容

            switch (ordAction)
            {
                // Enum arguments travel as their integer values written as decimal text.
                case StatusCode.OrderAction.NewOrder:
                    //委託
                    msg = MsgHelper.ComposeNewOrderMsg(branchNo, account, ((int)ordLotType).ToString(),
                        ((int)ordType).ToString(), symbol, strSide,
                        GUID, ordQty.ToString(), ordPrice.ToString(),
                        plain_text, signature_text, cer_text, g_IDNO, strDayTrade, strOrdSpecPrice, verify_tag);

                    break;
                case StatusCode.OrderAction.CancelOrder:
                case StatusCode.OrderAction.ModifyQty:
                case StatusCode.OrderAction.MofifyPrice:

                    // Cancel and modify messages also carry origNetNo and ordID alongside the
                    // new-order fields.
                    msg = MsgHelper.ComposeOrederMsg(strOrdAction, origNetNo, ordID, branchNo, account, ((int)ordLotType).ToString(),
                        ((int)ordType).ToString(), symbol, strSide,
                        GUID, ordQty.ToString(), ordPrice.ToString(),
                        plain_text, signature_text, cer_text, g_IDNO, strDayTrade, strOrdSpecPrice, verify_tag);
                    break;
            }

            //傳送委託內容
            try
            {
                DornerelLogger.Logger.Debug($"[委託作業]傳送至S_OS明文:{msg}");
                // Encrypted with the order session cipher. Success here only means the message was
                // handed to the socket; acceptance arrives later through ReceiveFromSOrderSend and
                // the push reports.
                SOrderSend.SendMessage(MsgHelper.ComposeEncryptMessage(msg, Order_Encryptor));
            }
            catch (Exception ex)
            {
                oresult.CodeDesc = "委託失敗";
                OrderReportEvent?.Invoke(oresult, "[委託作業]: 傳送委託失敗");
                DornerelLogger.Logger.Error($"[委託作業]: 傳送委託失敗-{ex}");
                return oresult;
            }

            // OrderGuid and StatusCode 0 are set only after the send call returned without
            // throwing.
            oresult.OrderGuid = GUID;
            oresult.StatusCode = 0;

            return oresult;
        }

        /// <summary>
        /// Signs strData through the signing component with a subject built from the ID. On return
        /// code 0 it reads the signature and the certificate, then the certificate's serial number,
        /// and reports "120". A nonzero code reports "220" and logs the mapped reason, while an
        /// exception leaves "" with empty outputs.
        /// </summary>
        private string GetSignature(string strIDNO, string strData, out string strSignature, out string strCertNo)
        {
            strSignature = "";
            strCertNo = "";
            string status_code = "";
            string sCanonInfo = "CN=" + strIDNO + "\r\nOU=DORNERELS";
            int SignatureType = 65538;    // 簽章格式，PKCS#7 Attach  PKCS7_ATTACH
            int SignDataType = 128;       // 被簽章的格式，1. 明文 : DATA_FORMAT_PLAINTEXT 2. Base 64 : DATA_FORMAT_BASE64 3. ASN.1 : DATA_FORMAT_ASN1  4. BINARY 二進位:DATA_FORMAT_BINARY
            int OperationMode = 0x80002;
            try
            {
                int rtn = CAPI.CAPIPureSign(strData, sCanonInfo, OperationMode, SignatureType, SignDataType);

                if (rtn == 0)
                {
                    strSignature = CAPI.CAPIGetRtnSignature();
                    string CertNo = CAPI.CAPIGetRtnCert();
                    strCertNo = CAPI.CAPICertGetSerialNumber(CertNo, 0);
                    status_code = "120";
                }
                else
                {
                    status_code = "220";
                    DornerelLogger.Logger.Error("簽章錯誤原因：" + GetCertErrorMsg(rtn));
                }
            }
            catch (Exception ex)
            {
                DornerelLogger.Logger.Error("簽章失敗", ex);
            }
            return status_code;
        }

        /// <summary>
        /// Looks up the user's certificate by the same subject and returns "000" with its validity
        /// dates reformatted, or "999" on a nonzero error code or any exception. Substrings rebuild
        /// the component's compact dates, so "YYYYMMDDhhmmss" becomes "YYYY/MM/DD hh:mm:ss", which
        /// Login then parses. A date string shorter than 14 characters throws and gives "999".
        /// </summary>
        private string GetCertStatus(string strIDNO, out string strStartDate, out string strExpireDate)
        {
            strStartDate = "";
            strExpireDate = "";
            string status_code = "";
            string sCanonInfo = "CN=" + strIDNO + "\r\nOU=DORNERELS";
            int OperationMode = 0x80002;    // 操作模式，Fail-Close 模式   FLAG_FAIL_CLOSE
            int SignDataType = 128;       // 被簽章的格式，1. 明文 : DATA_FORMAT_PLAINTEXT 2. Base 64 : DATA_FORMAT_BASE64 3. ASN.1 : DATA_FORMAT_ASN1  4. BINARY 二進位:DATA_FORMAT_BINARY
            try
            {
                string x509_bin = CAPI.CAPI_XGetUserCertificate("", sCanonInfo, OperationMode, SignDataType);
                // Success is read from GetErrorCode after the call, not from the returned
                // certificate string.
                int intResult = CAPI.GetErrorCode();
                if (intResult == 0)
                {
                    strStartDate = CAPI.CAPICertGetNotBefore(x509_bin, 0);
                    strExpireDate = CAPI.CAPICertGetNotAfter(x509_bin, 0);
                    strStartDate = strStartDate.Substring(0, 4) + "/" + strStartDate.Substring(4, 2) + "/" + strStartDate.Substring(6, 2) + " " + strStartDate.Substring(8, 2) + ":" + strStartDate.Substring(10, 2) + ":" + strStartDate.Substring(12, 2);
                    strExpireDate = strExpireDate.Substring(0, 4) + "/" + strExpireDate.Substring(4, 2) + "/" + strExpireDate.Substring(6, 2) + " " + strExpireDate.Substring(8, 2) + ":" + strExpireDate.Substring(10, 2) + ":" + strExpireDate.Substring(12, 2);
                    status_code = "000";
                }
                else
                {
                    status_code = "999";
                    DornerelLogger.Logger.Error("取得憑證狀態失敗：" + GetCertErrorMsg(intResult));
                }
            }
            catch (Exception ex)
            {
                status_code = "999";
                DornerelLogger.Logger.Error("取得憑證狀態失敗", ex);
            }
            return status_code;
        }

        /// <summary>
        /// Maps a component error code to readable text prefixed with the code in brackets. Code 0
        /// gives "完成" without a prefix, and any unlisted code gives a generic message that omits
        /// the code.
        /// </summary>
        private string GetCertErrorMsg(int ErrorCode)
        {
            string ErrorMsg = "";
            switch (ErrorCode)
            {
                case 0:
                    ErrorMsg = "完成";
                    break;
                case 5001:
                    ErrorMsg = "[" + ErrorCode + "] 一般性錯誤";
                    break;
                case 5002:
                    ErrorMsg = "[" + ErrorCode + "] 記憶體配置錯誤";
                    break;
                case 5003:
                    ErrorMsg = "[" + ErrorCode + "] Buffer too small";
                    break;
                case 5005:
                    ErrorMsg = "[" + ErrorCode + "] 參數錯誤";
                    break;
                case 5006:
                    ErrorMsg = "[" + ErrorCode + "] Invalid handle";
                    break;
                case 5007:
                    ErrorMsg = "[" + ErrorCode + "] 元件已過期";
                    break;
                case 5008:
                    ErrorMsg = "[" + ErrorCode + "] Base64 Encoding/Decoding Error";
                    break;
                case 5010:
                    ErrorMsg = "[" + ErrorCode + "] 找不到符合憑證";
                    break;
                case 5011:
                    ErrorMsg = "[" + ErrorCode + "] 憑證已過期";
                    break;
                case 5012:
                    ErrorMsg = "[" + ErrorCode + "] 憑證尚未有效";
                    break;
                case 5014:
                    ErrorMsg = "[" + ErrorCode + "] 憑證主旨比對錯誤";
                    break;
                case 5015:
                    ErrorMsg = "[" + ErrorCode + "] 找不到憑證發行者";
                    break;
                case 5016:
                    ErrorMsg = "[" + ErrorCode + "] 憑證簽章值無效";
                    break;
                case 5017:
                    ErrorMsg = "[" + ErrorCode + "] 錯誤的金鑰使用方式";
                    break;
                // These eight codes share the revoked-certificate text.
                case 5020:
                case 5021:
                case 5022:
                case 5023:
                case 5024:
                case 5025:
                case 5026:
                case 5028:
                    ErrorMsg = "[" + ErrorCode + "] 憑證已撤銷";
                    break;
                case 5030:
                    ErrorMsg = "[" + ErrorCode + "] CRL 已過期";
                    break;
                case 5031:
                    ErrorMsg = "[" + ErrorCode + "] CRL 尚未有效";
                    break;
                case 5032:
                    ErrorMsg = "[" + ErrorCode + "] 找不到 CRL ";
                    break;
                case 5034:
                    ErrorMsg = "[" + ErrorCode + "] CRL 的簽章值錯誤 ";
                    break;
                case 5036:
                    ErrorMsg = "[" + ErrorCode + "] 資料的簽章值錯誤 ";
                    break;
                case 5037:
                    ErrorMsg = "[" + ErrorCode + "] 簽章的原文錯誤 ";
                    break;
                case 5038:
                    ErrorMsg = "[" + ErrorCode + "] 圖形驗證碼錯誤 ";
                    break;
                case 5040:
                    ErrorMsg = "[" + ErrorCode + "] 錯誤的憑證格式 ";
                    break;
                case 5041:
                    ErrorMsg = "[" + ErrorCode + "] 錯誤的 CRL 格式 ";
                    break;
                case 5042:
                    ErrorMsg = "[" + ErrorCode + "] 錯誤的 PKCS#7 格式 ";
                    break;
                case 5050:
                    ErrorMsg = "[" + ErrorCode + "] 找不到指定物件 ";
                    break;
                case 5071:
                    ErrorMsg = "[" + ErrorCode + "] 密碼不正確 ";
                    break;
                case 5204:
                    ErrorMsg = "[" + ErrorCode + "] 找不到私密金鑰 ";
                    break;
                case 5205:
                    ErrorMsg = "[" + ErrorCode + "] 憑證無法匯出 ";
                    break;
                case 5206:
                    ErrorMsg = "[" + ErrorCode + "] 權限不足 ";
                    break;
                case 5902:
                    ErrorMsg = "[" + ErrorCode + "] 找不到檔案 ";
                    break;
                case 5906:
                    ErrorMsg = "[" + ErrorCode + "] 沒有權限存取 ";
                    break;
                case 9005:
                    ErrorMsg = "[" + ErrorCode + "] 此 PKCS#11 不支援此 Function ";
                    break;
                case 9006:
                    ErrorMsg = "[" + ErrorCode + "] PKCS#11 參數錯誤 ";
                    break;
                case 9039:
                case 9040:
                    ErrorMsg = "[" + ErrorCode + "] PKCS#11 Pin 碼錯誤 ";
                    break;
                case 9043:
                    ErrorMsg = "[" + ErrorCode + "] PKCS#11 Pin Lock ";
                    break;
                case 9100:
                    ErrorMsg = "[" + ErrorCode + "] 物件不存在 ";
                    break;
                case 9101:
                    ErrorMsg = "[" + ErrorCode + "] 物件已存在 ";
                    break;
                case 9102:
                    ErrorMsg = "[" + ErrorCode + "] 物件發生問題(可能是因為一個以上) ";
                    break;
                case 9110:
                case 9111:
                    ErrorMsg = "[" + ErrorCode + "] Load Library 失敗 ";
                    break;
                case 9112:
                    ErrorMsg = "[" + ErrorCode + "] 找不到 slot ";
                    break;
                default:
                    ErrorMsg = "其他錯誤,請參考元件手冊";
                    break;
            }
            return ErrorMsg;
        }

        #endregion

        #region QueryInfo
        /// <summary>
        /// Lists the authorized accounts from memory, without calling the server and without the
        /// one-second spacing. Each row is "branch,account,column-2 value", so key 1234567 with
        /// value [x, 9A00] gives "9A00,1234567,x". When not logged in, only CodeDesc is set.
        /// </summary>
        public QueryResult QAccountsInfo()
        {
            QueryResult queryResult = new QueryResult();

            if (g_IsLogin)
            {
                queryResult.StatusCode = 0;
                queryResult.CodeDesc = "成功";
                queryResult.Rows = g_dicCusAccountInfo.Count;

                List<string> details = new List<string>();
                foreach (KeyValuePair<string, List<string>> row in g_dicCusAccountInfo)
                {
                    string detail = $"{row.Value[1]},{row.Key},{row.Value[0]}";
                    details.Add(detail);
                }
                queryResult.Deatils = details.ToArray();
            }
            else
            {
                queryResult.CodeDesc = $"[帳號查詢]-尚未登入成功";
            }
            return queryResult;
        }

        /// <summary>
        /// Each wrapper only fixes the service token and its parameter layout; the empty strings
        /// fill the remaining positions of that service's parameter list.
        /// </summary>
        public QueryResult QRealDelivery(string branchNo, string account)
        {
            string[] Parameters = { branchNo, account, "", "", "" };

            return Get_HttpService(account, "S_QRealDelivery", Parameters);
        }

        public QueryResult QThreeDayDelivery(string branchNo, string account)
        {
            string[] Parameters = { branchNo, account };

            return Get_HttpService(account, "S_QThreeDayDelivery", Parameters);
        }

        /// <summary>
        /// Start and end dates are passed through as given, with no format check here.
        /// </summary>
        public QueryResult QHisDelivery(string branchNo, string account, string startDate, string endDate)
        {
            string[] Parameters = { branchNo, account, startDate, endDate, "", "", "" };

            return Get_HttpService(account, "S_QHisDelivery", Parameters);
        }

        /// <summary>
        /// Realized profit and loss maps to the S_QHisPL token, while unrealized maps to S_QRealPL.
        /// </summary>
        public QueryResult QRealizedPL(string branchNo, string account, string startDate, string endDate)
        {
            string[] Parameters = { branchNo, account, startDate, endDate, "", "" };

            return Get_HttpService(account, "S_QHisPL", Parameters);
        }

        public QueryResult QUnrealizedPL(string branchNo, string account)
        {
            string[] Parameters = { branchNo, account, "", "" };

            return Get_HttpService(account, "S_QRealPL", Parameters);
        }

        public QueryResult QMaintain(string branchNo, string account)
        {
            string[] Parameters = { branchNo, account, "", "" };

            return Get_HttpService(account, "S_QMaintain", Parameters);
        }

        /// <summary>
        /// Shared query path: it checks login, account authorization and spacing, then calls the
        /// HTTP service and returns the payload split on newlines. An empty payload still yields
        /// one empty row. StatusCode is set to 0 only on a "000" reply.
        /// </summary>
        private QueryResult Get_HttpService(string account, string Token, string[] Parameters)
        {
            // The token is mapped to a display name used only for logging; this lookup sits before
            // the try, so an unknown token throws to the caller.
            string function_name = ServiceHelper.StockServices[Token];
            string strRtnContent = "";
            QueryResult queryResult = new QueryResult();

            DornerelLogger.Logger.Info($"[帳務查詢]-{function_name} 開始");
            CurrentQueryTime = DateTime.Now;
            try
            {
                if (!g_IsLogin)
                {
                    queryResult.CodeDesc = "尚未登入成功";
                    DornerelLogger.Logger.Info($"[帳務查詢]-{function_name} 錯誤:尚未登入成功");
                    return queryResult;
                }

                if (!g_dicCusAccountInfo.ContainsKey(account))
                {
                    queryResult.CodeDesc = "未授權之帳號";
                    DornerelLogger.Logger.Info($"[帳務查詢]-{function_name} 錯誤:未授權之帳號");
                    return queryResult;
                }

                // CurrentQueryTime is taken on every call, but BeforeQueryTime moves only after
                // the server was called. Example: a call at 0 ms goes through, one at 800 ms is
                // refused (800 ≤ 1000), and one at 1200 ms proceeds. Refused calls do not move the
                // window forward.
                if ((CurrentQueryTime - BeforeQueryTime).TotalMilliseconds <= 1000)
                {
                    queryResult.CodeDesc = "一秒鐘內重複查詢";
                    return queryResult;
                }

                string query_code = MsgHelper.ParseXML(BillCenterHelper.GetBillData(g_strServiceUrl, "API", Token, Parameters), out strRtnContent);
                if (query_code == "000")
                {
                    queryResult.StatusCode = 0;
                    queryResult.CodeDesc = "成功";
                    string[] rows = strRtnContent.Split('\n');
                    queryResult.Rows = rows.Length;
                    queryResult.Deatils = rows;
                }
                else
                {
                    queryResult.CodeDesc = strRtnContent;
                    DornerelLogger.Logger.Error($"[帳務查詢]-{function_name} 錯誤:{strRtnContent}");
                }

                // Also reached on a non-"000" reply, so a server-side error still starts a new
                // one-second window; an exception skips this line.
                BeforeQueryTime = CurrentQueryTime;
            }
            catch (Exception ex)
            {
                queryResult.CodeDesc = "非預期錯誤";
                DornerelLogger.Logger.Error($"[帳務查詢]-{function_name} 錯誤:{ex}");
            }
            return queryResult;
        }
        #endregion

        #region OrderProduction 交易IVRUserList交易已拉除
        /// <summary>
        /// Main order entry point. Maps the action, side, day-trade and price flags to message
        /// codes, signs or reuses the cached signature, composes the message with price type and
        /// time-in-force, and sends it on the order socket. It returns StatusCode 0 with the new
        /// OrderGuid when the send call returns, -1 with CodeDesc on any local failure, or 1 in
        /// no-trade mode.
        /// </summary>
        public OrderResult StockOrder(StatusCode.OrderAction ordAction, string account,
                    string branchNo, StatusCode.OrderLotType ordLotType, StatusCode.OrderType ordType,
                    StatusCode.SideFlag side, StatusCode.DayTrade DTrade, string symbol,
                    string ordQty, string ordPrice, StatusCode.PriceFlag PFlag, string origNetNo, string ordID,
                    StatusCode.OrderPriceType ordPriceType = StatusCode.OrderPriceType.Limit, StatusCode.TimeInForce timeInForce = StatusCode.TimeInForce.ROD)
        {
            if (g_isWithoutTrade) return new OrderResult() { ResultType = "0", StatusCode = 1, CodeDesc = "帳務登入無交易功能" };
            
            DornerelLogger.Logger.Debug("[委託開始]");
            OrderResult oresult = new OrderResult();
            oresult.ResultType = "0";
            oresult.StatusCode = -1;

            #region - 委託前檢查 -
            if (!g_IsLogin)
            {
                oresult.CodeDesc = "尚未成功登入";
                OrderReportEvent?.Invoke(oresult, "尚未成功登入");
                DornerelLogger.Logger.Error("[委託失敗]:尚未成功登入");
                return oresult;
            }

            // A socket that is still connecting or reconnecting also fails this check; the order
            // is not queued for later.
            if (SOrderSend.ClientConnectState != ConnectState.Connected)
            {
                oresult.CodeDesc = "與中台斷線";
                OrderReportEvent?.Invoke(oresult, "與中台斷線");
                DornerelLogger.Logger.Error("[委託失敗]-與中台斷線");
                return oresult;
            }

            if (!g_dicCusAccountInfo.ContainsKey(account))
            {
                oresult.CodeDesc = "非授權帳號";
                OrderReportEvent?.Invoke(oresult, $"非授權帳號{account}");
                DornerelLogger.Logger.Error($"[委託失敗]:非授權帳號:{account}");
                return oresult;
            }
            #endregion

            #region - 參數凌駕 -
            //設定買賣別
            string strSide = (side == StatusCode.SideFlag.Buy) ? "B" : "S";
            //設定委託別
            string strOrdAction = "";
            //設定價格特殊條件
            string strOrdSpecPrice = "";
            //設定當沖
            string strDayTrade = (DTrade == StatusCode.DayTrade.Enable) ? "Y" : "N";
            //設定測試變數
            string verify_tag = "";

            switch (ordAction)
            {
                case StatusCode.OrderAction.NewOrder:
                    strOrdAction = "I";
                    break;
                case StatusCode.OrderAction.CancelOrder:
                    strOrdAction = "D";
                    break;
                // ModifyQty sends price "0" and ModifyPrice sends quantity "0", so only the field
                // being changed carries a value, both in the message and in the signed plain text.
                case StatusCode.OrderAction.ModifyQty:
                    strOrdAction = "C";
                    ordPrice = "0";
                    break;
                case StatusCode.OrderAction.MofifyPrice:
                    strOrdAction = "P";
                    ordQty = "0";
                    break;
            }
            // PriceFlag.LimitPrice has no case here, so the price stays as given.
            switch (PFlag)
            {
                case StatusCode.PriceFlag.LimitUp:
                    strOrdSpecPrice = "U";
                    ordPrice = "0";
                    break;
                case StatusCode.PriceFlag.LimitDown:
                    strOrdSpecPrice = "D";
                    ordPrice = "0";
                    break;
                case StatusCode.PriceFlag.Unchange:
                    strOrdSpecPrice = "C";
                    ordPrice = "0";
                    break;
            }
            #endregion

            string msg = "";
            string plain_text = "";
            string signature_text = "";
            string cer_text = "";
            string GUID = Guid.NewGuid().ToString(); //為Legacy保留

            verify_tag = g_isVerifyMode ? "Verify" : "Z";

            lock (OrderMsgComposeLock)
            {
                if (!g_isSignEnhance)
                {
                    // Example: a new buy of quantity "1" at "600" for branch "9A00", account
                    // "1234567" and symbol "2330", with no special price, yields
                    // "I9A0012345672330B1600".
                    plain_text = $"{strOrdAction}{branchNo}{account}{symbol}{strSide}{ordQty.ToString()}{strOrdSpecPrice}{ordPrice.ToString()}";
                    if (GetSignature(g_IDNO, plain_text, out signature_text, out cer_text) != "120")
                    {
                        oresult.CodeDesc = "簽章失敗";
                        OrderReportEvent?.Invoke(oresult, "[委託作業]:簽章失敗");
                        DornerelLogger.Logger.Error("[委託作業]:簽章失敗");
                        return oresult;
                    }
                }
                else
                {
                    #region


                    if (g_SignEnhancePlainText != "")
                    {
                        plain_text = g_SignEnhancePlainText;
                        signature_text = g_SignEnhanceSignature;
                        cer_text = g_SignEnhanceCerNo;
                    }
                    else
                    {
                        // Only a successful signature is cached; a failed one leaves the cache
                        // empty, so the next order tries to sign again.
                        plain_text = $"{strOrdAction}{branchNo}{account}{symbol}{strSide}{ordQty.ToString()}{strOrdSpecPrice}{ordPrice.ToString()}";
                        if (GetSignature(g_IDNO, plain_text, out signature_text, out cer_text) == "120")
                        {
                            //將簽章內容記錄，下次紀錄用
                            g_SignEnhancePlainText = plain_text;
                            g_SignEnhanceSignature = signature_text;
                            g_SignEnhanceCerNo = cer_text;
                        }
                        else
                        {
                            oresult.CodeDesc = "簽章失敗";
                            OrderReportEvent?.Invoke(oresult, "[委託作業]:簽章失敗");
                            DornerelLogger.Logger.Error("[委託作業]:簽章失敗");
                            return oresult;
                        }
                    }

                    #endregion
                }
            }

            //組合委託內容

            switch (ordAction)
            {
                // Order type, price type and time-in-force travel as their enum integer values;
                // when the caller omits them, price type defaults to Limit and time-in-force to
                // ROD.
                case StatusCode.OrderAction.NewOrder:
                    //委託
                    msg = MsgHelper.CT_ComposeNewOrderMsg(branchNo, account, ((int)ordLotType).ToString(),
                        ((int)ordType).ToString(), symbol, strSide,
                        GUID, ((int)ordPriceType).ToString(), ((int)timeInForce).ToString(),
                        ordQty.ToString(), ordPrice.ToString(), plain_text, signature_text, cer_text, g_IDNO, strDayTrade, strOrdSpecPrice, verify_tag);

                    break;
                case StatusCode.OrderAction.CancelOrder:
                case StatusCode.OrderAction.ModifyQty:
                case StatusCode.OrderAction.MofifyPrice:

                    // Cancel and modify messages carry origNetNo and ordID in addition to the
                    // new-order fields.
                    msg = MsgHelper.CT_ComposeOrederMsg(strOrdAction, origNetNo, ordID, branchNo, account, ((int)ordLotType).ToString(),
                        ((int)ordType).ToString(), symbol, strSide,
                        GUID, ((int)ordPriceType).ToString(), ((int)timeInForce).ToString(),
                        ordQty.ToString(), ordPrice.ToString(),
                        plain_text, signature_text, cer_text, g_IDNO, strDayTrade, strOrdSpecPrice, verify_tag);
                    break;
            }

            //傳送委託內容
            try
            {
                DornerelLogger.Logger.Debug($"[委託作業]傳送至S_OS明文:{msg}");
                SOrderSend.SendMessage(MsgHelper.ComposeEncryptMessage(msg, Order_Encryptor));
            }
            catch (Exception ex)
            {
                oresult.CodeDesc = "委託失敗";
                OrderReportEvent?.Invoke(oresult, "[委託作業]: 傳送委託失敗");
                DornerelLogger.Logger.Error($"[委託作業]: 傳送委託失敗-{ex}");
                return oresult;
            }

            // OrderGuid is set only on this success path; every failure above returns without it.
            oresult.OrderGuid = GUID;
            oresult.StatusCode = 0;

            return oresult;
        }
        #endregion
    }

}
