/*
 * Points the program's data folder at a new temporary folder before any test touches
 * DatabaseService, so every test runs on a real SQLite file of its own run. The tests share the
 * program's static state (one database, one signed-in user), so they run one at a time.
 */
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GaldeRio.Tests;

internal static class TestDatabase
{
    [ModuleInitializer]
    internal static void PointDataFolderAtTemp()
    {
        var folder = Path.Combine(Path.GetTempPath(), "galderio-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        GaldeRio.Services.DatabaseService.Initialize();
    }
}
