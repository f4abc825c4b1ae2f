using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SqlPerfMonitor.Core;

/// <summary>
/// Validates a product key offline.
///
/// A key is an 8-byte payload followed by a 64-byte ECDSA P-256 signature over it:
///   byte 0: format version   (1)
///   byte 1: product id       (1 = NAF SQL Live Monitor)
///   byte 2..3: expiry, date as days since 2000-01-01 (0 = perpetual)
///   byte 4..7: serial number
/// Expiry in days gives a ~179-year range at daily resolution.
///
/// The public key is fixed in the app. Keys for another product are rejected,
/// because the product id is inside the signed payload.
/// </summary>
public static class License
{
    public static string UserKeyFile { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "SqlPerfMonitor", "license.key");

    public static string MachineKeyFile { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "SqlPerfMonitor", "license.key");

    public const byte FormatVersion = 1;

    /// <summary>Product identifier. Keys for any other product are rejected.</summary>
    public const byte ProductId = 1;

    /// <summary>
    /// P-256 public key, Base64 SubjectPublicKeyInfo (DER).
    /// </summary>
    public const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEBWOrZxiMlRVXqtzmLc+hiLurkyWRjkjvbFP/PU6Ul2wJ82HBwI1QRgyV5JLO52+2j9MDZqme3c9pgoNprQISyQ==";

    // Base32 Crockford style alphabet: no I, L, O, U to avoid reading errors.
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    private const int PayloadLength = 8;
    private const int SignatureLength = 64;
    private const int GroupLength = 4;

    private static readonly DateOnly Epoch = new(2000, 1, 1);

    // ------------------------------------------------------------------
    // Signing
    // ------------------------------------------------------------------

