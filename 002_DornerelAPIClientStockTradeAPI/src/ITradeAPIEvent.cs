using System;
using System.Runtime.InteropServices; //For COM
using Dornerel.API.Client.Stock.TradeAPI.StatusCode;
using Dornerel.API.Client.Stock.TradeAPI.RetunClass;

namespace Dornerel.API.Client.Stock.TradeAPI
{
    /// <summary>
    /// This is a dispatch-only source interface, so COM clients bind events by DispId. Changing the
    /// numbers 13 to 16 breaks clients that are already compiled.
    /// </summary>
    [ComVisible(true), Guid("F9034EFE-F6B5-45F7-94FA-DBB6CB86B86B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ITradeAPIEvent
    {
        /// <summary>
        /// 通訊端事件
        /// </summary>
        /// <param name="connection">Send / Receive</param>
        /// <param name="message">訊息</param>
        [DispId(13)]
        void SocketStatusEvent(ConnectionWay connection, string message);

        /// <summary>
        /// 一般事件
        /// </summary>
        [DispId(14)]
        void GeneralEvent(string GeneralEventMsg);

        /// <summary>
        /// 委託回報事件
        /// </summary>
        [DispId(15)]
        void OrderReportEvent(OrderResult oresult, string OrigMsg);

        /// <summary>
        /// 公告事件
        /// </summary>
        /// <param name="BulletinMsg">公告訊息</param>
        [DispId(16)]
        void BulletinEvent(string BulletinMsg);
    }
}
