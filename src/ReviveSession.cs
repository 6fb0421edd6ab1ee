/*
 * Keeps the local player's knocked-down state and the rescuer side of a revive, all in static
 * fields that OnSpawn resets and OnDestroy clears. RecordLethalHit remembers a lethal hit, and
 * BeforeDeathCheck turns it into a down state through Begin when a friend is near. From then on
 * Tick runs one branch per frame: it counts down and handles giving up, resumes a saved down state
 * after a respawn, or drives the hold to revive someone else. Clients share state through fields
 * on each player's ZDO: a server-time deadline and a paused remainder for the downed player, and a
 * target ID with a heartbeat stamp for each rescuer. A finished hold sends RequestRpc to the
 * downed player, whose ReceiveRevive answers with ThanksRpc, and giving up sends LightRpc.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace MeldaZo;

internal static class ReviveSession
{
  internal const string RequestRpc = "MeldaZo_Request";
  internal const string ThanksRpc = "MeldaZo_Thanks";
  internal const string LightRpc = "MeldaZo_Light";
  /// <summary>
  /// BeatInterval throttles heartbeat writes, and PauseSyncInterval sets how often a paused timer
  /// is republished, both in seconds of Now.
  /// </summary>
  private const double BeatInterval = .25, PauseSyncInterval = .5;
  /// <summary>
  /// A heartbeat older than one second of server time no longer counts, which allows about four
  /// missed beats at the 0.25 s interval.
  /// </summary>
  private const long BeatFreshMs = 1000;
  /// <summary>
  /// The saved record is stored in the player's custom data under this prefix plus the world UID,
  /// as "version|world|seconds".
  /// </summary>
  private const string RecordPrefix = "calvetro.meldazo.down.";
  private const string RecordVersion = "1";
  private const float RestoreDelay = 5f, SaveInterval = 5f;
  /// <summary>
  /// ZDO keys are stable hashes of these strings, so every client reads the same fields.
  /// </summary>
  private static readonly int DownUntilKey = "calvetro.meldazo.until".GetStableHashCode();
  private static readonly int PausedLeftKey = "calvetro.meldazo.paused".GetStableHashCode();
  private static readonly int RevivingKey = "calvetro.meldazo.reviving".GetStableHashCode();
  private static readonly int RevivingBeatKey = "calvetro.meldazo.beat".GetStableHashCode();
  /// <summary>
  /// The player this static state belongs to; every down, protection and cooldown check compares
  /// against it by reference.
  /// </summary>
  private static Player? owner;
  /// <summary>
  /// The candidate and its hit live only between RecordLethalHit and the next BeforeDeathCheck or
  /// ClearLethalHit.
  /// </summary>
  private static Player? candidate;
  private static HitData? lethalHit;
  /// <summary>
  /// All of these are local Now seconds, not server time.
  /// </summary>
  private static double began, expires, saveAt, protectionUntil, cooldownUntil, lastTick, pauseSyncAt, beatAt;
  private static bool down, pose, giveUpReleased, paused;
  /// <summary>
  /// Player ID that the local heartbeat currently names; 0 means nothing is published, so
  /// ResetRevive can skip the ZDO write.
  /// </summary>
  private static long beatFor;
  /// <summary>
  /// savedSeconds above zero means a restored down state is waiting in TickRestore.
  /// </summary>
  private static float giveUpHeld, reviveHeld, savedSeconds;
  private static double restoreAt;
  private static string? recordKey;
  private static Player? reviveTarget;
  private static bool requestSent;
  private static ZDOID pendingThanksId;
  private static long pendingThanksOwner;
  private static double pendingThanksUntil;
  private static Plugin Config => Plugin.Instance;
  /// <summary>
  /// Real time since startup, so pauses and time scale do not stretch or shrink any window.
  /// </summary>
  private static double Now => Time.realtimeSinceStartupAsDouble;

  /// <summary>
  /// True while down and also while a restored record waits to resume.
  /// </summary>
  internal static bool LocalBlocked => down || savedSeconds > 0f;

  internal static bool Blocked(Character character) => LocalBlocked && ReferenceEquals(owner, character);

  /// <summary>
  /// A positive paused value is the frozen remainder; otherwise the stored millisecond deadline is
  /// converted to seconds and server time is subtracted. The -1 written in OnSpawn makes this
  /// negative, so no one can revive a player who is still restoring.
  /// </summary>
  internal static double NetworkRemaining(Player player)
  {
    var zdo = Hooks.View(player)?.GetZDO();
    if (zdo is null || !ZNet.instance)
      return 0;
    var paused = zdo.GetFloat(PausedLeftKey, 0f);
    // Example: a deadline of 1012300 ms read at server time 1000 s gives 12.3 s.
    return paused > 0f ? paused : zdo.GetLong(DownUntilKey) * .001 - ZNet.instance.GetTimeSeconds();
  }

  private static long ServerMs => (long)(ZNet.instance.GetTimeSeconds() * 1000);

  // Another eligible player with a fresh heartbeat can extend the grace window.
  private static bool BeingRevived(Player player)
  {
    var id = player.GetPlayerID();
    var now = ServerMs;
    // One metre of slack over ReviveRange means a rescuer at the edge of reach still pauses the
    // timer.
    var radius = Config.ReviveRange.Value + 1f;
    foreach (var other in Player.GetAllPlayers())
      if (other && !ReferenceEquals(other, player) && !other.IsDead()) {
        var zdo = Hooks.View(other)?.GetZDO();
        if (zdo is null || zdo.GetLong(RevivingKey) != id || now - zdo.GetLong(RevivingBeatKey) > BeatFreshMs)
          continue;
        if ((other.transform.position - player.transform.position).sqrMagnitude <= radius * radius)
          return true;
      }
    return false;
  }

  private static void PublishTimer(Player player, double now)
  {
    // Writes an absolute server-time deadline so other clients can compute the remainder with
    // their own clock. Example: 12.3 s left at server time 1000 s stores 1012300. The paused
    // remainder is kept at .001 or more so a paused timer never reads as zero, the value meaning
    // not paused.
    var zdo = Hooks.View(player)!.GetZDO()!;
    var remaining = Math.Max(0, expires - now);
    zdo.Set(DownUntilKey, (long)((ZNet.instance.GetTimeSeconds() + remaining) * 1000));
    zdo.Set(PausedLeftKey, paused ? (float)Math.Max(.001, remaining) : 0f);
    pauseSyncAt = now + PauseSyncInterval;
  }

  /// <summary>
  /// Any nonzero deadline counts, including the -1 used while restoring; a missing ZDO yields
  /// false.
  /// </summary>
  internal static bool NetworkDown(Player player) => Hooks.View(player)?.GetZDO()?.GetLong(DownUntilKey) is not null and not 0;

  private static bool EligibleFriend(Player other, Player player, float radiusSquared)
  {
    // Distances are compared squared, so callers pass the radius already squared.
    if (other && !ReferenceEquals(other, player) && (Hooks.View(other)?.IsValid() ?? false)
        && !other.IsDead() && other.GetHealth() > 0 && !NetworkDown(other)
        && (other.transform.position - player.transform.position).sqrMagnitude <= radiusSquared)
      return true;
    return false;
  }

  internal static bool HasFriend(Player player)
  {
    // This uses FriendRadius, which is separate from the ReviveRange used for the revive itself.
    var range = Config.FriendRadius.Value;
    foreach (var other in Player.GetAllPlayers())
      if (EligibleFriend(other, player, range * range))
        return true;
    return false;
  }

  /// <summary>
  /// Edge-of-world, self-inflicted and hit types 21 through 23 are never protected and never lead
  /// to a down state.
  /// </summary>
  internal static bool IsExceptionalHit(HitData hit)
    => hit.m_hitType is HitData.HitType.EdgeOfWorld or HitData.HitType.Self
      or >= (HitData.HitType)21 and <= (HitData.HitType)23;

  /// <summary>
  /// Protection applies either while down with Invulnerable enabled or during the window set after
  /// a revive.
  /// </summary>
  internal static bool Protecting(Character character, HitData? hit)
    => ReferenceEquals(owner, character) && hit is not null && !IsExceptionalHit(hit)
      && ((LocalBlocked && Config.Invulnerable.Value) || Now < protectionUntil);

  // A lethal hit is remembered unless the player is below the ground. The actual death check
  // still decides whether it is the final hit.
  internal static void RecordLethalHit(Player player, HitData hit)
  {
    // The hit must still be the player's last hit by reference, so an older hit is not kept by
    // mistake.
    if (LocalBlocked || player.GetHealth() <= 0 || IsExceptionalHit(hit) || Hooks.LastHit(player) != hit)
      return;
    var position = player.transform.position;
    if (ZoneSystem.instance && position.y < ZoneSystem.instance.GetGroundHeight(position) - 1f)
      return;
    candidate = player;
    lethalHit = hit;
  }

  internal static void ClearLethalHit(Character character)
  {
    if (!ReferenceEquals(character, candidate))
      return;
    candidate = null;
    lethalHit = null;
  }

  internal static void InterruptRevive() => ResetRevive();

  /// <summary>
  /// True leaves the death alone; false means Begin has put the player down, or Fail has handled an
  /// error. The candidate is cleared first, so each hit is considered at most once.
  /// </summary>
  internal static bool BeforeDeathCheck(Player player)
  {
    if (!ReferenceEquals(candidate, player))
      return true;
    var hit = lethalHit;
    candidate = null;
    lethalHit = null;
    // The cooldown test is joined to the owner check by &&, so only the player who was last
    // revived is held back by it. A health above zero means the remembered hit did not kill.
    if (!Config.Ready || !Config.Enabled.Value || player.IsDead() || player.GetHealth() > 0
        || Hooks.LastHit(player) != hit || Blocked(player) || ReferenceEquals(owner, player)
        && Now < cooldownUntil || player.IsTeleporting() || player.InCutscene() || Hooks.InPovEncounter(player)
        || !HasFriend(player))
      return true;

    try {
      Begin(player, Config.Seconds.Value);
      return false;
    } catch (Exception error) {
      Fail(player, error);
      return false;
    }
  }

  internal static void OnSpawn(Player player)
  {
    owner = player;
    down = pose = false;
    protectionUntil = cooldownUntil = 0;
    savedSeconds = 0;
    restoreAt = 0;
    candidate = null;
    lethalHit = null;
    ResetRevive();
    pendingThanksUntil = 0;
    // The record key depends on the world, so a record from another world is never read.
    var world = WorldId();
    recordKey = RecordPrefix + world;
    if (Config.Ready && Config.Enabled.Value && TryReadRecord(player, world, out var seconds)) {
      savedSeconds = seconds;
      // -1 marks the player as down for other clients while keeping NetworkRemaining negative
      // until TickRestore calls Begin.
      Hooks.View(player)!.GetZDO().Set(DownUntilKey, -1L);
      Hooks.LockControls(player);
    }
  }

  internal static void OnDestroy(Player player)
  {
    if (!ReferenceEquals(owner, player))
      return;
    owner = null;
    down = pose = false;
    savedSeconds = 0;
    ResetRevive();
  }

  private static string WorldId() => ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);

  private static bool TryReadRecord(Player player, string world, out float seconds)
  {
    seconds = 0;
    // Rejects a missing record, a wrong field count, version or world, and values that are not
    // finite and positive; NaN fails the > 0 test.
    if (!player.m_customData.TryGetValue(recordKey!, out var value))
      return false;
    var parts = value.Split('|');
    return parts.Length == 3 && parts[0] == RecordVersion && parts[1] == world
           && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds)
           && seconds > 0 && !float.IsInfinity(seconds);
  }

  private static void SaveRecord(Player player, double now)
  {
    var world = WorldId();
    // Never clear an unreadable or newer record: retaining it is safer than silently erasing data.
    if (!player.m_customData.ContainsKey(recordKey!) || TryReadRecord(player, world, out _))
      player.m_customData[recordKey!] = FormattableString.Invariant(
        $"{RecordVersion}|{world}|{Math.Max(.001, expires - now):F3}");
    saveAt = now + SaveInterval;
  }

  internal static void BeforeSave(Player player)
  {
    if (ReferenceEquals(owner, player) && down)
      SaveRecord(player, Now);
  }

  private static void RemoveRecord(Player player)
  {
    // Only a record this code can read for the current world is removed, matching the rule in
    // SaveRecord.
    if (recordKey is not null && TryReadRecord(player, WorldId(), out _))
      player.m_customData.Remove(recordKey);
  }

  private static void Begin(Player player, float seconds)
  {
    owner = player;
    down = true;
    savedSeconds = 0;
    began = lastTick = Now;
    expires = began + seconds;
    // A give-up key already held at the moment of going down is ignored until it has been
    // released.
    giveUpReleased = !Held(Config.GiveUpKey.Value);
    giveUpHeld = 0f;
    paused = false;
    ResetRevive();
    // One health point keeps the player alive while down.
    player.SetHealth(1f);
    PublishTimer(player, began);
    SaveRecord(player, began);
    Hooks.LockControls(player);
    SetPose(player, Config.FallenPose.Value);
  }

  private static void SetPose(Player player, bool apply)
  {
    // The animator flag is written only when the wanted pose differs from the one last set.
    if (pose == apply)
      return;
    Hooks.Animation(player).SetBool("attach_bed", apply);
    pose = apply;
  }

  private static void ClearDown(Player player)
  {
    down = false;
    savedSeconds = 0;
    RemoveRecord(player);
    paused = false;
    var zdo = Hooks.View(player)?.GetZDO();
    // Zeroing both ZDO fields makes NetworkDown and NetworkRemaining report the player as up on
    // every client.
    zdo?.Set(DownUntilKey, 0L);
    zdo?.Set(PausedLeftKey, 0f);
    SetPose(player, false);
  }

  internal static void BeforeRealDeath(Player player)
  {
    // The last hit is filled in through the ref for any player, including players other than the
    // owner.
    ref var lastHit = ref Hooks.LastHit(player);
    lastHit ??= new HitData();
    if (!ReferenceEquals(owner, player))
      return;
    // A real death cancels protection, cooldown and any revive in progress, and drops the saved
    // record so nothing is restored later.
    protectionUntil = cooldownUntil = 0;
    ResetRevive();
    if (LocalBlocked)
      ClearDown(player);
  }

  private static void Die(Player player)
  {
    player.SetHealth(0f);
    player.OnDeath();
  }

  internal static void Fail(Player player, Exception error)
  {
    Config.Disable(error);
    // On an error the plugin is disabled, and an owner who is still down or restoring is killed.
    if (ReferenceEquals(owner, player) && LocalBlocked && !player.IsDead())
      Die(player);
  }

  internal static void Tick(Player player)
  {
    if (player.IsDead() || Game.instance.IsShuttingDown())
      return;
    try {
      if (down && ReferenceEquals(owner, player)) {
        var now = Now;
        var beingRevived = BeingRevived(player);
        // Only rescuer presence pauses elapsed time.
        if (beingRevived)
          expires += now - lastTick;
        lastTick = now;
        if (!Config.Ready || !Config.Enabled.Value || now >= expires) {
          Die(player);
        } else {
          // Publishes when the paused state flips, and every half second while paused so the
          // absolute deadline follows the extended expiry.
          if (beingRevived != paused || paused && now >= pauseSyncAt) {
            paused = beingRevived;
            PublishTimer(player, now);
          }
          if (now >= saveAt)
            SaveRecord(player, now);
          SetPose(player, Config.FallenPose.Value);
          TickGiveUp(player, now);
        }
      } else if (savedSeconds > 0 && ReferenceEquals(owner, player)) {
        TickRestore(player);
      } else if (Config.Ready && Config.Enabled.Value) {
        TickRevive(player);
      } else
        ResetRevive();
    } catch (Exception error) {
      Fail(player, error);
    }
  }

  private static void TickRestore(Player player)
  {
    // Disabling the plugin drops the pending restore and clears the network marker set in OnSpawn.
    if (!Config.Enabled.Value) {
      savedSeconds = 0f;
      Hooks.View(player)!.GetZDO().Set(DownUntilKey, 0L);
      return;
    }
    if (player.InCutscene() || player.IsTeleporting()) {
      // A cutscene or teleport restarts the five-second delay from zero.
      restoreAt = 0;
      return;
    }
    if (restoreAt == 0)
      restoreAt = Now + RestoreDelay;
    if (Now < restoreAt)
      return;
    if (!Config.Ready || Hooks.InPovEncounter(player) || !HasFriend(player)) {
      Die(player);
      return;
    }
    // Example: 3 saved seconds with a 30 s setting resumes at 10; 50 saved seconds resumes at 30.
    Begin(player, Math.Max(10f, Math.Min(savedSeconds, Config.Seconds.Value)));
    Notice("$gr_resume");
  }

  private static bool Held(KeyCode key)
  {
    // KeyCode.None falls back to the game's Use buttons on keyboard and gamepad.
    if (key != KeyCode.None)
      return ZInput.GetKey(key, true);
    return ZInput.GetButton("Use") || ZInput.GetButton("JoyUse");
  }

  private static string Binding(KeyCode key)
  {
    if (key != KeyCode.None)
      return key.ToString();
    // Shows the bound Use key for whichever input type is active.
    return Localization.instance.Localize(ZInput.instance.GetBoundKeyString(ZInput.IsGamepadActive() ? "JoyUse" : "Use", false));
  }

  private static void TickGiveUp(Player player, double now)
  {
    var physicalHeld = Held(Config.GiveUpKey.Value);
    if (!physicalHeld) giveUpReleased = true;
    // A press made while text input or a menu is open does not count until the key
    // has been released after they close.
    if (!Hooks.TextAndMenuClosed()) {
      // The counter restarts, and a key held during the menu must be released again before it
      // counts.
      giveUpHeld = 0f;
      if (physicalHeld) giveUpReleased = false;
      return;
    }
    // Presses in the first second of the down state never count.
    if (!physicalHeld || !giveUpReleased || now - began < 1) {
      giveUpHeld = 0f;
      return;
    }
    giveUpHeld += Time.unscaledDeltaTime;
    if (giveUpHeld < Config.GiveUpHoldSeconds.Value)
      return;
    try {
      ZRoutedRpc.instance.InvokeRoutedRPC(0, LightRpc, player.GetPlayerName());
    } finally {
      Die(player);
    }
  }

  private static Player? HoverTarget(Player player)
  {
    // Place mode never offers a revive.
    if (player.InPlaceMode())
      return null;
    var target = player.GetHoverCreature() as Player;
    var range = Config.ReviveRange.Value;
    return target
           && !target!.IsDead() && NetworkRemaining(target) > 0
           && (target.transform.position - player.transform.position).sqrMagnitude <= range * range
      ? target : null;
  }

  private static void TickRevive(Player player)
  {
    var target = HoverTarget(player);
    // Letting go of the key, losing the target or failing Hooks.TakeInput loses all progress.
    if (!target || !Held(Config.ReviveKey.Value) || !Hooks.TakeInput(player)) {
      ResetRevive();
      return;
    }
    if (!ReferenceEquals(reviveTarget, target))
      ResetRevive();
    reviveTarget = target;
    // The heartbeat keeps going after the request is sent, so the target's timer stays paused
    // until the reply arrives.
    Beat(player, target!);
    if (requestSent)
      return;
    reviveHeld += Time.unscaledDeltaTime;
    if (reviveHeld < Config.HoldSeconds.Value)
      return;

    requestSent = true;
    var targetView = Hooks.View(target!)!;
    pendingThanksId = target!.GetZDOID();
    // The owner of the target's ZDO at send time is kept so ReceiveThanks only accepts a reply
    // from that peer within 15 s.
    pendingThanksOwner = targetView.GetZDO().GetOwner();
    pendingThanksUntil = Now + 15;
    targetView.InvokeRPC(RequestRpc, player.GetZDOID());
  }

  private static void ResetRevive()
  {
    reviveTarget = null;
    reviveHeld = 0;
    requestSent = false;
    if (beatFor == 0)
      return;
    beatFor = 0;
    var local = Player.m_localPlayer;
    // The heartbeat is cleared on the local player's ZDO, whichever player was passed to the
    // caller.
    if (local)
      Hooks.View(local)?.GetZDO()?.Set(RevivingKey, 0L);
  }

  private static void Beat(Player player, Player target)
  {
    var targetId = target.GetPlayerID();
    var now = Now;
    // A new target is written at once; the same target is rewritten at most every 0.25 s.
    if (beatFor == targetId && now < beatAt)
      return;
    var zdo = Hooks.View(player)?.GetZDO();
    if (zdo is null)
      return;
    zdo.Set(RevivingKey, targetId);
    zdo.Set(RevivingBeatKey, ServerMs);
    beatFor = targetId;
    beatAt = now + BeatInterval;
  }

  // A stale hover must not land after someone has died or the claimed reviver has left.
  private static Player? FindReviver(Player player, long sender, ZDOID reviverId)
  {
    var range = Config.ReviveRange.Value;
    foreach (var other in Player.GetAllPlayers())
      if (other.GetZDOID() == reviverId) {
        // The sender must own the reviver's ZDO, and the reviver must be an eligible friend within
        // ReviveRange.
        if (Hooks.View(other).GetZDO()?.GetOwner() == sender && EligibleFriend(other, player, range * range))
          return other;
      }
    return null;
  }

  internal static void ReceiveRevive(Player player, long sender, ZDOID reviverId)
  {
    if (!Config.Ready || !Config.Enabled.Value || !down || !ReferenceEquals(owner, player)
        || player.IsDead() || !Hooks.View(player).IsOwner() || Now >= expires)
      return;

    try {
      var reviver = FindReviver(player, sender, reviverId);
      if (!reviver)
        return;
      var now = Now;
      // ClearDown runs before health is set, so the player is no longer down when the new value
      // applies.
      ClearDown(player);
      protectionUntil = now + Config.ProtectionSeconds.Value;
      cooldownUntil = now + Config.CooldownSeconds.Value;
      // Example: 100 maximum health at HealthPercent 25 restores 25.
      player.SetHealth(player.GetMaxHealth() * Config.HealthPercent.Value / 100f);
      Notice("$gr_up");
      Hooks.View(reviver!)!.InvokeRPC(ThanksRpc, player.GetZDOID());
    } catch (Exception error) {
      Config.Disable(error);
      if (!player.IsDead())
        Die(player);
    }
  }

  internal static void ReceiveThanks(Player player, long sender, ZDOID rescuedId)
  {
    // The reply must reach the local player, arrive within the window, and name the rescued player
    // from the expected owner.
    if (!ReferenceEquals(player, Player.m_localPlayer) || Now >= pendingThanksUntil
        || pendingThanksId != rescuedId || pendingThanksOwner != sender)
      return;
    pendingThanksUntil = 0;
    Notice("$gr_helped");
  }

  // The name comes from another client, so it is bounded and sanitized locally.
  internal static void ReceiveLight(long sender, string playerName)
  {
    if (string.IsNullOrWhiteSpace(playerName) || playerName.Length > 64)
      return;
    // Angle brackets become look-alike characters so the name cannot form rich-text tags, and line
    // breaks become spaces.
    Notice(Format("$gr_light", playerName.Replace('<', '‹').Replace('>', '›').Replace('\n', ' ').Replace('\r', ' ')));
  }

  internal static void UpdateHud(Hud hud, Player player)
  {
    if (ReferenceEquals(owner, player) && down) {
      // The down display shows the countdown, a being-revived line while paused, and give-up
      // progress.
      hud.m_hoverName.text = Format("$gr_down", SecondsLeft(expires - Now)) + "\n"
                             + (paused ? Localization.instance.Localize("$gr_being_revived") + "\n" : "")
                             + Format("$gr_give_up", Binding(Config.GiveUpKey.Value), Percent(giveUpHeld, Config.GiveUpHoldSeconds.Value));
      return;
    }
    if (ReferenceEquals(owner, player) && savedSeconds > 0) {
      hud.m_hoverName.text = Localization.instance.Localize("$gr_restoring");
      return;
    }
    if (Config.Ready && Config.Enabled.Value) {
      var target = HoverTarget(player);
      if (target is null)
        return;
      // Progress is shown only for the player being revived now; any other target shows zero.
      var held = ReferenceEquals(reviveTarget, target) ? reviveHeld : 0;
      hud.m_hoverName.text = Format("$gr_hover", SecondsLeft(NetworkRemaining(target))) + "\n"
        + Format("$gr_revive", Binding(Config.ReviveKey.Value), Percent(held, Config.HoldSeconds.Value));
      hud.m_crosshair.color = Color.yellow;
    }
  }

  private static string Format(string token, params object[] args)
    => string.Format(Localization.instance.Localize(token), args);

  /// <summary>
  /// Rounds up, so 4.2 s shows as 5 and a negative time shows as 0.
  /// </summary>
  private static int SecondsLeft(double time) => (int)Math.Ceiling(Math.Max(0, time));

  /// <summary>
  /// Rounds down after clamping; for example 1.3 s of a 2 s hold shows 65.
  /// </summary>
  private static int Percent(float held, float needed) => Mathf.FloorToInt(Mathf.Clamp01(held / needed) * 100);

  private static void Notice(string text) => MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, text);

}
