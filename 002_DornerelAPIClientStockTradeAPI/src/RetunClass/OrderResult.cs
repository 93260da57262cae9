/*
 * Carries the immediate reply to an order request, with an optional ExecutionReport attached.
 */
namespace Dornerel.API.Client.Stock.TradeAPI.RetunClass
{
    /// <summary>
    /// Order(下單/改價/改量/刪單)回應結果
    /// <para>
    /// 傳送下單/改價/改量/刪單資訊至後台主機後，即時接收到下單/改價/改量/刪單結果的通知訊息，
    /// 也就是下單後的直接回應，而非實際交易所中的交易回報喔!
    /// </para>    	
    /// </summary>
    public class OrderResult
    {
        /// <summary>
        /// StatusCode starts at 0, and ResultType and ExcReport start at null, so check ExcReport
        /// for null before reading it.
        /// </summary>
        public OrderResult()
        {
            CodeDesc = "";
            OrderGuid = "";
            ClOrdID = "";
        }
        public string ResultType { get; set; }
        public int StatusCode { get; set; }
        public string CodeDesc { get; set; }
        public string OrderGuid { get; set; }
        public string ClOrdID { get; set; }
        public ExecutionReport ExcReport { get; set; }
    }
}
