using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Welnerex.PPTBridge.Input;

/// <summary>Tożsamość fizycznie podłączonego urządzenia HID — niezależna od portu USB i sesji.</summary>
/// <remarks>
/// Powiązania klawiszy używają wyłącznie identyfikatora <see cref="DeviceId"/>.
/// </remarks>
public sealed record DeviceIdentity
{
    public required string DeviceId { get; init; }

    public required string DevicePath { get; init; }

    public int? VendorId { get; init; }

    public int? ProductId { get; init; }

    public string? Serial { get; init; }

    public required bool IsPortIndependent { get; init; }
}

public static class DeviceRegistry
{
    /// <summary>Buduje tożsamość. Stałość identyfikatora jest krytyczna: po ponownym podłączeniu musi wrócić ten sam.</summary>
    /// <remarks>
    /// Preferowane jest VID+PID+numer seryjny; bez numeru seryjnego urządzenie traktowane jest jako
    /// powiązane ze ścieżką, bo dwa identyczne piloty nie są wtedy od siebie odróżnialne. Surowa ścieżka
    /// HID trafia do identyfikatora wyłącznie jako skrót.
    /// </remarks>
    public static DeviceIdentity Identify(string devicePath, string? serial = null)
    {
        var (vid, pid) = ParseVidPid(devicePath);
        var numerSeryjny = string.IsNullOrWhiteSpace(serial) ? null : serial.Trim();
        // Port independence needs all three of VID, PID and a non-blank serial. Without any one of
        // them the id is derived from the path, so it changes when the remote moves to another
        // port.
        var niezaleznaOdPortu = vid.HasValue && pid.HasValue && numerSeryjny is not null;

        // VID and PID are written as four lowercase hex digits and the serial is lowercased, so
        // serials "ABC" and "abc" give the same DeviceId.
        var ziarno = niezaleznaOdPortu
            ? $"vidpid:{vid:x4}:{pid:x4}:{numerSeryjny!.ToLowerInvariant()}"
            : "path:" + Normalize(devicePath);

        return new DeviceIdentity
        {
            DeviceId = "dev_" + ShortHash(ziarno),
            DevicePath = devicePath,
            VendorId = vid,
            ProductId = pid,
            Serial = numerSeryjny,
            IsPortIndependent = niezaleznaOdPortu,
        };
    }

    /// <summary>Wycina VID i PID z ścieżki HID (np. `\\?\hid#vid_045e&amp;pid_0845#...`).</summary>
    public static (int? Vid, int? Pid) ParseVidPid(string devicePath)
        => (Wytnij(devicePath, "VID_"), Wytnij(devicePath, "PID_"));

    private static int? Wytnij(string sciezka, string znacznik)
    {
        // The match ignores case, so "vid_" and "VID_" in a path both parse.
        var pozycja = sciezka.IndexOf(znacznik, System.StringComparison.OrdinalIgnoreCase);
        if (pozycja < 0)
        {
            return null;
        }

        var poczatek = pozycja + znacznik.Length;
        // Four characters must follow the marker. A shorter tail returns null instead of letting
        // AsSpan throw.
        if (poczatek + 4 > sciezka.Length)
        {
            return null;
        }

        // This is a hex parse, so "045e" gives 1118. Non-hex characters give null rather than a
        // partial value.
        return int.TryParse(sciezka.AsSpan(poczatek, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var wartosc)
            ? wartosc
            : null;
    }

    /// <summary>
    /// Rozpoznaje pilot PPT po zgłaszanych klawiszach: od 1 do 12 klawiszy, wszystkie typowe dla klikera.
    /// </summary>
    public static bool LooksLikePresenterClicker(System.Collections.Generic.IReadOnlyCollection<int> zgloszoneKlawisze)
    {
        // The empty case must be rejected here because All returns true for an empty collection.
        if (zgloszoneKlawisze.Count == 0 || zgloszoneKlawisze.Count > 12)
        {
            return false;
        }

        // Każdy zgłoszony klawisz musi być typowym przyciskiem klikera.
        return zgloszoneKlawisze.All(k => TypowePrzyciskiKlikera.Contains(k));
    }

    /// <summary>Heurystyka: ten sam model sprzętu (VID+PID), niezależnie od portu i numeru seryjnego.</summary>
    public static bool LooksLikeSameHardware(DeviceIdentity a, DeviceIdentity b)
        => a.VendorId is not null
           && a.ProductId is not null
           && a.VendorId == b.VendorId
           && a.ProductId == b.ProductId;

    private static string Normalize(string sciezka) => sciezka.Trim().ToLowerInvariant();

    private static string ShortHash(string ziarno)
    {
        // Only the first 8 bytes of the SHA-256 digest are kept, which gives 16 hex characters, so
        // a DeviceId is always "dev_" plus 16 characters.
        var skrot = SHA256.HashData(Encoding.UTF8.GetBytes(ziarno));
        var sb = new StringBuilder(16);
        for (var i = 0; i < 8; i++)
        {
            sb.Append(skrot[i].ToString("x2", CultureInfo.InvariantCulture));
        }

        return sb.ToString();
    }

    // PageUp, PageDown, F5, Escape, B, kropka, strzałka w lewo, strzałka w prawo.
    private static readonly int[] TypowePrzyciskiKlikera = { 33, 34, 116, 27, 66, 190, 37, 39 };
}
