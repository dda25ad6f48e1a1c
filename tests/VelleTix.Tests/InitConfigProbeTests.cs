using System;
using System.IO;
using VelleTix.utils;
using Xunit;

namespace VelleTix.Tests;

public class InitConfigProbeTests
{
    [Fact]
    public void Probe()
    {
        Environment.SetEnvironmentVariable("VELLETIX_DATA_DIR", Path.Combine(Path.GetTempPath(), "probe-" + Guid.NewGuid()));
        InitConfig.InitSettings();
        Assert.Equal("0", InitConfig.GetConfigValue("theme"));
        Assert.Equal(0, NoteTheme.Current().Id);
    }
}
