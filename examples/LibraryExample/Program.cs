// Plays the library's caller, a gateway: a stock login checked against SQL Server and the back office,
// then one order checked, numbered, recorded and read back for recovery.
// dotnet run --project examples/LibraryExample -- "<SQL Server connection string>" <back-office URL>
using System;
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Dornerel.API.Library.Helper;

if (args.Length != 2)
{
    Console.WriteLine("usage: \"<SQL Server connection string>\" <back-office URL>");
    return 2;
}
string sqlConn = args[0], url = args[1];
// NetNoHelper2 keeps NetNo.xml in the working directory: the one shipped beside this program.
Directory.SetCurrentDirectory(AppContext.BaseDirectory);

string md5 = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes("pass1234"))).ToLowerInvariant();
string loginMsg = MsgHelper.ComposeLoginMsg("A123456789", md5, false, "1.0.0.0");
Console.WriteLine($"login message: {loginMsg}");
var login = MsgHelper.ParseMessageToDic(loginMsg);

LoginVerifyHelper.ConnNumDic = new ConcurrentDictionary<string, int>();
LoginVerifyHelper.CusLoginTime = new ConcurrentDictionary<string, DateTime>();
string code = "", id = "";
ushort ordLimit = 0;
bool logined = false;
string result = LoginVerifyHelper.S_Login(login, sqlConn, url, ref code, ref id, ref ordLimit, ref logined);
Console.WriteLine($"S_Login: {result} (code {code}, orders a second {ordLimit}, connections {(LoginVerifyHelper.ConnNumDic.TryGetValue(id, out int n) ? n : 0)})");
if (!logined) return 1;

string orderMsg = MsgHelper.ComposeNewOrderMsg("A", "1234567", "0", "0", "2330", "B", Guid.NewGuid().ToString(), "1", "500", "", "", "", id, "N", "", "Z");
bool valid = MsgHelper.SOrderVerification(MsgHelper.ParseMessageToDic(orderMsg), out string err);
Console.WriteLine($"SOrderVerification: {valid} {err}");
if (!valid) return 1;

string netNo = NetNoHelper2.GetNetNo();
Console.WriteLine($"net number: {netNo}");
Console.WriteLine($"numbered order: {MsgHelper.ReplaceMsg(orderMsg, netNo, "127.0.0.1")}");
AccessDBHelper.Insert_OrderReceive(sqlConn, "S", netNo, "A1234567", $"A1234567-{netNo}");
DataTable recovered = AccessDBHelper.Query_OrderRecover(sqlConn, "S", "A1234567", out err);
Console.WriteLine($"Query_OrderRecover: {string.Join(", ", recovered.Rows.Cast<DataRow>().Select(r => r["UniqueKey"]))} {err}");
return 0;
