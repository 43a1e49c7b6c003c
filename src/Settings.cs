/*
 * Declares five player settings that the game's settings system discovers through the attribute
 * and lists under the Mods category. Two are remappable keys, defaulting to K for recalculating
 * the path and O for toggling it. Three are on/off switches: hiding the path from recorded camera
 * footage, showing on-screen status text, and showing raw route debug data. Each class only
 * supplies its default value, its category and its menu label.
 */
using Zorro.Settings;
using UnityEngine;

namespace CapsulePath;

// Player settings in the game's settings menu, labelled "[CapsulePath] ...".

// Control: the recalculate key, remappable.
[ContentWarningSetting]
public class CapsulePathRecalculateKeySetting : KeyCodeSetting, IExposedSetting
{
    protected override KeyCode GetDefaultKey() => KeyCode.K;
    /// <summary>
    /// All five settings return Mods here, which groups them in one menu section.
    /// </summary>
    public SettingCategory GetSettingCategory() => SettingCategory.Mods;
    public string GetDisplayName() => "[CapsulePath] Recalculate path key";
}

[ContentWarningSetting]   // remappable
public class CapsulePathToggleKeySetting : KeyCodeSetting, IExposedSetting
{
    protected override KeyCode GetDefaultKey() => KeyCode.O;
    public SettingCategory GetSettingCategory() => SettingCategory.Mods;
    public string GetDisplayName() => "[CapsulePath] Toggle path key";
}

// The camera hide. Default ON.
[ContentWarningSetting]
public class CapsulePathHideFromCameraSetting : BoolSetting, IExposedSetting
{
    protected override bool GetDefaultValue() => true;
    /// <summary>
    /// No state is cached when the value changes, so an empty ApplyValue is enough.
    /// </summary>
    public override void ApplyValue() { }   // read live each frame via the accessor property
    public SettingCategory GetSettingCategory() => SettingCategory.Mods;
    public string GetDisplayName() => "[CapsulePath] Hide path in camera footage";
}

// The screen text. Default ON.
[ContentWarningSetting]
public class CapsulePathShowStatusSetting : BoolSetting, IExposedSetting
{
    protected override bool GetDefaultValue() => true;
    public override void ApplyValue() { }   // read live each frame via the accessor property
    public SettingCategory GetSettingCategory() => SettingCategory.Mods;
    public string GetDisplayName() => "[CapsulePath] Show on-screen status";
}

// The raw route data display. Default OFF.
[ContentWarningSetting]
public class CapsulePathDebugRouteSetting : BoolSetting, IExposedSetting
{
    protected override bool GetDefaultValue() => false;
    public override void ApplyValue() { }   // read live each frame via the accessor property
    public SettingCategory GetSettingCategory() => SettingCategory.Mods;
    public string GetDisplayName() => "[CapsulePath] Debug: show raw route data";
}
