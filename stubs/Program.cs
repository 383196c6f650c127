// Stand-in for SMAPI and the game's start (they can't be had here): loads a mod from its folder by
// its manifest as SMAPI does, builds a scene and runs the game loop that raises SMAPI's events.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Microsoft.Xna.Framework;
using StardewModdingAPI.Events;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Locations;
using StardewValley.Objects;
using StardewValley.TerrainFeatures;
using Object = StardewValley.Object;

namespace StardewModdingAPI
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: dotnet run --project stubs -- <mod folder> <scene file>");
                return 2;
            }
            var events = new ModEvents();
            LoadMod(args[0], events);
            using var game = new Game1(events, Scene.Load(File.ReadAllLines(args[1])));
            game.Run();
            return 0;
        }

        /// <summary>Reads the folder's manifest.json, loads its EntryDll, creates the mod and calls Entry.</summary>
        public static Mod LoadMod(string folder, ModEvents events)
        {
            string directory = Path.GetFullPath(folder);
            // SMAPI rejects a manifest missing required fields such as Name, UniqueID or Version;
            // this stub checks none, and System.Text.Json matches property names case-sensitively
            // by default.
            Manifest manifest = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(Path.Combine(directory, "manifest.json")));
            Assembly assembly = Assembly.LoadFrom(Path.Combine(directory, manifest.EntryDll));
            Type type = assembly.GetTypes().Single(t => t.IsSubclassOf(typeof(Mod)) && !t.IsAbstract);
            var mod = (Mod)Activator.CreateInstance(type, nonPublic: true);
            mod.Helper = new ModHelper { DirectoryPath = directory, Events = events };
            mod.Monitor = new Monitor { Name = manifest.Name };
            mod.ModManifest = manifest;
            mod.Entry(mod.Helper);
            return mod;
        }
    }

    internal class Manifest : IManifest
    {
        public string Name { get; set; }
        public string UniqueID { get; set; }
        public string EntryDll { get; set; }
    }

    internal class ModHelper : IModHelper
    {
        public string DirectoryPath { get; init; }
        public IModEvents Events { get; init; }
    }

    internal class Monitor : IMonitor
    {
        public string Name { get; init; }

        public void Log(string message, LogLevel level = LogLevel.Trace)
        {
            // Every level reaches the console here; SMAPI by default keeps Trace messages out of
            // its console and writes them only to its log file.
            Console.WriteLine($"[{DateTime.Now:HH:mm:ss} {level.ToString().ToUpperInvariant(),-5} {this.Name}] {message}");
        }
    }

    /// <summary>The events a mod registers, raised by the game loop.</summary>
    public class ModEvents : IModEvents, IGameLoopEvents, IDisplayEvents
    {
        public IGameLoopEvents GameLoop => this;
        public IDisplayEvents Display => this;

        public event EventHandler<GameLaunchedEventArgs> GameLaunched;
        public event EventHandler<DayStartedEventArgs> DayStarted;
        public event EventHandler<WindowResizedEventArgs> WindowResized;
        public event EventHandler<RenderingEventArgs> Rendering;
        public event EventHandler<RenderedWorldEventArgs> RenderedWorld;

        /// <summary>
        /// A handler that throws stops the raise and reaches the caller here, whereas SMAPI catches
        /// and logs an exception from a mod's event handler.
        /// </summary>
        public void RaiseGameLaunched() => this.GameLaunched?.Invoke(this, new GameLaunchedEventArgs());
        public void RaiseDayStarted() => this.DayStarted?.Invoke(this, new DayStartedEventArgs());
        public void RaiseWindowResized() => this.WindowResized?.Invoke(this, new WindowResizedEventArgs());
        public void RaiseRendering() => this.Rendering?.Invoke(this, new RenderingEventArgs());
        public void RaiseRenderedWorld() => this.RenderedWorld?.Invoke(this, new RenderedWorldEventArgs());
    }

    /// <summary>A scene file: the window, camera, time, weather and what stands in the location (README).</summary>
    public class Scene
    {
        public int Width = 1280;
        public int Height = 720;
        public int Frames;
        public string Screenshot;

        /// <summary>Reads the lines and sets the game's location, time, weather and camera; a line it can't read is reported and skipped.</summary>
        public static Scene Load(string[] lines)
        {
            var scene = new Scene();
            var placed = new List<Action<GameLocation>>();
            bool indoors = false;
            var camera = Point.Zero;
            Game1.timeOfDay = 1200;
            Game1.isRaining = Game1.isSnowing = false;
            for (int n = 0; n < lines.Length; n++)
            {
                string[] w = lines[n].Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                int Number(int i) => int.Parse(w[i], CultureInfo.InvariantCulture);
                try
                {
                    switch (w.FirstOrDefault())
                    {
                        case null:
                            break;
                        case "size":
                            (scene.Width, scene.Height) = (Number(1), Number(2));
                            break;
                        case "camera":
                            camera = new Point(Number(1), Number(2));
                            break;
                        case "time":
                            Game1.timeOfDay = Number(1);
                            break;
                        case "weather" when w[1] is "sun" or "rain" or "snow":
                            Game1.isRaining = w[1] == "rain";
                            Game1.isSnowing = w[1] == "snow";
                            break;
                        case "indoors":
                            indoors = true;
                            break;
                        case "tree":
                            var tree = new Tree { Tile = new Vector2(Number(1), Number(2)) };
                            tree.growthStage.Value = Number(3);
                            tree.hasMoss.Value = w.Contains("moss");
                            tree.stump.Value = w.Contains("stump");
                            placed.Add(location => location.terrainFeatures[tree.Tile] = tree);
                            break;
                        case "object":
                            var obj = new Object(w[3], w.Length > 4 ? Number(4) : 0);
                            var tile = new Vector2(Number(1), Number(2));
                            placed.Add(location => location.objects[tile] = obj);
                            break;
                        case "furniture":
                            var piece = new Furniture(Number(1), Number(2), Number(3), Number(4));
                            placed.Add(location => location.furniture.Add(piece));
                            break;
                        case "building":
                            var building = new Building(Number(1), Number(2), Number(3), Number(4));
                            placed.Add(location => location.buildings.Add(building));
                            break;
                        case "frames":
                            scene.Frames = Number(1);
                            break;
                        case "screenshot":
                            scene.Screenshot = w[1];
                            break;
                        default:
                            throw new FormatException();
                    }
                }
                catch (Exception)
                {
                    Console.WriteLine($"scene line {n + 1}: can't read \"{lines[n].Trim()}\", skipped");
                }
            }

            Game1.currentLocation = indoors ? new FarmHouse() : new Farm();
            placed.ForEach(place => place(Game1.currentLocation));
            Game1.viewport = new Rectangle(camera.X, camera.Y, scene.Width, scene.Height);
            return scene;
        }
    }
}
