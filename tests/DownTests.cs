/*
 * Checks when a lethal hit puts a player into the downed state instead of killing them, and what
 * happens afterwards. Each test builds a fresh World, downs the first player with World.Down and
 * then drives time with Frames in tenth-of-a-second steps, so each duration maps to whole frames:
 * 4.1 s is 41 frames. The tests cover the conditions that turn the down into a plain death, the
 * countdown and its pause, damage protection, giving up, rejoining with a saved down state, and a
 * failing hook.
 */
using PassiveTree.Encounters.Halls;
using UnityEngine;
using Xunit;

namespace MeldaZo.Tests;

public class DownTests
{
    [Fact]
    public void ALethalHitWithAFriendNearPutsThePlayerDown()
    {
        using var world = new World();
        world.Down();
        Assert.False(world.Astrid.IsDead());
        Assert.Equal(1f, world.Astrid.GetHealth());
        Assert.True(world.Astrid.m_zanim.m_bools["attach_bed"]);
        // One 0.1 s frame has run since the hit, so about 30 s remain of the 30 s default that
        // LoadTests asserts.
        Assert.InRange(ReviveSession.NetworkRemaining(world.Astrid), 29.8, 30);
        // Pins the exact value saved in the player's custom data, which lets a rejoin restore the
        // down state.
        Assert.Equal("1|7301|30.000", world.Astrid.m_customData["calvetro.meldazo.down.7301"]);
    }

    [Theory]
    [InlineData("no friend")]
    [InlineData("edge of world")]
    [InlineData("self")]
    [InlineData("hit type 22")]
    [InlineData("under ground")]
    [InlineData("teleport")]
    [InlineData("cutscene")]
    [InlineData("encounter")]
    [InlineData("cooldown")]
    public void OtherwiseTheHitKills(string reason)
    {
        // The extra plugin type is loaded before this one, as the encounter case needs it present;
        // each case then sets up a single condition that must make the hit lethal.
        using var world = new World(null, typeof(PathOfValheim));
        var type = HitData.HitType.EnemyHit;
        switch (reason)
        {
            // A friend about 100 m away is not near enough to allow a down.
            case "no friend": world.Bjorn.transform.position = new Vector3(100f, 0f, 10f); break;
            case "edge of world": type = HitData.HitType.EdgeOfWorld; break;
            case "self": type = HitData.HitType.Self; break;
            case "hit type 22": type = (HitData.HitType)22; break;
            // Raising the ground to 1.5 m leaves the player at y = 0 beneath it.
            case "under ground": ZoneSystem.instance.m_groundHeight = 1.5f; break;
            case "teleport": world.Astrid.m_teleporting = true; break;
            case "cutscene": world.Astrid.m_cutscene = true; break;
            case "encounter": new GameObject("Halls", typeof(HallsRun)).transform.SetParent(world.Game.transform); break;
            // Down, revive and wait 3.1 s, so a second lethal hit comes soon after a revive.
            case "cooldown":
                world.Down();
                world.Revive(4.1f);
                world.Frames(3.1f);
                break;
        }
        World.Hit(world.Astrid, type: type);
        // The death is checked on the following frame, as in World.Down.
        world.Frames(0.1f);
        Assert.True(world.Astrid.IsDead());
    }

    [Fact]
    public void TheCountdownPausesWhileBeingRevivedAndKillsAtExpiry()
    {
        using var world = new World();
        world.Down();
        // The downed player's screen is shown here so the paused-timer text can be read while the
        // friend holds Use for 2 s.
        world.Revive(2f, world.Astrid);
        Assert.Contains("You're being revived — the timer is paused", world.Hud.m_hoverName.text);
        // After 2 s of reviving, about 30 s still remain: the countdown did not run.
        Assert.InRange(ReviveSession.NetworkRemaining(world.Astrid), 29.7, 30);
        // From here, 29.5 s leave the player alive and 0.5 s more kill them, so the full time is
        // counted only after the revive stops.
        world.Frames(29.5f);
        Assert.False(world.Astrid.IsDead());
        world.Frames(0.5f);
        Assert.True(world.Astrid.IsDead());
    }

    [Fact]
    public void ProtectionDropsDamageWhileDownAndAfterARevive()
    {
        using var world = new World();
        world.Down();
        // While down, neither a 50-point hit nor a direct SetHealth(30) moves health off 1.
        World.Hit(world.Astrid, 50f);
        world.Astrid.SetHealth(30f);
        Assert.Equal(1f, world.Astrid.GetHealth());
        world.Revive(4.1f);
        // Right after the revive at 25 health, a 10-point hit does nothing; 3.1 s later the same
        // hit takes health from 25 to 15.
        World.Hit(world.Astrid, 10f);
        Assert.Equal(25f, world.Astrid.GetHealth());
        world.Frames(3.1f);
        World.Hit(world.Astrid, 10f);
        Assert.Equal(15f, world.Astrid.GetHealth());
    }

