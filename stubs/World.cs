// Stand-in for the game's trees and buildings (the game can't be had here): the members the mod
// uses. Art is missing: every sheet is one flat opaque colour.
using System;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Netcode;
using StardewValley.GameData.Buildings;

namespace StardewValley.TerrainFeatures
{
    public class TerrainFeature
    {
        public Vector2 Tile { get; set; }

        public virtual void draw(SpriteBatch spriteBatch) { }

        public virtual Rectangle getBoundingBox()
        {
            return new Rectangle((int)this.Tile.X * 64, (int)this.Tile.Y * 64, 64, 64);
        }
    }

    public class Tree : TerrainFeature
    {
        /// <summary>The grown tree's canopy on the tree sheet; the mossy one is at X 96.</summary>
        public static Rectangle treeTopSourceRect = new(0, 0, 48, 96);

        /// <summary>The tree sheet: canopies at the top, sapling frames at Y 96 to 144.</summary>
        public readonly Lazy<Texture2D> texture = new(() => ItemRegistry.Placeholder(new Color(40, 110, 40), 144, 144));
        public readonly NetValue<int> growthStage = new();
        public readonly NetValue<bool> stump = new();
        public readonly NetValue<bool> falling = new();
        public readonly NetValue<bool> hasMoss = new();
        public bool isTemporarilyInvisible;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void draw(SpriteBatch spriteBatch)
        {
            Rectangle source = this.growthStage.Value switch
            {
                0 => new Rectangle(32, 128, 16, 16),
                1 => new Rectangle(0, 128, 16, 16),
                2 => new Rectangle(16, 128, 16, 16),
                < 5 => new Rectangle(0, 96, 16, 32),
                _ when this.stump.Value => new Rectangle(32, 96, 16, 16),
                _ => new Rectangle(this.hasMoss.Value ? 96 : 0, 0, 48, 96)
            };
            Game1.DrawStanding(spriteBatch, this.texture.Value, source, this.Tile.X * 64 + 32, this.Tile.Y * 64 + 64);
        }
    }
}

namespace StardewValley.GameData.Buildings
{
    public class BuildingData
    {
        /// <summary>The footprint in tiles.</summary>
        public Point Size;
    }
}

namespace StardewValley.Buildings
{
    public class Building
    {
        public readonly NetValue<int> tileX = new();
        public readonly NetValue<int> tileY = new();
        public readonly NetValue<int> tilesWide = new();
        public readonly NetValue<int> tilesHigh = new();
        public readonly Lazy<Texture2D> texture;
        private readonly BuildingData data;

        public Building(int tileX, int tileY, int tilesWide, int tilesHigh)
        {
            this.tileX.Value = tileX;
            this.tileY.Value = tileY;
            this.tilesWide.Value = tilesWide;
            this.tilesHigh.Value = tilesHigh;
            this.data = new BuildingData { Size = new Point(tilesWide, tilesHigh) };
            this.texture = new(() => ItemRegistry.Placeholder(new Color(150, 50, 40), this.getSourceRect().Width, this.getSourceRect().Height));
        }

        public BuildingData GetData() => this.data;

        /// <summary>The sprite: the footprint and two tiles of roof above it.</summary>
        public Rectangle getSourceRect() => new(0, 0, this.tilesWide.Value * 16, this.tilesHigh.Value * 16 + 32);

        public int GetAdditionalTilePropertyRadius() => 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void draw(SpriteBatch b)
        {
            Game1.DrawStanding(b, this.texture.Value, this.getSourceRect(),
                (this.tileX.Value + this.tilesWide.Value / 2f) * 64, (this.tileY.Value + this.tilesHigh.Value) * 64);
        }
    }
}
