/*
 * Frames each outdoor location draw for shadow batching. The prefix first composites the GPU
 * shadow texture prepared from an earlier queue, then opens a new batch, so the shadows added by
 * the object, tree, building and furniture prefixes are queued rather than drawn one by one. The
 * postfix adds shadows for casters in a band of tiles just outside the view, so shadows reaching
 * into view from off-screen are kept. On the software path it then draws the whole queue through
 * the location's sprite batch; on the GPU path the batch is left open here.
 */
using System;
using HarmonyLib;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;
using DynamicShader.Rendering;
using Object = StardewValley.Object;

namespace DynamicShader.Patches
{
    [HarmonyPatch]
    public static class GameLocationPatches
    {
        private const int ShadowExtensionPixels = 32 + 32 + 64;
        
        /// <summary>
        /// When false no batch is begun, so AddShadow draws each shadow at once through the
        /// caller's sprite batch.
        /// </summary>
        public static bool UseBatchRendering { get; set; } = true;

        [HarmonyPatch(typeof(GameLocation), nameof(GameLocation.draw))]
        [HarmonyPrefix]
        public static void Draw_Prefix(GameLocation __instance, SpriteBatch b)
        {
            if (UseBatchRendering && ShadowRenderer.Instance.IsOutdoors())
            {
                // The pre-rendered texture has to be drawn before BeginBatch, because BeginBatch
                // clears the flag that DrawPreRenderedShadows checks.
                if (ShadowRenderer.Instance.ShouldUseGpuPreRendering() && 
                    ShadowRenderer.Instance.ShadowsRenderedThisFrame)
                {
                    ShadowRenderer.Instance.DrawPreRenderedShadows(b);
                }
                
                ShadowRenderer.Instance.BeginBatch();
            }
        }
        
        [HarmonyPatch(typeof(GameLocation), nameof(GameLocation.draw))]
        [HarmonyPostfix]
        public static void Draw_Postfix(GameLocation __instance, SpriteBatch b)
        {
            ShadowRenderer.Instance.SafeDrawShadow(() =>
            {
                if (!ShadowRenderer.Instance.ShouldDrawShadow())
                    return;

                // The three collectors only add shadows for casters outside the visible tile area;
                // visible casters add theirs from their own draw prefixes.
                CollectOffScreenObjectShadows(__instance, b);
                
                CollectOffScreenTreeShadows(__instance, b);
                
                CollectOffScreenBuildingShadows(__instance, b);
                
                // Only the software path draws the queue here, through the location's own sprite
                // batch; IsBatching guards against a batch that was never begun.
                if (UseBatchRendering && 
                    ShadowRenderer.Instance.IsBatching && 
                    !ShadowRenderer.Instance.ShouldUseGpuPreRendering())
                {
                    ShadowRenderer.Instance.EndBatchAndRender(b);
                }
            }, "GameLocationPatches.Draw_Postfix");
        }
        
        /// <summary>
        /// Tile bounds around the viewport: an original area, which the collectors skip, and an
        /// extended area a few tiles wider on each side, so only the ring between the two is
        /// scanned.
        /// </summary>
        readonly struct ViewportBounds
        {
            public readonly int OriginalMinX;
            public readonly int OriginalMaxX;
            public readonly int OriginalMinY;
            public readonly int OriginalMaxY;
            
            public readonly int ExtendedMinX;
            public readonly int ExtendedMaxX;
            public readonly int ExtendedMinY;
            public readonly int ExtendedMaxY;
            
            public ViewportBounds(int extraMaxY = 3, int extraMaxX = 1, int extraExtensionTiles = 1)
            {
                // For example, a 1280 by 720 view at (640, 320) with the defaults gives x from 9
                // to 31 and y from 4 to 19 (1040 / 64 truncates to 16, plus 3); upper bounds are
                // exclusive, matching IsInOriginalBounds.
                OriginalMinY = Game1.viewport.Y / 64 - 1;
                OriginalMaxY = (Game1.viewport.Y + Game1.viewport.Height) / 64 + extraMaxY;
                OriginalMinX = Game1.viewport.X / 64 - 1;
                OriginalMaxX = (Game1.viewport.X + Game1.viewport.Width) / 64 + extraMaxX;
                
                // The default 1 extends every side by 3 tiles; trees pass 2 for 4 tiles.
                int extensionTiles = 2 + extraExtensionTiles;
                ExtendedMinY = OriginalMinY - extensionTiles;
                ExtendedMaxY = OriginalMaxY + extensionTiles;
                ExtendedMinX = OriginalMinX - extensionTiles;
                ExtendedMaxX = OriginalMaxX + extensionTiles;
            }
            
            public bool IsInOriginalBounds(int x, int y)
            {
                return y >= OriginalMinY && y < OriginalMaxY && x >= OriginalMinX && x < OriginalMaxX;
            }
        }

        private static void CollectOffScreenObjectShadows(GameLocation location, SpriteBatch spriteBatch)
        {
            if (location.objects.Length == 0)
                return;
            
            // extraMaxY 3 is the default, so the original area reaches 3 tiles below the view and
            // the ring is 3 tiles wide on every side.
            var bounds = new ViewportBounds(3);
            // One Vector2 key is reused for every lookup instead of building a new one per tile.
            Vector2 tilePosition = default;
            
            for (int y = bounds.ExtendedMinY; y < bounds.ExtendedMaxY; y++)
            {
                for (int x = bounds.ExtendedMinX; x < bounds.ExtendedMaxX; x++)
                {
                    // Tiles in the original area are skipped, so lookups cover only the
                    // surrounding ring.
                    if (bounds.IsInOriginalBounds(x, y))
                        continue;
                    
                    tilePosition.X = x;
                    tilePosition.Y = y;
                    
                    if (location.objects.TryGetValue(tilePosition, out Object obj))
                    {
                        AddObjectShadow(spriteBatch, obj, x, y);
                    }
                }
            }
        }

