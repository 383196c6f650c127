/*
 * Gives each furniture piece a shadow made from its own sprite, added before the piece is drawn.
 * The prefix on the four-argument Furniture.draw takes the texture from the item registry. It
 * picks the anchor point and layer depth in one of two ways, depending on
 * Furniture.isDrawingLocationFurniture.
 */
using HarmonyLib;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;
using StardewValley.Objects;
using DynamicShader.Rendering;

namespace DynamicShader.Patches
{
    [HarmonyPatch]
    public static class FurniturePatches
    {
        [HarmonyPatch(typeof(Furniture), nameof(Furniture.draw), new[] { typeof(SpriteBatch), typeof(int), typeof(int), typeof(float) })]
        [HarmonyPrefix]
        public static void Draw_Prefix(Furniture __instance, SpriteBatch spriteBatch, int x, int y, float alpha)
        {
            ShadowRenderer.Instance.SafeDrawShadow(() =>
            {
                if (!ShadowRenderer.Instance.ShouldDrawShadow(__instance.isTemporarilyInvisible))
                    return;

                var itemData = ItemRegistry.GetDataOrErrorItem(__instance.QualifiedItemId);
                Texture2D texture = itemData.GetTexture();
                Rectangle sourceRect = __instance.sourceRect.Value;
                
                Vector2 worldPosition;
                float layerDepth;
                
                // Placed furniture: the bounding box is in world pixels, so its centre is the
                // anchor and its bottom edge over 10000 gives the depth. For example, a bottom
                // edge at 640 gives 0.064 minus ShadowDepthOffset.
                if (Furniture.isDrawingLocationFurniture)
                {
                    Rectangle bounds = __instance.boundingBox.Value;
                    worldPosition = new Vector2(bounds.Center.X, bounds.Center.Y);
                    layerDepth = bounds.Bottom / 10000f - ShadowHelper.ShadowDepthOffset;
                }
                else
                {
                    // Otherwise x and y count as tiles: a 2-by-1 piece at (3, 5) is anchored at
                    // (3*64 + 64, 5*64 + 32 + 32) = (256, 384), with depth 6 * 64 / 10000 = 0.0384
                    // minus the offset.
                    int tilesWide = __instance.getTilesWide();
                    int tilesHigh = __instance.getTilesHigh();
                    worldPosition = new Vector2(x * 64 + tilesWide * 64 / 2f, y * 64 + tilesHigh * 64 / 2f + 32f);
                    layerDepth = (y + tilesHigh) * 64f / 10000f - ShadowHelper.ShadowDepthOffset;
                }
                
                // A top-centre origin makes the flipped copy hang down from the anchor, centred on
                // it.
                ShadowRenderer.Instance.AddShadow(
                    spriteBatch,
                    texture,
                    worldPosition,
                    sourceRect,
                    origin: new Vector2(sourceRect.Width / 2f, 0),
                    scale: Game1.pixelZoom,  // 阴影放大4倍
                    layerDepth: layerDepth,
                    rotation: 0f
                );
            }, "FurniturePatches.Draw_Prefix");
        }
    }
}
