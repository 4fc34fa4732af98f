using System.Runtime.CompilerServices;
using DataEngineer.Core;

namespace DataEngineer.Tests;

internal static class TestHome
{
    /// <summary>
    /// Settings, workbook state and the document library of a test run live in a fresh home of its
    /// own, so runs never see each other's files nor the user's.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        var home = Path.Combine(Path.GetTempPath(), "de-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, ".local", "share"));
        // Mono keeps the home it started with for My Documents, so the library's own path file
        // points it here too.
        Directory.CreateDirectory(AppPaths.Root);
        File.WriteAllText(DocumentLibrary.PathFile, Path.Combine(home, "Faturalar"));
    }
}
