/*
 * Sets the add-in's UI language from Excel's UI language ID, read via late-bound COM; if none is
 * read, falls back to the OS UI culture.
 */
using System.Globalization;
using ExcelDna.Integration;
using DataEngineer.Core;

namespace DataEngineer.ExcelAddIn;

internal static class ExcelLang
{
    private const int MsoLanguageIdUi = 2;

    public static void Apply()
    {
        try
        {
            dynamic app = ExcelDnaUtil.Application;
            int lcid = 0;
            try
            {
                // Indexer syntax first; on failure the method-call form is tried, and any error
                // leaves lcid at 0.
                lcid = (int)app.LanguageSettings.LanguageID[MsoLanguageIdUi];
            }
            catch
            {
                try
                {
                    lcid = (int)app.LanguageSettings.LanguageID(MsoLanguageIdUi);
                }
                catch { }
            }

            if (lcid != 0)
            {
                UiLang.SetLcid(lcid);
                return;
            }
        }
        catch { }

        try
        {
            // Only English calls SetTurkish(false); other cultures change nothing.
            if (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "en")
                UiLang.SetTurkish(false);
        }
        catch { }
    }
}
