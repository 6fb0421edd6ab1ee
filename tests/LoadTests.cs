/*
 * Checks how the plugin loads and unloads: how many methods it patches, its settings and their
 * clamping, its translations, and that it stays unpatched when graphics are missing or its install
 * fails. Patched counts the methods Harmony holds patches for under the plugin's id, so zero means
 * no patch of this plugin is left.
 */
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace MeldaZo.Tests;

public class LoadTests
{
    private static int Patched => Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method).Owners.Contains(Plugin.Id));

    [Fact]
    public void LoadsReadyWithEveryHookAndTexts()
    {
        using var world = new World();
        Assert.True(world.Plugin.Ready);
        Assert.Equal(24, Patched);
        Assert.True(((ConfigurationManagerAttributes)world.Plugin.Seconds.Description.Tags[0]).IsAdminOnly);
        // Both translations are checked, then English is set back because Localization is shared
        // with later tests that compare English texts.
        Localization.instance.SetLanguage("Ukrainian");
        Assert.Equal("Вас підняли.", Localization.instance.Localize("$gr_up"));
        Localization.instance.SetLanguage("Russian");
        Assert.Equal("Вас подняли.", Localization.instance.Localize("$gr_up"));
        Localization.instance.SetLanguage("English");
    }

    [Fact]
    public void ConfiguredValuesAreClampedToTheirRanges()
    {
        // Out-of-range values in the config file are clamped on load: Seconds 200 becomes 120 and
        // FriendRadius 2 becomes 5, while the key is read as given.
        using var world = new World("[Downed]\n# Setting type: Single\nSeconds = 200\nFriendRadius = 2\n\n[Keys]\nReviveKey = G\n");
        Assert.Equal(120f, world.Plugin.Seconds.Value);
        Assert.Equal(5f, world.Plugin.FriendRadius.Value);
        Assert.Equal(KeyCode.G, world.Plugin.ReviveKey.Value);
    }

    [Fact]
    public void WithoutGraphicsOnlyTheSettingsAreBound()
    {
        // A Null graphics device, as on a headless server, leaves the plugin not ready and
        // unpatched but with its settings bound at defaults.
        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
        try
        {
            using var world = new World();
            Assert.False(world.Plugin.Ready);
            Assert.Equal(30f, world.Plugin.Seconds.Value);
            Assert.Equal(0, Patched);
        }
        finally
        {
            // Restored in finally so later tests run with a graphics device again.
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
        }
    }

    /// <summary>
    /// Claims the other plugin's id without its encounter types, so installing the plugin fails
    /// with a type load error.
    /// </summary>
    [BepInEx.BepInPlugin(Plugin.PovId, "Path of Valheim without its encounters", "0.1.0")]
    public class PovWithoutEncounters : BepInEx.BaseUnityPlugin { }

    [Fact]
    public void AFailedInstallLeavesNothingPatched()
    {
        using var world = new World(null, typeof(PovWithoutEncounters));
        Assert.False(world.Plugin.Ready);
        Assert.Equal(0, Patched);
        Assert.Contains("Reviving disabled: System.TypeLoadException", world.Log.ToString());
    }

    [Fact]
    public void DestroyingThePluginRemovesItsPatches()
    {
        using var world = new World();
        Object.Destroy(world.Plugin);
        Assert.Equal(0, Patched);
        // A destroyed Unity object compares as false, so the plugin's registered instance is gone.
        Assert.False(Chainloader.PluginInfos[Plugin.Id].Instance);
    }
}
