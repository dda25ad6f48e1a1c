using VelleTix.utils;
using Xunit;

namespace VelleTix.Tests;

public class UpdateNoticeTests
{
    [Fact]
    public void ANewerReleaseIsAnnouncedOnceADayAndASkippedOneNever()
    {
        Assert.True(UpdateNotice.ShouldNotify("1.3.0", "1.2.9", null, "1.3.0", "2026-12-14", "2026-12-15"));
        Assert.False(UpdateNotice.ShouldNotify("1.3.0", "1.2.9", null, "1.3", "2026-12-15", "2026-12-15"));
        Assert.False(UpdateNotice.ShouldNotify("1.3.0", "1.2.9", "1.3.0", null, null, "2026-12-15"));
        Assert.True(UpdateNotice.ShouldNotify("1.4.0", "1.2.9", "1.3.0", "1.3.0", "2026-12-15", "2026-12-15"));
        Assert.False(UpdateNotice.ShouldNotify("1.2.9", "1.2.9", null, null, null, "2026-12-15"));
    }
}
