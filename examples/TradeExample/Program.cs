// Plays TradeAPI's host: logs in, lists the accounts, runs one query, places one order when asked,
// asks for recovery and logs out, printing every event.
// dotnet run --project examples/TradeExample -- <id> <password> <ip> [--without-trade] [<symbol> <qty> <price>]
using System;
using System.Linq;
using System.Threading;
using Dornerel.API.Client.Stock.TradeAPI;
using Dornerel.API.Client.Stock.TradeAPI.StatusCode;

var flags = args.Where(a => a == "--without-trade").ToArray();
var rest = args.Except(flags).ToArray();
// Three positional arguments only log in and query; six add symbol, quantity and price for one
// order; any other count exits with 2.
if (rest.Length != 3 && rest.Length != 6)
{
    Console.WriteLine("usage: <id> <password> <ip> [--without-trade] [<symbol> <qty> <price>]");
    return 2;
}

var api = new TradeAPI();
api.SocketStatusEvent += (way, msg) => Console.WriteLine($"SocketStatusEvent {way}: {msg}");
api.GeneralEvent += msg => Console.WriteLine($"GeneralEvent: {msg}");
api.BulletinEvent += msg => Console.WriteLine($"BulletinEvent: {msg}");
// When ExcReport is null, only the result fields are printed.
api.OrderReportEvent += (result, msg) => Console.WriteLine(
    $"OrderReportEvent: type {result.ResultType} status {result.StatusCode} {result.CodeDesc} guid {result.OrderGuid} net no {result.ClOrdID}"
    + (result.ExcReport == null ? "" : $" | {result.ExcReport.ExecType} {result.ExcReport.BranchNo}{result.ExcReport.Account} {result.ExcReport.Symbol} {result.ExcReport.Side} {result.ExcReport.OrderQty}@{result.ExcReport.Price} book {result.ExcReport.OrderID}"));

bool withoutTrade = flags.Length > 0;
string msg;
bool ok = withoutTrade ? api.LoginWithoutTrade(rest[0], rest[1], rest[2], out msg) : api.Login(rest[0], rest[1], rest[2], out msg);
Console.WriteLine($"{(withoutTrade ? "LoginWithoutTrade" : "Login")}: {ok} {msg}");
if (!ok) return 1;
Thread.Sleep(1500);

var accounts = api.QAccountsInfo();
Console.WriteLine($"QAccountsInfo: {accounts.CodeDesc}, {accounts.Rows} rows");
foreach (var row in accounts.Deatils) Console.WriteLine($"  {row}");
// Needs at least one account row, since indexing [0] on an empty list throws; only its first two
// comma fields are used.
var first = accounts.Deatils[0].Split(',');

var query = api.QRealDelivery(first[0], first[1]);
Console.WriteLine($"QRealDelivery {first[0]}{first[1]}: {query.CodeDesc}, {query.Rows} rows");
// Deatils may be null here, so an empty array stands in.
foreach (var row in query.Deatils ?? new string[0]) Console.WriteLine($"  {row}");

if (rest.Length == 6)
{
    // The first account's fields go in the reverse order of the QRealDelivery call above; rest[3],
    // rest[4] and rest[5] are symbol, quantity and price.
    var order = api.StockOrder(OrderAction.NewOrder, first[1], first[0], OrderLotType.RoundLot, OrderType.Ordinary, SideFlag.Buy,
        DayTrade.Unable, rest[3], rest[4], rest[5], PriceFlag.LimitPrice, "", "");
    Console.WriteLine($"StockOrder: status {order.StatusCode} {order.CodeDesc} guid {order.OrderGuid}");
    Thread.Sleep(1000);
}

// Its return value is not used, so whatever it produces is seen only through the event handlers.
api.StockOrderRecover(first[0], first[1]);
Thread.Sleep(1000);
Console.WriteLine($"Logout: {api.Logout()}");
return 0;
