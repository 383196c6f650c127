/*
 * Turns trees, placed objects and buildings into one shared set of sprite draw values (texture,
 * world position, source rectangle, origin, scale and layer depth) and forwards them to
 * ShadowRenderer through a single entry point. Each Calculate method signals that there is nothing
 * to draw by returning a value whose texture is null, and AddShadowFromParams checks for that
 * before passing anything on. World positions are in pixels at 64 per tile. Layer depths use a
 * y/10000 scheme reduced by a small offset, so a shadow sorts just behind whatever casts it.
 */
using StardewValley;
using StardewValley.Locations;
using StardewModdingAPI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace DynamicShader.Rendering
{
    /// <summary>
    /// 阴影参数辅助类，用于统一阴影绘制参数
    /// </summary>
    public static class ShadowHelper
    {
        // 游戏常量
        public const float TileSize = 64f;
        /// <summary>
        /// Sprites are scaled 4x, so a 16-pixel source cell covers one 64-pixel tile.
        /// </summary>
        public const float SpriteScale = 4f;
        public const float TileCenterOffset = 32f;
        public const float BigCraftableYOffset = 48f;
        public const float NormalObjectYOffset = 32f;
        public const float TreeTopOriginX = 24f;

        // 深度偏移（确保阴影正确排序）
        public const float ShadowDepthOffset = 0.001f;  // 树木阴影
        /// <summary>
        /// This offset is ten times smaller than the tree and object offset, so building shadows
        /// sort closer to the depth they are based on.
        /// </summary>
        public const float BuildingShadowDepthOffset = 0.0001f;  // 建筑阴影

        /// <summary>
        /// 阴影绘制参数结构体
        /// </summary>
        public struct ShadowParams
        {
            public Texture2D Texture;
            public Vector2 WorldPosition;
            public Rectangle SourceRectangle;
            public Vector2 Origin;
            public float Scale;
            public float LayerDepth;

            /// <summary>
            /// Only the texture is checked; the other fields may still hold default values.
            /// </summary>
            public bool IsValid => Texture != null;
        }

        /// <summary>
        /// 计算树木阴影参数
        /// </summary>
        public static ShadowParams CalculateTreeShadow(StardewValley.TerrainFeatures.Tree tree)
        {
            var result = new ShadowParams();

            var texture = tree.texture.Value;
            if (texture == null)
                return result;

            result.Texture = texture;
            result.Scale = SpriteScale;

            var tilePosition = tree.Tile;
            var growthStage = tree.growthStage.Value;

            // Stages 0 to 2 each use a fixed 16x16 cell of the tree texture, and any other stage
            // below 5 falls through to the 16x32 cell at (0,96).
            if (growthStage < 5)
            {
                // 生长阶段树木阴影
                Rectangle sourceRect = growthStage switch
                {
                    0 => new Rectangle(32, 128, 16, 16),
                    1 => new Rectangle(0, 128, 16, 16),
                    2 => new Rectangle(16, 128, 16, 16),
                    _ => new Rectangle(0, 96, 16, 32)
                };

                result.SourceRectangle = sourceRect;
                result.WorldPosition = new Vector2(
                    tilePosition.X * TileSize + TileCenterOffset,
                    tilePosition.Y * TileSize + TileCenterOffset
                );
                // An origin at the top centre of the source cell makes the sprite hang down from
                // the tile centre.
                result.Origin = new Vector2(result.SourceRectangle.Width / 2f, 0);
            }
            else
            {
                // 成熟树木阴影
                if (tree.stump.Value && !tree.falling.Value)
                    return default;

                // Uses the game's shared tree-top rectangle, with moss moving the source to x = 96
                // in the same texture.
                result.SourceRectangle = StardewValley.TerrainFeatures.Tree.treeTopSourceRect;
                if (tree.hasMoss.Value)
                    result.SourceRectangle.X = 96;

                result.WorldPosition = new Vector2(
                    tilePosition.X * TileSize + TileCenterOffset,
                    tilePosition.Y * TileSize
                );
                // A fixed origin of 24 is used here instead of half the source width.
                result.Origin = new Vector2(TreeTopOriginX, 0);
            }

            // 计算层深度
            var boundingBox = tree.getBoundingBox();
            // For example, a bounding-box bottom of 640 gives 0.064 - 0.001 = 0.063.
            result.LayerDepth = boundingBox.Bottom / 10000f - ShadowDepthOffset;

            return result;
        }

        /// <summary>
        /// 判断是否应该跳过物品的阴影绘制
        /// </summary>
        public static bool ShouldSkipObjectShadow(StardewValley.Object obj)
        {
            if (obj.isTemporarilyInvisible)
                return true;

            // Seed items get no shadow.
            if (obj.Category == StardewValley.Object.SeedsCategory)
                return true;

            return false;
        }

        /// <summary>
        /// 计算物品阴影参数
        /// </summary>
        public static ShadowParams CalculateObjectShadow(StardewValley.Object obj, int tileX, int tileY)
        {
            var result = new ShadowParams();

            try
            {
                // An exception anywhere in this block is swallowed; if it is thrown before the
                // texture is assigned, the texture stays null and the shadow is skipped.
                var parsedData = ItemRegistry.GetDataOrErrorItem(obj.QualifiedItemId);
                result.Texture = parsedData.GetTexture();
                result.SourceRectangle = parsedData.GetSourceRect();

                // Big craftables are anchored 48 pixels below the tile top, other objects at the
                // tile centre, 32 pixels down.
                float yOffset = obj.bigCraftable.Value ? BigCraftableYOffset : NormalObjectYOffset;
                result.WorldPosition = new Vector2(
                    tileX * TileSize + TileCenterOffset,
                    tileY * TileSize + yOffset
                );
                result.Origin = new Vector2(result.SourceRectangle.Width / 2f, 0);
                result.Scale = SpriteScale;
                // Depth is based on the tile's top edge; tileY = 10 gives 640/10000 - 0.001 =
                // 0.063.
                result.LayerDepth = (tileY * TileSize) / 10000f - ShadowDepthOffset;
            }
            catch
            {
                // 忽略无效物品ID
            }

            return result;
        }

        /// <summary>
        /// 计算建筑阴影参数
        /// </summary>
        public static ShadowParams CalculateBuildingShadow(StardewValley.Buildings.Building building)
        {
            var result = new ShadowParams();

            var texture = building.texture.Value;
            if (texture == null)
                return result;

            result.Texture = texture;

            var data = building.GetData();
            // Prefers the footprint from the building's data and falls back to the instance's own
            // width and height when no data exists.
            int tilesWide = data?.Size.X ?? building.tilesWide.Value;
            int tilesHigh = data?.Size.Y ?? building.tilesHigh.Value;

            result.SourceRectangle = building.getSourceRect();
            // The position is the centre of the footprint; tile (10,5) with a 3x2 footprint gives
            // (640+96, 320+64) = (736, 384).
            result.WorldPosition = new Vector2(
                building.tileX.Value * TileSize + tilesWide * TileSize / 2f,
                building.tileY.Value * TileSize + tilesHigh * TileSize / 2f
            );
            result.Origin = new Vector2(result.SourceRectangle.Width / 2f, 0);
            result.Scale = SpriteScale;
            // Depth uses the building's top tile row, not its bottom.
            result.LayerDepth = (building.tileY.Value * TileSize) / 10000f - BuildingShadowDepthOffset;

            return result;
        }

        /// <summary>
        /// 统一的阴影绘制方法
        /// </summary>
        public static void AddShadowFromParams(SpriteBatch spriteBatch, in ShadowParams shadowParams)
        {
            // Results flagged as having nothing to draw are dropped here, so callers can pass any
            // Calculate result straight through.
            if (!shadowParams.IsValid)
                return;

            ShadowRenderer.Instance.AddShadow(
                spriteBatch,
                shadowParams.Texture,
                shadowParams.WorldPosition,
                shadowParams.SourceRectangle,
                shadowParams.Origin,
                shadowParams.Scale,
                shadowParams.LayerDepth
            );
        }
    }
}
