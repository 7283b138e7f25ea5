// Replacement for CommonAPI, the modding library that registers key bindings and translations.
using System;
using System.Linq;
using UnityEngine;

namespace CommonAPI
{
    [AttributeUsage(AttributeTargets.Class)]
    public class CommonAPISubmoduleDependency : Attribute
    {
        public CommonAPISubmoduleDependency(params string[] submodules)
        {
        }
    }
}

namespace CommonAPI.Systems
{
    public static class CustomKeyBindSystem
    {
        /// <summary>Adds the key to the game's key list, which the options window shows.</summary>
        public static T RegisterKeyBindWithReturn<T>(BuiltinKey key) where T : PressKeyBind, new()
        {
            DSPGame.key.builtinKeys = DSPGame.key.builtinKeys.Append(key).ToArray();
            return new T { defaultBind = key };
        }
    }

    public class PressKeyBind
    {
        public BuiltinKey defaultBind;

        private bool _wasDown;

        /// <summary>
        /// True once a press of the main key with exactly the binding's Ctrl and Shift: held
        /// Ctrl+Shift+Z is not Ctrl+Z, and a key still held from the last read is not pressed again.
        /// </summary>
        public bool keyValue
        {
            get
            {
                var key = defaultBind.key;
                var ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
                var shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                var down = Input.GetKey((KeyCode)key.keyCode)
                    && ctrl == ((key.modifier & (byte)ECtrlKeyType.Ctrl) != 0)
                    && shift == ((key.modifier & (byte)ECtrlKeyType.Shift) != 0);
                var pressed = down && !_wasDown;
                _wasDown = down;
                return pressed;
            }
        }
    }
}

namespace CommonAPI.Systems.ModLocalization
{
    public static class LocalizationModule
    {
        /// <summary>The game here runs in English, so the English text is the one kept.</summary>
        public static void RegisterTranslation(string key, string enTrans, string cnTrans, string frTrans)
        {
            Localization.strings[key] = enTrans;
        }
    }
}
