/*
 * Checks reviving a downed player and what being down locks. World.Revive makes the friend look at
 * the downed player and hold Use for the given time; holding 4.1 s completes a revive, and the
 * tests check the health it restores, the cleared state and messages, the reset on damage, the Hud
 * texts, the locked controls and how enemies pick targets.
 */
using UnityEngine;
using Xunit;

namespace MeldaZo.Tests;

public class ReviveTests
{
    [Fact]
    public void HoldingTheUseKeyRevivesAtHealthPercent()
    {
        using var world = new World();
        world.Down();
        world.Revive(4.1f);
        Assert.Equal(25f, world.Astrid.GetHealth());
        Assert.False(ReviveSession.NetworkDown(world.Astrid));
        // The saved down entry is removed, so a later rejoin starts as a normal player.
        Assert.False(world.Astrid.m_customData.ContainsKey("calvetro.meldazo.down.7301"));
        Assert.Equal(new[] { "You've been revived." }, world.Shown(world.Astrid));
        Assert.Equal(new[] { "You revived a player." }, world.Shown(world.Bjorn));
    }

    [Fact]
    public void DamageToTheReviverResetsTheHold()
    {
        using var world = new World();
        world.Down();
        // After 3 s of holding, a hit on the reviver restarts the hold: 3.5 s more does not finish
        // it, but 0.6 s after that (4.1 s since the hit) does.
        world.Revive(3f);
        World.Hit(world.Bjorn, 10f);
        world.Revive(3.5f);
        Assert.Equal(1f, world.Astrid.GetHealth());
        world.Revive(0.6f);
        Assert.Equal(25f, world.Astrid.GetHealth());
    }

    [Fact]
    public void TheHudShowsTheCountdownGiveUpAndReviveProgress()
    {
        using var world = new World();
        world.Down();
        ZInput.Hold(world.Astrid, "Use", true);
        world.Frames(2f);
        // The give-up hold and its progress are shown on the downed player's screen.
        Assert.Matches(@"^You're down — 28 s left\nHold \[E\] to look into the light · 55%$", world.Hud.m_hoverName.text);
        ZInput.Hold(world.Astrid, "Use", false);
        world.Revive(2f);
        // Either percentage is accepted so that frame rounding at 2 s does not fail the test.
        Assert.Matches(@"^Player down — 28 s left\nHold \[E\] to revive · (49|50)%$", world.Hud.m_hoverName.text);
        Assert.Equal(Color.yellow, world.Hud.m_crosshair.color);
    }

    [Fact]
    public void ADownedPlayersControlsAreLocked()
    {
        using var world = new World();
        world.Down();
        foreach (var player in new[] { world.Astrid, world.Bjorn })
        {
            player.m_inventory.Add("Club");
            player.m_inventory.Add("Stone");
            // Both players press the same moves and try to equip and drop, so the friend shows
            // what the inputs do when not down.
            foreach (var button in new[] { "Forward", "Jump", "Attack", "Dodge" }) ZInput.Hold(player, button, true);
            player.UseItem("Club");
            player.DropItem("Stone");
        }
        world.Frames(0.2f);
        // The friend walks forward at 6 m/s for 0.2 s, checked to a small tolerance.
        Assert.True((world.Bjorn.transform.position - new Vector3(2f, 0f, 10f + 6f * 0.2f)).sqrMagnitude < 1e-6f);
        Assert.Equal(new Vector3(0f, 0f, 10f), world.Astrid.transform.position);
        Assert.True(world.Bjorn.m_body.linearVelocity.y > 0f && world.Bjorn.m_inDodge && world.Bjorn.m_currentAttack != null);
        Assert.False(world.Astrid.m_body.linearVelocity.y > 0f || world.Astrid.m_inDodge || world.Astrid.m_currentAttack != null);
        Assert.Equal("Club", world.Bjorn.m_rightItem);
        Assert.Equal(new[] { "Club" }, world.Bjorn.m_inventory);
        Assert.Null(world.Astrid.m_rightItem);
        Assert.Equal(new[] { "Club", "Stone" }, world.Astrid.m_inventory);
        Assert.False(world.Astrid.TakeInput());
        // Opening the inventory is refused while down.
        InventoryGui.instance.Show();
        Assert.False(InventoryGui.IsVisible());
    }

    [Fact]
    public void EnemiesPassOverADownedPlayerForAStandingOne()
    {
        using var world = new World();
        // The enemy stands 2 m from the first player and 50 m from the friend, so it picks the
        // nearer one until she is down.
        var troll = new GameObject("Troll", typeof(MonsterAI)).GetComponent<MonsterAI>();
        troll.transform.SetParent(world.Game.transform);
        troll.transform.position = new Vector3(0f, 0f, 12f);
        troll.m_huntPlayer = true;
        world.Bjorn.transform.position = new Vector3(0f, 0f, 60f);
        Assert.Equal(world.Astrid, troll.FindEnemy());
        world.Down();
        Assert.Equal(world.Bjorn, troll.FindEnemy());
        // Targeting the downed player directly is refused, while the standing one can still be
        // targeted.
        troll.SetTarget(world.Astrid);
        Assert.Null(troll.m_targetCreature);
        troll.SetTarget(world.Bjorn);
        Assert.Equal(world.Bjorn, troll.m_targetCreature);
    }
}
