/*
 * Keeps an append-only log of events as one JSON object per line in the app folder. Yaz stamps
 * each event with UTC time and appends it. Son reads the file back newest first. Both swallow
 * every exception, so logging never interrupts the caller; a failed write is simply lost, and a
 * failed read returns whatever was collected so far.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SysaVo;

internal static class Kayit
{
    private static readonly object Kilit = new object();
    public static void Yaz(Dictionary<string, object> olay)
    {
        try
        {
            Directory.CreateDirectory(Sabit.Klasor);
            // Writes into the caller's dictionary and overwrites any "zaman" key it already had.
            olay["zaman"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            string satir = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(olay) + Environment.NewLine;
            // Only the append is locked, so concurrent writers never interleave partial lines;
            // serialization happens outside the lock.
            lock (Kilit) File.AppendAllText(Sabit.KayitYol, satir, new System.Text.UTF8Encoding(false));
        }
        catch { }
    }
    public static List<object> Son(int adet)
    {
        List<object> liste = new List<object>();
        try
        {
            if (!File.Exists(Sabit.KayitYol)) return liste;
            string[] satirlar = File.ReadAllLines(Sabit.KayitYol, System.Text.Encoding.UTF8);
            System.Web.Script.Serialization.JavaScriptSerializer js = new System.Web.Script.Serialization.JavaScriptSerializer();
            for (int i = satirlar.Length - 1; i >= 0 && liste.Count < adet; i--)
            {
                if (string.IsNullOrWhiteSpace(satirlar[i])) continue;
                // Malformed lines are skipped and do not count toward adet.
                try { liste.Add(js.DeserializeObject(satirlar[i])); } catch { }
            }
        }
        catch { }
        return liste;
    }
}
