// Stand-in for the game's main class (the game can't be had here): the members the mod reads, and
// the host's game loop, which raises SMAPI's events around drawing the current location.
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;

namespace StardewValley
{
    public class Game1 : Game
    {
        public static GraphicsDeviceManager graphics;
        /// <summary>The camera in world pixels.</summary>
        public static Rectangle viewport;
        public static GameLocation currentLocation;
        public static int timeOfDay = 600;
        public static bool isRaining;
        public static bool isSnowing;
        public static int pixelZoom = 4;

        private readonly ModEvents events;
        private readonly Scene scene;
        private SpriteBatch spriteBatch;
        private int frame;

        public Game1(ModEvents events, Scene scene)
        {
            this.events = events;
            this.scene = scene;
            graphics = new GraphicsDeviceManager(this)
            {
                PreferredBackBufferWidth = scene.Width,
                PreferredBackBufferHeight = scene.Height
            };
            this.Window.AllowUserResizing = true;
        }

        public static Vector2 GlobalToLocal(Rectangle viewport, Vector2 globalPosition)
        {
            return new Vector2(globalPosition.X - viewport.X, globalPosition.Y - viewport.Y);
        }

        /// <summary>Draws a sprite at pixelZoom, centred on centerX with its bottom edge on bottom (world pixels).</summary>
        internal static void DrawStanding(SpriteBatch b, Texture2D texture, Rectangle source, float centerX, float bottom, float alpha = 1f)
        {
            b.Draw(texture, GlobalToLocal(viewport, new Vector2(centerX, bottom)), source, Color.White * alpha, 0f,
                new Vector2(source.Width / 2f, source.Height), pixelZoom, SpriteEffects.None, bottom / 10000f);
        }

        /// <summary>The device exists here and no frame is drawn yet.</summary>
        protected override void LoadContent()
        {
            this.spriteBatch = new SpriteBatch(this.GraphicsDevice);
            this.events.RaiseGameLaunched();
            this.events.RaiseDayStarted();
        }

        protected override void Draw(GameTime gameTime)
        {
            this.DrawFrame();
            if (++this.frame == this.scene.Frames)
            {
                if (this.scene.Screenshot != null)
                    this.SaveScreenshot(this.scene.Screenshot);
                this.Exit();
            }
        }

        /// <summary>One frame: the resize check, Rendering, the world in one batch, RenderedWorld.</summary>
        public void DrawFrame()
        {
            Rectangle client = this.Window.ClientBounds;
            if (client.Width != viewport.Width || client.Height != viewport.Height)
            {
                viewport.Width = client.Width;
                viewport.Height = client.Height;
                this.events.RaiseWindowResized();
            }

            this.events.RaiseRendering();
            this.GraphicsDevice.Clear(currentLocation.IsOutdoors ? new Color(100, 150, 70) : new Color(160, 120, 80));
            this.spriteBatch.Begin(SpriteSortMode.FrontToBack, BlendState.AlphaBlend, SamplerState.PointClamp);
            currentLocation.draw(this.spriteBatch);
            this.spriteBatch.End();
            this.events.RaiseRenderedWorld();
        }

        private void SaveScreenshot(string path)
        {
            int width = this.GraphicsDevice.PresentationParameters.BackBufferWidth;
            int height = this.GraphicsDevice.PresentationParameters.BackBufferHeight;
            var pixels = new Color[width * height];
            this.GraphicsDevice.GetBackBufferData(pixels);
            using var texture = new Texture2D(this.GraphicsDevice, width, height);
            texture.SetData(pixels);
            using FileStream stream = File.Create(path);
            texture.SaveAsPng(stream, width, height);
        }
    }
}
