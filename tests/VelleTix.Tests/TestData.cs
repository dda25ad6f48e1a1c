using System;
using System.IO;
using System.Runtime.CompilerServices;
using VelleTix.utils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelleTix.Tests;

/// <summary>
/// Every test runs against one fresh data folder (VELLETIX_DATA_DIR), set before InitConfig
/// reads it.
/// </summary>
internal static class TestData
{
    internal static string Root { get; } = Path.Combine(Path.GetTempPath(), "velletix-data-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("VELLETIX_DATA_DIR", Root);
        InitConfig.InitSettings();
    }

    internal static string NewFolder()
    {
        string folder = Path.Combine(Root, "t-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}
