/*
 * Keeps signing requests in memory for the life of the process, in one static dictionary keyed by
 * a random GUID string. Ekle creates and stores a request, Al looks one up, and BekleyenSayisi
 * counts those still in "onay-bekliyor". The same Kilit guards every dictionary access.
 */
using System;
using System.Collections.Generic;

namespace SysaVo;

internal sealed class Istek
{
    public string? id;
    public string? ad;
    public byte[]? veri;
    /// <summary>
    /// New requests start awaiting approval; BekleyenSayisi counts exactly this value.
    /// </summary>
    public string durum = "onay-bekliyor";
    public string? gizli;
    public DateTime olusturma = DateTime.UtcNow;
    public byte[]? imza;
    public string? imzaci;
    public string? seriNo;
    public string? hata;
}

internal sealed class Depo
{
    private static readonly object Kilit = new object();
    private static readonly Dictionary<string, Istek> Istekler = new Dictionary<string, Istek>();
    public static Istek Ekle(string ad, byte[] veri)
    {
        // An empty or null name becomes "belge". gizli is a Base64 string built from a second,
        // separate GUID, so it is unrelated to id.
        Istek i = new Istek { id = Guid.NewGuid().ToString(), ad = string.IsNullOrEmpty(ad) ? "belge" : ad, veri = veri, gizli = System.Convert.ToBase64String(Guid.NewGuid().ToByteArray()) };
        lock (Kilit) Istekler[i.id!] = i;
        return i;
    }
    public static Istek? Al(string id) { lock (Kilit) { Istek? i; return Istekler.TryGetValue(id, out i) ? i : null; } }
    public static int BekleyenSayisi() { int s = 0; lock (Kilit) foreach (Istek i in Istekler.Values) if (i.durum == "onay-bekliyor") s++; return s; }
}