    /// <param name="expires">Null for a perpetual product key.</param>
    public static string Create(uint serial, DateOnly? expires, ECDsa privateKey)
    {
        var payload = new byte[PayloadLength];
        payload[0] = FormatVersion;
        payload[1] = ProductId;
        // DayNumber difference from the epoch. For example, 2000-01-02 gives 1 and 2000-01-01
        // gives 0. Zero is reserved for perpetual keys, so a dated key must fall within 1..65535.
        int days = expires is { } e ? e.DayNumber - Epoch.DayNumber : 0;
        if (expires is not null && (days < 1 || days > ushort.MaxValue))
            throw new ArgumentOutOfRangeException(nameof(expires),
                $"Expiry date must be between {Epoch.AddDays(1):yyyy-MM-dd} and {Epoch.AddDays(ushort.MaxValue):yyyy-MM-dd}.");
        // A perpetual key stores 0 here. The range check above keeps the cast from truncating.
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(2), (ushort)days);
        BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(4), serial);

        // The IEEE P1363 format always yields a fixed 64-byte r||s signature for P-256. That keeps
        // the blob at exactly 72 bytes, which Validate relies on.
        var signature = privateKey.SignData(payload, HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

        var blob = new byte[payload.Length + signature.Length];
        Buffer.BlockCopy(payload, 0, blob, 0, payload.Length);
        Buffer.BlockCopy(signature, 0, blob, payload.Length, signature.Length);
        // 72 bytes is 576 bits, which encodes to 116 characters (4 padding bits). Formatted, that
        // is 29 dash-separated groups of 4.
        return Format(Encode(blob));
    }

    // ------------------------------------------------------------------
    // Validation (runs inside the app, no network required)
    // ------------------------------------------------------------------

    public static LicenseCheck Validate(string key, DateOnly today, string publicKey = PublicKey)
    {
        if (string.IsNullOrWhiteSpace(key))
            return new LicenseCheck(LicenseStatus.Missing, null, "Please enter a product key.");

        // Normalize must run first. The alphabet has no I, L or O, so Decode would reject those
        // characters otherwise.
        var blob = Decode(Normalize(key));
        // Any length other than 72 bytes fails here, before any crypto runs.
        if (blob is null || blob.Length != PayloadLength + SignatureLength)
            return new LicenseCheck(LicenseStatus.Invalid, null,
                "This is not a valid product key. Please check your entry.");

        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);

        var payload = blob.AsSpan(0, PayloadLength);
        bool ok = ecdsa.VerifyData(
            payload,
            blob.AsSpan(PayloadLength), HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        if (!ok)
            return new LicenseCheck(LicenseStatus.Invalid, null,
                "This is not a valid product key. Please check your entry.");

        // The version and product bytes are read only after the signature check. So a key that
        // passes this point was signed with exactly these values.
        if (payload[0] != FormatVersion || payload[1] != ProductId)
            return new LicenseCheck(LicenseStatus.Invalid, null,
                "This product key is not valid for NAF SQL Live Monitor.");

        int days = (int)BinaryPrimitives.ReadUInt16BigEndian(payload[2..]);
        uint serial = BinaryPrimitives.ReadUInt32BigEndian(payload[4..]);
        DateOnly? expires = days == 0 ? null : Epoch.AddDays(days);
        var info = new LicenseInfo(serial, expires);

        // The key still counts as valid on its expiry day itself and expires from the next day.
        if (info.Expires is { } exp && exp < today)
            return new LicenseCheck(LicenseStatus.Expired, info,
                $"This product key expired on {exp:yyyy-MM-dd}. Please enter a new product key.");

        return new LicenseCheck(LicenseStatus.Valid, info,
            info.Expires is { } until ? $"Licensed until {until:yyyy-MM-dd}." : "Perpetual license.");
    }

    /// <summary>
    /// Checks the per user and machine key files, returning the first key that
    /// validates. If none validates, returns the first key that was present but
    /// failed; that lets the dialog explain why it failed.
    /// </summary>
    public static LicenseCheck CheckInstalled()
    {
        LicenseCheck? firstProblem = null;
        foreach (var path in new[] { UserKeyFile, MachineKeyFile })
        {
            string text;
            // A file that cannot be read is treated the same as a missing one.
            try { if (!File.Exists(path)) continue; text = File.ReadAllText(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }

            var result = Validate(text, DateOnly.FromDateTime(DateTime.Today));
            if (result.Status == LicenseStatus.Valid) return result;
            // The first failing result is kept, so a problem with the user file takes precedence
            // over one with the machine file.
            firstProblem ??= result;
        }
        // An empty message when neither file exists, unlike Validate's prompt for an empty entry.
        return firstProblem ?? new LicenseCheck(LicenseStatus.Missing, null, "");
    }

    public static void Save(string key)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(UserKeyFile)!);
        // The key is not validated here. It is stored normalized and regrouped, so separators and
        // case in the entry do not matter.
        File.WriteAllText(UserKeyFile, Format(Normalize(key)));
    }

    // ------------------------------------------------------------------
    // Encoding helpers
    // ------------------------------------------------------------------

    /// <summary>Removes separators and maps visually confusable characters.</summary>
    public static string Normalize(string key)
    {
        var sb = new StringBuilder(key.Length);
        foreach (char c in key.ToUpperInvariant())
        {
            if (c == '-' || char.IsWhiteSpace(c)) continue;
            sb.Append(c switch { 'I' or 'L' => '1', 'O' => '0', _ => c });
        }
        return sb.ToString();
    }

    private static string Format(string chars) =>
        string.Join("-", chars.Chunk(GroupLength).Select(g => new string(g)));

    private static string Encode(byte[] data)
    {
        var sb = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (byte b in data)
        {
            // At most 12 bits are pending at once (4 left over plus 8 new), so masking to 13 bits
            // drops only bits that were already emitted.
            buffer = ((buffer << 8) | b) & 0x1FFF;
            bits += 8;
            // Emits the top 5 pending bits as one alphabet character.
            while (bits >= 5) { sb.Append(Alphabet[(buffer >> (bits - 5)) & 31]); bits -= 5; }
        }
        // The remaining 1 to 4 bits are padded with zeros on the right to make a final character.
        if (bits > 0) sb.Append(Alphabet[(buffer << (5 - bits)) & 31]);
        return sb.ToString();
    }

    private static byte[]? Decode(string chars)
    {
        var bytes = new List<byte>(chars.Length * 5 / 8);
        int buffer = 0, bits = 0;
        foreach (char c in chars)
        {
            int v = Alphabet.IndexOf(c);
            if (v < 0) return null;
            // At most 7 left over plus 5 new bits are pending, so 13 bits are enough.
            buffer = ((buffer << 5) | v) & 0x1FFF;
            bits += 5;
            if (bits >= 8) { bytes.Add((byte)(buffer >> (bits - 8))); bits -= 8; }
        }
        // Trailing bits that do not make a full byte are dropped. For a 116-character key that
        // means the 4 padding bits, leaving 72 bytes.
        return bytes.ToArray();
    }
}
