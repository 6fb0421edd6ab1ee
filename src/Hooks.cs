/*
 * The Harmony hooks that Plugin.Awake installs, moved as they were from the older Plugin.2.cs,
 * which stays out of the build. Install caches private field references and method delegates
 * before patching; each hook hands its event to ReviveSession or Markers.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MeldaZo;

/// <summary>
/// Installs and implements the Harmony patches. Each hook filters for the relevant player and
/// forwards to ReviveSession. Two transpilers reroute vanilla calls: damage-to-health writes go
/// through SetDamageHealth, and AI target selection goes through SkipTarget and
/// ClosestStandingPlayer.
/// </summary>
internal static class Hooks
{
    /// <summary>
    /// These remain null unless the optional PovId plugin is loaded; InPovEncounter uses hallAt
    /// being null as the sign that it is absent.
    /// </summary>
    private static Func<Vector3, UnityEngine.Object> hallAt, hallMapAt;
    private static FieldInfo mirrorActive;
    /// <summary>
    /// Delegates bound once to private Player methods, so calls skip reflection each time.
    /// </summary>
    private static Func<Player, bool> gameTakeInput;
    private static Action<Player> stopEmote, clearActions;
    private static Action<Player, PieceTable> setPlaceMode;
    /// <summary>
    /// FieldRef accessors read and write private game fields by reference without per-call
    /// reflection.
    /// </summary>
    private static AccessTools.FieldRef<Character, ZNetView> view;
    private static AccessTools.FieldRef<Character, ZSyncAnimation> animation;
    private static AccessTools.FieldRef<Character, HitData> lastHit;
    private static AccessTools.FieldRef<Character, Rigidbody> body;
    private static AccessTools.FieldRef<Character, Vector3> push, rootMotion;
    private static AccessTools.FieldRef<Character, bool> blocking;
    private static AccessTools.FieldRef<Humanoid, Attack> currentAttack;
    private static AccessTools.FieldRef<Humanoid, float> drawTime;
    private static AccessTools.FieldRef<Player, float> queuedAttack, queuedSecondAttack, queuedDodge;
    /// <summary>
    /// Returned by reference so callers can overwrite the stored hit in place.
    /// </summary>
    internal static ref HitData LastHit(Character character) => ref lastHit(character);
    internal static ZNetView View(Character character) => view(character);
    internal static ZSyncAnimation Animation(Character character) => animation(character);
    internal static void Install(Harmony harmony)
    {
        // All field and method lookups run before the first Patch call, so a lookup that throws
        // leaves nothing patched.
        view = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
        animation = AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
        lastHit = AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");
        body = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
        push = AccessTools.FieldRefAccess<Character, Vector3>("m_pushForce");
        rootMotion = AccessTools.FieldRefAccess<Character, Vector3>("m_rootMotion");
        blocking = AccessTools.FieldRefAccess<Character, bool>("m_blocking");
        currentAttack = AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
        drawTime = AccessTools.FieldRefAccess<Humanoid, float>("m_attackDrawTime");
        queuedAttack = AccessTools.FieldRefAccess<Player, float>("m_queuedAttackTimer");
        queuedSecondAttack = AccessTools.FieldRefAccess<Player, float>("m_queuedSecondAttackTimer");
        queuedDodge = AccessTools.FieldRefAccess<Player, float>("m_queuedDodgeTimer");
        gameTakeInput = Delegate<Func<Player, bool>>(typeof(Player), "TakeInput");
        stopEmote = Delegate<Action<Player>>(typeof(Player), "StopEmote");
        clearActions = Delegate<Action<Player>>(typeof(Player), "ClearActionQueue");
        setPlaceMode = Delegate<Action<Player, PieceTable>>(typeof(Player), "SetPlaceMode", typeof(PieceTable));
        LoadPovExclusions();
        // An empty signature means the target is found by name alone.
        void Hook(Type type, string name, string prefix = null, string postfix = null, string transpiler = null,
            int prefixPriority = Priority.Normal, int postfixPriority = Priority.Normal, params Type[] signature)
        {
            MethodInfo target = Target(type, name, signature.Length == 0 ? null : signature);
            harmony.Patch(target, Patch(prefix, prefixPriority), Patch(postfix, postfixPriority), Patch(transpiler, Priority.Normal));
        }
        // A null name yields a null HarmonyMethod, which Harmony treats as no patch of that kind.
        static HarmonyMethod Patch(string method, int priority) =>
            method == null ? null : new HarmonyMethod(Target(typeof(Hooks), method), priority);
        // Harmony runs higher priorities first, so int.MinValue makes this the last prefix to
        // decide whether vanilla CheckDeath runs.
        Hook(typeof(Character), nameof(Character.CheckDeath), prefix: nameof(CheckDeath), prefixPriority: int.MinValue);
        // Positional arguments supply prefix, postfix and transpiler; Priority.First applies to
        // the prefix only.
        Hook(typeof(Character), nameof(Character.ApplyDamage), nameof(BeforeApplyDamage), nameof(AfterApplyDamage), nameof(TraceLethalDamage), Priority.First);
        Hook(typeof(Character), nameof(Character.RPC_Damage), nameof(BeforeDamageRpc), prefixPriority: Priority.First);
        Hook(typeof(Character), nameof(Character.SetHealth), nameof(BeforeSetHealth));
        Hook(typeof(Player), nameof(Player.OnDeath), nameof(BeforeRealDeath), prefixPriority: Priority.First);
        Hook(typeof(Player), nameof(Player.Awake), postfix: nameof(RegisterPlayerRpc));
        // Priority.Last postfixes run after other plugins' postfixes have adjusted the same state
        // or result.
        Hook(typeof(Player), nameof(Player.OnSpawned), postfix: nameof(OnSpawned), postfixPriority: Priority.Last);
        Hook(typeof(Player), nameof(Player.OnDestroy), postfix: nameof(PlayerDestroyed));
        Hook(typeof(Player), nameof(Player.Update), postfix: nameof(PlayerUpdate), postfixPriority: Priority.Last);
        Hook(typeof(Player), nameof(Player.Save), nameof(PlayerSaving));
        Hook(typeof(Player), nameof(Player.SetControls), nameof(AllowSetControls));
        Hook(typeof(Player), nameof(Player.TakeInput), postfix: nameof(BlockPlayerActions), postfixPriority: Priority.Last);
        // AllowControl is reused as a prefix here and below: returning false skips the vanilla
        // action while the character is blocked.
        Hook(typeof(Player), nameof(Player.UpdateDodge), nameof(AllowControl));
        Hook(typeof(Character), nameof(Character.UpdateMotion), nameof(StopMotion));
        Hook(typeof(Character), nameof(Character.Jump), nameof(AllowControl));
        Hook(typeof(Humanoid), nameof(Humanoid.UseItem), nameof(AllowControl));
        Hook(typeof(Humanoid), nameof(Humanoid.DropItem), nameof(AllowControl));
        Hook(typeof(Humanoid), nameof(Humanoid.StartAttack), nameof(AllowControl));
        Hook(typeof(InventoryGui), nameof(InventoryGui.Show), nameof(AllowInventory));
        Hook(typeof(Hud), nameof(Hud.UpdateCrosshair), postfix: nameof(Crosshair), postfixPriority: Priority.Last);
        Hook(typeof(Hud), nameof(Hud.Update), postfix: nameof(TickMarkers));
        Hook(typeof(ZNet), nameof(ZNet.Awake), postfix: nameof(RegisterWorldRpc));
        Hook(typeof(BaseAI), nameof(BaseAI.FindEnemy), transpiler: nameof(SkipDownedTargets));
        Hook(typeof(MonsterAI), nameof(MonsterAI.SetTarget), nameof(AllowNewTarget));
    }
    /// <summary>
    /// DeclaredMethod searches only the given type and not its base types. A miss throws, and Awake
    /// catches that.
    /// </summary>
    private static MethodInfo Target(Type type, string name, Type[] signature = null) =>
        AccessTools.DeclaredMethod(type, name, signature) ?? throw new MissingMethodException(type.FullName, name);
    /// <summary>
    /// For an instance method, the open delegate takes the instance as its first argument, as in
    /// Action&lt;Player&gt;.
    /// </summary>
    private static T Delegate<T>(Type type, string name, params Type[] signature) where T : Delegate =>
        (T)Target(type, name, signature).CreateDelegate(typeof(T));
    /// <summary>
    /// Returns quietly when the optional plugin is absent. When it is present, GetType with true
    /// throws on a missing type, which aborts the whole install.
    /// </summary>
    private static void LoadPovExclusions()
    {
        if (!Chainloader.PluginInfos.TryGetValue(Plugin.PovId, out BepInEx.PluginInfo plugin)) return;
        Assembly pov = plugin.Instance.GetType().Assembly;
        hallAt = Delegate<Func<Vector3, UnityEngine.Object>>(pov.GetType("PassiveTree.Encounters.Halls.HallsRun", true), "At", typeof(Vector3));
        hallMapAt = Delegate<Func<Vector3, UnityEngine.Object>>(pov.GetType("PassiveTree.Encounters.HallMaps.HallMapRun", true), "At", typeof(Vector3));
        Type mirror = pov.GetType("PassiveTree.Encounters.Mirror.MirrorRoom", true);
        mirrorActive = AccessTools.DeclaredField(mirror, "Active") ?? throw new MissingFieldException(mirror.FullName, "Active");
    }
    /// <summary>
    /// Each lookup relies on Unity's implicit bool on Object: true only for a non-null,
    /// not-destroyed object. The mirror field is static, hence GetValue(null).
    /// </summary>
    internal static bool InPovEncounter(Player player) => hallAt != null && (
        hallAt(player.transform.position) || hallMapAt(player.transform.position) || (UnityEngine.Object)mirrorActive.GetValue(null));
    /// <summary>
    /// Only the local player is handled. Returning false skips vanilla CheckDeath; after an error
    /// it returns true so the normal death check still runs.
    /// </summary>
    private static bool CheckDeath(Character __instance)
    {
        if (__instance is not Player player || player != Player.m_localPlayer) return true;
        try { return ReviveSession.BeforeDeathCheck(player); }
        catch (Exception error) { ReviveSession.Fail(player, error); return true; }
    }
    /// <summary>
    /// Runs for every character. A false result drops the damage RPC before vanilla handles it.
    /// </summary>
    private static bool BeforeDamageRpc(Character __instance, HitData hit) => !ReviveSession.Protecting(__instance, hit);
    /// <summary>
    /// __state carries the health before damage to the postfix. It stays 0 for other characters and
    /// for protected hits, because Harmony still runs the postfix after a skipping prefix.
    /// </summary>
    private static bool BeforeApplyDamage(Character __instance, HitData hit, out float __state)
    {
        __state = 0;
        if (__instance != Player.m_localPlayer) return true;
        if (ReviveSession.Protecting(__instance, hit)) return false;
        __state = __instance.GetHealth();
        return true;
    }
    /// <summary>
    /// Example: health 50 falling to 40 with InterruptOnDamage on calls InterruptRevive. A __state
    /// of 0 never interrupts.
    /// </summary>
    private static void AfterApplyDamage(Character __instance, float __state)
    {
        if (__state > 0 && Plugin.Instance.Ready && Plugin.Instance.InterruptOnDamage.Value && __instance.GetHealth() < __state) ReviveSession.InterruptRevive();
    }
    /// <summary>
    /// Stands in for ApplyDamage's SetHealth call. It records the hit before health is written, but
    /// only for a lethal value on the local player while the plugin is ready and enabled.
    /// </summary>
    private static void SetDamageHealth(Character character, float health, HitData hit)
    {
        if (health <= 0 && character == Player.m_localPlayer && Plugin.Instance.Ready && Plugin.Instance.Enabled.Value)
        {
            try { ReviveSession.RecordLethalHit((Player)character, hit); }
                catch (Exception error) { ReviveSession.Fail((Player)character, error); }
        }
        character.SetHealth(health);
    }
    /// <summary>
    /// The replaced call already has the character and health on the stack; the inserted ldarg.1
    /// pushes ApplyDamage's hit, so the static wrapper receives all three. Every SetHealth call in
    /// ApplyDamage is rerouted, and finding none throws, which aborts the install.
    /// </summary>
    private static IEnumerable<CodeInstruction> TraceLethalDamage(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo setHealth = Target(typeof(Character), nameof(Character.SetHealth)),
            wrapper = Target(typeof(Hooks), nameof(SetDamageHealth));
        bool found = false;
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.Calls(setHealth))
            {
                var hit = new CodeInstruction(OpCodes.Ldarg_1);
                // Labels move to the inserted load, so branches that targeted the call still reach
                // a point with the same stack and then push the hit.
                hit.labels.AddRange(instruction.labels);
                instruction.labels.Clear();
                yield return hit;
                instruction.opcode = OpCodes.Call;
                instruction.operand = wrapper;
                found = true;
            }
            yield return instruction;
        }
        if (!found) throw new InvalidOperationException("Missing vanilla damage-to-health instruction.");
    }
    /// <summary>
    /// While blocked, positive health is pinned to 1: a heal to 30 becomes 1, and 0.5 becomes 1
    /// only when Invulnerable is on. Values of zero or less pass through unchanged. Any positive
    /// value then clears the recorded lethal hit.
    /// </summary>
    private static void BeforeSetHealth(Character __instance, ref float health)
    {
        if (health > 0 && ReviveSession.Blocked(__instance) && (health > 1 || Plugin.Instance.Invulnerable.Value)) health = 1;
        if (health > 0) ReviveSession.ClearLethalHit(__instance);
    }
    /// <summary>
    /// Only the local player's owning client handles the real death. An error here disables the
    /// plugin through Plugin.Disable.
    /// </summary>
    private static void BeforeRealDeath(Player __instance)
    {
        if (__instance != Player.m_localPlayer || !View(__instance).IsOwner()) return;
        try { ReviveSession.BeforeRealDeath(__instance); }
            catch (Exception error) { Plugin.Instance.Disable(error); }
    }
    private static void OnSpawned(Player __instance)
    {
        if (__instance != Player.m_localPlayer) return;
        try { ReviveSession.OnSpawn(__instance); }
            catch (Exception error) { ReviveSession.Fail(__instance, error); }
    }
    private static void PlayerDestroyed(Player __instance) { ReviveSession.OnDestroy(__instance); }
    private static void PlayerSaving(Player __instance)
    {
        if (__instance != Player.m_localPlayer) return;
        try { ReviveSession.BeforeSave(__instance); }
            catch (Exception error) { ReviveSession.Fail(__instance, error); }
    }
    private static void PlayerUpdate(Player __instance)
    {
        if (__instance == Player.m_localPlayer && View(__instance).IsOwner()) ReviveSession.Tick(__instance);
    }
    /// <summary>
    /// Registered on every player's view, not just the local one, so these RPCs can be invoked on
    /// any player. The handler receives the player whose view got the call.
    /// </summary>
    private static void RegisterPlayerRpc(Player __instance)
    {
        ZNetView netView = View(__instance);
        if (!netView || !netView.IsValid()) return;
        netView.Register<ZDOID>(ReviveSession.RequestRpc, (sender, id) => ReviveSession.ReceiveRevive(__instance, sender, id));
        netView.Register<ZDOID>(ReviveSession.ThanksRpc, (sender, id) => ReviveSession.ReceiveThanks(__instance, sender, id));
    }
    /// <summary>
    /// The routed RPC is registered once per ZNet instance and carries a single string.
    /// </summary>
    private static void RegisterWorldRpc()
    {
        ZRoutedRpc.instance.Register<string>(ReviveSession.LightRpc, ReviveSession.ReceiveLight);
    }
    private static bool AllowControl(Character __instance) => !ReviveSession.Blocked(__instance);
    /// <summary>
    /// True only during LockControls' own SetControls call, so that call gets through
    /// AllowSetControls even while blocked.
    /// </summary>
    private static bool clearLatchedControls;
    private static bool AllowSetControls(Player __instance) => clearLatchedControls || AllowControl(__instance);
    private static bool AllowInventory() => !ReviveSession.LocalBlocked;
    private static void BlockPlayerActions(Player __instance, ref bool __result) { if (ReviveSession.Blocked(__instance)) __result = false; }
    /// <summary>
    /// False while chat, the console, a text prompt, the menu, map text entry, the build search
    /// field, or any focused TextMeshPro or legacy input field holds input.
    /// </summary>
    internal static bool TextAndMenuClosed()
    {
        if ((Chat.instance && Chat.instance.HasFocus()) || Console.IsVisible() || TextInput.IsVisible() ||
            Menu.IsVisible() || Minimap.InTextInput() || (Hud.instance && Hud.instance.m_buildUi.SearchFieldFocused)) return false;
        GameObject selected = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
        return selected == null || (!(selected.GetComponent<TMPro.TMP_InputField>()?.isFocused ?? false) &&
            !(selected.GetComponent<InputField>()?.isFocused ?? false));
    }
    /// <summary>
    /// Requires the game's own TakeInput and additionally rejects open text fields and the radial
    /// menu.
    /// </summary>
    internal static bool TakeInput(Player player) => gameTakeInput(player) && TextAndMenuClosed() && !Hud.InRadial();
    // Clears latched input and one-shot actions, preserving usable game state.
    internal static void LockControls(Player player)
    {
        player.StopDoodadControl(); player.AttachStop(); stopEmote(player);
        if (player.InPlaceMode()) setPlaceMode(player, null);
        clearActions(player);
        // Stops the running attack, drops the reference and resets draw time, so no attack resumes
        // after unblocking.
        currentAttack(player)?.Stop(); currentAttack(player) = null; drawTime(player) = 0;
        queuedAttack(player) = queuedSecondAttack(player) = queuedDodge(player) = 0;
        player.m_autoRun = false; blocking(player) = false;
        clearLatchedControls = true;
        // The finally resets the flag even if SetControls throws, so later calls are filtered
        // again.
        try
        {
            player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
        }
        finally { clearLatchedControls = false; }
        InventoryGui.instance?.Hide();
        Rigidbody body = Hooks.body(player);
        // Only horizontal velocity is zeroed; vertical velocity is kept so a falling player still
        // lands.
        Vector3 velocity = body.linearVelocity; body.linearVelocity = new Vector3(0, velocity.y, 0);
        StopMotion(player);
    }
    /// <summary>
    /// As a prefix returning void it never skips UpdateMotion; it only zeroes move direction, push
    /// force and root motion first, and only while blocked.
    /// </summary>
    private static void StopMotion(Character __instance)
    {
        if (!ReviveSession.Blocked(__instance)) return;
        __instance.SetMoveDir(Vector3.zero); Hooks.push(__instance) = Vector3.zero; Hooks.rootMotion(__instance) = Vector3.zero;
    }
    private static void Crosshair(Hud __instance, Player player)
    {
        try { ReviveSession.UpdateHud(__instance, player); }
            catch (Exception error) { ReviveSession.Fail(player, error); }
    }
    /// <summary>
    /// Markers catches its own exceptions and switches itself off.
    /// </summary>
    private static void TickMarkers(Hud __instance) => Markers.Tick(__instance);
    /// <summary>
    /// Takes the place of the m_aiSkipTarget field load. The Character reference already on the
    /// stack becomes the argument and a bool comes back, so the stack shape is unchanged.
    /// </summary>
    private static bool SkipTarget(Character character) => character.m_aiSkipTarget ||
        (character is Player player && ReviveSession.NetworkDown(player));
    /// <summary>
    /// Binds to SetTarget's parameter named attacker; false skips the call when that attacker is a
    /// player who is down.
    /// </summary>
    private static bool AllowNewTarget(Character attacker) => attacker is not Player player || !ReviveSession.NetworkDown(player);
    /// <summary>
    /// Keeps the vanilla result unless that player is down. It then scans every player by squared
    /// distance, excluding dead and downed ones. Example: range 10 starts nearest at 100, so a
    /// player 6 m away (36) qualifies and one at exactly 10 m does not.
    /// </summary>
    private static Player ClosestStandingPlayer(Vector3 point, float range)
    {
        Player closest = Player.GetClosestPlayer(point, range);
        if (!closest || !ReviveSession.NetworkDown(closest)) return closest;
        Player standing = null; float nearest = range * range;
        foreach (Player player in Player.GetAllPlayers())
        {
            float distance = (player.transform.position - point).sqrMagnitude;
            if (distance < nearest && !player.IsDead() && !ReviveSession.NetworkDown(player)) { nearest = distance; standing = player; }
        }
        return standing;
    }
    /// <summary>
    /// Both rewrites must occur at least once, or the method throws and nothing from this plugin
    /// stays patched.
    /// </summary>
    private static IEnumerable<CodeInstruction> SkipDownedTargets(IEnumerable<CodeInstruction> instructions)
    {
        FieldInfo skipField = AccessTools.DeclaredField(typeof(Character), nameof(Character.m_aiSkipTarget));
        MethodInfo closest = Target(typeof(Player), nameof(Player.GetClosestPlayer), new[] { typeof(Vector3), typeof(float) });
        MethodInfo skipHelper = Target(typeof(Hooks), nameof(SkipTarget)), closestHelper = Target(typeof(Hooks), nameof(ClosestStandingPlayer));
        bool skipRewritten = false, closestRewritten = false;
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.LoadsField(skipField)) { instruction.opcode = OpCodes.Call; instruction.operand = skipHelper; skipRewritten = true; }
            else if (instruction.Calls(closest)) { instruction.operand = closestHelper; closestRewritten = true; }
            yield return instruction;
        }
        if (!skipRewritten || !closestRewritten) throw new InvalidOperationException("Missing vanilla AI target-selection instructions.");
    }
}
