/*
 * Keeps the local player from dying outright: it registers server-enforced settings and translated
 * strings, then uses Harmony to patch the game's damage, death, spawn, save, input, HUD and
 * enemy-targeting methods so each hook hands the event to ReviveSession. Awake binds the settings
 * first. When there is no graphics device, it skips strings and patches. Otherwise it installs
 * Hooks inside a try, so any missing target unpatches everything and leaves Ready false. Install
 * caches private field references and method delegates before patching, because the hook bodies
 * and LockControls depend on them. Errors thrown later inside hooks are caught and handed to
 * ReviveSession.Fail or Plugin.Disable instead of reaching the game.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace MeldaZo;

/// <summary>
/// BepInEx entry point. The Jotunn compatibility attribute requires every peer to run this plugin
/// with a matching major and minor version, which keeps the shared RPC names and synced settings in
/// agreement.
/// </summary>
[BepInPlugin(Id, "MeldaZo", Version)]
[BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency(PovId, BepInDependency.DependencyFlags.SoftDependency)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Id is also the Harmony id, so UnpatchSelf removes only this plugin's patches. PovId is
    /// looked up again in LoadPovExclusions.
    /// </summary>
    internal const string Id = "calvetro.meldazo", Version = "1.0.0", PovId = "treextr.pathofvalheiman";
    /// <summary>
    /// Set first in Awake; the static hooks read settings and Ready through it.
    /// </summary>
    internal static Plugin Instance;
    internal ConfigEntry<bool> Enabled, Invulnerable, InterruptOnDamage, FallenPose;
    /// <summary>
    /// Every entry bound through Admin or Number is admin-only, so Jotunn takes its value from the
    /// server rather than the local file.
    /// </summary>
    internal ConfigEntry<float> Seconds, FriendRadius, GiveUpHoldSeconds, CooldownSeconds, ReviveRange, HoldSeconds, HealthPercent, ProtectionSeconds;
    internal ConfigEntry<KeyCode> ReviveKey, GiveUpKey;
    private Harmony harmony;
    /// <summary>
    /// True only after every patch has been applied; Disable is the only way it returns to false.
    /// </summary>
    internal bool Ready { get; private set; }

    private void Awake()
    {
        Instance = this;
        Enabled = Admin("Revive", "Enabled", true, "Enable going down and reviving.");
        Seconds = Number("Downed", "Seconds", 30, 5, 120, "Time before normal death, in seconds.");
        FriendRadius = Number("Downed", "FriendRadius", 60, 5, 200, "Distance to a living, standing player, in metres.");
        Invulnerable = Admin("Downed", "Invulnerable", true, "Protect downed players from ordinary damage.");
        GiveUpHoldSeconds = Number("Downed", "GiveUpHoldSeconds", 2, 0.5f, 10, "Time to hold the give-up key, in seconds.");
        CooldownSeconds = Number("Downed", "CooldownSeconds", 60, 0, 3600, "Time after a revive before going down is allowed again.");
        ReviveRange = Number("Revive", "Range", 3, 1, 5, "Maximum revive distance, in metres.");
        HoldSeconds = Number("Revive", "HoldSeconds", 4, 1, 15, "Time to hold the revive key, in seconds.");
        InterruptOnDamage = Admin("Revive", "InterruptOnDamage", true, "Reset a revive hold when the reviver takes damage.");
        HealthPercent = Number("Revive", "HealthPercent", 25, 1, 100, "Percentage of maximum health after a revive.");
        ProtectionSeconds = Number("Revive", "ProtectionSeconds", 3, 0, 15, "Protection after a revive, in seconds.");
        // These three are bound without Admin, so each player keeps their own value.
        FallenPose = Config.Bind("General", "FallenPose", true, "Play the fallen pose on your character while down.");
        ReviveKey = Config.Bind("Keys", "ReviveKey", KeyCode.None, "Revive key. None uses the game's Use binding.");
        GiveUpKey = Config.Bind("Keys", "GiveUpKey", KeyCode.None, "Give-up key. None uses the game's Use binding.");
        // On a device without graphics the settings are still bound, so the admin-only values
        // exist there, but no strings or patches are installed and Ready stays false.
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
        Localize();
        harmony = new(Id);
        // UnpatchSelf removes any patches applied before the throw, so the game never runs with
        // only some hooks in place.
        try { Hooks.Install(harmony); Ready = true; } catch (Exception error) { harmony.UnpatchSelf(); LogFailure(error); }
    }

    /// <summary>
    /// A null range leaves the value unrestricted; the attribute marks the entry for server
    /// synchronisation.
    /// </summary>
    private ConfigEntry<T> Admin<T>(string section, string name, T value, string description,
        AcceptableValueBase range = null) => Config.Bind(section, name, value,
        new ConfigDescription(description, range, new ConfigurationManagerAttributes { IsAdminOnly = true }));
    /// <summary>
    /// AcceptableValueRange clamps out-of-range values, so for example a Seconds value of 200
    /// becomes 120.
    /// </summary>
    private ConfigEntry<float> Number(string section, string name, float value, float min, float max, string description) =>
        Admin(section, name, value, description, new AcceptableValueRange<float>(min, max));
    internal void LogFailure(Exception error) => Logger.LogError($"Reviving disabled: {error}");
    /// <summary>
    /// Logs only the first error: once Ready is false, later calls return early, and that includes
    /// calls after a failed install.
    /// </summary>
    internal void Disable(Exception error) { if (!Ready) return; Ready = false; LogFailure(error); }
    private void OnDestroy() { harmony?.UnpatchSelf(); }

    /// <summary>
    /// The three languages share the same keys and the same {0}/{1} placeholder positions, so a new
    /// key must be added to each.
    /// </summary>
    private static void Localize()
    {
        CustomLocalization l = LocalizationManager.Instance.GetLocalization();
        l.AddTranslation("English", new() {
            ["gr_down"] = "You're down — {0} s left", ["gr_give_up"] = "Hold [{0}] to look into the light · {1}%",
            ["gr_resume"] = "You're still down.", ["gr_restoring"] = "Returning to where you went down…",
            ["gr_hover"] = "Player down — {0} s left", ["gr_revive"] = "Hold [{0}] to revive · {1}%",
            ["gr_up"] = "You've been revived.", ["gr_helped"] = "You revived a player.", ["gr_light"] = "{0} looked into the light."});
        l.AddTranslation("Ukrainian", new() {
            ["gr_down"] = "Ви впали — лишилося {0} с", ["gr_give_up"] = "Утримуйте [{0}], щоб вдивитися у світло · {1}%",
            ["gr_resume"] = "Ви досі лежите.", ["gr_restoring"] = "Ви повертаєтесь туди, де впали…",
            ["gr_hover"] = "Гравець упав — лишилося {0} с", ["gr_revive"] = "Утримуйте [{0}], щоб підняти · {1}%",
            ["gr_up"] = "Вас підняли.", ["gr_helped"] = "Ви підняли гравця.", ["gr_light"] = "{0} вдивився у світло."});
        l.AddTranslation("Russian", new() {
            ["gr_down"] = "Вы упали — осталось {0} с", ["gr_give_up"] = "Удерживайте [{0}], чтобы всмотреться в свет · {1}%",
            ["gr_resume"] = "Вы всё ещё лежите.", ["gr_restoring"] = "Вы возвращаетесь туда, где упали…",
            ["gr_hover"] = "Игрок упал — осталось {0} с", ["gr_revive"] = "Удерживайте [{0}], чтобы поднять · {1}%",
            ["gr_up"] = "Вас подняли.", ["gr_helped"] = "Вы подняли игрока.", ["gr_light"] = "{0} всмотрелся в свет."});
    }
}
