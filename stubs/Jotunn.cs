/*
 * Stand-in for the Jotunn library: its GUID, the network-compatibility attribute, the settings
 * attributes, console commands kept and run from a typed line of the game's console, a GUIManager
 * that builds real GameObjects with Text and Button components, and the admin flag it syncs.
 */
using System;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Hints read by the settings manager; IsAdminOnly entries are synced from the server.</summary>
public class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
    public int? Order;
    public bool? ReadOnly;
}

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { VersionCheckOnly }
    public enum VersionStrictness { Minor }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel level, VersionStrictness strictness) { }
    }
}

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);
    }
}

namespace Jotunn.Managers
{
    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        /// <summary>The command answers to its name typed in the game's console.</summary>
        public void AddConsoleCommand(ConsoleCommand command) => Console.Commands[command.Name] = command.Run;
    }

    public class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();
        public bool PlayerIsAdmin { get; set; }
    }

    public class GUIManager
    {
        private static GameObject s_front;
        public static GUIManager Instance { get; } = new GUIManager();

        /// <summary>The canvas root that custom panels are built under.</summary>
        public static GameObject CustomGUIFront => s_front ? s_front : s_front = new GameObject("CustomGUIFront", typeof(RectTransform));

        public Color ValheimOrange => new Color(1f, 0.631f, 0.235f);
        public Font AveriaSerifBold { get; } = new Font("AveriaSerifBold");

        /// <summary>The host has no player controls to hold back while a panel is open.</summary>
        public static void BlockInput(bool block) { }

        private static GameObject Create(string name, Transform parent, Vector2 position, float width, float height)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            ((RectTransform)go.transform).anchoredPosition = position;
            return go;
        }

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, bool draggable)
        {
            return Create("Woodpanel", parent, position, width, height);
        }

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize,
            Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            GameObject go = Create("Text", parent, position, width, height);
            Text t = go.AddComponent<Text>();
            t.text = text;
            t.font = font;
            t.fontSize = fontSize;
            t.color = color;
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            GameObject go = Create("Button", parent, position, width, height);
            go.AddComponent<Button>();
            CreateText(text, go.transform, anchorMin, anchorMax, Vector2.zero, AveriaSerifBold, 16, Color.white, false, Color.black, width, height, false);
            return go;
        }
    }
}
