/*
 * Turns part of the settings into JSON tagged with a kind field, and seals or opens that JSON with
 * a password. A sealed copy is the 8-byte magic, a 16-byte salt, a 16-byte IV, the AES ciphertext
 * and a 32-byte HMAC. Keys derives both keys from the password and salt. Open checks the length
 * and magic, then checks the MAC before it decrypts.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DalreLix;

/// <summary>
/// The password-encrypted copy of the settings: PBKDF2-SHA256 key, AES-CBC, then HMAC-SHA256
/// over everything before the MAC.
/// </summary>
internal static class Backup
{
    const string NotACopy = "Это не резервная копия DalreLix";
    const string Kind = "DalreLix-backup";
    const int Iterations = 100000;
    static readonly byte[] Magic = Encoding.ASCII.GetBytes("DLXBAK1\n");

    /// <summary>
    /// Only these fields go into a copy; AuthToken, LoginCode, the install flags and the saved
    /// proxy values of AppState are left out.
    /// </summary>
    public sealed class Data
    {
        public string SubUrl { get; set; } = "";
        public List<ServerItem> Servers { get; set; } = new();
        public string Selected { get; set; } = "";
        public bool AutoStart { get; set; }
        public bool TunMode { get; set; }
        public string? Backdrop { get; set; }
        public bool AutoSelect { get; set; }
        public string InstallSecret { get; set; } = "";
    }

    public static string ToJson(AppState s)
    {
        var d = new Data
        {
            SubUrl = s.SubUrl, Servers = s.Servers, Selected = s.Selected, AutoStart = s.AutoStart,
            TunMode = s.TunMode, Backdrop = s.Backdrop, AutoSelect = s.AutoSelect, InstallSecret = s.InstallSecret,
        };
        var o = JsonSerializer.SerializeToNode(d)!.AsObject();
        // The kind marker lets FromJson reject JSON that is valid but is not a settings copy.
        o["kind"] = Kind;
        return o.ToJsonString();
    }

    public static Data FromJson(string json)
    {
        try
        {
            // Both checks must pass, and Data has no kind property, so the marker is ignored on
            // deserialization.
            if (JsonNode.Parse(json) is JsonObject o && Api.S(o, "kind") == Kind
                && JsonSerializer.Deserialize<Data>(json) is { } d)
            {
                d.Servers ??= new();
                return d;
            }
        }
        catch (JsonException) { }
        // Malformed JSON, a missing or different kind, and a null result all end here as the same
        // InvalidDataException.
        throw new InvalidDataException(NotACopy);
    }

    public static byte[] Seal(string json, string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var (enc, mac) = Keys(password, salt);
        using var aes = Aes.Create();
        aes.Key = enc;
        aes.GenerateIV();
        byte[] cipher;
        using (var e = aes.CreateEncryptor())
        {
            var plain = Encoding.UTF8.GetBytes(json);
            cipher = e.TransformFinalBlock(plain, 0, plain.Length);
        }
        var body = Magic.Concat(salt).Concat(aes.IV).Concat(cipher).ToArray();
        using var h = new HMACSHA256(mac);
        return body.Concat(h.ComputeHash(body)).ToArray();
    }

    public static string Open(byte[] data, string password)
    {
        // head is the magic (8), the salt (16) and the IV (16), so 40 bytes.
        int head = Magic.Length + 32;
        // The smallest accepted size is 40 + 16 + 32 = 88: the header, one AES block and the MAC.
        if (data.Length < head + 16 + 32 || !data.Take(Magic.Length).SequenceEqual(Magic))
            throw new InvalidDataException(NotACopy);
        var (enc, mac) = Keys(password, data.Skip(Magic.Length).Take(16).ToArray());
        int bodyLen = data.Length - 32;
        using (var h = new HMACSHA256(mac))
        {
            var want = h.ComputeHash(data, 0, bodyLen);
            int diff = 0;
            // Every one of the 32 bytes is compared with no early exit, so the time taken does not
            // depend on where a mismatch lies. A wrong password fails here, before decryption.
            for (int i = 0; i < 32; i++) diff |= want[i] ^ data[bodyLen + i];
            if (diff != 0) throw new CryptographicException("MAC mismatch");
        }
        using var aes = Aes.Create();
        aes.Key = enc;
        aes.IV = data.Skip(Magic.Length + 16).Take(16).ToArray();
        using var d = aes.CreateDecryptor();
        // The ciphertext runs from offset 40 up to the MAC. For a 120-byte file, bodyLen is 88, so
        // 48 bytes are decrypted.
        return Encoding.UTF8.GetString(d.TransformFinalBlock(data, head, bodyLen - head));
    }

    private static (byte[], byte[]) Keys(string password, byte[] salt)
    {
        using var kdf = new Rfc2898DeriveBytes(password, salt, Iterations, HashAlgorithmName.SHA256);
        // The 64 derived bytes are split in two: the first 32 are the AES-256 key and the last 32
        // are the HMAC key.
        var k = kdf.GetBytes(64);
        return (k.Take(32).ToArray(), k.Skip(32).ToArray());
    }
}
