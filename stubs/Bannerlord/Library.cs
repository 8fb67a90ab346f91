// Stand-in for the game: the TaleWorlds.Library, Localization, Engine, MountAndBlade and ObjectSystem
// types that the mod uses.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using TaleWorlds.Core;

namespace TaleWorlds.Library
{
    public class MBReadOnlyList<T> : ReadOnlyCollection<T>
    {
        public MBReadOnlyList(IList<T> list) : base(list) { }
    }

    public class InformationMessage
    {
        public string Information { get; private set; }
        public InformationMessage(string information) { Information = information; }
    }

    public static class InformationManager
    {
        /// <summary>
        /// The game shows the message in its on-screen message list, but here it is only logged and
        /// printed.
        /// </summary>
        public static void DisplayMessage(InformationMessage message)
        {
            StandIn.Launcher.Log.Add(message.Information);
            Console.WriteLine(message.Information);
        }
    }

    public class ViewModel
    {
        // Gauntlet calls the method that a widget's Command.* attribute names on its data source.
        public void ExecuteCommand(string commandName, object[] parameters)
        {
            GetType().GetMethod(commandName).Invoke(this, parameters);
        }
    }

    [Flags]
    public enum InputUsageMask { MouseButtons = 1 }
}

namespace TaleWorlds.Library.CommandLineFunctionality
{
    [AttributeUsage(AttributeTargets.Method)]
    public class CommandLineArgumentFunction : Attribute
    {
        public string Name { get; private set; }
        public string ParentName { get; private set; }
        public CommandLineArgumentFunction(string name, string parentName) { Name = name; ParentName = parentName; }
    }
}

namespace TaleWorlds.Localization
{
    public class TextObject
    {
        private readonly string value;
        public TextObject(string value) { this.value = value; }
        /// <summary>
        /// Gives the text as stored, without the game's localization and variable substitution.
        /// </summary>
        public override string ToString() { return value; }
    }
}

namespace TaleWorlds.Engine
{
    public static class NativeConfig
    {
        /// <summary>
        /// Always false here, while the game's follows its cheat mode setting.
        /// </summary>
        public static bool CheatMode { get; private set; }
    }
}

namespace TaleWorlds.MountAndBlade
{
    public abstract class MBSubModuleBase
    {
        protected internal virtual void OnBeforeInitialModuleScreenSetAsRoot() { }
        protected internal virtual void OnGameStart(Game game, IGameStarter gameStarterObject) { }
    }
}

namespace TaleWorlds.ObjectSystem
{
    public class MBObjectBase
    {
        public string StringId { get; set; }
    }
}
