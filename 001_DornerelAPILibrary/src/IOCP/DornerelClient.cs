/*
 * Turns the received byte stream into whole messages. Each receive is appended to a buffer, frames
 * are found by their big5 start bytes, and a 19-byte header gives the body length. Each complete
 * header plus body is decoded and passed to OnReceiveMsg as one string. Bytes after the last
 * delivered frame stay buffered for the next receive, so a frame split across reads is completed
 * later.
 */
using Dornerel.API.Library.Helper;
using Dornerel.SDK.IOCPHelper;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Dornerel.API.Library.IOCP
{
    public class DornerelClient : AppClient
    {
        public DornerelClient(System.Net.DnsEndPoint EndPoint) : base(EndPoint, true)
        {
        }

        //定義開始字串_位元組
        private byte[] messageStartBytes = Encoding.GetEncoding("big5").GetBytes("8=Dornerels|");
        /// <summary>
        /// Holds received bytes not yet used by a delivered frame. It is emptied and refilled with
        /// the remainder only after at least one frame is delivered; otherwise it keeps growing
        /// with each receive.
        /// </summary>
        private System.IO.MemoryStream inMessageBuffer = new System.IO.MemoryStream();

        public override void HandleReceive(byte[] buffer)
        {
            //2017-10-27 因電文結構有修改,開始字串8=Dornerels| 12字，加上9=及5位長度值共19個位元組
            int messageTotalCount, endIndex, jumpBytes;
            string headerMsg, bodyMsg, onMsg;
            int headerLenth = 19, lastEndIndex = -1;
            inMessageBuffer.Write(buffer, 0, buffer.Length);
            byte[] inMsgBytes = inMessageBuffer.ToArray();  //將MemoryStream所有資料放到陣列
            messageTotalCount = inMsgBytes.Length;  //要處理的byte陣列總長度
            // Gives every offset where the start bytes occur, in ascending order. Each offset past
            // the last delivered frame is tried as a possible frame start.
            int[] startIndexArry = ByteArrayHelper.Locate(inMsgBytes, messageStartBytes); //要處理的byte陣列，找到所有指定開始字串的探訪位置放陣列中
            foreach (int startIndex in startIndexArry)
            {
                // Skips start bytes that fall inside the body of a frame already delivered in this
                // pass.
                if (startIndex < lastEndIndex) continue;
                endIndex = startIndex + headerLenth; //endIndex => 要處理的byte的頭部電文的結束的探訪位置
                //終止條件1. 頭部電文的結束的探訪位置大於陣列最後的探訪位置
                if (endIndex > messageTotalCount)
                {
                    break;
                }
                //將headerData轉成字串
                headerMsg = Encoding.GetEncoding("big5").GetString(inMsgBytes, startIndex, headerLenth);
                //轉為dic
                Dictionary<uint, string> headerDic = MsgHelper.ParseMessageToDic(headerMsg);

                //9=收到後payload的電文長度
                if (headerDic.Count != 2 || !headerDic.TryGetValue(9, out string payLoadLenth) || !int.TryParse(payLoadLenth, out int len) || len < 1)
                {
                    continue;
                }
                //jumpBytes => 已累積可要處理的byte已探訪到的Header(19)及payload部份的位置值。
                jumpBytes = endIndex + len;
                //驗證條件:若已累積的jumpBytes大於該回合要處理的byte的陣列總長度
                if (jumpBytes > messageTotalCount)
                {
                    break;
                }
                bodyMsg = Encoding.GetEncoding("big5").GetString(inMsgBytes, endIndex, len);
                lastEndIndex = jumpBytes;
                onMsg = headerMsg + bodyMsg;

                OnReceiveMsg(onMsg);
            }

            //表示處理過資料，將剩下搬到最前面的位置
            if (lastEndIndex != -1)
            {
                inMessageBuffer.SetLength(0);
                int validLength = inMsgBytes.Length - lastEndIndex;
                if (validLength > 0)
                {
                    inMessageBuffer.Write(inMsgBytes, lastEndIndex,
                        inMsgBytes.Length - lastEndIndex);
                }
            }
        }
    }
}
