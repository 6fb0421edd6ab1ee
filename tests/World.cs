using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using MeldaZo;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The plugin, Harmony and the game keep static state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MeldaZo.Tests;

/// <summary>
/// The host's part for one test: loads the plugin as BepInEx does (after any plugins named), builds
/// the game's scene and spawns Astrid and her friend Bjorn two metres apart. The log is kept.
/// </summary>
internal sealed class World : IDisposable
{
    private readonly TextWriter console = System.Console.Out;
    public readonly StringWriter Log = new();
    public readonly Plugin Plugin;
    public readonly Game Game;
    public readonly Player Astrid, Bjorn;

    public World(string config = null, params Type[] before)
    {
        System.Console.SetOut(Log);
        Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
        if (config != null) File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.Id + ".cfg"), config);
        foreach (var type in before) Chainloader.LoadPlugin(type);
        Plugin = (Plugin)Chainloader.LoadPlugin(typeof(Plugin));
        Game = new GameObject("Game", typeof(Game)).GetComponent<Game>();
        Astrid = Game.SpawnPlayer("Astrid", new Vector3(0f, 0f, 10f));
        Bjorn = Game.SpawnPlayer("Bjorn", new Vector3(2f, 0f, 10f));
    }

    public Hud Hud => Hud.instance;

    public static void Hit(Player player, float damage = 500f, HitData.HitType type = HitData.HitType.EnemyHit) =>
        player.Damage(new HitData { m_damage = damage, m_hitType = type });

    /// <summary>
    /// Runs frames of a tenth of a second, the Hud showing the viewer's screen (Astrid's by default).
    /// </summary>
    public void Frames(float seconds, Player viewer = null)
    {
        for (var frame = 0; frame < Math.Round(seconds * 10); frame++) Game.Frame(0.1f, viewer ?? Astrid);
    }

    /// <summary>
    /// A lethal hit on Astrid and the frame that checks her death.
    /// </summary>
    public void Down()
    {
        Hit(Astrid);
        Frames(0.1f);
    }

    /// <summary>
    /// Bjorn looks at Astrid and holds the Use key, the Hud showing his screen by default.
    /// </summary>
    public void Revive(float seconds, Player viewer = null)
    {
        Bjorn.m_hoveringCreature = Astrid;
        ZInput.Hold(Bjorn, "Use", true);
        Frames(seconds, viewer ?? Bjorn);
        ZInput.Hold(Bjorn, "Use", false);
    }

    public string[] Shown(Player player) =>
        MessageHud.instance.m_shown.Where(message => message.player == player.m_name).Select(message => message.text).ToArray();

    public void Dispose()
    {
        foreach (var player in Player.GetAllPlayers().ToArray()) Object.Destroy(player.gameObject);
        Object.Destroy(Game.gameObject);
        Object.Destroy(Plugin);
        Chainloader.PluginInfos.Clear();
        ZInput.s_held.Clear();
        Game.s_profiles.Clear();
        System.Console.SetOut(console);
    }
}
