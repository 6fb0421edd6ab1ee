/*
 * The start: does the host's part and no more. It loads the plugin as BepInEx would, builds the
 * game's scene with two players two metres apart, and runs frames through one down-and-revive,
 * printing what the players' screens show.
 */
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

Chainloader.LoadPlugin(typeof(MeldaZo.Plugin));
System.Console.WriteLine($"MeldaZo loaded; game methods patched: {Harmony.GetAllPatchedMethods().Count()}");
var game = new GameObject("Game", typeof(Game)).GetComponent<Game>();
var astrid = game.SpawnPlayer("Astrid", new Vector3(0f, 0f, 10f));
var bjorn = game.SpawnPlayer("Bjorn", new Vector3(2f, 0f, 10f));

System.Console.WriteLine("A troll hits Astrid for 500 with Bjorn beside her.");
astrid.Damage(new HitData { m_damage = 500f, m_hitType = HitData.HitType.EnemyHit });
game.Frame(0.1f, astrid);
Screen("Astrid", astrid);
for (var frame = 0; frame < 30; frame++) game.Frame(0.1f, bjorn);
bjorn.m_hoveringCreature = astrid;
game.Frame(0.1f, bjorn);
Screen("Bjorn", bjorn);
foreach (var pin in Minimap.instance.m_pins) System.Console.WriteLine($"Bjorn's map: {pin.m_type} pin \"{pin.m_name}\" at {pin.m_pos}");

System.Console.WriteLine("Bjorn holds the Use key over Astrid.");
ZInput.Hold(bjorn, "Use", true);
for (var frame = 1; frame <= 50 && !astrid.IsDead() && astrid.GetHealth() <= 1f; frame++)
{
    game.Frame(0.1f, frame % 20 == 0 ? astrid : bjorn);
    if (frame % 10 == 0) Screen(frame % 20 == 0 ? "Astrid" : "Bjorn", frame % 20 == 0 ? astrid : bjorn);
}
ZInput.Hold(bjorn, "Use", false);
foreach (var (player, text) in MessageHud.instance.m_shown) System.Console.WriteLine($"{player} sees: {text}");
System.Console.WriteLine($"Map pins left: {Minimap.instance.m_pins.Count}");
System.Console.WriteLine($"Astrid stands with {astrid.GetHealth()} of {astrid.GetMaxHealth()} health; dead: {astrid.IsDead()}.");

static void Screen(string name, Player viewer)
{
    System.Console.WriteLine($"{name}'s screen: \"{Hud.instance.m_hoverName.text.Replace("\n", " | ")}\", crosshair {Hud.instance.m_crosshair.color}");
}
