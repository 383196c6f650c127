/*
 * Adds a shadow to each placed object just before the game draws it. The object is skipped
 * indoors, while temporarily invisible, or when ShadowHelper.ShouldSkipObjectShadow says so. The
 * shadow is computed from the tile x and y passed to draw, using the same helpers
 * GameLocationPatches uses for off-screen objects, and any exception is logged under the patch
 * name.
 */
using HarmonyLib;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;
using DynamicShader.Rendering;
using Object = StardewValley.Object;

namespace DynamicShader.Patches
{
    [HarmonyPatch]
    public static class ObjectPatches
    {
        [HarmonyPatch(typeof(Object), nameof(Object.draw), new[] { typeof(SpriteBatch), typeof(int), typeof(int), typeof(float) })]
        [HarmonyPrefix]
        public static void Draw_Prefix(Object __instance, SpriteBatch spriteBatch, int x, int y, float alpha)
        {
            ShadowRenderer.Instance.SafeDrawShadow(() =>
            {
                if (!ShadowRenderer.Instance.ShouldDrawShadow(__instance.isTemporarilyInvisible))
                    return;
                
                if (ShadowHelper.ShouldSkipObjectShadow(__instance))
                    return;
                
                var shadowParams = ShadowHelper.CalculateObjectShadow(__instance, x, y);
                ShadowHelper.AddShadowFromParams(spriteBatch, shadowParams);
                
            }, "ObjectPatches.Draw_Prefix");
        }
    }
}
