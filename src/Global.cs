using CodeStage.AntiCheat.ObscuredTypes;
using MEC;
using System.Linq;
using UnityEngine;
using System;

[Beebyte.Obfuscator.SkipRename]
public static class Global
{
    #region PersistentSettings
#pragma warning disable 414

    /// <summary>
    /// Warning 414 (assigned but never used) is off for these fields.
    /// </summary>
    [Config]
    public static bool Debug = false;

    [Config]
    public static bool NetDebug = false;

    [Config]
    public static bool BotDebug = false;

    [Config]
    public static bool ShowHelp = true;

    [Config]
    public static bool TutorialDone = false;

    /// <summary>
    /// OneManArmy writes this every frame from its wave size and sets it to 0 when destroyed.
    /// </summary>
    [Config]
    public static int FillBotsCount = 5;

    [Config]
    public static int FillBotsDifficulty = 1; // 0 - 2, ezy - hardcore

#pragma warning restore 414
    #endregion

    #region NonPersistentSettings

    public static bool NoHUD = false;

    public static string HomeMenuScreen = "Home";

    public static readonly string MainMenuScene = "MainMenu";
    public static readonly string TutorialScene = "Streamline";
    public static readonly string LimboScene = "CustomBattle";
    public static readonly string LevelPrefix = "level_";
    /// <summary>
    /// Static initialisers run in text order, so these arrays must stay below the names they list
    /// or they would hold nulls.
    /// </summary>
    public static readonly string[] OfflineScenes = { MainMenuScene, TutorialScene };
    public static readonly string[] SpecialScenes = { MainMenuScene, TutorialScene, LimboScene };
    #endregion

    #region GameSettings

    public static bool Use_Limbo = false;

    public static Color MasterMessageColor = Color.cyan;

    public static bool Editor_SaveObjects = true;

    public static bool Security_Checks = true;

    public static bool Use_Patcher = true;

    public static bool Use_Modifiers = true;

    public static bool Demo = true;

    public static bool Use_Steam = false;

    public static bool Test_Steam = false;

    /// <summary>
    /// ToLower makes the "test" match case-insensitive; debug builds and the editor also count.
    /// </summary>
    public static bool Test { get { return SystemFunctions.GetExeNameWithoutPath().ToLower().Contains("test") || UnityEngine.Debug.isDebugBuild || Application.isEditor; } }

    /// <summary>
    /// Test_Steam has effect only in the editor.
    /// </summary>
    public static bool Steam { get { return Use_Steam || (Application.isEditor && Test_Steam); } }

    public static readonly string defaultPlayerName = "Major";
    public static readonly int defaultPlayerModel = 0;
    public static readonly int defaultPlayerHead = 0;
    public static readonly int defaultPlayerBody = 0;

    public static readonly Color defaultSkinColor = ColorExtensions.HexToColor(0xac7656);
    public static readonly Color defaultHairColor = ColorExtensions.HexToColor(0x000000);

    public static readonly Color defaultHatColor = ColorExtensions.HexToColor(0x57891F);
    public static readonly Color defaultChestColor = ColorExtensions.HexToColor(0xac7656);
    public static readonly Color defaultUpperarmColor = ColorExtensions.HexToColor(0xac7656);
    public static readonly Color defaultForearmColor = ColorExtensions.HexToColor(0xac7656);
    public static readonly Color defaultHandColor = ColorExtensions.HexToColor(0xac7656);

    public static readonly Color defaultPantsColor = ColorExtensions.HexToColor(0x57891F);
    public static readonly Color defaultThighColor = ColorExtensions.HexToColor(0x57891F);
    public static readonly Color defaultCalfColor = ColorExtensions.HexToColor(0x57891F);
    public static readonly Color defaultFootColor = ColorExtensions.HexToColor(0x000000);

    public static readonly Color defaultJetsColor = ColorExtensions.HexToColor(0xe0cc5e);

    /// <summary>
    /// "Dutch" appears twice, so names in this list are not unique.
    /// </summary>
    public static readonly string[] botNames =
    {
        "John",
        "Trautman",
        "Murdock",
        "Podovsky",
        "Co",
        "Tay",
        "Banks",
        "Cpt. Vinh",
        "Sgt.Yushin",
        "Cpt. Kinh",
        "Teasle",
        "Hannibal",
        "Faceman",
        "Baracus",
        "Dutch",
        "Dillon",
        "Anna",
        "Mac",
        "Blain",
        "Billy",
        "Poncho",
        "Dutch",
        "Matrix",
        "Bennett",
        "Sully",
        "Hogan"
    };

    public static readonly string[] loadingMessages =
    {
        "Be friendly, help new people, have fun!",
        "Support Soldat II by sharing it with your friends"
    };
    #endregion

    
#pragma warning disable 0168

    /// <summary>
    /// Logs only with Debug on; dedicated servers prefix each line with the log time.
    /// </summary>
    public static void DebugLog(string str)
    {
        if (Debug)
            UnityEngine.Debug.Log((Net.IsDedicated ? Helper.GetLogTime() + ": " : "") + str);
    }
#pragma warning restore 0168
}
