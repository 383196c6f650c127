/*
 * Renders shadows as vertically flipped, tinted copies of each caster's sprite, either one at a
 * time or from a per-frame queue. AddShadow draws at once unless a batch is open, in which case it
 * queues a request in world coordinates. On the software path, EndBatchAndRender draws that queue
 * through the caller's sprite batch. On the GPU path, EndBatchCollection swaps the queue into a
 * last-frame list and records its smallest depth; PreRenderShadowsToTarget draws that list into
 * ShaderManager's render target; DrawPreRenderedShadows composites the result until the next
 * BeginBatch clears the flag.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewValley;

namespace DynamicShader.Rendering
{
    /// <summary>
    /// One queued shadow; WorldPosition already includes ShadowOffsetY, so neither rendering path
    /// adds it again.
    /// </summary>
    public struct ShadowDrawRequest
    {
        public Texture2D Texture;
        public Vector2 WorldPosition;
        public Rectangle SourceRectangle;
        public Vector2 Origin;
        public float Scale;
        public float LayerDepth;
        public float Rotation;
    }

    public class ShadowRenderer
    {
        private static ShadowRenderer _instance;
        
        public static ShadowRenderer Instance => _instance ??= new ShadowRenderer();

        private ShadowRenderer()
        {
        }

        /// <summary>
        /// Vertical shift in pixels for every shadow, 0 by default, added in DrawShadow or when a
        /// request is queued.
        /// </summary>
        public float ShadowOffsetY { get; set; }
        
        /// <summary>
        /// Tint of software-drawn shadows and, on the GPU path, the colour handed to the shader;
        /// alpha 180 of 255.
        /// </summary>
        public Color ShadowColor { get; set; } = new Color(0, 0, 0, 180);
        
        /// <summary>
        /// Alpha multipliers for the fade: in the software gradient, the band nearest the base gets
        /// GradientStart and the farthest band GradientEnd.
        /// </summary>
        public float GradientStart { get; set; } = 1.0f;
        
        public float GradientEnd { get; set; } = 0.3f;
        
        public float BlurAmount { get; set; } = 1.0f;
        
        public bool EnableBlur { get; set; } = true;
        
        public bool EnableGradient { get; set; } = true;

        public bool UseGpuRendering { get; set; } = true;

        public bool EnableDynamicShadow { get; set; } = true;

        /// <summary>
        /// Shear at either end of the day; CalculateShadowShear scales it by a sine of the time.
        /// </summary>
        public float MaxShearAngle { get; set; } = 50f;
        
        /// <summary>
        /// False when there is no current location, when it is indoors, or when the caster is
        /// temporarily invisible.
        /// </summary>
        public bool ShouldDrawShadow(bool isTemporarilyInvisible = false)
        {
            if (!this.IsOutdoors())
                return false;
            
            if (isTemporarilyInvisible)
                return false;
            
            return true;
        }
        
        public Vector2 TileToWorldPosition(float tileX, float tileY, float offsetX = 32f, float offsetY = 32f)
        {
            return new Vector2(tileX * 64f + offsetX, tileY * 64f + offsetY);
        }
        
        /// <summary>
        /// Catches any exception from a patch body and logs only its message with the patch name,
        /// so a failing shadow never escapes into the game's draw.
        /// </summary>
        public void SafeDrawShadow(Action action, string patchName)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                ModEntry.LogError($"{patchName} error: {ex.Message}");
            }
        }
        
        public void AddShadow(
            SpriteBatch spriteBatch,
            Texture2D texture,
            Vector2 worldPosition,
            Rectangle sourceRectangle,
            Vector2 origin,
            float scale,
            float layerDepth,
            float rotation = 0f)
        {
            if (texture == null)
                return;
            
            // While batching, the world position is stored and converted to screen coordinates at
            // render time; otherwise it is converted now and drawn at once.
            if (_isBatching)
            {
                QueueShadow(texture, worldPosition, sourceRectangle, origin, scale, layerDepth, rotation);
            }
            else
            {
                Vector2 screenPosition = Game1.GlobalToLocal(Game1.viewport, worldPosition);
                DrawShadow(spriteBatch, texture, screenPosition, sourceRectangle, origin, scale, layerDepth, 0f);
            }
        }
        
        public void DrawShadow(
            SpriteBatch spriteBatch,
            Texture2D texture,
            Vector2 position,
            Rectangle? sourceRectangle,
            Vector2 origin,
            float scale,
            float layerDepth,
            float rotation = 0f)
        {
            if (texture == null)
                return;
            
            Rectangle sourceRect = sourceRectangle ?? new Rectangle(0, 0, texture.Width, texture.Height);
            Vector2 shadowPosition = new Vector2(position.X, position.Y + ShadowOffsetY);
            
            // The shadow goes 0.0001 under the caster's depth, clamped so it never drops below 0.
            float shadowLayerDepth = Math.Max(0f, layerDepth - 0.0001f);
            
            spriteBatch.Draw(
                texture,
                shadowPosition,
                sourceRect,
                ShadowColor,
                rotation,
                origin,
                scale,
                SpriteEffects.FlipVertically,
                shadowLayerDepth
            );
        }

        public bool IsOutdoors()
        {
            return Game1.currentLocation?.IsOutdoors ?? false;
        }
        
        /// <summary>
        /// Returns MaxShearAngle times the sine of the time mapped to -1 at 6:00, 0 at noon and 1
        /// at 18:00, clamped outside that span. At 1530 the hour is 15 + 30/60 = 15.5, so t = 3.5 /
        /// 6 ≈ 0.583 and sin(0.916) ≈ 0.79, giving about 39.6 with the default 50. Mornings give
        /// negative values.
        /// </summary>
        public float CalculateShadowShear()
        {
            if (!this.EnableDynamicShadow) return 0f;
            
            int timeOfDay = Game1.timeOfDay;
            float gameHour = timeOfDay / 100 + (timeOfDay % 100) / 60f;
            
            float t = (gameHour - 12f) / 6f;
            t = MathHelper.Clamp(t, -1f, 1f);
            
            float angle = (float)Math.Sin(t * (Math.PI / 2));
            
            return angle * this.MaxShearAngle;
        }

        /// <summary>
        /// Uses the same t as the shear but with a cosine, lerping from 1.5 to 0.3. Noon gives cos
        /// 0 = 1 and so 0.3; 6:00, 18:00 and beyond give 1.5; 15:30 gives cos(0.916) ≈ 0.61, about
        /// 0.77. Returns 1 when dynamic shadows are off.
        /// </summary>
        public float CalculateShadowLengthScale()
        {
            if (!this.EnableDynamicShadow) return 1f;
            
            int timeOfDay = Game1.timeOfDay;
            float gameHour = timeOfDay / 100 + (timeOfDay % 100) / 60f;
            
            float t = (gameHour - 12f) / 6f;
            t = MathHelper.Clamp(t, -1f, 1f);
            
            float elongationFactor = (float)Math.Cos(t * (Math.PI / 2));
            
            return MathHelper.Lerp(1.5f, 0.3f, elongationFactor);
        }
        
        /// <summary>
        /// Batch state shared by both paths: whether AddShadow queues, whether the GPU texture is
        /// ready to composite, the smallest depth in the last collected queue, and a count of
        /// collections for the stats log.
        /// </summary>
        private bool _isBatching;
        private bool _shadowsRenderedThisFrame;
        private float _lastFrameMinDepth;
        private int _frameCounter;
        
        /// <summary>
        /// Starts a frame's queue; clearing the rendered flag stops DrawPreRenderedShadows until
        /// PreRenderShadowsToTarget succeeds again.
        /// </summary>
        public void BeginBatch()
        {
            _currentFrameQueue.Clear();
            _isBatching = true;
            _shadowsRenderedThisFrame = false;
        }
        
        public void QueueShadow(
            Texture2D texture,
            Vector2 worldPosition,
            Rectangle? sourceRectangle,
            Vector2 origin,
            float scale,
            float layerDepth,
            float rotation = 0f)
        {
            // Requests made outside a batch are dropped, not drawn.
            if (texture == null || !_isBatching)
                return;
                
            Rectangle sourceRect = sourceRectangle ?? new Rectangle(0, 0, texture.Width, texture.Height);
            
            _currentFrameQueue.Add(new ShadowDrawRequest
            {
                Texture = texture,
                WorldPosition = new Vector2(worldPosition.X, worldPosition.Y + ShadowOffsetY),
                SourceRectangle = sourceRect,
                Origin = origin,
                Scale = scale,
                LayerDepth = layerDepth,
                Rotation = rotation
            });
        }
        
        /// <summary>
        /// Closes the batch for the GPU path without drawing: it logs stats, records the smallest
        /// depth and hands the queue on to PreRenderShadowsToTarget.
        /// </summary>
        public void EndBatchCollection()
        {
            if (!_isBatching)
                return;
            
            _isBatching = false;
            _frameCounter++;
            
            // Every 60th collection, logs a rough breakdown guessed from source sizes: 48 by 96
            // counts as a tree, 16 by 16 as an object, and wider than 64 as a building.
            if (_frameCounter % 60 == 0)
            {
                int treeCount = 0, objectCount = 0, buildingCount = 0, otherCount = 0;
                foreach (var req in _currentFrameQueue)
                {
                    if (req.SourceRectangle.Width == 48 && req.SourceRectangle.Height == 96)
                        treeCount++;
                    else if (req.SourceRectangle.Width == 16 && req.SourceRectangle.Height == 16)
                        objectCount++;
                    else if (req.SourceRectangle.Width > 64)
                        buildingCount++;
                    else
                        otherCount++;
                }
                ModEntry.LogInfo($"Shadow stats: Total={_currentFrameQueue.Count} (Trees~{treeCount}, Objects~{objectCount}, Buildings~{buildingCount}, Other~{otherCount})");
            }
            
            _lastFrameMinDepth = float.MaxValue;
            foreach (var shadow in _currentFrameQueue)
            {
                if (shadow.LayerDepth < _lastFrameMinDepth)
                    _lastFrameMinDepth = shadow.LayerDepth;
            }
            
            // Swapping reuses both lists without allocating; the old last-frame list becomes the
            // current one and is cleared, while the just-collected shadows stay in
            // _lastFrameQueue.
            var temp = _lastFrameQueue;
            _lastFrameQueue = _currentFrameQueue;
            _currentFrameQueue = temp;
            _currentFrameQueue.Clear();
        }
        
        /// <summary>
        /// Draws the last collected queue into ShaderManager's shadow render target and sets the
        /// rendered flag. It does nothing when that queue is empty, when GPU rendering is off, or
        /// when the device or shadow sprite batch is null.
        /// </summary>
        public void PreRenderShadowsToTarget()
        {
            if (_lastFrameQueue.Count == 0)
                return;

            var shaderManager = ShaderManager.Instance;
            if (!UseGpuRendering || !shaderManager.IsGpuAccelerationEnabled)
                return;

            GraphicsDevice device = shaderManager.GetGraphicsDevice();
            if (device == null)
                return;

            SpriteBatch shadowSpriteBatch = shaderManager.ShadowSpriteBatch;
            if (shadowSpriteBatch == null)
                return;

            // The current targets are saved so the scene's own target is restored afterwards, on
            // success or failure.
            RenderTargetBinding[] previousRenderTargets = device.GetRenderTargets();
            bool batchBegun = false;
            
            try
            {
                device.SetRenderTarget(shaderManager.ShadowRenderTarget);
                device.Clear(Color.Transparent);

                // The shader transform spans the whole target, the viewport plus the margin on
                // both sides; the sprites themselves are shifted by the margin below.
                int targetWidth = Game1.viewport.Width + ShaderManager.RenderTargetMargin * 2;
                int targetHeight = Game1.viewport.Height + ShaderManager.RenderTargetMargin * 2;

                shaderManager.SetShadowColor(this.ShadowColor);
                shaderManager.SetShadowParameters(
                    this.EnableGradient ? this.GradientStart : 1.0f,
                    this.EnableGradient ? this.GradientEnd : 1.0f,
                    this.BlurAmount
                );
                shaderManager.SetMatrixTransform(targetWidth, targetHeight);
                shaderManager.SetViewportSize(Game1.viewport.Width, Game1.viewport.Height);
                
                float shear = this.CalculateShadowShear();
                float shadowLength = this.CalculateShadowLengthScale();
                shaderManager.SetShadowShear(shear, shadowLength);
                
                shaderManager.SetTechnique(this.EnableGradient ? "GradientShadow" : "SimpleShadow");

                // Deferred sorting keeps queue order, which decides overlap because every sprite
                // gets depth 0; point clamp sampling avoids filtering between texels.
                shadowSpriteBatch.Begin(
                    SpriteSortMode.Deferred,
                    BlendState.AlphaBlend,
                    SamplerState.PointClamp,
                    null,
                    null,
                    shaderManager.ShadowEffect
                );
                batchBegun = true;

                // Shifts every shadow by the margin right and down inside the target so shadows
                // just off screen to the left or top still land in it; DrawPreRenderedShadows
                // undoes this with the same margin.
                foreach (var shadow in _lastFrameQueue)
                {
                    Vector2 screenPosition = Game1.GlobalToLocal(Game1.viewport, shadow.WorldPosition);
                    screenPosition.X += ShaderManager.RenderTargetMargin;
                    screenPosition.Y += ShaderManager.RenderTargetMargin;

                    // The tint carries per-sprite data for the shader instead of a colour: red and
                    // green hold the source's top and bottom as fractions of texture height, and
                    // blue holds the drawn height over 512, capped at 1. A 96-high source at Y 96
                    // of a 192-high texture, at scale 4, gives 0.5, 1.0 and 384 / 512 = 0.75, each
                    // stored as a byte.
                    float textureHeight = shadow.Texture.Height;
                    float uvTop = shadow.SourceRectangle.Y / textureHeight;
                    float uvBottom = (shadow.SourceRectangle.Y + shadow.SourceRectangle.Height) / textureHeight;
                    float scaledHeight = shadow.SourceRectangle.Height * shadow.Scale;
                    float normalizedHeight = Math.Min(scaledHeight / 512f, 1.0f);
                    
                    Color effectData = new Color(uvTop, uvBottom, normalizedHeight, 1);

                    shadowSpriteBatch.Draw(
                        shadow.Texture,
                        screenPosition,
                        shadow.SourceRectangle,
                        effectData,
                        shadow.Rotation,
                        shadow.Origin,
                        shadow.Scale,
                        SpriteEffects.FlipVertically,
                        0f
                    );
                }

                // Cleared before End so that, if End throws, the catch does not call End a second
                // time.
                batchBegun = false;
                shadowSpriteBatch.End();

                if (this.EnableBlur && this.BlurAmount > 0)
                {
                    shaderManager.ApplyGaussianBlur();
                }

                this.RestoreRenderTargets(device, previousRenderTargets);

                _shadowsRenderedThisFrame = true;
            }
            catch (Exception ex)
            {
                ModEntry.LogError($"GPU shadow rendering failed: {ex.Message}");
                // A batch left open would make every later Begin throw, stopping GPU shadows for
                // good.
                if (batchBegun)
                    shadowSpriteBatch.End();
                RestoreRenderTargets(device, previousRenderTargets);
                // Leaving the flag false keeps DrawPreRenderedShadows from compositing a
                // half-drawn texture.
                this._shadowsRenderedThisFrame = false;
            }
        }

        private void RestoreRenderTargets(GraphicsDevice device, RenderTargetBinding[] previousTargets)
        {
            if (previousTargets != null && previousTargets.Length > 0)
            {
                device.SetRenderTargets(previousTargets);
            }
            else
            {
                device.SetRenderTarget(null);
            }
        }

        /// <summary>
        /// Composites the pre-rendered shadow texture over the scene in one draw, offset by minus the
        /// margin to cancel the shift used when it was rendered.
        /// </summary>
        public void DrawPreRenderedShadows(SpriteBatch spriteBatch)
        {
            if (!_shadowsRenderedThisFrame)
                return;

            var shaderManager = ShaderManager.Instance;
            if (shaderManager.ShadowRenderTarget == null)
                return;

            // Drawn 0.001 under the smallest depth recorded by EndBatchCollection, clamped at 0,
            // so the one composite sits just past every shadow it holds.
            float drawLayerDepth = Math.Max(0f, _lastFrameMinDepth - 0.001f);

            spriteBatch.Draw(
                shaderManager.ShadowRenderTarget,
                new Vector2(-ShaderManager.RenderTargetMargin, -ShaderManager.RenderTargetMargin),
                null,
                Color.White,
                0f,
                Vector2.Zero,
                1f,
                SpriteEffects.None,
                drawLayerDepth
            );
        }
        
        /// <summary>
        /// Software path: closes the batch, draws the current queue through the caller's sprite
        /// batch, then clears it; _lastFrameQueue is left untouched.
        /// </summary>
        public void EndBatchAndRender(SpriteBatch spriteBatch)
        {
            if (!_isBatching)
                return;
            
            _isBatching = false;
            
            if (_currentFrameQueue.Count == 0)
                return;
            
            this.RenderBatchSoftware(spriteBatch, _currentFrameQueue);
            
            _currentFrameQueue.Clear();
        }
        
        public bool IsBatching => _isBatching;
        
        public bool ShadowsRenderedThisFrame => _shadowsRenderedThisFrame;

        public bool ShouldUseGpuPreRendering()
        {
            return UseGpuRendering && ShaderManager.Instance.IsGpuAccelerationEnabled;
        }

        /// <summary>
        /// Converts each world position to screen coordinates with the current viewport and sets
        /// depth 0.0001 below the caster, as DrawShadow does.
        /// </summary>
        private void RenderBatchSoftware(SpriteBatch spriteBatch, List<ShadowDrawRequest> queue)
        {
            foreach (var request in queue)
            {
                Vector2 screenPosition = Game1.GlobalToLocal(Game1.viewport, request.WorldPosition);
                
                float shadowLayerDepth = Math.Max(0f, request.LayerDepth - 0.0001f);
                
                if (this.EnableGradient)
                {
                    DrawGradientShadow(spriteBatch, request, screenPosition, shadowLayerDepth);
                }
                else
                {
                    spriteBatch.Draw(
                        request.Texture,
                        screenPosition,
                        request.SourceRectangle,
                        this.ShadowColor,
                        request.Rotation,
                        request.Origin,
                        request.Scale,
                        SpriteEffects.FlipVertically,
                        shadowLayerDepth
                    );
                }
            }
        }
        
        /// <summary>
        /// Draws the sprite as 8 horizontal bands, each flipped and placed so the whole stays
        /// mirrored, with alpha rising towards the caster's base.
        /// </summary>
        private void DrawGradientShadow(SpriteBatch spriteBatch, ShadowDrawRequest request, Vector2 screenPosition, float layerDepth)
        {
            Rectangle sourceRect = request.SourceRectangle;
            int segmentCount = 8;
            // Each band is Height / 8 rows, at least 1, and the last band takes the remainder: a
            // height of 30 gives seven bands of 3 and a last band of 9. Below 8 rows, the extra
            // bands get zero or negative height and are skipped.
            int segmentHeight = Math.Max(1, sourceRect.Height / segmentCount);
            
            for (int i = 0; i < segmentCount; i++)
            {
                int segmentY = sourceRect.Y + i * segmentHeight;
                int currentSegmentHeight = (i == segmentCount - 1) 
                    ? sourceRect.Height - i * segmentHeight 
                    : Math.Min(segmentHeight, sourceRect.Height - i * segmentHeight);
                
                if (currentSegmentHeight <= 0) continue;
                
                Rectangle segmentRect = new Rectangle(
                    sourceRect.X,
                    segmentY,
                    sourceRect.Width,
                    currentSegmentHeight
                );
                
                // Band 0, the top of the source, gets GradientEnd and band 7 gets GradientStart.
                // With the defaults, alpha runs from 180 * 0.3 = 54 up to 180, and Min caps the
                // multiplier at 1.
                float alphaMultiplier = (float)i / (segmentCount - 1);
                float segmentAlpha = MathHelper.Lerp(this.GradientEnd, this.GradientStart, alphaMultiplier);
                
                Color segmentColor = new Color(
                    this.ShadowColor.R,
                    this.ShadowColor.G,
                    this.ShadowColor.B,
                    (byte)(this.ShadowColor.A * Math.Min(1f, segmentAlpha))
                );
                
                // Band i is placed (Height - i * bandHeight - its height) * Scale below the
                // anchor, so band 7 sits at the anchor and band 0 lowest. With height 32 and scale
                // 4, band 0 lands 28 * 4 = 112 pixels down.
                float segmentOffsetY = (sourceRect.Height - i * segmentHeight - currentSegmentHeight) * request.Scale;
                Vector2 segmentPosition = new Vector2(
                    screenPosition.X,
                    screenPosition.Y + segmentOffsetY
                );
                
                spriteBatch.Draw(
                    request.Texture,
                    segmentPosition,
                    segmentRect,
                    segmentColor,
                    request.Rotation,
                    new Vector2(request.Origin.X, 0),
                    request.Scale,
                    SpriteEffects.FlipVertically,
                    layerDepth
                );
            }
        }
        
        public int QueuedShadowCount => _currentFrameQueue.Count;
        
        public int LastFrameQueueCount => _lastFrameQueue.Count;

        /// <summary>
        /// Double-buffered queues swapped by EndBatchCollection: the current one fills during a
        /// batch, and the last one feeds PreRenderShadowsToTarget.
        /// </summary>
        private List<ShadowDrawRequest> _currentFrameQueue = new();
        private List<ShadowDrawRequest> _lastFrameQueue = new();
    }
}
