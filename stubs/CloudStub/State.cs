// Stand-in for the cloud server (not the real service): its state, kept as JSON in the data folder.
using System.Security.Cryptography;
using System.Text;
using EvteNor.Cloud;
using EvteNor.Serialization;

namespace CloudStub;

public sealed class StubUser
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Email { get; set; } = "";
    public string Phone { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Bio { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public string PasswordSalt { get; set; } = "";
    public CloudLibraryDocument Library { get; set; } = CloudLibraryDocument.Empty("cloud");
    /// <summary>sha256 → (ext, size) of the files this user may download.</summary>
    public Dictionary<string, StubFile> Files { get; set; } = new();
    public int Points { get; set; }
    public string LastCheckin { get; set; } = "";
    public List<StubLedger> Ledger { get; set; } = new();
    public List<StubTask> Tasks { get; set; } = new();
    public Dictionary<string, int> Quotes { get; set; } = new();
}

public sealed record StubFile(string Ext, long Size);

public sealed record StubLedger(int Delta, string Reason, string CreatedAt);

public sealed class StubSession
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string UserId { get; set; } = "";
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public string Platform { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string LastSeenAt { get; set; } = "";
}

public sealed class StubTask
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string ClientRequestId { get; set; } = "";
    public string TaskType { get; set; } = "";
    public string CapabilityId { get; set; } = "";
    public string Status { get; set; } = "queued";
    public bool Hidden { get; set; }
    public string CreatedAt { get; set; } = "";
    public int Points { get; set; }
    public string DraftContent { get; set; } = "";
    public int DraftVersion { get; set; }
}

public sealed class StubShare
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Code { get; set; } = "";
    public string OwnerId { get; set; } = "";
    public string Title { get; set; } = "";
    public CloudPlaylist Playlist { get; set; } = new();
    public List<CloudSong> Songs { get; set; } = new();
}

public sealed class StubState
{
    public List<StubUser> Users { get; set; } = new();
    public List<StubSession> Sessions { get; set; } = new();
    public List<StubShare> Shares { get; set; } = new();

    public static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");

    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    public static (string Hash, string Salt) HashPassword(string password, string? salt = null)
    {
        var saltBytes = salt is null ? RandomNumberGenerator.GetBytes(16) : Convert.FromHexString(salt);
        var hash = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), saltBytes, 100_000, HashAlgorithmName.SHA256, 32);
        return (Convert.ToHexString(hash), Convert.ToHexString(saltBytes));
    }
}

/// <summary>
/// Loads and saves the state file; every change goes through <see cref="Change"/> under one lock.
/// </summary>
public sealed class StateStore
{
    private readonly object _gate = new();
    private readonly string _file;
    private readonly StubState _state;

    public StateStore(string dataDir)
    {
        DataDir = dataDir;
        Directory.CreateDirectory(Path.Combine(dataDir, "blobs"));
        Directory.CreateDirectory(Path.Combine(dataDir, "uploads"));
        _file = Path.Combine(dataDir, "state.json");
        _state = File.Exists(_file) ? SolratraJson.Deserialize<StubState>(File.ReadAllText(_file)) ?? new() : new();
    }

    public string DataDir { get; }

    public string BlobPath(string sha) => Path.Combine(DataDir, "blobs", sha.ToLowerInvariant());

    public T Read<T>(Func<StubState, T> read)
    {
        lock (_gate) return read(_state);
    }

    public T Change<T>(Func<StubState, T> change)
    {
        lock (_gate)
        {
            var result = change(_state);
            File.WriteAllText(_file, SolratraJson.Serialize(_state));
            return result;
        }
    }
}
