// Stand-in for the game's own classes that the plug-in uses: its settings handler, the local
// player, the diving bell and the doors.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Zorro.Settings;

/// <summary>Marks a setting class for the game's settings handler to find.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class ContentWarningSettingAttribute : Attribute { }

public class GameHandler : MonoBehaviour
{
    public static GameHandler Instance { get; private set; }
    public SettingsHandler SettingsHandler { get; private set; }

    private void Awake()
    {
        Instance = this;
        SettingsHandler = new SettingsHandler();
    }
}

public class SettingsHandler
{
    private readonly List<Setting> settings = new List<Setting>();

    /// <summary>Finds the [ContentWarningSetting] classes in the loaded assemblies and gives each its default.</summary>
    public SettingsHandler()
    {
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types; }
            foreach (var type in types.Where(t => t != null && !t.IsAbstract && t.IsDefined(typeof(ContentWarningSettingAttribute), false)))
            {
                var setting = (Setting)Activator.CreateInstance(type);
                setting.SetDefaultValue();
                settings.Add(setting);
            }
        }
    }

    public T GetSetting<T>() where T : Setting => settings.OfType<T>().FirstOrDefault();

    /// <summary>What the Mods menu lists, in the order found.</summary>
    public IEnumerable<Setting> ModsSettings
        => settings.Where(s => s is IExposedSetting e && e.GetSettingCategory() == SettingCategory.Mods);

    /// <summary>A value as the menu shows it: a key name, or on/off.</summary>
    public static string ValueText(Setting setting)
        => setting is BoolSetting b ? (b.Value ? "on" : "off") : ((KeyCodeSetting)setting).Keycode().ToString();

    /// <summary>The menu sets the setting of that class to a key name or on/off, and applies it.</summary>
    public void SetFromMenu(string settingClass, string value)
    {
        var setting = settings.FirstOrDefault(s => s.GetType().Name == settingClass)
            ?? throw new FormatException($"no setting {settingClass}");
        if (setting is BoolSetting b)
            b.Value = value == "on" || (value == "off" ? false : throw new FormatException($"not on/off: {value}"));
        else ((KeyCodeSetting)setting).key = (KeyCode)Enum.Parse(typeof(KeyCode), value);
        setting.ApplyValue();
    }
}

public class Player : MonoBehaviour
{
    public static Player localPlayer;
}

public class DivingBell : MonoBehaviour { }
public class SlidingDoor : MonoBehaviour { }
public class DivingBellDoor : MonoBehaviour { }
