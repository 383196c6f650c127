/*
 * Runs the loaded mod through the shared host, one job per test. Each test runs its steps on the
 * game's thread through Run, loads a scene with Show, and draws frames. It then reads the mod's
 * state, the shadows it queued (through reflection, in Queued), the back buffer or the shadow
 * render target. All tests share one game, one mod and the game's static state, so a test that
 * changes the weather, window size or rendering mode puts it back before it ends. One test instead
 * starts the host as a separate process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DynamicShader.Rendering;
using HarmonyLib;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;
using Xunit;
using static DynamicShader.Tests.Host;

namespace DynamicShader.Tests
{
    /// <summary>One test a job, through the mod as the host loads and runs it.</summary>
    public class JobTests
    {
        /// <summary>
        /// The clear colour Game1.DrawFrame uses outdoors, so a pixel equal to it has nothing drawn
        /// on it.
        /// </summary>
        private static readonly Color Grass = new(100, 150, 70);

        [Fact]
        public void ModStart_AppliesEveryPatchAndRegistersTheHandlers()
        {
            Run(() =>
            {
                // Sorted and compared as a whole sequence, so a missing or an extra patched method
                // fails.
                var patched = Harmony.GetAllPatchedMethods().Select(m => $"{m.DeclaringType.Name}.{m.Name}").OrderBy(n => n);
                Assert.Equal(new[] { "Building.draw", "Furniture.draw", "GameLocation.draw", "Object.draw", "Tree.draw" }, patched);
                var locationDraw = Harmony.GetPatchInfo(typeof(GameLocation).GetMethod("draw"));
                Assert.Single(locationDraw.Prefixes);
                Assert.Single(locationDraw.Postfixes);
                Assert.Contains("Dynamic Shader mod loaded!", Log.ToString());

                Show(1, "object 3 3 (O)1");
                Assert.False(ShadowRenderer.Instance.IsBatching);
                Assert.Equal(1, ShadowRenderer.Instance.LastFrameQueueCount);
            });
        }

        [Fact]
        public void GameLaunch_LoadsTheShaderAndMakesTheRenderTargets()
        {
            Run(() =>
            {
                Assert.True(ShaderManager.Instance.IsGpuAccelerationEnabled);
                Assert.Contains("GPU acceleration: True", Log.ToString());
                // The host's game was made from an empty scene, 1280 wide by default; the target
                // is 512 wider, 1792.
                Assert.Equal(1280 + 512, ShaderManager.Instance.ShadowRenderTarget.Width);
            });
        }

        [Theory]
        [InlineData("sun", 150)]
        [InlineData("rain", 80)]
        [InlineData("snow", 80)]
        public void DayStart_ShadowAlphaFollowsTheWeather(string weather, int alpha)
        {
            Run(() =>
            {
                // Show(0) only loads the scene, which sets the weather flags; raising DayStarted
                // lets the mod read them without drawing.
                Show(0, "weather " + weather);
                Events.RaiseDayStarted();
                Assert.Equal(alpha, ShadowRenderer.Instance.ShadowColor.A);
                // An empty scene resets rain and snow, and the second DayStarted returns the
                // shared renderer to the sunny alpha for later tests.
                Show(0);
                Events.RaiseDayStarted();
            });
        }

        [Fact]
        public void WindowResize_RenderTargetsFollowTheViewport()
        {
            Run(() =>
            {
                Show(1);
                try
                {
                    Game1.graphics.PreferredBackBufferWidth = 1024;
                    Game1.graphics.PreferredBackBufferHeight = 600;
                    Game1.graphics.ApplyChanges();
                    // DrawFrame sees the client size differ from the viewport, copies it in and
                    // raises WindowResized: 1024+512 by 600+512 is 1536 by 1112.
                    Host.Game.DrawFrame();
                    Assert.Equal(new Point(1024, 600), Game1.viewport.Size);
                    Assert.Equal(new Point(1024 + 512, 600 + 512), ShaderManager.Instance.ShadowRenderTarget.Bounds.Size);
                }
                finally
                {
                    // Restores 1280x720 and draws a frame so the viewport and targets match the
                    // offsets the other tests use.
                    Game1.graphics.PreferredBackBufferWidth = 1280;
                    Game1.graphics.PreferredBackBufferHeight = 720;
                    Game1.graphics.ApplyChanges();
                    Host.Game.DrawFrame();
                }
            });
        }

        [Fact]
        public void Trees_SaplingAndCanopyShadowsButNoneForAStandingStump()
        {
            Run(() =>
            {
                // Stage 1 gives the sapling frame at (0,128) and stage 5 the canopy, at X 96 with
                // moss; the stump's frame (32,96) must not be queued.
                Show(1, "tree 2 3 1", "tree 5 4 5", "tree 9 4 5 moss", "tree 12 4 5 stump");
                Assert.Equal(
                    new[] { new Rectangle(0, 128, 16, 16), new Rectangle(0, 0, 48, 96), new Rectangle(96, 0, 48, 96) },
                    Queued().Select(s => s.SourceRectangle));
            });
        }

        [Fact]
        public void Objects_BigCraftablesLowerAndNoneForSeedsOrInvisibleObjects()
        {
            Run(() =>
            {
                // Show(0) places the objects without drawing, so the last can be hidden before the
                // one frame that collects shadows.
                Show(0, "object 2 3 (O)1", "object 4 3 (BC)1", "object 6 3 (O)2 -74", "object 8 3 (O)3");
                Game1.currentLocation.objects[new Vector2(8, 3)].isTemporarilyInvisible = true;
                Host.Game.DrawFrame();
                // Tile (2,3) has centre X 2*64+32=160 and bottom 256, shadow at Y 224; the big
                // craftable on (4,3), centre 288, sits 16 lower at 240. The seed (category -74)
                // and the hidden object give none.
                Assert.Equal(new[] { new Vector2(160, 224), new Vector2(288, 240) }, Queued().Select(s => s.WorldPosition));
            });
        }

        [Fact]
        public void Furniture_LocationFurnitureIsPlacedFromItsBoundingBox()
        {
            Run(() =>
            {
                Show(1, "furniture 3 3 2 1");
                // The box from tile (3,3), 2 by 1, is (192,192,128,64): centre X 256, bottom 256,
                // shadow at Y 224.
                Assert.Equal(new Vector2(256, 224), Assert.Single(Queued()).WorldPosition);
            });
        }

        [Fact]
        public void Buildings_ShadowIsCentredOnTheFootprint()
        {
            Run(() =>
            {
                Show(1, "building 5 4 3 2");
                // Footprint (5,4), 3 by 2: centre X (5+1.5)*64=416, bottom (4+2)*64=384, shadow at
                // Y 320.
                Assert.Equal(new Vector2(416, 320), Assert.Single(Queued()).WorldPosition);
            });
        }

        [Fact]
        public void OffScreen_ThingsJustOutsideTheViewCastShadowsOnce()
        {
            Run(() =>
            {
                // With the camera at Y 128 the stub's draw covers rows from 1 and building tiles
                // from X -1, so only the row-4 object is drawn by the location; the row-0 object
                // and tree and the building at X -5 must still each be queued once.
                Show(1, "camera 0 128", "object 3 4 (O)1", "object 3 0 (O)1", "tree 8 0 5", "building -5 4 2 2");
                Assert.Equal(
                    new[] { new Vector2(224, 288), new Vector2(224, 32), new Vector2(544, 0), new Vector2(-256, 320) },
                    Queued().Select(s => s.WorldPosition));
            });
        }

        [Fact]
        public void SoftwareRendering_DrawsGradientStripsAtTheEndOfTheLocationDraw()
        {
            Run(() =>
            {
                ShadowRenderer.Instance.UseGpuRendering = false;
                try
                {
                    Show(1, "object 4 3 (BC)1");
                    Color[] screen = BackBuffer();
                    // Pixels are indexed y*1280+x: below the big craftable's bottom (256) at X
                    // 288, the shadow must be darker near its base at Y 264 than at Y 360.
                    int nearBase = Brightness(screen[264 * 1280 + 288]), nearTip = Brightness(screen[360 * 1280 + 288]);
                    Assert.True(nearBase < nearTip && nearTip < Brightness(Grass), $"{nearBase} {nearTip}");
                    Assert.Equal(Grass, screen[500 * 1280 + 100]);
                }
                finally
                {
                    ShadowRenderer.Instance.UseGpuRendering = true;
                }
            });
        }

        [Fact]
        public void Start_WithoutTheShaderFileTheHostRunsTheModInSoftware()
        {
            // The mod folder gets only the manifest, the mod's dll and Harmony, so the mod starts
            // without its shader file.
            string folder = Directory.CreateTempSubdirectory().FullName, mod = Path.Combine(folder, "mod");
            Directory.CreateDirectory(mod);
            foreach (string file in new[] { "manifest.json", "DynamicShader.dll", "0Harmony.dll" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(mod, file));
            string scene = Path.Combine(folder, "test.scene"), shot = Path.Combine(folder, "shot.png");
            File.WriteAllLines(scene, new[] { "size 640 480", "object 4 3 (BC)1", "frames 2", "screenshot " + shot });
            // A separate process, since this one already holds the host's single game; the stub
            // host is given the mod folder and the scene file.
            var start = new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "StardewModdingAPI.dll"), mod, scene })
            {
                RedirectStandardOutput = true
            };
            using Process host = Process.Start(start);
            // Reading all output before WaitForExit keeps a full pipe from blocking the child.
            string output = host.StandardOutput.ReadToEnd();
            host.WaitForExit();

            Assert.Equal(0, host.ExitCode);
            Assert.Contains("Using software rendering.", output);
            Assert.Contains("GPU acceleration: False", output);
            // Decoding the screenshot needs the graphics device, so it runs on the host's thread;
            // rows are 640 wide here.
            Run(() =>
            {
                using Texture2D screenshot = Texture2D.FromFile(Host.Game.GraphicsDevice, shot);
                var pixels = new Color[640 * 480];
                screenshot.GetData(pixels);
                Assert.True(Brightness(pixels[264 * 640 + 288]) < Brightness(Grass));
                Assert.Equal(Grass, pixels[400 * 640 + 100]);
            });
        }

        [Fact]
        public void GpuRendering_LastFramesShadowsArePreRenderedAndDrawnUnderTheObjects()
        {
            Run(() =>
            {
                // Two frames, since the first only collects the shadows the second pre-renders;
                // the tree at (5,2) has centre X 352 and bottom 192.
                Show(2, "tree 5 2 5");
                // The target has a 256-pixel margin each side, so screen pixel (352,215) is target
                // (608,471) in a 1792-wide row.
                Assert.True(ShadowPixels()[(256 + 215) * (1280 + 512) + 256 + 352].A > 0);
                Color[] screen = BackBuffer();
                Assert.True(Brightness(screen[215 * 1280 + 352]) < Brightness(screen[500 * 1280 + 100]));
            });
        }

        [Fact]
        public void TimeOfDay_ShadowsLeanAwayFromNoon()
        {
            Run(() =>
            {
                Show(2, "time 1200", "tree 5 2 5");
                float noon = CentreX(ShadowPixels());
                Show(2, "time 1430", "tree 5 2 5");
                float afternoon = CentreX(ShadowPixels());
                // At 1200 the weighted centre must lie within 4 pixels of the tree's centre, 608
                // in target columns; at 1430 more than 20 to its right.
                Assert.InRange(noon, 256 + 352 - 4, 256 + 352 + 4);
                Assert.True(afternoon > noon + 20, $"{noon} {afternoon}");
            });
        }

        [Fact]
        public void Statistics_EverySixtiethCollectedFrameIsLogged()
        {
            Run(() =>
            {
                Show(0, "tree 5 2 5", "object 2 3 (O)1");
                // Only log text written after this point is searched, so stats lines from earlier
                // frames don't count.
                int start = Log.ToString().Length;
                for (int i = 0; i < 60; i++)
                    Host.Game.DrawFrame();
                string stats = Assert.Single(Regex.Matches(Log.ToString().Substring(start), "Shadow stats: .*")).Value;
                Assert.Equal("Shadow stats: Total=2 (Trees~1, Objects~1, Buildings~0, Other~0)", stats.TrimEnd());
            });
        }

        [Fact]
        public void Indoors_NoShadows()
        {
            Run(() =>
            {
                Show(2, "indoors", "object 4 3 (BC)1");
                Assert.Equal(0, ShadowRenderer.Instance.QueuedShadowCount);
                // (288,300) is below the big craftable's bottom, where an outdoor shadow would
                // fall; it must keep the indoor clear colour.
                Assert.Equal(new Color(160, 120, 80), BackBuffer()[300 * 1280 + 288]);
            });
        }

        private static Color[] ShadowPixels()
        {
            var target = ShaderManager.Instance.ShadowRenderTarget;
            var pixels = new Color[target.Width * target.Height];
            target.GetData(pixels);
            return pixels;
        }

        /// <summary>The alpha-weighted horizontal centre of the shadow pixels in the render target.</summary>
        private static float CentreX(Color[] pixels)
        {
            // The target's row width at the 1280-wide viewport the tests restore; with no shadow
            // pixels the weight is zero and the result is NaN.
            int width = 1280 + 512;
            double sum = 0, weight = 0;
            for (int i = 0; i < pixels.Length; i++)
            {
                sum += pixels[i].A * (i % width);
                weight += pixels[i].A;
            }
            return (float)(sum / weight);
        }
    }
}
