/*
 * Holds a session's account and optional balance; the two checks treat an empty account
 * differently.
 */
using System.Numerics;

namespace Welrodex.Lib.Data;

public class SessionData
{

    public BigInteger? Balance { get; set; }
    public string Account { get; set; }

    public bool IsLoggedIn()
    {
        return !string.IsNullOrEmpty(Account);
    }
    /// <summary>
    /// An empty account string counts as initialized here but not as logged in.
    /// </summary>
    public bool IsInitialized()
    {
        return Account != null;
    }
}
