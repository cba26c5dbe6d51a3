using System;
using System.Linq;
using Xunit;
using YukkuriMovieMaker_v3;

namespace Tests
{
    /// <summary>
    /// What the exo export rests on that loads under Mono: frame numbers, the text field's hex form and the
    /// animation values that split character objects start and end with.
    /// </summary>
    public class ExoExportTests
    {
        [Fact]
        public void TheTimelineStartsAtFrameOneAndATimeOnAFrameBoundaryIsThatFrame()
        {
            Assert.Equal(1, TimelineUtil.TimespanToFrame(TimeSpan.Zero, 30));
            Assert.Equal(31, TimelineUtil.TimespanToFrame(TimeSpan.FromSeconds(1), 30));
        }

        [Fact]
        public void ATimeBetweenFramesBelongsToTheNextFrame()
        {
            Assert.Equal(32, TimelineUtil.TimespanToFrame(TimeSpan.FromSeconds(1.01), 30));
        }

        [Fact]
        public void TextIsLittleEndianUtf16HexPaddedTo4096Digits()
        {
            string hex = TimelineUtil.StringToByte("あa\r\n");
            Assert.Equal(4096, hex.Length);
            Assert.StartsWith("423061000d000a00", hex);
            Assert.True(hex.Skip(16).All(c => c == '0'));
        }

        [Fact]
        public void AnAcceleratedMoveIsHalfwayAtHalfTimeAndEndsOnTheEndValue()
        {
            TimeSpan length = TimeSpan.FromSeconds(2);
            Assert.Equal(50, TimelineUtil.GetAnimationValue(0, 100, TimeSpan.FromSeconds(1), length, 30, AnimationMode.加減速移動), 6);
            Assert.Equal(100, TimelineUtil.GetAnimationValue(0, 100, length, length, 30, AnimationMode.加減速移動), 6);
        }
    }
}
