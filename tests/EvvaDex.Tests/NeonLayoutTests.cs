/*
 * Pins the numbers of the neon skin's layout helpers and IPTV presentation rules: column widths,
 * carousel card count and width, equalizer bar scale, and which screen a video uses after a
 * double-click or a channel change.
 */
using EvvaDex.App;

namespace EvvaDex.Tests;

public sealed class NeonLayoutTests
{
    [Fact]
    public void ColumnsFollowTheSkinScaleAndLeaveTheCentreAtLeastHalf()
    {
        // At 1650 by 840 the columns come out at their base widths of 290, 1030 and 330, which sum
        // exactly to 1650.
        var design = NeonResponsiveLayoutCalculator.Calculate(1650, 840);
        Assert.Equal(new NeonColumnLayout(290, 1030, 330), design);

        // At 4000 by 2000 both side columns are expected at 1.28 times their base widths.
        var large = NeonResponsiveLayoutCalculator.Calculate(4000, 2000);
        Assert.Equal(290 * 1.28, large.BrowseWidth, 6);
        Assert.Equal(330 * 1.28, large.QueueWidth, 6);

        // At 800 wide the centre keeps exactly half, 400, and the side columns share the remaining
        // 400 in their 290 to 330 ratio.
        var narrow = NeonResponsiveLayoutCalculator.Calculate(800, 840);
        Assert.Equal(400, narrow.CentreWidth, 6);
        Assert.Equal(290d / 330d, narrow.BrowseWidth / narrow.QueueWidth, 6);

        // A NaN or negative width yields the default layout instead of throwing.
        Assert.Equal(default, NeonResponsiveLayoutCalculator.Calculate(double.NaN, 840));
        Assert.Equal(default, NeonResponsiveLayoutCalculator.Calculate(-5, 840));
    }

    [Fact]
    public void CarouselShowsThreeToSevenCardsSharingTheWidth()
    {
        var design = NeonCarouselLayout.Calculate(694, 178);
        Assert.Equal(5, design.Columns);
        // Five cards with four 12-unit gaps: (694 - 48) / 5 = 129.2 per card.
        Assert.Equal((694 - 4 * 12) / 5d, design.Width, 6);

        Assert.Equal(7, NeonCarouselLayout.Calculate(3000, 178).Columns);
        // Very wide and very narrow areas clamp the count to 7 and 3.
        Assert.Equal(3, NeonCarouselLayout.Calculate(200, 178).Columns);

        // The page size divides the first title's index, so it never drops to zero.
        Assert.Equal(new NeonCarouselLayout(0, 3), NeonCarouselLayout.Calculate(0, 178));
    }

    [Fact]
    public void EqualizerBarsRestAtTheFloorAndPeakAlongTheChase()
    {
        // A default frame, or one holding NaN, rests the bar at the 0.08 floor.
        Assert.Equal(0.08, NeonEqualizerMapper.GetBarScale(default, 3, 8), 6);
        Assert.Equal(0.08, NeonEqualizerMapper.GetBarScale(new JukeboxLightingFrame(double.NaN, 0, false, 0, 0), 3, 8), 6);

        var start = new JukeboxLightingFrame(1, 0, false, 0, 1);
        // At chase phase 0 bar 0 stands above bar 4, while at phase 0.5 bar 4 leads, so the peak
        // travels along the row.
        Assert.True(NeonEqualizerMapper.GetBarScale(start, 0, 8) > NeonEqualizerMapper.GetBarScale(start, 4, 8));
        var half = start with { ChasePhase = 0.5 };
        Assert.True(NeonEqualizerMapper.GetBarScale(half, 4, 8) > NeonEqualizerMapper.GetBarScale(half, 0, 8));

        // A full beat pulse drives the bar to scale 1.
        Assert.Equal(1, NeonEqualizerMapper.GetBarScale(start with { BeatPulse = 1 }, 0, 8), 6);
    }

    [Fact]
    public void DoubleClickFillsTheMainScreenUnlessTheVideoIsOnAnother()
    {
        Assert.Equal(IptvPresentationMode.PrimaryFullscreen, IptvPresentationPolicy.OnDoubleClick(IptvPresentationMode.Preview));
        Assert.Equal(IptvPresentationMode.External, IptvPresentationPolicy.OnDoubleClick(IptvPresentationMode.External));
    }

    [Fact]
    public void NewChannelKeepsItsPlaceAndFallsBackWhenTheOtherScreenIsGone()
    {
        // With false as the first argument, Preview stays Preview.
        Assert.Equal(IptvPresentationMode.Preview, IptvPresentationPolicy.OnChannel(false, IptvPresentationMode.Preview));
        Assert.Equal(IptvPresentationMode.External, IptvPresentationPolicy.OnChannel(true, IptvPresentationMode.External));
        // With false as the first argument, External falls back to PrimaryFullscreen.
        Assert.Equal(IptvPresentationMode.PrimaryFullscreen, IptvPresentationPolicy.OnChannel(false, IptvPresentationMode.External));
    }
}
