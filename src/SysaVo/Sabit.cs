using System;
using System.IO;

namespace SysaVo;

internal static class Sabit
{
    public const string Surum = "1.1.0";
    public const string UygulamaAdi = "TalveDex Asistanı";
    /// <summary>
    /// Set QUADANOR_KLASOR to move all files elsewhere. If it is unset or empty, files go under
    /// AppData in an "SysaVo" folder.
    /// </summary>
    public static readonly string Klasor = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("QUADANOR_KLASOR")) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SysaVo") : Environment.GetEnvironmentVariable("QUADANOR_KLASOR")!;
    public static string AyarlarYol => Path.Combine(Klasor, "ayarlar.json");
    public static string KayitYol => Path.Combine(Klasor, "imza-kayitlari.jsonl");
}
