/*
 * Persists the client session for the current Windows user. The SessionState is stored as JSON
 * encrypted with DPAPI in session.dat, and the device id is also kept as plain text in
 * device_id.txt, so it survives a lost or unreadable session file. The constructor creates the
 * folder, computes a machine fingerprint and loads state. Changes to State reach disk only through
 * Save.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Ralvadex.Messenger.Core;
using Ralvadex.Messenger.Core.Session;

namespace Ralvadex.Messenger.Api;

public sealed class SessionStore
{
    private readonly string _path;
    private readonly string _devicePath;

    public SessionState State { get; private set; } = new();
    public string HardwareFingerprint { get; }

    public SessionStore(string? root = null)
    {
        var dir = root ?? AppIdentity.LocalRoot;
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "session.dat");
        _devicePath = Path.Combine(dir, "device_id.txt");
        HardwareFingerprint = ComputeFingerprint();
        Load();
    }

    /// <summary>
    /// Looks in memory first, then in device_id.txt, and only then creates a new id of the form
    /// win- plus 32 hex digits, writing it to the file at once so later runs reuse it.
    /// </summary>
    public string EnsureDeviceId()
    {
        if (!string.IsNullOrWhiteSpace(State.DeviceId))
            return State.DeviceId;
        if (File.Exists(_devicePath))
        {
            State.DeviceId = File.ReadAllText(_devicePath).Trim();
            if (!string.IsNullOrWhiteSpace(State.DeviceId))
                return State.DeviceId;
        }

        State.DeviceId = "win-" + Guid.NewGuid().ToString("N");
        File.WriteAllText(_devicePath, State.DeviceId);
        return State.DeviceId;
    }

    public void Load()
    {
        EnsureDeviceId();
        if (!File.Exists(_path))
            return;
        try
        {
            // Decryption works only for the same Windows user; a file from another account, or any
            // corrupt data, lands in the catch and leaves a fresh state that keeps only the device
            // id.
            var raw = ProtectedData.Unprotect(File.ReadAllBytes(_path), null, DataProtectionScope.CurrentUser);
            var loaded = JsonSerializer.Deserialize<SessionState>(raw);
            if (loaded is not null)
            {
                // Keeps the device id already resolved when the saved state has none.
                loaded.DeviceId ??= State.DeviceId;
                State = loaded;
            }
        }
        catch
        {
            State = new SessionState { DeviceId = EnsureDeviceId() };
        }
    }

    public void Save()
    {
        EnsureDeviceId();
        var plain = JsonSerializer.SerializeToUtf8Bytes(State);
        var enc = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(_path, enc);
        if (!string.IsNullOrWhiteSpace(State.DeviceId))
            File.WriteAllText(_devicePath, State.DeviceId);
    }

    /// <summary>Сброс токенов; deviceId и baseUrl сохраняются.</summary>
    public void ClearTokens()
    {
        var id = State.DeviceId;
        var baseUrl = State.BaseUrl;
        State = new SessionState { DeviceId = id, BaseUrl = baseUrl };
        Save();
    }

    private static string ComputeFingerprint()
    {
        // The value changes whenever the machine name, user name or OS version string changes; the
        // SHA-256 hex is cut to 32 characters, which is the first 16 bytes, and lower-cased.
        var raw = $"{Environment.MachineName}|{Environment.UserName}|{Environment.OSVersion}";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        return Convert.ToHexString(hash)[..32].ToLowerInvariant();
    }
}
