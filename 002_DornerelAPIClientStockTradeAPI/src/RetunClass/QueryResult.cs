using System;

namespace Dornerel.API.Client.Stock.TradeAPI.RetunClass
{
    /// <summary>
    /// Query(查詢)回應結果
    /// </summary>
    public class QueryResult
    {
        public QueryResult()
        {
            // The default is -1 with zero rows, so a result that was never filled in does not look
            // like a successful empty query.
            this.StatusCode = -1;
            CodeDesc = "";
            // Rows is set separately from Deatils, which stays null until it is assigned, so check
            // Deatils before indexing into it.
            this.Rows = 0;
        }
        /// <summary>
        /// 錯誤代碼
        /// </summary>
        public int StatusCode { get; set; }
        /// <summary>
        /// 錯誤代碼描述
        /// </summary>
        public string CodeDesc { get; set; }
        /// <summary>
        /// 欄位筆數
        /// </summary>
        public int Rows { get; set; }
        /// <summary>
        /// String陣列(String[])
        /// </summary>
        public string[] Deatils { get; set; }
    }
}
