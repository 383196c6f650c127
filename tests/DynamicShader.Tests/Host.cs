using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using DynamicShader.Rendering;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DynamicShader.Tests
{
    /// <summary>
    /// The host game all tests share, on the one thread that made it (MonoGame allows one game per
    /// process). The mod is loaded from the test output folder, which the build makes a mod folder.
    /// </summary>
    internal static class Host
    {
        private static readonly BlockingCollection<Action> Work = new();
        public static readonly StringWriter Log = new();
        public static ModEvents Events;
        public static Game1 Game;

        static Host()
        {
            // The game's thread touches no static field until this constructor is done: it would wait for it.
            var started = new TaskCompletionSource<(ModEvents, Game1)>();
            var log = Log;
            var work = Work;
            new Thread(() =>
            {
                try
                {
                    Console.SetOut(log);
                    var events = new ModEvents();
                    Program.LoadMod(AppContext.BaseDirectory, events);
                    var game = new Game1(events, Scene.Load(Array.Empty<string>()));
                    game.RunOneFrame();
                    started.SetResult((events, game));
                }
                catch (Exception ex)
                {
                    started.SetException(ex);
                }
                foreach (Action action in work.GetConsumingEnumerable())
                    action();
            }) { IsBackground = true }.Start();
            (Events, Game) = started.Task.GetAwaiter().GetResult();
        }

        /// <summary>Runs the test's steps on the game's thread.</summary>
        public static void Run(Action steps)
        {
            var done = new TaskCompletionSource();
            Work.Add(() =>
            {
                try
                {
                    steps();
                    done.SetResult();
                }
                catch (Exception ex)
                {
                    done.SetException(ex);
                }
            });
            done.Task.GetAwaiter().GetResult();
        }

        /// <summary>Loads a scene (1280x720, the window's size) and draws the given number of frames.</summary>
        public static void Show(int frames, params string[] scene)
        {
            Scene.Load(scene);
            for (int i = 0; i < frames; i++)
                Game.DrawFrame();
        }

        /// <summary>The shadows collected in the last frame (GPU path).</summary>
        public static List<ShadowDrawRequest> Queued()
        {
            var field = typeof(ShadowRenderer).GetField("_lastFrameQueue", BindingFlags.NonPublic | BindingFlags.Instance);
            return (List<ShadowDrawRequest>)field.GetValue(ShadowRenderer.Instance);
        }

        public static Color[] BackBuffer()
        {
            var pixels = new Color[Game1.viewport.Width * Game1.viewport.Height];
            Game.GraphicsDevice.GetBackBufferData(pixels);
            return pixels;
        }

        public static int Brightness(Color c) => c.R + c.G + c.B;
    }
}
