/*
 * Saves the approved client session as client-session.json under the user's local application data
 * folder. The session sits in an envelope together with a hex HMAC-SHA256 tag, so a file whose
 * values were edited is rejected. The key is 32 random bytes kept next to the session file,
 * encrypted with DPAPI for the current Windows user. Saving creates the key on first use, but
 * loading only reads an existing key. LoadAsync deletes the file and returns null when the session
 * is absent, the tag does not match, the key cannot be read, or the JSON cannot be parsed.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PerakendeTakip.Client.Models;

namespace PerakendeTakip.Client.Services;

internal sealed class ClientSessionProtector
{
    private const string KeyFileName = "client-session.key";
    /// <summary>
    /// Non-indented output from a fixed anonymous type gives the same bytes for the same field
    /// values, which keeps the MAC reproducible between saving and loading.
    /// </summary>
    private static readonly JsonSerializerOptions CanonicalJsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };

    private readonly string _keyFilePath;

    public ClientSessionProtector(string sessionDirectory)
    {
        _keyFilePath = Path.Combine(sessionDirectory, KeyFileName);
    }

    /// <summary>
    /// Returns null when no key could be read or created. SaveAsync treats that as a failure and
    /// throws.
    /// </summary>
    public async Task<string?> CreateMacAsync(PersistedClientSession session, CancellationToken cancellationToken)
    {
        var key = await GetOrCreateKeyAsync(cancellationToken);
        return key is null ? null : ComputeMac(session, key);
    }

    public async Task<bool> ValidateAsync(
        PersistedClientSession session,
        string? sessionMac,
        CancellationToken cancellationToken)
    {
        if (session is null || string.IsNullOrWhiteSpace(sessionMac))
        {
            return false;
        }

        // This only reads the key and never creates one. If the key file is missing or cannot be
        // decrypted, for example under another Windows user, validation fails, because a fresh key
        // could never match the stored tag.
        var existingKey = await ReadExistingKeyAsync(cancellationToken);
        if (existingKey is null)
        {
            return false;
        }

        var expectedMac = ComputeMac(session, existingKey);
        try
        {
            // A tag that is not valid hex throws FormatException and returns false.
            // FixedTimeEquals returns false when the lengths differ, and its running time does not
            // depend on where the bytes differ.
            var actualBytes = Convert.FromHexString(sessionMac.Trim());
            var expectedBytes = Convert.FromHexString(expectedMac);
            return CryptographicOperations.FixedTimeEquals(actualBytes, expectedBytes);
        }
        catch
        {
            return false;
        }
    }

    private string ComputeMac(PersistedClientSession session, byte[] key)
    {
        // Each field is trimmed and null becomes "". For example, " Satis " and "Satis" produce
        // the same tag.
        var payload = JsonSerializer.Serialize(new
        {
            MachineName = Normalize(session.MachineName),
            ApprovedRole = Normalize(session.ApprovedRole),
            RequestCode = Normalize(session.RequestCode),
            CenterName = Normalize(session.CenterName),
            CenterBaseUrl = Normalize(session.CenterBaseUrl),
            Status = Normalize(session.Status)
        }, CanonicalJsonOptions);

        var payloadBytes = Encoding.UTF8.GetBytes(payload);
        var macBytes = HMACSHA256.HashData(key, payloadBytes);
        return Convert.ToHexString(macBytes);
    }

    private async Task<byte[]?> GetOrCreateKeyAsync(CancellationToken cancellationToken)
    {
        var existingKey = await ReadExistingKeyAsync(cancellationToken);
        if (existingKey is not null)
        {
            return existingKey;
        }

        var freshKey = RandomNumberGenerator.GetBytes(32);
        try
        {
            // With the CurrentUser scope, only the same Windows user account can decrypt the key
            // file. If encrypting or writing fails, the method returns null.
            var protectedKey = ProtectedData.Protect(freshKey, null, DataProtectionScope.CurrentUser);
            await File.WriteAllBytesAsync(_keyFilePath, protectedKey, cancellationToken);
            return freshKey;
        }
        catch
        {
            return null;
        }
    }

    private async Task<byte[]?> ReadExistingKeyAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_keyFilePath))
        {
            return null;
        }

        try
        {
            var protectedKey = await File.ReadAllBytesAsync(_keyFilePath, cancellationToken);
            return ProtectedData.Unprotect(protectedKey, null, DataProtectionScope.CurrentUser);
        }
        catch
        {
            return null;
        }
    }

    private static string Normalize(string? value) => value?.Trim() ?? string.Empty;
}

public sealed class ClientSessionStore
{
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string _sessionFilePath;
    private readonly ClientSessionProtector _sessionProtector;

    public ClientSessionStore()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var appFolder = Path.Combine(localAppData, "PerakendeTakip", "Client");
        // CreateDirectory does nothing when the folder already exists. The constructor can run
        // repeatedly without side effects.
        Directory.CreateDirectory(appFolder);
        _sessionFilePath = Path.Combine(appFolder, "client-session.json");
        _sessionProtector = new ClientSessionProtector(appFolder);
    }

    public async Task<PersistedClientSession?> LoadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_sessionFilePath))
        {
            return null;
        }

        try
        {
            await using var stream = File.OpenRead(_sessionFilePath);
            PersistedClientSessionEnvelope? envelope = await JsonSerializer.DeserializeAsync<PersistedClientSessionEnvelope>(
                stream,
                SerializerOptions,
                cancellationToken);

            // A missing session object, a blank tag, and a tag that does not match all end the
            // same way: the file is deleted.
            if (envelope?.Session is null ||
                !await _sessionProtector.ValidateAsync(envelope.Session, envelope.SessionMac, cancellationToken))
            {
                await ClearAsync();
                return null;
            }

            return envelope.Session;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Unreadable or malformed JSON is handled the same way as a bad MAC. A cancel reaches
            // the caller and leaves the file.
            await ClearAsync();
            return null;
        }
    }

    public async Task SaveAsync(PersistedClientSession session, CancellationToken cancellationToken)
    {
        // The key is created here if it does not exist yet. If that fails, the method throws
        // before the file is touched, so an earlier save is kept.
        var mac = await _sessionProtector.CreateMacAsync(session, cancellationToken);
        if (string.IsNullOrWhiteSpace(mac))
        {
            throw new InvalidOperationException("Client oturumu guvenli olarak kaydedilemedi.");
        }

        var envelope = new PersistedClientSessionEnvelope
        {
            Session = session,
            SessionMac = mac
        };

        // File.Create truncates any existing file before the new envelope is written.
        await using var stream = File.Create(_sessionFilePath);
        await JsonSerializer.SerializeAsync(stream, envelope, SerializerOptions, cancellationToken);
    }

    /// <summary>
    /// The deletion runs synchronously, and the method returns an already completed task.
    /// </summary>
    public Task ClearAsync()
    {
        if (File.Exists(_sessionFilePath))
        {
            File.Delete(_sessionFilePath);
        }

        return Task.CompletedTask;
    }

    private sealed class PersistedClientSessionEnvelope
    {
        public PersistedClientSession? Session { get; set; }

        public string SessionMac { get; set; } = string.Empty;
    }
}
