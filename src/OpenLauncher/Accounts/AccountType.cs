namespace OpenLauncher.Accounts
{
    /// <summary>
    /// Members are 0, 1, 2 in declared order; default(AccountType) is Offline.
    /// </summary>
    public enum AccountType { Offline, Microsoft, Yggdrasil }
}
