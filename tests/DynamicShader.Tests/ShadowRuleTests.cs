/*
 * Checks the ShadowRenderer singleton's shadow rules by setting Game1's static time and location
 * and reading the results. The tests share this global state and the renderer's
 * EnableDynamicShadow flag, so each test sets the values it relies on first.
 */
using DynamicShader.Rendering;
using StardewValley;
using StardewValley.Locations;
using Xunit;

namespace DynamicShader.Tests
{
    /// <summary>The rules that need no game loop.</summary>
    public class ShadowRuleTests
    {
        /// <summary>
        /// Noon gives zero shear and 0.3 length, 1430 about 30.44 and 0.548, and 2000 gives 50 and
        /// 1.5. Precision 2 compares these to two decimal places.
        /// </summary>
        [Theory]
        [InlineData(1200, 0f, 0.3f)]
        [InlineData(1430, 30.44f, 0.548f)]
        [InlineData(2000, 50f, 1.5f)]
        public void ShearAndLengthFollowTheTimeOfDay(int time, float shear, float length)
        {
            Game1.timeOfDay = time;
            Assert.Equal(shear, ShadowRenderer.Instance.CalculateShadowShear(), 2);
            Assert.Equal(length, ShadowRenderer.Instance.CalculateShadowLengthScale(), 2);
        }

        [Fact]
        public void WithoutDynamicShadowsThereIsNoShearAndFullLength()
        {
            Game1.timeOfDay = 1430;
            // The flag lives on the shared singleton. The finally block turns it back on so a
            // failed assert can't leave later tests without dynamic shadows.
            ShadowRenderer.Instance.EnableDynamicShadow = false;
            try
            {
                Assert.Equal(0f, ShadowRenderer.Instance.CalculateShadowShear());
                Assert.Equal(1f, ShadowRenderer.Instance.CalculateShadowLengthScale());
            }
            finally
            {
                ShadowRenderer.Instance.EnableDynamicShadow = true;
            }
        }

        [Fact]
        public void ShadowsAreDrawnOnlyOutdoorsForVisibleThings()
        {
            // The farmhouse must give no shadow and the farm must. The invisible flag turns
            // shadows off even on the farm.
            Game1.currentLocation = new FarmHouse();
            Assert.False(ShadowRenderer.Instance.ShouldDrawShadow());
            Game1.currentLocation = new Farm();
            Assert.True(ShadowRenderer.Instance.ShouldDrawShadow());
            Assert.False(ShadowRenderer.Instance.ShouldDrawShadow(isTemporarilyInvisible: true));
        }
    }
}
