using System.Runtime.InteropServices; //For COM

namespace Dornerel.API.Client.Stock.TradeAPI.StatusCode
{
    /// <summary>
    /// ConnecitonWay類型
    /// </summary>
    public enum ConnectionWay
    {
        /// <summary>
        /// The explicit values 0 and 1 are what COM callers see; keep them fixed.
        /// </summary>
        Send = 0,   // 發送
        Receive = 1 // 回報
    }
 
    /// <summary>
    /// 證券交易類別，證券可使用OrderType，Margin：融資，Short：表券
    /// </summary>
    public enum OrderType
    {
        /// <summary>
        /// The values 0, 3 and 4 are the codes for ordinary, margin and short orders, not a dense
        /// index, so there is no 1 or 2.
        /// </summary>
        Ordinary = 0 ,//'普通委託
        Margin = 3   ,//'融資
        Short = 4     //'融券
    }
    /// <summary>
    /// 委託方向
    /// </summary>
    public enum SideFlag
    {
        ///買進
        Buy  ,
        ///賣出
        Sell
    }
    /// <summary>
    /// 基本類型-價格種類
    /// </summary>
    public enum PriceFlag
    {
        ///限價
        LimitPrice = 0,
        ///漲停
        LimitUp,
        ///跌停
        LimitDown,
        //揚升
        Unchange
    }
    /// <summary>
    /// 基本類型-委託動作
    /// </summary>
    public enum OrderAction
    {
        /// <summary>
        /// The numbers are fixed so that COM callers passing raw integers keep the same meaning.
        /// </summary>
        NewOrder = 0,
        CancelOrder = 1,
        ModifyQty = 2,
        MofifyPrice = 3
    }
    /// <summary>
    /// 證券整股零股
    /// </summary>
    public enum OrderLotType
    {
        /// <summary>
        /// 整股委託
        /// </summary>
        RoundLot = 0,
        /// <summary>
        /// 零股委託
        /// </summary>
        OddLot = 2,
        /// <summary>
        /// 定價交易(正開收盤範圍)
        /// </summary>
        FixedPrice = 3
    }
    /// <summary>
    /// 證券現沖
    /// </summary>
    public enum DayTrade
    {
        /// <summary>
        /// 允許現沖
        /// </summary>
        Enable,
        /// <summary>
        /// 不允許現沖 (即現股)
        /// </summary>
        Unable
    }
    /// <summary>
    /// 證券委託價格類別
    /// 1：市價；2：限價
    /// </summary>
    public enum OrderPriceType {

        /// <summary>
        /// Market starts at 1, which makes Limit 2, matching the codes in the summary; an unset
        /// field with value 0 matches neither member.
        /// </summary>
        Market = 1,

        Limit
    }
    /// <summary>
    /// 證券委託單效期條件
    /// </summary>
    public enum TimeInForce{
        /// <summary>
        /// 當日有效 Rest Of Day
        /// </summary>
        ROD = 0,       
        /// <summary>
        /// 立即成交否則取消 Immediate Or Cancel
        /// </summary>
        IOC = 3,
        /// <summary>
        /// 全部成交否則取消 Fill Or Kill
        /// </summary>
        FOK = 4
    }
}
