/*
 * Pins down two rules. A newer release is announced at most once per day, and never if it was
 * skipped. Release JSON yields its version and up to three short, distinct highlights with
 * whitespace collapsed.
 */
using VelleTix.utils;
using Xunit;

namespace VelleTix.Tests;

public class UpdateNoticeTests
{
    [Fact]
    public void ANewerReleaseIsAnnouncedOnceADayAndASkippedOneNever()
    {
        Assert.True(UpdateNotice.ShouldNotify("1.3.0", "1.2.9", null, "1.3.0", "2026-12-14", "2026-12-15"));
        // "1.3" counts as equal to "1.3.0", so a release already announced today is not announced
        // again.
        Assert.False(UpdateNotice.ShouldNotify("1.3.0", "1.2.9", null, "1.3", "2026-12-15", "2026-12-15"));
        Assert.False(UpdateNotice.ShouldNotify("1.3.0", "1.2.9", "1.3.0", null, null, "2026-12-15"));
        // Skipping 1.3.0 does not suppress the newer 1.4.0.
        Assert.True(UpdateNotice.ShouldNotify("1.4.0", "1.2.9", "1.3.0", "1.3.0", "2026-12-15", "2026-12-15"));
        Assert.False(UpdateNotice.ShouldNotify("1.2.9", "1.2.9", null, null, null, "2026-12-15"));
    }

    [Fact]
    public void AReleaseKeepsAtMostThreeDistinctShortHighlights()
    {
        // The repeat after whitespace collapsing, the number 7 and the 97-character string are all
        // dropped, and the list stops after three entries.
        var (version, highlights) = UpdateNotice.ParseRelease(
            "{\"version\":\"1.3\",\"summary\":[\"  新的   主题 \",\"新的 主题\",7,\"" + new string('长', 97) + "\",\"待办\",\"截图\",\"更多\"]}");
        Assert.Equal("1.3", version);
        Assert.Equal(new[] { "新的 主题", "待办", "截图" }, highlights);
        Assert.True(UpdateNotice.IsNewer("1.3", "1.2.9"));
        Assert.Throws<System.FormatException>(() => UpdateNotice.ParseRelease("{\"version\":\"next\"}"));
    }
}
