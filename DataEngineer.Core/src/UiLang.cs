namespace DataEngineer.Core;

/// <summary>Arayüz dili: Türkçe / İngilizce. Varsayılan AppSettings.Language ("tr").</summary>
public static class UiLang
{
    public static bool IsTurkish { get; private set; } = true;

    public static string T(string tr, string en) => IsTurkish ? tr : en;

    public static void SetTurkish(bool turkish) => IsTurkish = turkish;

    /// <summary>Excel'in arayüz dili kodu: 1055 Türkçe, diğerleri İngilizce.</summary>
    public static void SetLcid(int lcid) => IsTurkish = lcid == 1055;
}
