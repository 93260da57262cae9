// Stand-in for the back office (a sign-in and account query service): answers BillCenterHelper's GET
// requests from the users of users.json, as <respcode>, <respmsg> and one <l> a row.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Threading.Tasks;

namespace Dornerel.Stubs.Servers
{
    public sealed class BackOffice : IDisposable
    {
        public const string Prefix = "http://127.0.0.1:8080/";

        static readonly HashSet<string> RangedQueries = new HashSet<string> { "S_QHisDelivery", "S_QHisPL" };
        static readonly HashSet<string> Queries = new HashSet<string>
            { "S_QRealDelivery", "S_QThreeDayDelivery", "S_QHisDelivery", "S_QHisPL", "S_QRealPL", "S_QMaintain" };

        readonly HttpListener listener = new HttpListener();
        readonly Users users;

        public BackOffice(Users users)
        {
            this.users = users;
            listener.Prefixes.Add(Prefix);
            listener.Start();
            Task.Run(Serve);
        }

        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                var function = "";
                var parameters = new List<string>();
                foreach (var pair in (context.Request.Url.Query.TrimStart('?')).Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    var kv = pair.Split('=', 2);
                    var value = Uri.UnescapeDataString(kv.Length > 1 ? kv[1] : "");
                    if (kv[0] == "function") function = value;
                    else if (kv[0] == "p") parameters.Add(value);
                }
                var body = Encoding.UTF8.GetBytes(Answer(function, parameters.ToArray()));
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        static string Xml(string code, string message, IEnumerable<string> rows = null)
        {
            var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?><root>");
            sb.Append($"<respcode>{code}</respcode><respmsg>{SecurityElement.Escape(message)}</respmsg>");
            foreach (var row in rows ?? Enumerable.Empty<string>())
                sb.Append($"<l>{SecurityElement.Escape(row)}</l>");
            return sb.Append("</root>").ToString();
        }

        static string Row(params string[] fields) => string.Join(",", fields);

        /// <summary>
        /// One function call, with the parameters in the order the callers send them.
        /// </summary>
        public string Answer(string function, string[] p)
        {
            User user;
            switch (function)
            {
                case "SYS_QVersion":            // MType, major version, id
                    user = users.Find(Arg(p, 2));
                    if (user == null) return Xml("901", "查無此帳號");
                    return user.MinVersion.TryGetValue(Arg(p, 0), out var version)
                        ? Xml("000", "成功", new[] { version }) : Xml("903", "無此市場版本資料");
                case "SYS_Login":               // id, "", md5, MType, "1"
                    user = users.Find(Arg(p, 0));
                    return SignIn(user, Arg(p, 2), Arg(p, 3));
                case "SYS_Login2":              // "", branch, account, md5, MType, "4"
                    user = users.OwnerOf(Arg(p, 1), Arg(p, 2));
                    return SignIn(user, Arg(p, 3), Arg(p, 4));
                case "SYS_SubLogin":            // id, sub account, md5, error text
                    user = users.Find(Arg(p, 0));
                    if (user == null) return Xml("901", "查無此帳號");
                    if (!user.PasswordMatches(Arg(p, 2))) return Xml("902", "密碼錯誤");
                    var subs = user.Accounts.Where(a => a.Market == "FF" && (Arg(p, 1) == "" || a.AccountNo == Arg(p, 1))).ToList();
                    return subs.Count == 0 ? Xml("925", "無子帳號資料")
                        : Xml("000", "成功", subs.Select(a => Row(a.Market, a.Id, a.Name, a.Branch, a.AccountNo)));
                case "SYS_QAccountInfo":        // MType, id
                case "SYS_VerifyQAccount":
                    user = users.Find(Arg(p, 1));
                    if (user == null) return Xml("901", "查無此帳號");
                    if (function == "SYS_QAccountInfo" && !user.Trade) return Xml("905", "未開放API交易");
                    return Xml("000", "成功", new[] { Row(user.OrderPort.ToString(), user.PushPort.ToString(), "", "", "", "",
                        user.Multi ? "Y" : "N", user.SignEnhance ? "Y" : "N") });
                case "SYS_QMulitiAccount":      // MType, id
                    user = users.Find(Arg(p, 1));
                    if (user == null) return Xml("901", "查無此帳號");
                    var others = user.MultiAccounts.Where(a => a.Market == Arg(p, 0)).ToList();
                    return others.Count == 0 ? Xml("925", "無多帳號資料")
                        : Xml("000", "成功", others.Select(a => Row(a.Id, a.Name, a.Branch, a.AccountNo)));
            }
            if (!Queries.Contains(function)) return Xml("904", "無此功能");

            // branch, account[, start date, end date], ...
            var account = users.AllAccounts.FirstOrDefault(a => a.Branch == Arg(p, 0) && a.AccountNo == Arg(p, 1));
            if (account == null) return Xml("906", "查無帳號");
            IEnumerable<string> rows = account.Rows.TryGetValue(function, out var list) ? list : new List<string>();
            if (RangedQueries.Contains(function))
                rows = rows.Where(r => string.CompareOrdinal(r.Split(',')[0], Arg(p, 2)) >= 0 && string.CompareOrdinal(r.Split(',')[0], Arg(p, 3)) <= 0);
            return Xml("000", "成功", rows);
        }

        string SignIn(User user, string md5, string market)
        {
            if (user == null) return Xml("901", "查無此帳號");
            if (!user.PasswordMatches(md5)) return Xml("902", "密碼錯誤");
            return Xml("000", "成功", user.Accounts.Where(a => a.Market == market).Select(a => Row(a.Market, a.Id, a.Name, a.Branch, a.AccountNo)));
        }

        static string Arg(string[] p, int i) => i < p.Length ? p[i] : "";

        public void Dispose()
        {
            listener.Close();
        }
    }
}
