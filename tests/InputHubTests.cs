using Xunit;

namespace JalraRio.Tests
{
    public class InputHubTests
    {
        [Fact]
        public void DeadzoneZeroesSmallDeflectionAndRescalesTheRest()
        {
            double x, y;
            InputHub.ApplyDeadzone(6000, 0, 0.2, out x, out y);     // 约 0.18 < 0.2
            Assert.Equal(0, x); Assert.Equal(0, y);
            // 32767 / 32767 = 1, and (1 − 0.2) / 0.8 = 1.
            InputHub.ApplyDeadzone(32767, 0, 0.2, out x, out y);
            Assert.Equal(1, x, 6); Assert.Equal(0, y, 6);
            InputHub.ApplyDeadzone(0, 19660, 0.2, out x, out y);    // 0.6 → (0.6-0.2)/0.8 = 0.5，向上推为负
            Assert.Equal(0, x, 6); Assert.Equal(-0.5, y, 3);
            InputHub.ApplyDeadzone(-32768, -32768, 0.2, out x, out y);  // 斜向满推不超过 1
            // Raw (−32768, −32768) has a length of about 1.41 before the result is limited to 1.
            Assert.Equal(1, System.Math.Sqrt(x * x + y * y), 6);
        }
    }
}
