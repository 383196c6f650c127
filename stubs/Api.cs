// Stand-in for SMAPI's mod API (SMAPI can't be had here): only the members that the mod uses.
using System;
using StardewModdingAPI.Events;

namespace StardewModdingAPI
{
    /// <summary>
    /// SMAPI's LogLevel also has Alert, which this stub lacks.
    /// </summary>
    public enum LogLevel { Trace, Debug, Info, Warn, Error }

    public interface IManifest
    {
        string Name { get; }
        string UniqueID { get; }
        string EntryDll { get; }
    }

    public interface IMonitor
    {
        void Log(string message, LogLevel level = LogLevel.Trace);
    }

    public interface IModHelper
    {
        string DirectoryPath { get; }
        IModEvents Events { get; }
    }

    /// <summary>The base class of a mod; the host sets its properties, then calls Entry.</summary>
    public abstract class Mod
    {
        public IModHelper Helper { get; internal set; }
        public IMonitor Monitor { get; internal set; }
        public IManifest ModManifest { get; internal set; }

        public abstract void Entry(IModHelper helper);
    }
}

namespace StardewModdingAPI.Events
{
    public interface IModEvents
    {
        IGameLoopEvents GameLoop { get; }
        IDisplayEvents Display { get; }
    }

    public interface IGameLoopEvents
    {
        event EventHandler<GameLaunchedEventArgs> GameLaunched;
        event EventHandler<DayStartedEventArgs> DayStarted;
    }

    public interface IDisplayEvents
    {
        event EventHandler<WindowResizedEventArgs> WindowResized;
        event EventHandler<RenderingEventArgs> Rendering;
        event EventHandler<RenderedWorldEventArgs> RenderedWorld;
    }

    public class GameLaunchedEventArgs : EventArgs { }
    public class DayStartedEventArgs : EventArgs { }
    public class WindowResizedEventArgs : EventArgs { }
    public class RenderingEventArgs : EventArgs { }
    public class RenderedWorldEventArgs : EventArgs { }
}
