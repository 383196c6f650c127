/*
 * Owns the GPU resources for shadow rendering through a lazily created singleton: an Effect loaded
 * from a compiled shader file in the mod folder, a SpriteBatch, and two render targets sized to
 * the viewport plus a margin on every side. Initialize must run first because it captures the
 * graphics device, and until then the loading and target-creation methods return without doing
 * anything. A shadow pass is bracketed by BeginShadowPass and EndShadowPass, which redirect
 * drawing into the shadow target and then restore the previous targets. ApplyGaussianBlur runs the
 * shadow target through the temporary target and back using two shader techniques, and
 * CompositeShadows draws the result through the caller's SpriteBatch. The parameter setters write
 * named effect parameters, skip any the shader does not declare, and log failures instead of
 * throwing.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewValley;

namespace DynamicShader.Rendering
{
    /// <summary>
    /// 着色器管理器类，负责加载和管理 MonoGame 着色器。
    /// </summary>
    public class ShaderManager : IDisposable
    {
        // 单例实例
        private static ShaderManager _instance;

        // 辅助对象
        private IModHelper _helper;
        /// <summary>
        /// Captured once in Initialize. While it is null, the methods that check it stay inert.
        /// </summary>
        private GraphicsDevice _graphicsDevice;

        // 着色器
        private Effect _shadowEffect;

        // 渲染目标
        private RenderTarget2D _shadowRenderTarget;
        /// <summary>
        /// Built at the same padded size as the shadow target and used as the intermediate for the
        /// horizontal blur pass.
        /// </summary>
        private RenderTarget2D _blurTempTarget;

        // 辅助渲染
        private SpriteBatch _shadowSpriteBatch;

        // 视口大小追踪
        private int _currentWidth;
        /// <summary>
        /// Stores the viewport size the targets were last built for, without the margin. Both
        /// values are reset to 0 when the targets are disposed, so the next CreateRenderTargets
        /// call rebuilds them.
        /// </summary>
        private int _currentHeight;

        // 渲染缓冲边距 - 增加以确保阴影不被裁切
        // 阴影可以投射到屏幕外，需要更大的缓冲区
        public const int RenderTargetMargin = 256;

        // 状态标记
        private bool _initialized;
        /// <summary>
        /// Guards Dispose so that a second call does nothing.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// 获取单例实例。
        /// </summary>
        public static ShaderManager Instance
        {
            get
            {
                // Creates the instance on first access, without any locking.
                return _instance ?? (_instance = new ShaderManager());
            }
        }

        /// <summary>
        /// 阴影着色器。
        /// </summary>
        public Effect ShadowEffect
        {
            get { return _shadowEffect; }
        }

        /// <summary>
        /// 阴影渲染目标。
        /// </summary>
        public RenderTarget2D ShadowRenderTarget
        {
            get { return _shadowRenderTarget; }
        }

        /// <summary>
        /// 模糊临时渲染目标。
        /// </summary>
        public RenderTarget2D BlurTempTarget
        {
            get { return _blurTempTarget; }
        }

        /// <summary>
        /// 阴影辅助渲染SpriteBatch。
        /// </summary>
        public SpriteBatch ShadowSpriteBatch
        {
            get { return _shadowSpriteBatch; }
        }

        /// <summary>
        /// GPU加速是否可用。
        /// </summary>
        public bool IsGpuAccelerationEnabled
        {
            get
            {
                // The blur target is not part of this check, but a missing or unloadable shader
                // file is enough on its own to make it false.
                return _shadowEffect != null &&
                       _shadowRenderTarget != null &&
                       _shadowSpriteBatch != null;
            }
        }

        /// <summary>
        /// 是否已初始化。
        /// </summary>
        public bool IsInitialized
        {
            get { return _initialized; }
        }

        /// <summary>
        /// 私有构造方法。
        /// </summary>
        private ShaderManager()
        {
        }

        /// <summary>
        /// 初始化着色器管理器。
        /// </summary>
        /// <param name="helper">SMAPI Helper对象。</param>
        public void Initialize(IModHelper helper)
        {
            // Makes repeated calls harmless; the helper and device from the first call are kept.
            if (_initialized)
                return;

            _helper = helper;
            // The device is read from the game here, so Initialize needs the game's graphics
            // device to exist already, which is why ModEntry calls it from the GameLaunched
            // handler.
            _graphicsDevice = Game1.graphics.GraphicsDevice;

            // 初始化辅助渲染
            _shadowSpriteBatch = new SpriteBatch(_graphicsDevice);

            // 加载着色器
            LoadShaders();

            // 创建渲染目标
            CreateRenderTargets();

            // Set only after every step above has run, so OnWindowSizeChanged ignores any resize
            // that arrives earlier.
            _initialized = true;
            ModEntry.LogInfo($"ShaderManager initialized. GPU acceleration: {IsGpuAccelerationEnabled}");
        }

        /// <summary>
        /// 加载着色器文件。
        /// </summary>
        private void LoadShaders()
        {
            if (_helper == null || _graphicsDevice == null)
                return;

            try
            {
                // 加载阴影着色器
                string shadowShaderPath = Path.Combine(_helper.DirectoryPath, "assets", "shaders", "ShadowEffect.mgfxo");

                // A missing file is not treated as an error: the effect stays null, and every
                // shader-dependent method below then does nothing.
                if (File.Exists(shadowShaderPath))
                {
                    byte[] shaderData = File.ReadAllBytes(shadowShaderPath);
                    // The Effect constructor expects compiled effect bytes, not shader source
                    // text.
                    _shadowEffect = new Effect(_graphicsDevice, shaderData);
                    ModEntry.LogInfo("Shadow shader loaded successfully!");
                }
                else
                {
                    ModEntry.LogDebug($"Shader file not found: {shadowShaderPath}. Using software rendering.");
                }
            }
            catch (Exception ex)
            {
                ModEntry.LogError($"Failed to load shader: {ex.Message}");
                // Keeps the effect null after any failure so that IsGpuAccelerationEnabled reports
                // false.
                _shadowEffect = null;
            }
        }

        /// <summary>
        /// 创建渲染目标。
        /// </summary>
        public void CreateRenderTargets()
        {
            // Returning here before Initialize has set the device makes the per-frame call from
            // the Rendering handler harmless during startup.
            if (_graphicsDevice == null)
                return;

            // The size comes from the game viewport in pixels, so a resize is detected on the next
            // frame even without a WindowResized event.
            int width = Game1.viewport.Width;
            int height = Game1.viewport.Height;

            // 检查尺寸是否有变化
            if (_shadowRenderTarget != null && _currentWidth == width && _currentHeight == height)
                return;

            // 释放旧目标
            DisposeRenderTargets();

            // 添加边距到渲染目标
            int targetWidth = width + RenderTargetMargin * 2;
            // The margin is added on both sides. For example, a 1280x720 viewport gives 1280+512 =
            // 1792 by 720+512 = 1232.
            int targetHeight = height + RenderTargetMargin * 2;

            try
            {
                // 创建带边距的渲染目标
                _shadowRenderTarget = new RenderTarget2D(
                    _graphicsDevice,
                    targetWidth,
                    targetHeight,
                    false,
                    SurfaceFormat.Color,
                    DepthFormat.None
                );

                // 创建模糊临时渲染目标
                _blurTempTarget = new RenderTarget2D(
                    _graphicsDevice,
                    targetWidth,
                    targetHeight,
                    false,
                    SurfaceFormat.Color,
                    DepthFormat.None
                );

                // The size is recorded only after both targets succeed. On failure, the catch
                // disposes whatever was created and leaves the sizes at 0, so the next frame tries
                // again.
                _currentWidth = width;
                _currentHeight = height;

                // The logged size is the viewport size, not the padded target size.
                ModEntry.LogDebug($"RenderTargets created: {width}x{height} (viewport size)");
            }
            catch (Exception ex)
            {
                ModEntry.LogError($"Failed to create RenderTargets: {ex.Message}");
                DisposeRenderTargets();
            }
        }

        /// <summary>
        /// 窗口大小变化时重新创建渲染目标。
        /// </summary>
        public void OnWindowSizeChanged()
        {
            // Resizes before initialization are ignored; the per-frame CreateRenderTargets call
            // picks up the new size later anyway.
            if (!_initialized)
                return;

            CreateRenderTargets();
        }

        /// <summary>
        /// 释放渲染目标。
        /// </summary>
        private void DisposeRenderTargets()
        {
            _shadowRenderTarget?.Dispose();
            _shadowRenderTarget = null;

            _blurTempTarget?.Dispose();
            _blurTempTarget = null;

            // A null target together with zero sizes forces the next CreateRenderTargets call to
            // rebuild both targets.
            _currentWidth = 0;
            _currentHeight = 0;
        }

        /// <summary>
        /// 设置着色器参数。
        /// </summary>
        /// <param name="gradientStart">渐变起点。</param>
        /// <param name="gradientEnd">渐变终点。</param>
        /// <param name="blurAmount">模糊量。</param>
        public void SetShadowParameters(float gradientStart = 1.0f, float gradientEnd = 0.0f, float blurAmount = 1.0f)
        {
            // Every parameter setter shares this guard, so without a loaded shader each one
            // silently does nothing.
            if (_shadowEffect == null)
                return;

            try
            {
                // The Parameters indexer returns null for a name the shader does not declare, so
                // the null-conditional skips missing parameters instead of throwing.
                _shadowEffect.Parameters["GradientStart"]?.SetValue(gradientStart);
                _shadowEffect.Parameters["GradientEnd"]?.SetValue(gradientEnd);
                _shadowEffect.Parameters["BlurAmount"]?.SetValue(blurAmount);
            }
            catch (Exception ex)
            {
                ModEntry.LogError($"Failed to set shader parameters: {ex.Message}");
            }
        }

        /// <summary>
        /// 设置视口大小参数。
        /// </summary>
        /// <param name="width">视口宽度。</param>
        /// <param name="height">视口高度。</param>
        public void SetViewportSize(int width, int height)
        {
            if (_shadowEffect == null)
                return;

            try
            {
                _shadowEffect.Parameters["ViewportSize"]?.SetValue(new Vector2(width, height));
            }
            catch (Exception ex)
            {
                ModEntry.LogError($"Failed to set viewport size: {ex.Message}");
            }
        }

        /// <summary>
        /// 设置阴影剪切参数。
        /// </summary>
        /// <param name="shearX">X轴剪切角（度）。</param>
        /// <param name="lengthScale">阴影长度缩放。</param>
        public void SetShadowShear(float shearX, float lengthScale = 1.0f)
        {
            if (_shadowEffect == null)
                return;

            try
            {
                // shearX is passed through without any conversion.
                _shadowEffect.Parameters["ShearX"]?.SetValue(shearX);
                _shadowEffect.Parameters["ShadowLengthScale"]?.SetValue(lengthScale);
            }
            catch (Exception ex)
            {
                ModEntry.LogError($"Failed to set shadow shear: {ex.Message}");
            }
        }

        /// <summary>
        /// 设置矩阵变换参数。
        /// </summary>
        /// <param name="width">渲染目标宽度。</param>
        /// <param name="height">渲染目标高度。</param>
        public void SetMatrixTransform(int width, int height)
        {
            if (_shadowEffect == null)
                return;

            try
            {
                // 创建正交投影矩阵
                Matrix matrix = Matrix.CreateOrthographicOffCenter(
                    0, width,
                    height, 0,
                    0, 1
                );
                // The projection maps pixel coordinates to clip space with y pointing down, so
                // (0,0) lands at the top-left and (width,height) at the bottom-right, matching
                // SpriteBatch screen space.
                _shadowEffect.Parameters["MatrixTransform"]?.SetValue(matrix);
            }
            catch (Exception ex)
            {
                ModEntry.LogError($"Failed to set matrix transform: {ex.Message}");
            }
        }

        /// <summary>
        /// 设置纹理坐标步长（用于模糊）。
        /// </summary>
        public void SetTexelSize(int width, int height)
        {
            if (_shadowEffect == null)
                return;

            try
            {
                // This is the size of one texel in texture coordinates; a target 1792 pixels wide
                // gives 1/1792, about 0.000558.
                _shadowEffect.Parameters["TexelSize"]?.SetValue(new Vector2(1.0f / width, 1.0f / height));
            }
            catch (Exception ex)
            {
                ModEntry.LogError($"Failed to set texel size: {ex.Message}");
            }
        }

        /// <summary>
        /// 获取 GraphicsDevice。
        /// </summary>
        public GraphicsDevice GetGraphicsDevice()
        {
            // Falls back to the game's device when Initialize has not run.
            return _graphicsDevice ?? Game1.graphics?.GraphicsDevice;
        }

        /// <summary>
        /// 开始阴影渲染到渲染目标。
        /// </summary>
        /// <returns>之前的渲染目标，用于恢复。</returns>
        public RenderTargetBinding[] BeginShadowPass()
        {
            var device = GetGraphicsDevice();
            // Returns null when no target exists. EndShadowPass accepts null and then binds the
            // back buffer.
            if (device == null || _shadowRenderTarget == null)
                return null;

            // 保存当前渲染目标
            var previousTargets = device.GetRenderTargets();

            // 设置阴影渲染目标并清除
            device.SetRenderTarget(_shadowRenderTarget);
            // Clearing to transparent starts each pass empty, so areas without shadow add nothing
            // when composited.
            device.Clear(Color.Transparent);

            // The caller must pass this array to EndShadowPass to restore the previous binding.
            return previousTargets;
        }

        /// <summary>
        /// 结束阴影渲染，恢复渲染目标。
        /// </summary>
        /// <param name="previousTargets">之前的渲染目标。</param>
        public void EndShadowPass(RenderTargetBinding[] previousTargets)
        {
            var device = GetGraphicsDevice();
            if (device == null)
                return;

            // 恢复之前的渲染目标
            if (previousTargets != null && previousTargets.Length > 0)
            {
                device.SetRenderTargets(previousTargets);
            }
            else
            {
                // Passing null binds the back buffer.
                device.SetRenderTarget(null);
            }
        }

        /// <summary>
        /// 应用高斯模糊到阴影渲染目标。
        /// </summary>
        public void ApplyGaussianBlur()
        {
            if (_shadowEffect == null || _shadowRenderTarget == null || _blurTempTarget == null)
                return;

            if (_shadowSpriteBatch == null)
                return;

            var device = GetGraphicsDevice();
            if (device == null)
                return;

            // 使用渲染目标尺寸（带边距）计算纹理坐标步长
            int targetWidth = _currentWidth + RenderTargetMargin * 2;
            // Recomputes the padded size from the stored viewport size so the texel step matches
            // the dimensions CreateRenderTargets actually used.
            int targetHeight = _currentHeight + RenderTargetMargin * 2;
            SetTexelSize(targetWidth, targetHeight);

            // 水平模糊：从阴影目标到临时目标
            device.SetRenderTarget(_blurTempTarget);
            // Each destination is cleared before drawing because AlphaBlend would otherwise blend
            // the new pass over the target's old contents.
            device.Clear(Color.Transparent);

            // The blur is split into two passes, horizontal then vertical, and each pass reads the
            // target the other one wrote.
            _shadowEffect.CurrentTechnique = _shadowEffect.Techniques["HorizontalBlur"];

            _shadowSpriteBatch.Begin(
                SpriteSortMode.Immediate,
                BlendState.AlphaBlend,
                SamplerState.LinearClamp,
                null,
                null,
                _shadowEffect
            );

            // Drawing at the origin without scaling maps the whole padded source one-to-one onto
            // the equally sized temporary target.
            _shadowSpriteBatch.Draw(_shadowRenderTarget, Vector2.Zero, Color.White);
            _shadowSpriteBatch.End();

            // 垂直模糊：从临时目标回到阴影目标
            device.SetRenderTarget(_shadowRenderTarget);
            device.Clear(Color.Transparent);

            _shadowEffect.CurrentTechnique = _shadowEffect.Techniques["VerticalBlur"];

            _shadowSpriteBatch.Begin(
                SpriteSortMode.Immediate,
                BlendState.AlphaBlend,
                SamplerState.LinearClamp,
                null,
                null,
                _shadowEffect
            );

            // The final result ends up back in the shadow target, which is what CompositeShadows
            // draws.
            _shadowSpriteBatch.Draw(_blurTempTarget, Vector2.Zero, Color.White);
            _shadowSpriteBatch.End();
        }

        /// <summary>
        /// 将阴影渲染目标合成到地图上。
        /// </summary>
        /// <param name="spriteBatch">SpriteBatch。</param>
        /// <param name="layerDepth">层深度。</param>
        public void CompositeShadows(SpriteBatch spriteBatch, float layerDepth = 0f)
        {
            if (_shadowRenderTarget == null)
                return;

            // The target is drawn at the batch origin at scale 1 with no offset for
            // RenderTargetMargin, so any shift that lines the padded target up with the screen has
            // to come from how the caller began spriteBatch.
            spriteBatch.Draw(
                _shadowRenderTarget,
                Vector2.Zero,
                null,
                Color.White,
                0f,
                Vector2.Zero,
                1f,
                SpriteEffects.None,
                layerDepth
            );
        }

        /// <summary>
        /// 设置着色器技术。
        /// </summary>
        /// <param name="techniqueName">技术名称。</param>
        public void SetTechnique(string techniqueName)
        {
            if (_shadowEffect == null)
                return;

            try
            {
                // Checking first means an unknown name leaves the current technique unchanged
                // rather than setting it to null.
                if (_shadowEffect.Techniques[techniqueName] != null)
                {
                    _shadowEffect.CurrentTechnique = _shadowEffect.Techniques[techniqueName];
                }
            }
            catch (Exception ex)
            {
                ModEntry.LogError($"Failed to set technique '{techniqueName}': {ex.Message}");
            }
        }

        /// <summary>
        /// 设置阴影颜色。
        /// </summary>
        /// <param name="color">阴影颜色。</param>
        public void SetShadowColor(Color color)
        {
            if (_shadowEffect == null)
                return;

            try
            {
                // The colour is converted to a vector with channels from 0 to 1, so (0,0,0,80)
                // becomes (0,0,0,about 0.314).
                _shadowEffect.Parameters["ShadowColor"]?.SetValue(color.ToVector4());
            }
            catch (Exception ex)
            {
                ModEntry.LogError($"Failed to set shadow color: {ex.Message}");
            }
        }

        /// <inheritdoc />
        public void Dispose()
        {
            if (_disposed)
                return;

            // Disposing the targets also resets the tracked size.
            DisposeRenderTargets();

            _shadowSpriteBatch?.Dispose();
            _shadowSpriteBatch = null;

            _shadowEffect?.Dispose();
            _shadowEffect = null;

            _initialized = false;
            // The singleton is not recreated afterwards, so Instance keeps returning this disposed
            // object.
            _disposed = true;

            ModEntry.LogDebug("ShaderManager disposed.");
        }
    }
}