        private static void AddObjectShadow(SpriteBatch spriteBatch, Object obj, int x, int y)
        {
            // Uses the same skip rule and calculation as ObjectPatches, so off-screen objects cast
            // the same shadows as drawn ones.
            if (ShadowHelper.ShouldSkipObjectShadow(obj))
                return;
            
            var shadowParams = ShadowHelper.CalculateObjectShadow(obj, x, y);
            ShadowHelper.AddShadowFromParams(spriteBatch, shadowParams);
        }

        private static void CollectOffScreenTreeShadows(GameLocation location, SpriteBatch spriteBatch)
        {
            // Trees use a larger area: the original bounds reach 7 tiles below and 3 right of the
            // view, and the ring is 4 tiles wide. With the view above, y runs from 4 to 23,
            // extended to 0 to 27.
            var bounds = new ViewportBounds(extraMaxY: 7, extraMaxX: 3, extraExtensionTiles: 2);
            Vector2 tilePosition = default;
            
            for (int y = bounds.ExtendedMinY; y < bounds.ExtendedMaxY; y++)
            {
                for (int x = bounds.ExtendedMinX; x < bounds.ExtendedMaxX; x++)
                {
                    if (bounds.IsInOriginalBounds(x, y))
                        continue;
                    
                    tilePosition.X = x;
                    tilePosition.Y = y;
                    
                    if (location.terrainFeatures.TryGetValue(tilePosition, out TerrainFeature feature))
                    {
                        if (feature is Tree tree)
                        {
                            AddTreeShadow(spriteBatch, tree);
                        }
                    }
                }
            }
        }

        private static void AddTreeShadow(SpriteBatch spriteBatch, Tree tree)
        {
            // The outdoors check has already passed in Draw_Postfix, so only visibility is tested
            // here.
            if (tree.isTemporarilyInvisible)
                return;
            
            var shadowParams = ShadowHelper.CalculateTreeShadow(tree);
            ShadowHelper.AddShadowFromParams(spriteBatch, shadowParams);
        }

        private static void CollectOffScreenBuildingShadows(GameLocation location, SpriteBatch spriteBatch)
        {
            if (location.buildings.Count == 0)
                return;
            
            // Buildings are tested by rectangle overlap instead of a tile scan. With the view
            // above, screenTiles is at X 9, Y 4 and is 22 wide and 17 high: 12 rows rounded up,
            // plus 3, plus the buffer on both sides.
            int extraBufferTiles = 1;
            Rectangle screenTiles = new Rectangle(
                Game1.viewport.X / 64 - extraBufferTiles,
                Game1.viewport.Y / 64 - extraBufferTiles,
                (int)Math.Ceiling(Game1.viewport.Width / 64f) + 2 * extraBufferTiles,
                (int)Math.Ceiling(Game1.viewport.Height / 64f) + 3 + 2 * extraBufferTiles
            );
            
            // The expanded area adds 5 tiles on every side; with the view above that is X 4, Y -1,
            // 32 by 27.
            int marginTiles = 5;
            Rectangle expandedScreenTiles = new Rectangle(
                screenTiles.X - marginTiles,
                screenTiles.Y - marginTiles,
                screenTiles.Width + marginTiles * 2,
                screenTiles.Height + marginTiles * 2
            );
            
            foreach (Building building in location.buildings)
            {
                // The tile area is the footprint widened by the extra radius on each side. It runs
                // from the footprint's bottom plus the radius up past the sprite's full height.
                int additionalRadius = building.GetAdditionalTilePropertyRadius();
                Rectangle sourceRectangle = building.getSourceRect();
                
                Rectangle buildingTileArea = new Rectangle();
                buildingTileArea.X = building.tileX.Value - additionalRadius;
                buildingTileArea.Width = building.tilesWide.Value + additionalRadius * 2;
                int bottomTileY = building.tileY.Value + building.tilesHigh.Value + additionalRadius;
                // The top row comes from the sprite height in tiles, e.g. a 144-pixel source at
                // zoom 4 is 576 / 64 = 9 tiles above the bottom.
                buildingTileArea.Y = bottomTileY - (int)Math.Ceiling(sourceRectangle.Height * ShadowHelper.SpriteScale / ShadowHelper.TileSize) - additionalRadius;
                // Height is measured back from the bottom row, so it equals the sprite height in
                // tiles plus the radius.
                buildingTileArea.Height = bottomTileY - buildingTileArea.Y;
                
                // Only buildings near the screen but outside it get a shadow here; Intersects does
                // not count rectangles that merely share an edge.
                if (buildingTileArea.Intersects(expandedScreenTiles) && !buildingTileArea.Intersects(screenTiles))
                {
                    AddBuildingShadow(spriteBatch, building);
                }
            }
        }

        private static void AddBuildingShadow(SpriteBatch spriteBatch, Building building)
        {
            var shadowParams = ShadowHelper.CalculateBuildingShadow(building);
            ShadowHelper.AddShadowFromParams(spriteBatch, shadowParams);
        }
    }
}
