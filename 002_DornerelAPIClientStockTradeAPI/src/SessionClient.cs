/*
 * Appends bytes from each receive to an instance buffer, finds every start marker in the bytes
 * accumulated so far, and passes each complete body, decoded as big5, to OnReceiveMsg. Bytes after
 * the last delivered message stay buffered, so a message split across receives is finished on a
 * later call.
 */
using Dornerel.API.Library.Helper;
using System.IO;
using System.Text;
using Dornerel.SDK.IOCPHelper;
using System.Net;

namespace Dornerel.API.Client.Stock.TradeAPI
{
    /// <summary>
    /// Frames a received byte stream into messages: each starts with a fixed marker, is followed by
    /// a 19-byte header carrying the body length under key 9, and then the body.
    /// </summary>
    public class SessionClient : AppClient
    {
        MemoryStream inMessageBuffer = new MemoryStream();
        byte[] messageStartBytes = Encoding.GetEncoding("big5").GetBytes("8=Dornerels|");

        public SessionClient(DnsEndPoint EndPoint)
            : base(EndPoint, true)
        {

        }

        public override void HandleReceive(byte[] buffer)
        {
            int msgLeng, msgStart, msgEnd;
            string msg, decoding;
            // msgClipLength stays -1 until a message is delivered, then holds the end offset of
            // the last delivered one.
            int headerLeng = 19, msgClipLength = -1;
            inMessageBuffer.Write(buffer, 0, buffer.Length);
            byte[] msgBytes = inMessageBuffer.ToArray();

            msgLeng = msgBytes.Length;

            int[] msgStarts = ByteArrayHelper.Locate(msgBytes, messageStartBytes);

            foreach (var start in msgStarts)
            {
                // A start inside a message already delivered is part of its body.
                if (start < msgClipLength) continue;
                //最小的内容是19位
                msgStart = start; msgEnd = start + headerLeng; if (msgEnd > msgLeng) break;
                // The 19 header bytes include the marker itself.
                msg = Encoding.GetEncoding("big5").GetString(msgBytes, start, headerLeng);

                var msgDic = MsgHelper.ParseMessageToDic(msg);
                // A header that does not parse to exactly two fields is skipped, and the next
                // marker is tried.
                if (!(msgDic.Count == 2))
                {
                    continue;
                }

                string strMsgLen;
                if (!msgDic.TryGetValue(9, out strMsgLen))
                {
                    continue;
                }

                int intMsgLen;
                if (!int.TryParse(strMsgLen, out intMsgLen) || intMsgLen < 1)
                {
                    continue;
                }

                // Example: marker at 0, key 9 equal to 50, so the body spans bytes 19 to 68 and
                // msgEnd is 69; with only 60 bytes buffered the loop stops and waits for more
                // data.
                msgEnd = msgEnd + intMsgLen; if (msgEnd > msgLeng) break;

                decoding = Encoding.GetEncoding("big5").GetString(msgBytes, msgStart + headerLeng, intMsgLen);
                msgClipLength = msgEnd;

                OnReceiveMsg(decoding);
            }

            // When nothing was delivered, the whole buffer, just appended to, is kept as is.
            if (msgClipLength != -1)
            {
                inMessageBuffer.SetLength(0);// Flush 緩衝區內容
                //Message 不完整，切掉已讀取的部分
                int remainLeng = msgBytes.Length - msgClipLength;
                if (remainLeng > 0)
                {
                    inMessageBuffer.Write(msgBytes, msgClipLength, msgBytes.Length - msgClipLength);
                }
            }
        }
    }
}
