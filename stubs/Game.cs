// A plain stand-in for the game: the engine members that the mod calls, and the loading of a
// module from its SubModule.xml. It is not the game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using TaleWorlds.Core;

namespace TaleWorlds.Core
{
    public class GameType { }

    public interface IGameStarter { }

    public class Game
    {
        public Game(GameType gameType) { GameType = gameType; }
        public GameType GameType { get; }
    }

    public static class MBRandom
    {
        private static readonly Random m_random = new Random();
        /// <summary>A whole number from minValue up to, but not including, maxValue.</summary>
        public static int RandomInt(int minValue, int maxValue) => m_random.Next(minValue, maxValue);
        public static float RandomFloatRanged(float minValue, float maxValue) => minValue + (float)m_random.NextDouble() * (maxValue - minValue);
    }
}

namespace TaleWorlds.Library
{
    public class InformationMessage
    {
        public InformationMessage(string information) { Information = information; }
        public string Information { get; }
    }

    /// <summary>The game's message log, printed to the console.</summary>
    public static class InformationManager
    {
        public static void DisplayMessage(InformationMessage message) => Console.WriteLine("[message] " + message.Information);
    }
}

namespace TaleWorlds.Localization
{
    public class TextObject
    {
        public static readonly TextObject Empty = new TextObject("");
        private readonly string m_text;
        public TextObject(string text) { m_text = text; }
        /// <summary>The text without its leading {=id} part.</summary>
        public override string ToString() => Regex.Replace(m_text, @"^\{=[^}]*\}", "");
    }

    public static class MBTextManager
    {
        internal static readonly Dictionary<string, string> Variables = new Dictionary<string, string>();
        public static void SetTextVariable(string variableName, string content) => Variables[variableName] = content;
        /// <summary>Fills each {VARIABLE} of a line's text.</summary>
        internal static string Fill(string text) => Regex.Replace(text, @"\{(\w+)\}", match => Variables[match.Groups[1].Value]);
    }
}

namespace TaleWorlds.MountAndBlade
{
    public abstract class MBSubModuleBase
    {
        protected internal virtual void OnSubModuleLoad() { }
        protected internal virtual void OnGameStart(Game game, IGameStarter gameStarterObject) { }
    }

    public static class Module
    {
        internal static readonly List<MBSubModuleBase> SubModules = new List<MBSubModuleBase>();

        /// <summary>
        /// Reads the SubModule.xml in the folder, creates each class that it names from the DLL beside
        /// it and calls its OnSubModuleLoad.
        /// </summary>
        public static void LoadSubModules(string folder)
        {
            foreach (XElement entry in XDocument.Load(Path.Combine(folder, "SubModule.xml")).Descendants("SubModule"))
            {
                Assembly assembly = Assembly.LoadFrom(Path.Combine(folder, entry.Element("DLLName").Attribute("value").Value));
                MBSubModuleBase subModule = (MBSubModuleBase)Activator.CreateInstance(assembly.GetType(entry.Element("SubModuleClassType").Attribute("value").Value, true));
                subModule.OnSubModuleLoad();
                SubModules.Add(subModule);
            }
        }
    }
}
