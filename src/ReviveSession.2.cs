/*
 * Turns a player's lethal hit into a timed knocked-down state when an eligible friend is nearby,
 * and runs reviving, giving up and resuming after rejoin. All state is static and describes the
 * single local player in `owner`, so the hooks must call `OnSpawn`, `RecordLethalHit`,
 * `BeforeDeathCheck`, `Tick`, `UpdateHud` and `BeforeRealDeath` on that player. The knockdown
 * expiry is written to the player's ZDO so other clients can show the timer and send revive
 * requests, and a per-world record in `m_customData` carries the remaining seconds across a save
 * and rejoin. Any exception disables the mod through `Fail`, which kills a player who is still
 * knocked down.
 */
using HarmonyLib;
using Jotunn.Extensions;
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using Jotunn.Managers;
using System.Reflection.Emit;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MeldaZo {
    internal static class ReviveSession {
        internal const string RequestRpc = "MeldaZo_Request", ThanksRpc = "MeldaZo_Thanks", LightRpc = "MeldaZo_Light";
        private const string RecordPrefix = "calvetro.meldazo.down.", RecordVersion = "1";
        private const float RestoreDelay = 5f, SaveInterval = 5f;
        /// <summary>
        /// The ZDO value has three meanings: 0 means not down, -1 means a saved knockdown is
        /// waiting to resume, and a positive value is the expiry in milliseconds of network time.
        /// </summary>
        private static readonly int DownUntilKey = "calvetro.meldazo.until".GetStableHashCode();
        private static Plugin Config => Plugin.Instance;
        private static double Now => Time.realtimeSinceStartupAsDouble;
        private static Player owner, candidate;
        private static HitData lethalHit;
        private static double began, expires, saveAt, protectionUntil, cooldownUntil;
        private static bool down, pose, giveUpReleased;
        private static float giveUpHeld, reviveHeld, savedSeconds;
        private static double restoreAt;
        private static string recordKey;
        private static Player reviveTarget;
        private static bool requestSent;
        private static ZDOID pendingThanksId;
        private static long pendingThanksOwner;
        private static double pendingThanksUntil;
        /// <summary>
        /// True while knocked down or while a saved knockdown waits in `TickRestore`.
        /// </summary>
        internal static bool LocalBlocked => down || savedSeconds > 0f;
        internal static bool Blocked(Character character) => LocalBlocked && owner == character;
        internal static double NetworkRemaining(Player player) {
            var zdo = Hooks.View(player)?.GetZDO();
            // Converts the stored milliseconds back to seconds left; for example 125000 at network
            // time 120 gives 5. A restoring player's -1 gives a negative result, so `HoverTarget`
            // never offers them for revival.
            return zdo != null && ZNet.instance ? zdo.GetLong(DownUntilKey) * .001 - ZNet.instance.GetTimeSeconds() : 0;
        }
        internal static bool NetworkDown(Player player) => (Hooks.View(player)?.GetZDO()?.GetLong(DownUntilKey) ?? 0) != 0;
        /// <summary>
        /// Anyone who is knocked down or restoring counts as down through `NetworkDown`, so two
        /// downed players cannot serve as each other's friend.
        /// </summary>
        private static bool EligibleFriend(Player other, Player player, float radiusSquared) =>
            other && other != player && (Hooks.View(other)?.IsValid() ?? false) && !other.IsDead() && other.GetHealth() > 0 && !NetworkDown(other) &&
            (other.transform.position - player.transform.position).sqrMagnitude <= radiusSquared;
        internal static bool HasFriend(Player player) {
            var radius = Config.FriendRadius.Value;
            foreach (Player other in Player.GetAllPlayers()) if (EligibleFriend(other, player, radius * radius)) return true;
            return false;
        }
        /// <summary>
        /// Covers edge-of-world and self hits, plus the three consecutive hit types starting at
        /// `AshlandsOcean`; these always kill normally and are never blocked by `Protecting`.
        /// </summary>
        internal static bool IsExceptionalHit(HitData hit) =>
            hit.m_hitType == HitData.HitType.EdgeOfWorld || hit.m_hitType == HitData.HitType.Self ||
            hit.m_hitType is >= HitData.HitType.AshlandsOcean and <= HitData.HitType.AshlandsOcean + 2;
        /// <summary>
        /// `&amp;&amp;` binds tighter than `||`, so damage is blocked either while down with
        /// `Invulnerable` on, or during the post-revive protection window.
        /// </summary>
        internal static bool Protecting(Character character, HitData hit) => owner == character && hit != null && !IsExceptionalHit(hit) &&
            (LocalBlocked && Config.Invulnerable.Value || Now < protectionUntil);
        internal static void RecordLethalHit(Player player, HitData hit) {
            // The hit is only kept if it is the player's current last hit, so `BeforeDeathCheck`
            // can confirm that the same hit is causing the death.
            if (LocalBlocked || player.GetHealth() <= 0 || IsExceptionalHit(hit) || Hooks.LastHit(player) != hit) return;
            var position = player.transform.position;
            // A player more than 1 unit below the ground height is never recorded, so they die
            // normally.
            if (ZoneSystem.instance && position.y < ZoneSystem.instance.GetGroundHeight(position) - 1) return;
            candidate = player;
            lethalHit = hit;
        }
        internal static void ClearLethalHit(Character character) {
            if (character != candidate) return;
            candidate = null;
            lethalHit = null;
        }
        internal static void InterruptRevive() => ResetRevive();
        /// <summary>
        /// Returns true to let the normal death run and false to suppress it. The candidate is
        /// consumed on every call, so one recorded hit can prevent at most one death.
        /// </summary>
        internal static bool BeforeDeathCheck(Player player) {
            if (candidate != player) return true;
            var hit = lethalHit;
            candidate = null;
            lethalHit = null;
            // Any failed condition, including the post-revive cooldown or having no eligible
            // friend in `FriendRadius`, lets the death happen.
            if (!Config.Ready || !Config.Enabled.Value || player.IsDead() || player.GetHealth() > 0 || Hooks.LastHit(player) != hit || Blocked(player) || owner == player && Now < cooldownUntil ||
                player.IsTeleporting() || player.InCutscene() || Hooks.InPovEncounter(player) || !HasFriend(player)) return true;
            try { Begin(player, Config.Seconds.Value); return false; }
            catch (Exception error) { Fail(player, error); return false; }
        }
        /// <summary>
        /// Clears all state for the new local player. If a valid record for this world exists, it
        /// marks the ZDO as restoring with -1 and locks controls until `TickRestore` resumes or
        /// ends the knockdown.
        /// </summary>
        internal static void OnSpawn(Player player) {
            owner = player;
            down = pose = false;
            protectionUntil = cooldownUntil = 0;
            savedSeconds = 0;
            restoreAt = 0;
            candidate = null;
            lethalHit = null;
            ResetRevive();
            pendingThanksUntil = 0;
            var world = WorldId();
            recordKey = RecordPrefix + world;
            if (Config.Ready && Config.Enabled.Value && TryReadRecord(player, world, out var seconds)) {
                savedSeconds = seconds;
                Hooks.View(player).GetZDO().Set(DownUntilKey, -1L);
                Hooks.LockControls(player);
            }
        }
        internal static void OnDestroy(Player player) {
            if (owner != player) return;
            owner = null;
            down = pose = false;
            savedSeconds = 0;
            ResetRevive();
        }
        private static string WorldId() => ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);
        private static bool TryReadRecord(Player player, string world, out float seconds) {
            seconds = 0;
            // The record is `version|world|seconds`; for example `1|77|42.500` passes for world 77
            // and gives 42.5. A wrong version, another world, or a non-positive or infinite value
            // is rejected.
            if (!player.m_customData.TryGetValue(recordKey, out var value)) return false;
            var parts = value.Split('|');
            return parts.Length == 3 && parts[0] == RecordVersion && parts[1] == world &&
                float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) && seconds > 0 && !float.IsInfinity(seconds);
        }
        private static void SaveRecord(Player player, double now) {
            var world = WorldId();
            // An existing record that fails to parse is left untouched. The value is floored at
            // 0.001, so a nearly expired knockdown still reads back as positive.
            if (!player.m_customData.ContainsKey(recordKey) || TryReadRecord(player, world, out _))
                player.m_customData[recordKey] = FormattableString.Invariant($"{RecordVersion}|{world}|{Math.Max(.001, expires - now):F3}");
            // Ticks rewrite the record only once every `SaveInterval` seconds.
            saveAt = now + SaveInterval;
        }
        internal static void BeforeSave(Player player) {
            if (owner == player && down) SaveRecord(player, Now);
        }
        private static void RemoveRecord(Player player) {
            // Only a record that parses for the current world is removed.
            if (recordKey != null && TryReadRecord(player, WorldId(), out _)) player.m_customData.Remove(recordKey);
        }
        private static void Begin(Player player, float seconds) {
            owner = player;
            down = true;
            savedSeconds = 0;
            began = Now;
            // Local expiry uses real time, while the ZDO uses network time, because other clients
            // read it against their own network clock.
            expires = began + seconds;
            // A give-up key that is already held at the moment of knockdown must be released
            // before holding it counts.
            giveUpReleased = !Held(Config.GiveUpKey.Value);
            giveUpHeld = 0;
            ResetRevive();
            player.SetHealth(1);
            // For example, a network time of 100 s and 30 seconds down stores 130000.
            Hooks.View(player).GetZDO().Set(DownUntilKey, (long)((ZNet.instance.GetTimeSeconds() + seconds) * 1000));
            SaveRecord(player, began);
            Hooks.LockControls(player);
            SetPose(player, Config.FallenPose.Value);
        }
        private static void SetPose(Player player, bool apply) {
            if (pose == apply) return;
            Hooks.Animation(player).SetBool("attach_bed", apply);
            pose = apply;
        }
        /// <summary>
        /// Clears the local flags, the saved record and the network marker together, so other
        /// clients stop showing the player as down.
        /// </summary>
        private static void ClearDown(Player player) {
            down = false;
            savedSeconds = 0;
            RemoveRecord(player);
            Hooks.View(player)?.GetZDO()?.Set(DownUntilKey, 0L);
            SetPose(player, false);
        }
        internal static void BeforeRealDeath(Player player) {
            // `LastHit` is a ref, so this writes a new `HitData` into the player when the last hit
            // is null.
            ref var lastHit = ref Hooks.LastHit(player);
            lastHit ??= new();
            if (owner != player) return;
            // Zeroing the cooldown means the next life can be knocked down again right away.
            protectionUntil = cooldownUntil = 0;
            ResetRevive();
            if (LocalBlocked) ClearDown(player);
        }
        private static void Die(Player player) {
            player.SetHealth(0);
            player.OnDeath();
        }
        internal static void Fail(Player player, Exception error) {
            Config.Disable(error);
            if (owner == player && LocalBlocked && !player.IsDead()) Die(player);
        }
        /// <summary>
        /// Handles one case per tick, in this order: active knockdown, pending restore, then acting
        /// as a reviver. A disabled or unready config kills a downed player and only resets revive
        /// progress otherwise.
        /// </summary>
        internal static void Tick(Player player) {
            if (player.IsDead() || Game.instance.IsShuttingDown()) return;
            try {
                if (down && owner == player) {
                    var now = Now;
                    // Reaching the expiry, or the mod being turned off mid-knockdown, ends in a
                    // real death.
                    if (!Config.Ready || !Config.Enabled.Value || now >= expires) { Die(player); return; }
                    if (now >= saveAt) SaveRecord(player, now);
                    SetPose(player, Config.FallenPose.Value);
                    TickGiveUp(player, now);
                } else if (savedSeconds > 0 && owner == player) TickRestore(player);
                else if (Config.Ready && Config.Enabled.Value) TickRevive(player);
                else ResetRevive();
            } catch (Exception error) { Fail(player, error); }
        }
        private static void TickRestore(Player player) {
            // Disabling the mod drops the saved knockdown without killing the player and clears
            // the network marker.
            if (!Config.Enabled.Value) { savedSeconds = 0; Hooks.View(player).GetZDO().Set(DownUntilKey, 0L); return; }
            // A cutscene or teleport restarts the `RestoreDelay` wait from zero.
            if (player.InCutscene() || player.IsTeleporting()) { restoreAt = 0; return; }
            if (restoreAt == 0) restoreAt = Now + RestoreDelay;
            if (Now < restoreAt) return;
            if (!Config.Ready || Hooks.InPovEncounter(player) || !HasFriend(player)) { Die(player); return; }
            // The resumed time is clamped between 10 and the configured seconds; for example, 4
            // saved of 30 gives 10, and 50 saved gives 30.
            Begin(player, Math.Max(10f, Math.Min(savedSeconds, Config.Seconds.Value)));
            Notice("$gr_resume");
        }
        /// <summary>
        /// `KeyCode.None` means the game's Use button on keyboard or gamepad.
        /// </summary>
        private static bool Held(KeyCode key) => key == KeyCode.None ? ZInput.GetButton("Use") || ZInput.GetButton("JoyUse") : ZInput.GetKey(key);
        private static string Binding(KeyCode key) => key == KeyCode.None ? Localization.instance.Localize(ZInput.instance.GetBoundKeyString(ZInput.IsGamepadActive() ? "JoyUse" : "Use")) : key.ToString();
        private static void TickGiveUp(Player player, double now) {
            var held = Held(Config.GiveUpKey.Value);
            if (!held) giveUpReleased = true;
            // While text input or a menu is open, progress resets, and a key held there must be
            // released again before it counts.
            if (!Hooks.TextAndMenuClosed()) { giveUpHeld = 0; if (held) giveUpReleased = false; return; }
            // Holding only counts after the first second of the knockdown.
            if (!held || !giveUpReleased || now - began < 1) { giveUpHeld = 0; return; }
            giveUpHeld += Time.unscaledDeltaTime;
            if (giveUpHeld < Config.GiveUpHoldSeconds.Value) return;
            try {
                // `finally` guarantees the player dies even if sending the notice throws.
                ZRoutedRpc.instance.InvokeRoutedRPC(0, LightRpc, player.GetPlayerName());
            } finally { Die(player); }
        }
        private static Player HoverTarget(Player player) {
            if (player.InPlaceMode()) return null;
            var target = player.GetHoverCreature() as Player;
            var range = Config.ReviveRange.Value;
            return target && !target.IsDead() && NetworkRemaining(target) > 0 &&
                (target.transform.position - player.transform.position).sqrMagnitude <= range * range ? target : null;
        }
        private static void TickRevive(Player player) {
            var target = HoverTarget(player);
            if (!target || !Held(Config.ReviveKey.Value) || !Hooks.TakeInput(player)) {
                ResetRevive();
                return;
            }
            // Switching to another target restarts the hold from zero.
            if (reviveTarget != target) ResetRevive();
            reviveTarget = target;
            // One request per continuous hold. `ResetRevive` clears the flag once the key is
            // released or the target is lost.
            if (requestSent) return;
            reviveHeld += Time.unscaledDeltaTime;
            if (reviveHeld < Config.HoldSeconds.Value) return;
            requestSent = true;
            var view = Hooks.View(target);
            // The target's id and ZDO owner are remembered for 15 seconds so `ReceiveThanks`
            // accepts only the matching reply.
            pendingThanksId = target.GetZDOID();
            pendingThanksOwner = view.GetZDO().GetOwner();
            pendingThanksUntil = Now + 15;
            view.InvokeRPC(RequestRpc, player.GetZDOID());
        }
        private static void ResetRevive() {
            reviveTarget = null;
            reviveHeld = 0;
            requestSent = false;
        }
        private static Player FindReviver(Player player, long sender, ZDOID reviverId) {
            var radius = Config.ReviveRange.Value;
            foreach (Player other in Player.GetAllPlayers())
                if (other.GetZDOID() == reviverId && Hooks.View(other).GetZDO()?.GetOwner() == sender && EligibleFriend(other, player, radius * radius)) return other;
            return null;
        }
        internal static void ReceiveRevive(Player player, long sender, ZDOID reviverId) {
            // Only the client that owns the downed player's ZDO acts, and only before expiry.
            if (!Config.Ready || !Config.Enabled.Value || !down || owner != player || player.IsDead() || !Hooks.View(player).IsOwner() || Now >= expires) return;
            try {
                var reviver = FindReviver(player, sender, reviverId);
                if (!reviver) return;
                var now = Now;
                ClearDown(player);
                protectionUntil = now + Config.ProtectionSeconds.Value;
                cooldownUntil = now + Config.CooldownSeconds.Value;
                // For example, a max health of 200 with `HealthPercent` 25 revives at 50.
                player.SetHealth(player.GetMaxHealth() * Config.HealthPercent.Value / 100f);
                Notice("$gr_up");
                Hooks.View(reviver).InvokeRPC(ThanksRpc, player.GetZDOID());
            } catch (Exception error) {
                Config.Disable(error);
                if (!player.IsDead()) Die(player);
            }
        }
        internal static void ReceiveThanks(Player player, long sender, ZDOID rescuedId) {
            if (player != Player.m_localPlayer || Now >= pendingThanksUntil || pendingThanksId != rescuedId || pendingThanksOwner != sender) return;
            pendingThanksUntil = 0;
            Notice("$gr_helped");
        }
        internal static void ReceiveLight(long sender, string playerName) {
            if (string.IsNullOrWhiteSpace(playerName) || playerName.Length > 64) return;
            // Names that are empty or longer than 64 characters are dropped. Angle brackets are
            // swapped for look-alike characters so the name cannot form TextMeshPro rich-text
            // tags, and line breaks become spaces.
            Notice(Format("$gr_light", playerName.Replace('<', '‹').Replace('>', '›').Replace('\n', ' ').Replace('\r', ' ')));
        }
        /// <summary>
        /// Priority is the downed player's own timer, then the restoring message, then the reviver
        /// prompt for a hovered downed player.
        /// </summary>
        internal static void UpdateHud(Hud hud, Player player) {
            if (owner == player && down) {
                hud.m_hoverName.text = Format("$gr_down", SecondsLeft(expires - Now)) + "\n" +
                    Format("$gr_give_up", Binding(Config.GiveUpKey.Value), Percent(giveUpHeld, Config.GiveUpHoldSeconds.Value));
                return;
            }
            if (owner == player && savedSeconds > 0) {
                hud.m_hoverName.text = Localization.instance.Localize("$gr_restoring");
                return;
            }
            if (!Config.Ready || !Config.Enabled.Value) return;
            var target = HoverTarget(player);
            if (target is null) return;
            // Progress shows only for the player currently being revived, so a different hover
            // target shows 0.
            var held = reviveTarget == target ? reviveHeld : 0;
            hud.m_hoverName.text = Format("$gr_hover", SecondsLeft(NetworkRemaining(target))) + "\n" +
                Format("$gr_revive", Binding(Config.ReviveKey.Value), Percent(held, Config.HoldSeconds.Value));
            hud.m_crosshair.color = Color.yellow;
        }
        private static string Format(string token, params object[] args) =>
            string.Format(Localization.instance.Localize(token), args);
        /// <summary>
        /// Rounds up and floors at zero; for example, 4.2 gives 5 and -1 gives 0.
        /// </summary>
        private static int SecondsLeft(double time) => (int)Math.Ceiling(Math.Max(0, time));
        /// <summary>
        /// For example, 1.3 of 2 seconds gives 65, and the result is capped at 100.
        /// </summary>
        private static int Percent(float held, float needed) => Mathf.FloorToInt(Mathf.Clamp01(held / needed) * 100f);
        private static void Notice(string text) => MessageHud.instance?.ShowMessage(
            MessageHud.MessageType.TopLeft, text);
    }
}
