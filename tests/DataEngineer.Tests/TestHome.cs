using DataEngineer.Core;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: TestFramework("DataEngineer.Tests.TestHome", "DataEngineer.Tests")]
// Mono's display, JIT and type initializers fail now and then when test classes start together.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DataEngineer.Tests;

/// <summary>
/// Settings, workbook state and the document library of a test run live in a fresh home of its
/// own, so runs never see each other's files nor the user's. xunit makes this framework before it
/// starts any test; Mono lets other threads past a module initializer that is still running.
/// </summary>
public sealed class TestHome : XunitTestFramework
{
    public TestHome(IMessageSink sink) : base(sink)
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
