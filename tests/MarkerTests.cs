/*
 * Checks the on-screen markers and map pins shown to other players for a downed friend. Marks
 * collects the marker objects by name from the Hud root, and Label reads the text of a marker's
 * Label child. Each test views the friend's screen, and each test checks that markers and pins are
 * removed once the downed player is revived, dies, or the marker code fails.
 */
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using Xunit;

namespace MeldaZo.Tests;

public class MarkerTests
{
    private static RectTransform[] Marks(World world) =>
        world.Hud.m_rootObject.transform.m_children.Where(child => child.name == "MeldaZo_DownedMark").Cast<RectTransform>().ToArray();

    private static string Label(RectTransform mark) => mark.m_children.Single(child => child.name == "Label").GetComponent<TextMeshProUGUI>().text;

    [Fact]
    public void ADownedFriendIsMarkedAndPinnedUntilRevived()
    {
        using var world = new World();
        world.Down();
        // Viewed from the friend's screen, two metres away, after 1 s of the 30 s countdown.
        world.Frames(1f, world.Bjorn);
        var mark = Assert.Single(Marks(world));
        Assert.Equal("Astrid\n2 m · 29 s", Label(mark));
        // Her head, 2.2 m up and 10 m ahead of the camera, lies above the middle of the screen.
        Assert.Equal((0f, 205.8f), (mark.anchoredPosition.x, System.MathF.Round(mark.anchoredPosition.y, 1)));
        var pin = Assert.Single(Minimap.instance.m_pins);
        Assert.Equal((Minimap.PinType.Death, world.Astrid.transform.position), (pin.m_type, pin.m_pos));
        world.Revive(4.1f);
        Assert.Empty(Marks(world));
        // The marker object itself is destroyed, not just hidden.
        Assert.False(mark);
        Assert.Empty(Minimap.instance.m_pins);
    }

    [Fact]
    public void WithoutMapPinsAFriendOutOfSightIsMarkedAtTheScreenEdgeUntilDead()
    {
        // Map pins are switched off through the config, so no pin may appear.
        using var world = new World("[General]\nMapPins = false\n");
        world.Down();
        world.Astrid.transform.position = new Vector3(0f, 0f, -20f);
        world.Frames(1f, world.Bjorn);
        var mark = Assert.Single(Marks(world));
        // Behind the camera: parked on the bottom edge, the half-height of 45 px plus 8 px in.
        Assert.Equal((0f, 53f - 540f), (mark.anchoredPosition.x, System.MathF.Round(mark.anchoredPosition.y, 1)));
        Assert.Empty(Minimap.instance.m_pins);
        // Once the countdown runs out the player dies and the marker goes away with them.
        world.Frames(30f, world.Bjorn);
        Assert.True(world.Astrid.IsDead());
        Assert.Empty(Marks(world));
    }

    [Fact]
    public void AFailureInsideMarkersRemovesThemAndSwitchesThemOff()
    {
        using var world = new World();
        world.Down();
        world.Frames(1f, world.Bjorn);
        var mark = Assert.Single(Marks(world));
        var root = world.Hud.m_rootObject;
        // With no Hud root the marker code throws on the next frame, which must switch markers off
        // and remove both the marker and the pin.
        world.Hud.m_rootObject = null;
        try
        {
            world.Frames(0.1f, world.Bjorn);
            Assert.Contains("Downed markers disabled: System.NullReferenceException", world.Log.ToString());
            Assert.False(mark);
            Assert.Empty(Minimap.instance.m_pins);
            world.Hud.m_rootObject = root;
            // Restoring the root does not bring markers back, since they stay off.
            world.Frames(1f, world.Bjorn);
            Assert.Empty(Marks(world));
        }
        finally
        {
            // The off switch is a private static field, so it is reset by reflection to keep
            // markers working in later tests.
            typeof(Markers).GetField("broken", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        }
    }
}
