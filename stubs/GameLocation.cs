// Stand-in for the game's locations (the game can't be had here): what the mod reads, and a draw
// that draws what the game draws of the location: the things in and just around the view.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley.Buildings;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;

namespace StardewValley
{
    public class GameLocation
    {
        public readonly bool IsOutdoors;
        public readonly ObjectDictionary objects = new();
        public readonly Dictionary<Vector2, TerrainFeature> terrainFeatures = new();
        public readonly List<Building> buildings = new();
        public readonly List<Furniture> furniture = new();

        public GameLocation(bool isOutdoors)
        {
            this.IsOutdoors = isOutdoors;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void draw(SpriteBatch b)
        {
            foreach (var (tile, feature) in this.terrainFeatures)
            {
                if (InView(tile, extraMaxY: 7, extraMaxX: 3))
                    feature.draw(b);
            }
            foreach (var (tile, obj) in this.objects)
            {
                if (InView(tile, extraMaxY: 3, extraMaxX: 1))
                    obj.draw(b, (int)tile.X, (int)tile.Y);
            }

            Furniture.isDrawingLocationFurniture = true;
            foreach (Furniture piece in this.furniture)
                piece.draw(b, piece.boundingBox.Value.X / 64, piece.boundingBox.Value.Y / 64);
            Furniture.isDrawingLocationFurniture = false;

            var screenTiles = new Rectangle(Game1.viewport.X / 64 - 1, Game1.viewport.Y / 64 - 1,
                (Game1.viewport.Width + 63) / 64 + 2, (Game1.viewport.Height + 63) / 64 + 5);
            foreach (Building building in this.buildings)
            {
                // The tile area reaches up from the footprint's bottom by the sprite's height.
                int bottom = building.tileY.Value + building.tilesHigh.Value;
                int top = bottom - (building.getSourceRect().Height * 4 + 63) / 64;
                if (new Rectangle(building.tileX.Value, top, building.tilesWide.Value, bottom - top).Intersects(screenTiles))
                    building.draw(b);
            }
        }

        /// <summary>Whether a tile lies in the range the game draws: the view, one tile above and left, and extra tiles below and right.</summary>
        private static bool InView(Vector2 tile, int extraMaxY, int extraMaxX)
        {
            return tile.Y >= Game1.viewport.Y / 64 - 1 && tile.Y < (Game1.viewport.Y + Game1.viewport.Height) / 64 + extraMaxY
                && tile.X >= Game1.viewport.X / 64 - 1 && tile.X < (Game1.viewport.X + Game1.viewport.Width) / 64 + extraMaxX;
        }
    }

    /// <summary>The placed objects by tile.</summary>
    public class ObjectDictionary : Dictionary<Vector2, Object>
    {
        public int Length => this.Count;
    }

    public class Farm : GameLocation
    {
        public Farm() : base(isOutdoors: true) { }
    }
}

namespace StardewValley.Locations
{
    public class FarmHouse : GameLocation
    {
        public FarmHouse() : base(isOutdoors: false) { }
    }
}
