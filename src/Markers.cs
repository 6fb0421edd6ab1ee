/*
 * Draws an on-screen marker, and optionally a map pin, for each other player who is down, and
 * removes it when they are no longer down. Tick runs once per frame: it checks the settings and
 * the current Hud, calls Scan at most every quarter second to add and drop entries, then calls
 * Place on every frame to position each marker and refresh its text. All state is static and held
 * in the marks dictionary. Remove is the only place that destroys a marker's objects. The first
 * exception switches markers off for the rest of the session.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MeldaZo;

/// <summary>
/// One marker above every downed friend: name, distance and the time left before the
/// light takes them. Kept at the edge of the screen, pointing at them, while the friend
/// is out of sight. Drawn and removed here alone — no second place keeps a list of them.
/// </summary>
internal static class Markers
{
        /// <summary>
        /// The half-size of this rect, multiplied by canvas.scaleFactor and plus 8 px, is the
        /// margin ScreenPoint keeps from the screen edges. At scale 1 that margin is 118 by 53 px.
        /// </summary>
        private static readonly Vector2 MarkSize = new(220f, 90f);   // rect of each marker
        /// <summary>
        /// Measured in unscaled time, so a paused or slowed game still rescans. Place still runs on
        /// every frame.
        /// </summary>
        private const float ScanInterval = 0.25f;                    // how often the player list is read
        private const float HeadHeight = 2.2f;                       // the point the marker aims at
        private static readonly Color Tint = new(1f, 0.38f, 0.3f, 1f); // crimson

        /// <summary>
        /// The UI objects and map pin for one downed player, plus the last numbers written to the
        /// label. Both numbers start at -1, and rounded distances and ceiling seconds are never
        /// negative, so the first Place always writes the text.
        /// </summary>
        private sealed class Mark
        {
                public RectTransform Root, Icon;
                public TextMeshProUGUI Label;
                public Minimap.PinData Pin;
                public int Metres = -1, Seconds = -1;
        }

        /// <summary>
        /// Keyed by the Player object. When that object is destroyed, its key compares as
        /// Unity-null, and Scan then drops the entry.
        /// </summary>
        private static readonly Dictionary<Player, Mark> marks = new();
        /// <summary>
        /// Scratch list that is reused so entries can be removed after the dictionary has been
        /// enumerated, because a dictionary cannot change while it is being enumerated.
        /// </summary>
        private static readonly List<Player> stale = new();
        /// <summary>
        /// The Hud whose root holds the current markers. A different Hud makes Tick clear every
        /// marker.
        /// </summary>
        private static Hud markedOn;
        private static float scanAt;
        /// <summary>
        /// Set only in Tick's catch block, and nothing here resets it.
        /// </summary>
        private static bool broken;

        internal static void Tick(Hud hud)
        {
                if (broken) return;
                try
                {
                        var plugin = Plugin.Instance;
                        var local = Player.m_localPlayer;
                        // A failed gate or a changed Hud first clears every marker and records the
                        // Hud. The second check returns only for a failed gate, so a plain Hud
                        // change falls through and rebuilds the markers on the next scan that is
                        // due.
                        if (!plugin.Ready || !plugin.Enabled.Value || !plugin.Markers.Value || !local || hud != markedOn)
                        {
                                Clear();
                                markedOn = hud;
                                if (!plugin.Ready || !plugin.Enabled.Value || !plugin.Markers.Value || !local) return;
                        }

                        if (Time.unscaledTime >= scanAt)
                        {
                                scanAt = Time.unscaledTime + ScanInterval;
                                Scan(hud, local);
                        }
                        if (marks.Count > 0) Place(hud, local);
                }
                catch (System.Exception error)
                {
                        // Clear removes whatever was already built, so no half-made markers stay
                        // on screen after the failure.
                        broken = true;
                        Clear();
                        Plugin.Instance.LogMarkerFailure(error);
                }
        }

        /// <summary>
        /// Adds entries for newly downed players, then removes entries that no longer qualify and
        /// moves the remaining pins. Additions run first, so a replacement for a dropped entry is
        /// built on the following scan.
        /// </summary>
        private static void Scan(Hud hud, Player local)
        {
                foreach (var player in Player.GetAllPlayers())
                {
                        // The local player is skipped, as is anyone dead, not counting down, or
                        // already marked.
                        if (!player || player == local || player.IsDead() || ReviveSession.NetworkRemaining(player) <= 0 ||
                            marks.ContainsKey(player)) continue;
                        marks[player] = Create(hud, player);
                }

                // Whoever was revived, rose or left: their marker and map pin go with them.
                stale.Clear();
                foreach (var entry in marks)
                {
                        var player = entry.Key;
                        // A destroyed Root also counts as stale. If that player is still down, the
                        // next scan builds a fresh marker.
                        if (!player || !entry.Value.Root || player.IsDead() || ReviveSession.NetworkRemaining(player) <= 0)
                        {
                                stale.Add(player);
                        }
                        else if (entry.Value.Pin != null)
                        {
                                // Pins move only here, so on the map they can trail the player by
                                // up to one scan interval.
                                entry.Value.Pin.m_pos = player.transform.position;
                        }
                }
                foreach (var player in stale) Remove(player);
        }

        /// <summary>
        /// Builds the marker under the Hud root with the anchors and pivot centred, so
        /// anchoredPosition in Place sets where the marker's middle sits. The icon sits 18 units
        /// above the centre and the label 22 below, both inside the 220 by 90 rect.
        /// </summary>
        private static Mark Create(Hud hud, Player player)
        {
                var root = new GameObject("MeldaZo_DownedMark", typeof(RectTransform)).GetComponent<RectTransform>();
                root.SetParent(hud.m_rootObject.transform, false);
                root.pivot = root.anchorMin = root.anchorMax = new Vector2(0.5f, 0.5f);
                root.sizeDelta = MarkSize;

                var icon = new GameObject("Icon", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
                icon.SetParent(root, false);
                icon.anchoredPosition = new Vector2(0f, 18f);
                icon.sizeDelta = new Vector2(40f, 40f);
                var image = icon.GetComponent<Image>();
                // DeathSprite can return null. A UI Image with no sprite draws its colour as a
                // plain rectangle.
                image.sprite = DeathSprite();
                image.color = Tint;
                // With raycastTarget off, the marker never catches clicks meant for the interface
                // beneath it.
                image.raycastTarget = false;

                var label = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
                label.rectTransform.SetParent(root, false);
                label.rectTransform.anchoredPosition = new Vector2(0f, -22f);
                label.rectTransform.sizeDelta = new Vector2(MarkSize.x, 44f);
                // Borrows the font of the Hud's hover text when it exists; otherwise the label
                // keeps the TextMeshPro default.
                var source = hud.m_hoverName;
                if (source)
                {
                        label.font = source.font;
                        label.fontSharedMaterial = source.fontSharedMaterial;
                }
                label.fontSize = 17f;
                label.alignment = TextAlignmentOptions.Center;
                label.color = Color.white;
                label.raycastTarget = false;
                // No wrapping, so the label stays as the two lines that the format string's line
                // break gives.
                label.textWrappingMode = TextWrappingModes.NoWrap;

                Minimap.PinData pin = null;
                // The pin is decided when the marker is created. Turning MapPins off later leaves
                // existing pins in place until Remove runs.
                if (Minimap.instance && Plugin.Instance.MapPins.Value)
                {
                        pin = Minimap.instance.AddPin(player.transform.position, Minimap.PinType.Death, player.GetPlayerName(), false, false, 0L, default);
                }

                return new Mark {Root = root, Icon = icon, Label = label, Pin = pin};
        }

        /// <summary>
        /// Finds the minimap's icon for the Death pin type. It returns null when there is no
        /// minimap or no such icon.
        /// </summary>
        private static Sprite DeathSprite()
        {
                if (!Minimap.instance) return null;
                foreach (var icon in Minimap.instance.m_icons)
                {
                        if (icon.m_name == Minimap.PinType.Death) return icon.m_icon;
                }
                return null;
        }

        /// <summary>
        /// Runs every frame for each marker: it projects the head point, converts it into the Hud
        /// root's local space, scales the icon, and rewrites the label only when the rounded
        /// numbers change.
        /// </summary>
        private static void Place(Hud hud, Player local)
        {
                var camera = Utils.GetMainCamera();
                var canvas = hud.m_rootObject.GetComponentInParent<Canvas>();
                if (!camera || !canvas) return;

                var parent = (RectTransform)hud.m_rootObject.transform;
                // Overlay canvases need a null camera for the conversion below; other render modes
                // use the canvas's own camera.
                var renderCamera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
                // Swings between 0.88 and 1.12, with a period of about 1.26 s.
                var pulse = 1f + 0.12f * Mathf.Sin(Time.unscaledTime * 5f);
                // Screen pixels, which is why the canvas-unit size is multiplied by scaleFactor.
                var margin = MarkSize * 0.5f * canvas.scaleFactor + new Vector2(8f, 8f);

                foreach (var entry in marks)
                {
                        var player = entry.Key;
                        var mark = entry.Value;
                        if (!player || !mark.Root) continue;

                        var screen = ScreenPoint(camera, player.transform.position + Vector3.up * HeadHeight, margin, out var onScreen);
                        // When the conversion fails, the marker keeps its previous position.
                        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, screen, renderCamera, out var position))
                        {
                                mark.Root.anchoredPosition = position;
                        }

                        // Off-screen the icon pulses a little smaller.
                        mark.Icon.localScale = Vector3.one * (onScreen ? pulse : pulse * 0.85f);

                        // Re-localize only when the numbers change: doing it every frame allocates.
                        var metres = Mathf.RoundToInt(Vector3.Distance(local.transform.position, player.transform.position));
                        // Ceiling, so 4.2 s left shows as 5 and the label reaches 0 only when the
                        // time is fully gone. Negative remaining time shows as 0.
                        var seconds = (int)System.Math.Ceiling(System.Math.Max(0d, ReviveSession.NetworkRemaining(player)));
                        if (metres == mark.Metres && seconds == mark.Seconds) continue;
                        mark.Metres = metres;
                        mark.Seconds = seconds;
                        mark.Label.text = string.Format(Localization.instance.Localize("$gr_mark"),
                                player.GetPlayerName(), metres, seconds);
                }
        }

        /// <summary>
        /// Returns the raw projection when it lies within the margins. Otherwise it returns the
        /// point where the line from the screen centre toward the target meets the inner rectangle.
        /// For example, on a 1920 by 1080 screen with scale 1, a target at (2500, 540) gives the
        /// direction (1540, 0) and scale min(842/1540, 487/0.001) ≈ 0.547, so the marker lands at
        /// (1802, 540).
        /// </summary>
        private static Vector2 ScreenPoint(Camera camera, Vector3 world, Vector2 margin, out bool onScreen)
        {
                var point = camera.WorldToScreenPoint(world);
                var behind = point.z < 0f;
                // A point behind the camera projects mirrored, so it is flipped through the screen
                // centre to fall on the side it really lies.
                if (behind) point = new Vector3(Screen.width - point.x, Screen.height - point.y, 0f);

                var left = margin.x;
                var right = Screen.width - margin.x;
                var bottom = margin.y;
                var top = Screen.height - margin.y;
                onScreen = !behind && point.x >= left && point.x <= right && point.y >= bottom && point.y <= top;
                if (onScreen) return point;

                // Off-screen: park on the ring just inside the screen, on the line toward them.
                var centre = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
                var direction = (Vector2)point - centre;
                // Targets behind the camera are forced into the lower half, so they park on the
                // bottom edge or low on the sides.
                if (behind && direction.y > 0f) direction.y = -direction.y;
                // A near-zero direction has no usable angle, so it points straight down instead.
                if (direction.sqrMagnitude < 1f) direction = Vector2.down;
                // Takes the smaller factor needed to reach the right or top boundary. Absolute
                // values make this hold for the left and bottom as well, because the margins are
                // equal on opposite sides. A near-zero component is replaced with 0.001, which
                // makes its factor huge so the other factor is chosen.
                var scale = Mathf.Min(Mathf.Abs((right - centre.x) / (Mathf.Abs(direction.x) < 0.001f ? 0.001f : direction.x)),
                        Mathf.Abs((top - centre.y) / (Mathf.Abs(direction.y) < 0.001f ? 0.001f : direction.y)));
                return centre + direction * scale;
        }

        /// <summary>
        /// Removes the dictionary entry first, then destroys the objects. Both are checked with
        /// Unity's null test, because either may already be gone.
        /// </summary>
        private static void Remove(Player player)
        {
                if (!marks.TryGetValue(player, out var mark)) return;
                marks.Remove(player);
                if (mark.Root) Object.Destroy(mark.Root.gameObject);
                if (mark.Pin != null && Minimap.instance) Minimap.instance.RemovePin(mark.Pin);
        }

        /// <summary>
        /// Copies the keys into stale because Remove changes the dictionary while the loop runs.
        /// </summary>
        private static void Clear()
        {
                if (marks.Count == 0) return;
                stale.Clear();
                stale.AddRange(marks.Keys);
                foreach (var player in stale) Remove(player);
                marks.Clear();
        }
}
