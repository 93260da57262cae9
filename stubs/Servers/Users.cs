// Stand-in data for the servers in stubs/Servers: the users of users.json and the gateway's ports.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Dornerel.Stubs.Servers
{
    public class Account
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Market { get; set; }
        public string Branch { get; set; }
        public string AccountNo { get; set; }
        public Dictionary<string, List<string>> Rows { get; set; } = new Dictionary<string, List<string>>();
    }

    public class User
    {
        public string Id { get; set; }
        public string Password { get; set; }
        public string Name { get; set; }
        public bool Trade { get; set; }
        public bool Multi { get; set; }
        public bool SignEnhance { get; set; }
        public int OrderPort { get; set; }
        public int PushPort { get; set; }
        public Dictionary<string, string> MinVersion { get; set; } = new Dictionary<string, string>();
        public List<Account> Accounts { get; set; } = new List<Account>();
        public List<Account> MultiAccounts { get; set; } = new List<Account>();

        /// <summary>
        /// The callers send the lower-case hex MD5 of the password.
        /// </summary>
        public bool PasswordMatches(string md5)
        {
            return string.Equals(md5, Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(Password))), StringComparison.OrdinalIgnoreCase);
        }
    }

    public class Users
    {
        public List<User> All { get; set; } = new List<User>();
        public int GatewayOrderPort { get; set; }
        public int GatewayPushPort { get; set; }

        public static Users Load(string path)
        {
            var doc = JsonDocument.Parse(File.ReadAllText(path));
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var gateway = doc.RootElement.GetProperty("gateway");
            var users = new Users
            {
                GatewayOrderPort = gateway.GetProperty("orderPort").GetInt32(),
                GatewayPushPort = gateway.GetProperty("pushPort").GetInt32(),
            };
            foreach (var u in doc.RootElement.GetProperty("users").EnumerateArray())
            {
                var user = u.Deserialize<User>(options);
                user.Accounts = ReadAccounts(u, "accounts", user, options);
                user.MultiAccounts = ReadAccounts(u, "multiAccounts", user, options);
                users.All.Add(user);
            }
            return users;
        }

        static List<Account> ReadAccounts(JsonElement user, string name, User owner, JsonSerializerOptions options)
        {
            var list = new List<Account>();
            if (!user.TryGetProperty(name, out var accounts)) return list;
            foreach (var a in accounts.EnumerateArray())
            {
                var account = a.Deserialize<Account>(options);
                account.AccountNo = a.GetProperty("account").GetString();
                account.Id ??= owner.Id;
                account.Name ??= owner.Name;
                list.Add(account);
            }
            return list;
        }

        public User Find(string id)
        {
            return All.FirstOrDefault(u => u.Id == id);
        }

        public IEnumerable<Account> AllAccounts => All.SelectMany(u => u.Accounts.Concat(u.MultiAccounts));

        public User OwnerOf(string branch, string account)
        {
            return All.FirstOrDefault(u => u.Accounts.Any(a => a.Branch == branch && a.AccountNo == account));
        }
    }
}