    [Fact]
    public void GivingUpKillsAndTellsEveryoneTheSanitisedName()
    {
        using var world = new World();
        // Rich-text tags and a newline in the name must come out in the message with the tag
        // brackets swapped for look-alike characters and the newline turned into a space.
        world.Astrid.m_name = "<b>Astrid</b>\nthe Bold";
        world.Down();
        ZInput.Hold(world.Astrid, "Use", true);
        // The give-up takes roughly 3 s of holding Use: 2.8 s is not enough, 3.1 s is.
        world.Frames(2.8f);
        Assert.False(world.Astrid.IsDead());
        world.Frames(0.3f);
        Assert.True(world.Astrid.IsDead());
        const string light = "‹b›Astrid‹/b› the Bold looked into the light.";
        Assert.Equal(new[] { light }, world.Shown(world.Astrid));
        Assert.Equal(new[] { light }, world.Shown(world.Bjorn));
    }

    [Fact]
    public void GiveUpCountsOnlyAFreshPressWithMenusClosed()
    {
        using var world = new World();
        // Use is already held when the player goes down, so 4 s of it must not count toward giving
        // up.
        ZInput.Hold(world.Astrid, "Use", true);
        world.Down();
        world.Frames(4f);
        ZInput.Hold(world.Astrid, "Use", false);
        world.Frames(0.1f);
        // A press while a menu is visible, and the key still held after the menu closes, must not
        // count either; only a release followed by a fresh press completes the give-up below.
        Menu.s_visible = true;
        try
        {
            ZInput.Hold(world.Astrid, "Use", true);
            world.Frames(3f);
        }
        finally
        {
            // Reset in finally because Menu.s_visible is static and would leak into later tests.
            Menu.s_visible = false;
        }
        world.Frames(3f);
        Assert.False(world.Astrid.IsDead());
        ZInput.Hold(world.Astrid, "Use", false);
        world.Frames(0.1f);
        ZInput.Hold(world.Astrid, "Use", true);
        world.Frames(2.1f);
        Assert.True(world.Astrid.IsDead());
    }

    [Fact]
    public void ARejoinResumesTheSavedDownStateAfterFiveSeconds()
    {
        using var world = new World();
        world.Down();
        // About 3 s are left when the player is saved and their object destroyed, as on leaving
        // the game.
        world.Frames(27f);
        world.Astrid.Save();
        Object.Destroy(world.Astrid.gameObject);
        var astrid = world.Game.SpawnPlayer("Astrid", new Vector3(0f, 0f, 10f));
        // For the first five seconds after respawning, the player sees a return message and is
        // blocked.
        world.Frames(4.9f, astrid);
        Assert.Equal("Returning to where you went down…", world.Hud.m_hoverName.text);
        Assert.True(ReviveSession.Blocked(astrid));
        world.Frames(0.2f, astrid);
        Assert.Equal(new[] { "You're still down." }, world.Shown(astrid));
        // Once restored, the countdown reads about 10 s, not the 3 s that were left at save time.
        Assert.InRange(ReviveSession.NetworkRemaining(astrid), 9.8, 10);
    }

    [Fact]
    public void ARejoinWithNoFriendNearDies()
    {
        using var world = new World();
        world.Down();
        world.Astrid.Save();
        Object.Destroy(world.Astrid.gameObject);
        world.Bjorn.transform.position = new Vector3(100f, 0f, 10f);
        var astrid = world.Game.SpawnPlayer("Astrid", new Vector3(0f, 0f, 10f));
        world.Frames(5.1f, astrid);
        Assert.True(astrid.IsDead());
    }

    [Fact]
    public void AnErrorInAHookDisablesThePluginAndKillsTheDownedPlayer()
    {
        using var world = new World();
        world.Down();
        // Destroying the network object makes the plugin's next hook throw; the plugin then turns
        // itself off and the downed player is killed rather than left stuck.
        Object.Destroy(ZNet.instance.gameObject);
        world.Frames(0.1f);
        Assert.True(world.Astrid.IsDead());
        Assert.False(world.Plugin.Ready);
        Assert.Contains("Reviving disabled: System.NullReferenceException", world.Log.ToString());
    }
}
