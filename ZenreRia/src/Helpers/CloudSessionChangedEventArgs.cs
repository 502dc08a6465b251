/*
 * Event data for a cloud session change: its kind, whether the user is logged in afterwards,
 * whether the token changed, and the resulting revision number.
 */
namespace ZenreRia.Helpers;

public enum CloudSessionChangeKind
{
    Login,
    Logout,
    ProfileUpdated,
    TokenRefreshed,
}

/// <summary>
/// CloudClient 会话变化；Revision 是变化后的会话版本号。
/// </summary>
public sealed class CloudSessionChangedEventArgs : EventArgs
{
    public CloudSessionChangedEventArgs(CloudSessionChangeKind kind, bool isLoggedIn, bool tokenChanged, int revision)
    {
        Kind = kind;
        IsLoggedIn = isLoggedIn;
        TokenChanged = tokenChanged;
        Revision = revision;
    }

    public CloudSessionChangeKind Kind { get; }
    public bool IsLoggedIn { get; }
    public bool TokenChanged { get; }
    public int Revision { get; }
}
