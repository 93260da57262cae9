using System;
using System.Runtime.InteropServices; //For COM
using Dornerel.API.Client.Stock.TradeAPI.StatusCode;
using Dornerel.API.Client.Stock.TradeAPI.RetunClass;

namespace Dornerel.API.Client.Stock.TradeAPI
{
    /// <summary>
    ///  − 證券交易事件介面(若要接收後台Server回應結果，請使用此介面事件)
    /// </summary>
    [ComVisible(true), Guid("26B4F3BE-AD42-4149-98F4-E3F659DC26EB")]
    public interface ITradeAPI
    {
        /// <summary>
        /// (1)認證功能    
        ///  Login方法(必要，需於使用其他方法之前)
        /// </summary>
        /// <param name="id">使用者ID</param>
        /// <param name="password">使用者密碼</param>
        /// <param name="ip">使用者端IP</param>
        /// <param name="resultMsg">伺服器回應,失敗時返回False，該參數返回失敗訊息</param>
        /// <returns>true:認證成功。false:認證失敗</returns>
        [DispId(1)]
        Boolean Login(string id, string password, string ip, out string resultMsg);

        /// <summary>
        /// (2)關閉連線功能
        /// </summary>
        [DispId(2)]
        Boolean Logout();

        /// <summary>
        ///  (3-1)證券下單-恢復畫面前揮功能
        /// </summary>
        /// <param value="branchNo">分公司代號</param>
        /// <param value="account">帳戶號碼</param>
        bool StockOrderRecover(string branchNo, string account);


        /// <summary>
        /// (3-2)證券下單
        /// </summary>
        /// <param value="ordAction">委託動作</param>
        /// <param value="account">帳戶號碼</param>
        /// <param value="branchNo">分公司代號</param>
        /// <param value="ordLotType">委託單整股零股</param>
        /// <param value="ordType">委託單委託種類 1：普通；3：融資；4：融券</param>
        /// <param value="side">委託單委託方向</param>
        /// <param value="DTrade">委託單現沖(Default - Non_DayTrade)</param>
        /// <param value="symbol">股票商品代號</param>
        /// <param value="ordQty">委託單委託數量</param>
        /// <param value="ordPrice">委託單委託價格(Default - "0")</param> 
        /// <param value="PFlag">委託單委託價格別 LimitPrice：價格別為價格；LimitUp：價格別為漲停</param>
        /// <param value="origNetNo">原始委託單編號，若為Order_New則為""</param>
        /// <param value="ordID">後台主機委託單編號，若為Order_New則為""</param>
        /// <param value="ordPriceType">委託單委託類別代號，1：市價；2：限價</param>
        /// <param value="timeInForce">委託單效期條件，0：ROD，3：IOC，4：FOK</param>
        [DispId(3)]
        OrderResult StockOrder(OrderAction ordAction, string account, string branchNo
            , OrderLotType ordLotType, OrderType ordType, SideFlag side, DayTrade DTrade
            , string symbol, string ordQty, string ordPrice, PriceFlag PFlag
            , string origNetNo, string ordID, OrderPriceType ordPriceType
            , TimeInForce timeInForce);

        /// <summary>
        /// (4-1)查詢功能 - 單帳號資訊(帳號/買賣力/圖片)
        /// </summary>
        [DispId(4)]
        QueryResult QAccountsInfo();

        /// <summary>
        /// (4-3)查詢功能 - 實體
        /// </summary>
        [DispId(6)]
        QueryResult QRealDelivery(string branchNo, string account);

        /// <summary>
        /// (4-4)查詢功能 - 三日
        /// </summary>
        [DispId(7)]
        QueryResult QThreeDayDelivery(string branchNo, string account);

        /// <summary>
        /// (4-5)查詢功能 - 歷史委託
        /// </summary>
        /// <param name="branchNo">分公司代號 </param>
        /// <param name="account">帳號</param>
        /// <param name="startDate">起始日(yyyymmdd)</param>
        /// <param name="endDate">結束日(yyyymmdd)</param>
        [DispId(8)]
        QueryResult QHisDelivery(string branchNo, string account, string startDate, string endDate);

        /// <summary>
        /// (4-6)查詢功能 - 已實現損益(日期區間上限1個月)
        /// </summary>
        /// <param name="branchNo"> 分公司代號</param>
        /// <param name="account">帳號</param>
        /// <param name="startDate">起始日(yyyymmdd)</param>
        /// <param name="endDate">結束日(yyyymmdd)</param>
        [DispId(9)]
        QueryResult QRealizedPL(string branchNo, string account, string startDate, string endDate);

        /// <summary>
        /// (4-7)查詢功能 - 未實現損益
        /// </summary>
        [DispId(10)]
        QueryResult QUnrealizedPL(string branchNo, string account);

        /// <summary>
        /// (4-8)信用 - 維持率查詢(Q_Maintain)
        /// </summary>
        /// <param name="branchNo">分公司代號</param>
        /// <param name="account">帳號</param>
        [DispId(11)]
        QueryResult QMaintain(string branchNo, string account);
    }
}
