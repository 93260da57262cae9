/*
 * Plain data holders for an execution report, with text fields for ids, quantities, prices and
 * times, and enum fields for lot type, day trade, order type, price type and time in force. The
 * constructor seeds the fill-related fields so that an unset report reads as no fill. Every other
 * field starts at null or at its enum's zero value. The legacy class keeps only the first twelve
 * text fields, with the same defaults.
 */
using Dornerel.API.Client.Stock.TradeAPI.StatusCode;

namespace Dornerel.API.Client.Stock.TradeAPI.RetunClass
{
    /// <summary>
    /// 委託回報類別
    /// </summary>
    public class ExecutionReport
    {
        /// <summary>
        /// LastQty and LastPx start as "0" and MatchNo as "", the same values a Cancel report
        /// carries, so a report that never assigns them still shows no fill.
        /// </summary>
        public ExecutionReport()
        {
            OrderID = "";
            OrigClOrdID = "";
            LastQty = "0";
            LastPx = "0";
            MatchNo = "";
        }
        public string OrderID { get; set; }  //證券營業員系統中的委託唯一編號
        public string OrigClOrdID { get; set; }  //3Prime.Net系統中的委託唯一編號
        public string ExecType { get; set; }     //委託回報的類型代號，NewOrder：新委託回報，Cancel：刪單回報
        public string Account { get; set; }      // 使用者交易帳號
        public string Symbol { get; set; }       // 股票商品代號
        public string Side { get; set; }         // 委託方向，Buy：買進，Sell：賣出
        public string OrderQty { get; set; }     // 原本委託數量
        public string Price { get; set; }        // 原本委託價格
        /// <summary>
        /// Quantities and prices are strings, so any arithmetic needs parsing first; a Cancel
        /// report's "0" parses to zero.
        /// </summary>
        public string LastQty { get; set; }      // 此次成交數量，若ExecType為Cancel時，此欄位為"0"
        public string LastPx { get; set; }       // 此次成交價格，若ExecType為Cancel時，此欄位為"0"
        public string TransactTime { get; set; } // 回報時間
        public string MatchNo { get; set; }      // 成交代號，若ExecType為Cancel時，此欄位為""
        public string BranchNo { get; set; }     // 分公司代號
        /// <summary>
        /// 證券委託單整股零股代號，RoundLot：整股(1000股為一單位)，OddLot：零股(1股為一單位，CA股除外，CA股為10股為一單位)
        /// </summary>
        public OrderLotType OrdLotType { get; set; }
        /// <summary>
        /// 證券委託單現沖代號，Non_DayTrade：現股，DayTrade：現沖
        /// </summary>
        public DayTrade DayTrade { get; set; }
        
        /// <summary>
        /// 證券委託單委託種類代號，1：普通；3：融資；4：融券
        /// </summary>
        public OrderType OrdType { get; set; }
        /// <summary>
        /// 實際委託數量
        /// </summary>
        public string ActualOrderQty { get; set; }
        /// <summary>
        /// 證券委託單委託類別代號，1：市價；2：限價
        /// </summary>
        public OrderPriceType OrdPriceType { get; set; }
        /// <summary>
        ///  證券委託單效期條件，0：ROD，3：IOC，4：FOK
        /// </summary>
        public TimeInForce TimeInForce { get; set; }

        /// <summary>
        /// The constructor gives this no default, so it stays null unless it is set.
        /// </summary>
        public string CT_TransactionTime { get; set; }
    }

    /// <summary>
    /// 舊版的委託回報，僅提供回報字串轉類別，不建議使用。
    /// </summary>
    public class legacy_ExecutionReport
    {
        /// <summary>
        /// Lacks BranchNo and every enum field, so those values cannot be carried by this class.
        /// </summary>
        public legacy_ExecutionReport()
        {
            OrderID = "";
            OrigClOrdID = "";
            LastQty = "0";
            LastPx = "0";
            MatchNo = "";
        }
        public string OrderID { get; set; }
        public string OrigClOrdID { get; set; }
        public string ExecType { get; set; }
        public string Account { get; set; }
        public string Symbol { get; set; }
        public string Side { get; set; }
        public string OrderQty { get; set; }
        public string Price { get; set; }
        public string LastQty { get; set; }
        public string LastPx { get; set; }
        public string TransactTime { get; set; }
        public string MatchNo { get; set; }
    }
}
