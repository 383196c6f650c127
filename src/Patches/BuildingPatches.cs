/*
 * Adds a shadow for each building just before the game draws it. The Harmony prefix on
 * Building.draw runs only outdoors, gets the shadow parameters from ShadowHelper and passes them
 * on, and SafeDrawShadow logs any exception so it never escapes the prefix.
 */
using HarmonyLib;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;
using StardewValley.Buildings;
using DynamicShader.Rendering;

namespace DynamicShader.Patches
{
    [HarmonyPatch]
    public static class BuildingPatches
    {
        [HarmonyPatch(typeof(Building), nameof(Building.draw))]
        [HarmonyPrefix]
        public static void Draw_Prefix(Building __instance, SpriteBatch b)
        {
            ShadowRenderer.Instance.SafeDrawShadow(() =>
            {
                if (!ShadowRenderer.Instance.ShouldDrawShadow())
                    return;
                
                ShadowHelper.ShadowParams shadowParams = ShadowHelper.CalculateBuildingShadow(__instance);
                ShadowHelper.AddShadowFromParams(b, shadowParams);
            }, "BuildingPatches.Draw_Prefix");
        }
    }
}
