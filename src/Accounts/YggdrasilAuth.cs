using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using OpenLauncher.Core;

namespace OpenLauncher.Accounts
{
    public static class YggdrasilAuth
    {
        public static Task<string> ResolveApiAsync(string input, CancellationToken ct) => throw new NotImplementedException("[accounts]");
        public static Task<List<Account>> LoginAsync(string api, string user, string password, CancellationToken ct) => throw new NotImplementedException("[accounts]");
        public static Task<Account> SelectProfileAsync(Account acc, string uuid, string name, CancellationToken ct) => throw new NotImplementedException("[accounts]");
        public static Task<bool> ValidateAsync(Account acc, CancellationToken ct) => throw new NotImplementedException("[accounts]");
        public static Task RefreshAsync(Account acc, CancellationToken ct) => throw new NotImplementedException("[accounts]");
        public static Task<JNode> GetMetadataAsync(string api, CancellationToken ct) => throw new NotImplementedException("[accounts]");
    }
}
