/*
 * Adds a shadow to each tree before the game draws it, only outdoors and while the tree is
 * visible, using ShadowHelper.CalculateTreeShadow. The same calculation serves off-screen trees in
 * GameLocationPatches, and SafeDrawShadow logs any exception.
 */
using HarmonyLib;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;
using StardewValley.TerrainFeatures;
using DynamicShader.Rendering;

namespace DynamicShader.Patches
{
    [HarmonyPatch]
    public static class TreePatches
    {
        [HarmonyPatch(typeof(Tree), nameof(Tree.draw))]
        [HarmonyPrefix]
        public static void Draw_Prefix(Tree __instance, SpriteBatch spriteBatch)
        {
            ShadowRenderer.Instance.SafeDrawShadow(() =>
            {
                if (!ShadowRenderer.Instance.ShouldDrawShadow(__instance.isTemporarilyInvisible))
                    return;
                
                var shadowParams = ShadowHelper.CalculateTreeShadow(__instance);
                ShadowHelper.AddShadowFromParams(spriteBatch, shadowParams);
            }, "TreePatches.Draw_Prefix");
        }
    }
}
