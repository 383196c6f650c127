/*
 * Connects the mod to SMAPI. On entry it stores itself as a static instance for the logging
 * helpers, applies every Harmony patch in the assembly, and subscribes five game-loop and display
 * handlers. Those handlers delegate to the ShaderManager and ShadowRenderer singletons: shader
 * setup runs once at game launch, and render targets are re-checked at the start of every frame
 * and on resize. Outdoors, shadows may be pre-rendered to a GPU target before the world draws, and
 * any batch still open is closed once the world has been drawn. Shadow opacity is chosen once per
 * in-game day from the weather.
 */
using System;
using DynamicShader.Rendering;
using HarmonyLib;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;

namespace DynamicShader
{
    /// <summary>
    /// 主模组类，负责模组生命周期和 Harmony 补丁应用。
    /// </summary>
    internal sealed class ModEntry : Mod
    {
        /// <summary>
        /// 模组单例。
        /// </summary>
        private static ModEntry _instance;

        /// <summary>
        /// Harmony 实例。
        /// </summary>
        private Harmony _harmony;

        /// <inheritdoc />
        public override void Entry(IModHelper helper)
        {
            // Assigned first so the static Log helpers, which do nothing while the instance is
            // null, already work during patching and in every later callback.
            _instance = this;

            // 初始化 Harmony
            _harmony = new Harmony(this.ModManifest.UniqueID);

            // 应用所有 Harmony 补丁
            try
            {
                // PatchAll applies every Harmony-annotated patch class in this assembly. A failure
                // is logged, not rethrown, so the event handlers below are still registered and
                // the mod keeps loading.
                _harmony.PatchAll();
                this.Monitor.Log("Dynamic Shader patches applied successfully!", LogLevel.Info);
            }
            catch (Exception ex)
            {
                this.Monitor.Log($"Failed to apply patches: {ex.Message}", LogLevel.Error);
            }

            // 注册 SMAPI 事件
            helper.Events.GameLoop.GameLaunched += OnGameLaunched;
            helper.Events.GameLoop.DayStarted += OnDayStarted;
            helper.Events.Display.WindowResized += OnWindowResized;
            helper.Events.Display.Rendering += OnRendering;
            helper.Events.Display.RenderedWorld += OnRenderedWorld;
        }

        /// <summary>
        /// 游戏启动时的回调。
        /// </summary>
        private void OnGameLaunched(object sender, GameLaunchedEventArgs e)
        {
            // 初始化着色器管理器
            ShaderManager.Instance.Initialize(this.Helper);

            this.Monitor.Log("Dynamic Shader mod loaded!", LogLevel.Info);
        }

        /// <summary>
        /// 渲染开始时的回调（每帧）。
        /// </summary>
        private void OnRendering(object sender, RenderingEventArgs e)
        {
            // Runs every frame but returns early unless the viewport size changed or no target
            // exists yet, and does nothing at all before Initialize has captured the graphics
            // device.
            ShaderManager.Instance.CreateRenderTargets();

            // Indoor frames skip the pre-render stage entirely.
            if (!ShadowRenderer.Instance.IsOutdoors())
                return;

            // GPU 预渲染阶段
            if (ShadowRenderer.Instance.ShouldUseGpuPreRendering())
            {
                ShadowRenderer.Instance.PreRenderShadowsToTarget();
            }
        }

        /// <summary>
        /// 世界渲染完成后的回调（每帧）。
        /// </summary>
        private void OnRenderedWorld(object sender, RenderedWorldEventArgs e)
        {
            // 确保批处理模式被结束
            if (ShadowRenderer.Instance.IsBatching)
            {
                // Closes a batch left open during world drawing so the collected state does not
                // carry over into the next frame.
                ShadowRenderer.Instance.EndBatchCollection();
            }
        }

        /// <summary>
        /// 窗口大小变化时的回调。
        /// </summary>
        private void OnWindowResized(object sender, WindowResizedEventArgs e)
        {
            ShaderManager.Instance.OnWindowSizeChanged();
        }

        /// <summary>
        /// 新的一天开始时的回调。
        /// </summary>
        private void OnDayStarted(object sender, DayStartedEventArgs e)
        {
            // 根据天气播放不同强度的阴影
            if (Game1.isRaining || Game1.isSnowing)
            {
                // 雨雪时阴影更淡
                ShadowRenderer.Instance.ShadowColor = new Color(0, 0, 0, 80);
            }
            else
            {
                // Only the alpha changes between the two weather cases: 150 of 255 in clear
                // weather, 80 under rain or snow, so the shadows stay black but turn fainter.
                ShadowRenderer.Instance.ShadowColor = new Color(0, 0, 0, 150);
            }
        }

        /// <summary>
        /// 错误日志输出。
        /// </summary>
        public static void LogError(string message)
        {
            // The null-conditional call silently drops messages logged before Entry has run.
            _instance?.Monitor.Log(message, LogLevel.Error);
        }

        /// <summary>
        /// 调试日志输出。
        /// </summary>
        public static void LogDebug(string message)
        {
            _instance?.Monitor.Log(message, LogLevel.Debug);
        }

        /// <summary>
        /// 普通日志输出。
        /// </summary>
        public static void LogInfo(string message)
        {
            _instance?.Monitor.Log(message, LogLevel.Info);
        }
    }
}
