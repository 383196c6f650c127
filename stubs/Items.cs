// Stand-in for the game's items, furniture, item registry and net fields (the game can't be had
// here): the members the mod uses. Art is missing: every sheet is one flat opaque colour.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley.ItemTypeDefinitions;

namespace Netcode
{
    /// <summary>A synchronised field of the game; here only its value.</summary>
    public class NetValue<T>
    {
        public T Value { get; set; }
    }
}

namespace StardewValley
{
    public class Object
    {
        public const int SeedsCategory = -74;

        public bool isTemporarilyInvisible;
        public readonly Netcode.NetValue<bool> bigCraftable = new();

        public Object(string qualifiedItemId, int category = 0)
        {
            this.QualifiedItemId = qualifiedItemId;
            this.Category = category;
            this.bigCraftable.Value = qualifiedItemId.StartsWith("(BC)");
        }

        public string QualifiedItemId { get; }

        public int Category { get; set; }

        /// <summary>Draws the item standing on tile (x, y).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void draw(SpriteBatch spriteBatch, int x, int y, float alpha = 1f)
        {
            ParsedItemData data = ItemRegistry.GetDataOrErrorItem(this.QualifiedItemId);
            Game1.DrawStanding(spriteBatch, data.GetTexture(), data.GetSourceRect(), x * 64 + 32, (y + 1) * 64, alpha);
        }
    }

    public static class ItemRegistry
    {
        /// <summary>The sprite of an item by its qualified id's type; an id of another type is the error item.</summary>
        public static ParsedItemData GetDataOrErrorItem(string itemId)
        {
            string type = itemId?.Split(')')[0] + ")";
            return type switch
            {
                "(O)" => new ParsedItemData(new Color(140, 90, 40), 16, 16, new Rectangle(0, 0, 16, 16)),
                "(BC)" => new ParsedItemData(new Color(120, 120, 130), 16, 32, new Rectangle(0, 0, 16, 32)),
                "(F)" => new ParsedItemData(new Color(170, 110, 60), 256, 256, new Rectangle(0, 0, 16, 16)),
                _ => new ParsedItemData(new Color(220, 0, 220), 16, 16, new Rectangle(0, 0, 16, 16))
            };
        }

        /// <summary>One flat opaque texture per colour and size, made on first use.</summary>
        internal static Texture2D Placeholder(Color color, int width, int height)
        {
            if (!Placeholders.TryGetValue((color, width, height), out Texture2D texture))
            {
                texture = new Texture2D(Game1.graphics.GraphicsDevice, width, height);
                texture.SetData(Enumerable.Repeat(color, width * height).ToArray());
                Placeholders[(color, width, height)] = texture;
            }
            return texture;
        }

        private static readonly Dictionary<(Color, int, int), Texture2D> Placeholders = new();
    }
}

namespace StardewValley.ItemTypeDefinitions
{
    public class ParsedItemData
    {
        private readonly Color color;
        private readonly int sheetWidth;
        private readonly int sheetHeight;
        private readonly Rectangle sourceRect;

        public ParsedItemData(Color color, int sheetWidth, int sheetHeight, Rectangle sourceRect)
        {
            this.color = color;
            this.sheetWidth = sheetWidth;
            this.sheetHeight = sheetHeight;
            this.sourceRect = sourceRect;
        }

        public Texture2D GetTexture() => ItemRegistry.Placeholder(this.color, this.sheetWidth, this.sheetHeight);

        public Rectangle GetSourceRect() => this.sourceRect;
    }
}

namespace StardewValley.Objects
{
    public class Furniture : Object
    {
        /// <summary>True while the location draws its own furniture.</summary>
        public static bool isDrawingLocationFurniture;

        public readonly Netcode.NetValue<Rectangle> sourceRect = new();
        /// <summary>The footprint in world pixels.</summary>
        public readonly Netcode.NetValue<Rectangle> boundingBox = new();

        public Furniture(int tileX, int tileY, int tilesWide, int tilesHigh) : base("(F)0")
        {
            this.sourceRect.Value = new Rectangle(0, 0, tilesWide * 16, tilesHigh * 16);
            this.boundingBox.Value = new Rectangle(tileX * 64, tileY * 64, tilesWide * 64, tilesHigh * 64);
        }

        public int getTilesWide() => this.boundingBox.Value.Width / 64;

        public int getTilesHigh() => this.boundingBox.Value.Height / 64;

        /// <summary>Draws the piece on its bounding box in a location, else on tile (x, y).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void draw(SpriteBatch spriteBatch, int x, int y, float alpha = 1f)
        {
            Rectangle box = this.boundingBox.Value;
            if (!isDrawingLocationFurniture)
                box.Location = new Point(x * 64, y * 64);
            Texture2D texture = ItemRegistry.GetDataOrErrorItem(this.QualifiedItemId).GetTexture();
            Game1.DrawStanding(spriteBatch, texture, this.sourceRect.Value, box.Center.X, box.Bottom, alpha);
        }
    }
}
