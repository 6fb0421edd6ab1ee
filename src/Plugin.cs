/*
 * Plugin entry point. It binds the settings, registers the texts in three languages, and installs
 * the Harmony hooks through Hooks.Install. Settings that affect gameplay are admin-only with value
 * ranges, while display and key settings are plain per-player entries. Ready becomes true only
 * after the hooks install without error; Markers.Tick checks it, and Disable can clear it later.
 * On a machine without a graphics device, only the settings are bound.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace MeldaZo;

/// <summary>
/// Jotunn requires every client and the server to run this plugin, with versions matching down to
/// the minor number.
/// </summary>
[BepInPlugin(Id, "MeldaZo", Version)]
[BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency(PovId, BepInDependency.DependencyFlags.SoftDependency)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public sealed class Plugin : BaseUnityPlugin
{
        internal const string Id = "calvetro.meldazo";
        internal const string Version = "1.0.3";
        internal const string PovId = "treextr.pathofvalheiman";

        /// <summary>
        /// Set first in Awake. Other classes reach the settings and logging through it.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// False on headless servers, after a failed install, and after Disable.
        /// </summary>
        internal bool Ready { get; private set; }
        internal ConfigEntry<bool> Enabled;
        internal ConfigEntry<float> Seconds;
        internal ConfigEntry<float> FriendRadius;
        internal ConfigEntry<bool> Invulnerable;
        internal ConfigEntry<float> GiveUpHoldSeconds;
        internal ConfigEntry<float> CooldownSeconds;
        internal ConfigEntry<float> ReviveRange;
        internal ConfigEntry<float> HoldSeconds;
        internal ConfigEntry<bool> InterruptOnDamage;
        internal ConfigEntry<float> HealthPercent;
        internal ConfigEntry<float> ProtectionSeconds;
        internal ConfigEntry<bool> FallenPose;
        internal ConfigEntry<bool> Markers;
        internal ConfigEntry<bool> MapPins;
        internal ConfigEntry<KeyCode> ReviveKey;
        internal ConfigEntry<KeyCode> GiveUpKey;

        /// <summary>
        /// Stays null on a headless server, which is why OnDestroy uses ?..
        /// </summary>
        private Harmony harmony;

        private void Awake()
        {
                Instance = this;

                // Binding happens before the headless check, so these entries exist on a server
                // too.
                Enabled = Admin("Revive", "Enabled", true, "Enable going down and reviving.");
                // BepInEx clamps ranged entries, so a configured 200 becomes 120 and a configured
                // 2 becomes 5.
                Seconds = Number("Downed", "Seconds", 30f, 5f, 120f, "Time before normal death, in seconds.");
                FriendRadius = Number("Downed", "FriendRadius", 60f, 5f, 200f, "Distance to a living, standing player, in metres.");
                Invulnerable = Admin("Downed", "Invulnerable", true, "Protect downed players from ordinary damage.");
                GiveUpHoldSeconds = Number("Downed", "GiveUpHoldSeconds", 2f, 0.5f, 10f, "Time to hold the give-up key, in seconds.");
                // A minimum of 0 allows the cooldown to be switched off.
                CooldownSeconds = Number("Downed", "CooldownSeconds", 60f, 0f, 3600f, "Time after a revive before going down is allowed again.");
                ReviveRange = Number("Revive", "Range", 3f, 1f, 5f, "Maximum revive distance, in metres.");
                HoldSeconds = Number("Revive", "HoldSeconds", 4f, 1f, 15f, "Time to hold the revive key, in seconds.");
                InterruptOnDamage = Admin("Revive", "InterruptOnDamage", true, "Reset a revive hold when the reviver takes damage.");
                HealthPercent = Number("Revive", "HealthPercent", 25f, 1f, 100f, "Percentage of maximum health after a revive.");
                ProtectionSeconds = Number("Revive", "ProtectionSeconds", 3f, 0f, 15f, "Protection after a revive, in seconds.");
                // These three are bound without admin attributes or ranges, so each player sets
                // them for their own client.
                FallenPose = Config.Bind("General", "FallenPose", true, "Play the fallen pose on your character while down.");
                Markers = Config.Bind("General", "Markers", true, "Show a marker with name, distance and time left above downed friends, kept at the screen edge while they are out of sight.");
                MapPins = Config.Bind("General", "MapPins", true, "Also pin downed friends on the map while they are down.");
                // default(KeyCode) is KeyCode.None, which the description ties to the game's Use
                // binding.
                ReviveKey = Config.Bind("Keys", "ReviveKey", default(KeyCode), "Revive key. None uses the game's Use binding.");
                GiveUpKey = Config.Bind("Keys", "GiveUpKey", default(KeyCode), "Give-up key. None uses the game's Use binding.");

                // No graphics device means a headless server: nothing is patched there.
                if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;

                // Texts are registered before the hooks are installed.
                Localize();
                harmony = new Harmony(Id);
                try
                {
                        // Ready is set only when Install returns without throwing.
                        Hooks.Install(harmony);
                        Ready = true;
                }
                catch (System.Exception error)
                {
                        // Removes every patch this Harmony id applied before the throw, so no
                        // partial set stays active. Ready stays false.
                        harmony.UnpatchSelf();
                        LogFailure(error);
                }
        }

        /// <summary>
        /// Binds an entry marked admin-only for Jotunn's configuration handling. A null range
        /// places no limit on the value.
        /// </summary>
        private ConfigEntry<T> Admin<T>(string section, string name, T value, string description, AcceptableValueBase range = null)
        {
                return Config.Bind(section, name, value, new ConfigDescription(description, range,
                                new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// A float setting that is both admin-only and clamped to the range from min to max.
        /// </summary>
        private ConfigEntry<float> Number(string section, string name, float value, float min, float max, string description)
        {
                return Admin(section, name, value, description, new AcceptableValueRange<float>(min, max));
        }

        /// <summary>
        /// Shared with Disable. The "Reviving disabled" prefix separates these errors from marker
        /// failures in the log.
        /// </summary>
        internal void LogFailure(System.Exception error)
        {
                Logger.LogError($"Reviving disabled: {error}");
        }

        internal void LogMarkerFailure(System.Exception error)
        {
                Logger.LogError($"Downed markers disabled: {error}");
        }

        /// <summary>
        /// After the first call, Ready is false, so later calls return without logging again.
        /// </summary>
        internal void Disable(System.Exception error)
        {
                if (!Ready) return;
                Ready = false;
                LogFailure(error);
        }

        private void OnDestroy()
        {
                harmony?.UnpatchSelf();
        }

        /// <summary>
        /// Keys are registered without the $ prefix that lookups such as "$gr_mark" use. The order
        /// of placeholders must match the call sites: gr_mark takes the name, then metres, then
        /// seconds, as Place passes them.
        /// </summary>
        private static void Localize()
        {
                var localization = LocalizationManager.Instance.GetLocalization();
                // The language name has to be a variable because AddTranslation takes it by ref.
                var english = "English";
                localization.AddTranslation(ref english, new Dictionary<string, string>
                {
                        ["gr_down"] = "You're down — {0} s left",
                        ["gr_being_revived"] = "You're being revived — the timer is paused",
                        ["gr_give_up"] = "Hold [{0}] to look into the light · {1}%",
                        ["gr_mark"] = "{0}\n{1} m · {2} s",
                        ["gr_resume"] = "You're still down.",
                        ["gr_restoring"] = "Returning to where you went down…",
                        ["gr_hover"] = "Player down — {0} s left",
                        ["gr_revive"] = "Hold [{0}] to revive · {1}%",
                        ["gr_up"] = "You've been revived.",
                        ["gr_helped"] = "You revived a player.",
                        ["gr_light"] = "{0} looked into the light.",
                });
                // Same key set as English, so every lookup finds a text in each language.
                var ukrainian = "Ukrainian";
                localization.AddTranslation(ref ukrainian, new Dictionary<string, string>
                {
                        ["gr_down"] = "Ви впали — лишилося {0} с",
                        ["gr_being_revived"] = "Вас піднімають — відлік зупинено",
                        ["gr_give_up"] = "Утримуйте [{0}], щоб вдивитися у світло · {1}%",
                        ["gr_mark"] = "{0}\n{1} м · {2} с",
                        ["gr_resume"] = "Ви досі лежите.",
                        ["gr_restoring"] = "Ви повертаєтесь туди, де впали…",
                        ["gr_hover"] = "Гравець упав — лишилося {0} с",
                        ["gr_revive"] = "Утримуйте [{0}], щоб підняти · {1}%",
                        ["gr_up"] = "Вас підняли.",
                        ["gr_helped"] = "Ви підняли гравця.",
                        ["gr_light"] = "{0} вдивився у світло.",
                });
                var russian = "Russian";
                localization.AddTranslation(ref russian, new Dictionary<string, string>
                {
                        ["gr_down"] = "Вы упали — осталось {0} с",
                        ["gr_being_revived"] = "Вас поднимают — отсчёт остановлен",
                        ["gr_give_up"] = "Удерживайте [{0}], чтобы всмотреться в свет · {1}%",
                        ["gr_mark"] = "{0}\n{1} м · {2} с",
                        ["gr_resume"] = "Вы всё ещё лежите.",
                        ["gr_restoring"] = "Вы возвращаетесь туда, где упали…",
                        ["gr_hover"] = "Игрок упал — осталось {0} с",
                        ["gr_revive"] = "Удерживайте [{0}], чтобы поднять · {1}%",
                        ["gr_up"] = "Вас подняли.",
                        ["gr_helped"] = "Вы подняли игрока.",
                        ["gr_light"] = "{0} всмотрелся в свет.",
                });
        }
}
