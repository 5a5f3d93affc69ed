/*
 * Checks FrameBox's buffer handoff between a writer and a reader, and FrameScaler's halving
 * arithmetic.
 */
using Xunit;

namespace GaldaNex.Core.Tests;

public class FrameBoxTests
{
    [Fact]
    public void TheWriterNeverGetsTheHeldOrOfferedBuffer()
    {
        var box = new FrameBox();
        var first = box.BeginWrite(4, 2);
        first.Pixels[0] = 1;
        box.Publish();
        var held = box.Acquire();
        Assert.Same(first, held);

        var second = box.BeginWrite(4, 2);
        box.Publish();
        var third = box.BeginWrite(4, 2);
        // The held frame, the offered frame and the buffer being written are all different, so the
        // writer never overwrites what a reader has or is about to take. Aspect is 4 / 2.
        Assert.Equal(3, new[] { held, second, third }.Distinct().Count());
        Assert.Equal(2f, box.Aspect);

        box.Release();
        // After Release the next Acquire gets the latest offered frame, second.
        Assert.Same(second, box.Acquire());
    }

    [Fact]
    public void PublishWithoutAWriteDoesNothing()
    {
        var box = new FrameBox();
        box.Publish();
        Assert.Null(box.Acquire());
        // Sequence only counts real publishes, so it stays 0 here.
        Assert.Equal(0, box.Sequence);
    }

    [Fact]
    public void ClearLeavesNothingOnOffer()
    {
        var box = new FrameBox();
        box.BeginWrite(2, 2);
        box.Publish();
        box.Clear();
        Assert.Null(box.Acquire());
        Assert.Equal(0f, box.Aspect);
        // One Publish and one Clear both advance Sequence, giving 2.
        Assert.Equal(2, box.Sequence);
    }
}

public class FrameScalerTests
{
    [Fact]
    public void HalvingsForBringsTheWidthUnderTheCap()
    {
        Assert.Equal(0, FrameScaler.HalvingsFor(1920, 1920));
        Assert.Equal(1, FrameScaler.HalvingsFor(3840, 1920));
        // 5120 halves to 2560 and then 1280, so two halvings bring it to the 1920 cap or under; a
        // width equal to the cap needs none.
        Assert.Equal(2, FrameScaler.HalvingsFor(5120, 1920));
    }

    [Fact]
    public void HalveRoundsTheMeanAndDropsAnOddRowAndColumn()
    {
        var src = new Frame(3, 3);
        // The top-left 2x2 block's blue bytes: 10, 11 / 11, 11.
        src.Pixels[0] = 10; src.Pixels[4] = 11; src.Pixels[12] = 11; src.Pixels[16] = 11;
        // The odd last column and row are dropped.
        src.Pixels[8] = 255; src.Pixels[24] = 255;
        var dst = new Frame(1, 1);
        FrameScaler.Halve(src, dst);
        // The mean of 10, 11, 11, 11 is 10.75, which rounds to 11 rather than truncating to 10.
        Assert.Equal(11, dst.Pixels[0]);

        // The destination must be exactly half size, 1x1 here, so 2x1 is rejected.
        Assert.Throws<ArgumentException>(() => FrameScaler.Halve(src, new Frame(2, 1)));
    }
}
