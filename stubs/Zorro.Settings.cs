// Stand-in for the game's settings library (Zorro.Settings): settings with a default value,
// a live value, and the menu label and category of the exposed ones.
using UnityEngine;

namespace Zorro.Settings
{
    public enum SettingCategory { Mods }

    public interface IExposedSetting
    {
        SettingCategory GetSettingCategory();
        string GetDisplayName();
    }

    public abstract class Setting
    {
        /// <summary>Called after the value changes.</summary>
        public abstract void ApplyValue();
        internal abstract void SetDefaultValue();
    }

    public abstract class BoolSetting : Setting
    {
        public bool Value { get; internal set; }
        protected abstract bool GetDefaultValue();
        internal override void SetDefaultValue() => Value = GetDefaultValue();
    }

    public abstract class KeyCodeSetting : Setting
    {
        internal KeyCode key;
        public KeyCode Keycode() => key;
        protected abstract KeyCode GetDefaultKey();
        internal override void SetDefaultValue() => key = GetDefaultKey();
        public override void ApplyValue() { }
    }
}
