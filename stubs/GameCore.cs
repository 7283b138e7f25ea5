// Stand-in for the game's core: not rebuilt. Its state, keys, texts, UI and proto tables, which
// the host (example or test) fills in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

public class GameMain
{
    public static bool isRunning;
    public static bool isPaused;
    public static bool inOtherScene;
    public static PlanetData localPlanet;
    public static Player mainPlayer;
    public static GameMain instance;

    public bool isMenuDemo;

    /// <summary>The game ends.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void End()
    {
        // This stub only clears the running flag. The game also tears down the loaded game when it
        // ends.
        isRunning = false;
    }
}

public static class DSPGame
{
    public static KeySettings key = new KeySettings();

    public static bool IsMenuDemo => GameMain.instance != null && GameMain.instance.isMenuDemo;
}

public class KeySettings
{
    public BuiltinKey[] builtinKeys = new BuiltinKey[0];
}

public static class VFInput
{
    public static bool inputing;
    public static bool inFullscreenGUI;
    public static InputValue _buildConfirm;
}

public struct InputValue
{
    public bool pressing;
}

public struct BuiltinKey
{
    public CombineKey key;
    public int conflictGroup;
    public string name;
    public bool canOverride;
}

public struct CombineKey
{
    public int keyCode;
    public byte modifier;
    public ECombineKeyAction action;
    public bool noneKey;

    public CombineKey(int keyCode, byte modifier, ECombineKeyAction action, bool noneKey)
    {
        this.keyCode = keyCode;
        this.modifier = modifier;
        this.action = action;
        this.noneKey = noneKey;
    }
}

[Flags]
public enum ECtrlKeyType
{
    None = 0,
    Shift = 1,
    Ctrl = 2,
    Alt = 4,
}

public enum ECombineKeyAction
{
    OnceClick,
}

public static class Localization
{
    internal static readonly Dictionary<string, string> strings = new Dictionary<string, string>();

    public static string Translate(string key)
    {
        return strings.TryGetValue(key, out var text) ? text : key;
    }
}

public static class UIRealtimeTip
{
    public static void Popup(string tip, bool sound, int delay)
    {
        // This stub writes the tip to the console and ignores the sound and delay arguments. The
        // game shows the tip on screen.
        Console.WriteLine($"Tip: {tip}");
    }
}

public class UIOptionWindow
{
    // The names of the key bindings the window lists.
    public string[] keyRows;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnCreate()
    {
        keyRows = DSPGame.key.builtinKeys.Select(key => key.name).ToArray();
    }
}

public static class LDB
{
    public static ModelProtoSet models = new ModelProtoSet();
    public static ItemProtoSet items = new ItemProtoSet();
}

public class ModelProtoSet
{
    public ModelProto[] modelArray = new ModelProto[0];
}

public class ModelProto
{
    public PrefabDesc prefabDesc;
}

public class PrefabDesc
{
    public bool isBelt;
    public bool isInserter;
    public bool isStorage;
    public bool isTank;
    public bool isStation;
    public bool isMonitor;
    public bool isVeinCollector;
    public bool isBattleBase;
    public EMinerType minerType;
    public int minerPeriod;
}

public enum EMinerType
{
    None,
    Vein,
}

public class ItemProtoSet
{
    public ItemProto[] dataArray = new ItemProto[0];

    public ItemProto Select(int id)
    {
        return dataArray.FirstOrDefault(item => item.ID == id);
    }
}

public class ItemProto
{
    public int ID;
    public int Grade;
    public int ModelIndex;
    // The item ids of its upgrade family, this one included.
    public int[] Upgrades = new int[0];
}
