/*
 * Grants a chance of an upgrade material drop when an enemy dies on the machine that decides game
 * outcomes. Install looks up the enemy health, enemy, parent and game-mode members by name and
 * checks their shapes. It stores them in one shared instance and wraps the death RPC with a prefix
 * and a postfix. The prefix records the enemy's level, position and any level-1 exclusion, but
 * only while the enemy is marked for death and not yet dead. The postfix rolls and spawns only if
 * that same call left the enemy dead, so each death drops at most once.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using WeaponUpgradeStation.Upgrades;

namespace WeaponUpgradeStation.Integration
{
    /// <summary>Rolls upgrade material on every enemy's authoritative death without owning game values.</summary>
    internal sealed class EnemyDropPatch
    {
        /// <summary>
        /// Single shared instance read by the static Harmony callbacks. While it is null, both
        /// callbacks return without acting, so Clear or a failed Install turns drops off.
        /// </summary>
        private static EnemyDropPatch _active;
        private readonly FieldInfo _dead, _deadImpulse, _enemy, _parent, _difficulty;
        private readonly Type _gnome, _banger;
        private readonly Func<bool> _isAuthority;
        private readonly UpgradeEngine _engine;
        private readonly ManualLogSource _log;
        private readonly Func<bool> _logRolls;
        private readonly Func<bool> _isMultiplayer;
        private readonly System.Random _random = new System.Random();

        private EnemyDropPatch(FieldInfo dead, FieldInfo deadImpulse, FieldInfo enemy, FieldInfo parent, FieldInfo difficulty,
            Func<bool> isAuthority, UpgradeEngine engine, ManualLogSource log, Func<bool> logRolls, Func<bool> isMultiplayer)
        {
            _dead = dead; _deadImpulse = deadImpulse; _enemy = enemy; _parent = parent; _difficulty = difficulty;
            // Either lookup may return null, and then that enemy kind is never excluded.
            _gnome = AccessTools.TypeByName("EnemyGnome");
            _banger = AccessTools.TypeByName("EnemyBang");
            _isAuthority = isAuthority; _engine = engine; _log = log; _logRolls = logRolls; _isMultiplayer = isMultiplayer;
        }

        /// <summary>Validates the exact game members before attachment.</summary>
        internal static void Install(Harmony harmony, UpgradeEngine engine, ManualLogSource log, Func<bool> logRolls)
        {
            try
            {
                Type health = AccessTools.TypeByName("EnemyHealth");
                Type enemy = AccessTools.TypeByName("Enemy");
                Type parent = AccessTools.TypeByName("EnemyParent");
                Type photonMessage = AccessTools.TypeByName("Photon.Pun.PhotonMessageInfo");
                Type semiFunc = AccessTools.TypeByName("SemiFunc");
                // The RPC overload is matched by its PhotonMessageInfo parameter, so a missing
                // Photon type leaves the method null and fails the check below.
                MethodInfo method = photonMessage == null ? null
                    : AccessTools.Method(health, "DeathImpulseRPC", new[] { photonMessage });
                MethodInfo authority = AccessTools.Method(semiFunc, "IsMasterClientOrSingleplayer", Type.EmptyTypes);
                MethodInfo multiplayer = AccessTools.Method(semiFunc, "IsMultiplayer", Type.EmptyTypes);
                FieldInfo dead = AccessTools.Field(health, "dead");
                FieldInfo deadImpulse = AccessTools.Field(health, "deadImpulse");
                FieldInfo enemyField = AccessTools.Field(health, "enemy");
                FieldInfo parentField = AccessTools.Field(enemy, "EnemyParent");
                FieldInfo difficulty = AccessTools.Field(parent, "difficulty");
                // Every member the callbacks read by reflection must exist with the expected type.
                // Otherwise nothing is patched and drops stay off for the session.
                if (method == null || method.ReturnType != typeof(void) || authority == null
                    || !authority.IsStatic || authority.ReturnType != typeof(bool)
                    || dead?.FieldType != typeof(bool) || deadImpulse?.FieldType != typeof(bool)
                    || enemyField == null || enemyField.FieldType != enemy
                    || parentField == null || parentField.FieldType != parent
                    || difficulty == null || !difficulty.FieldType.IsEnum)
                {
                    log.LogWarning("Enemy drop hook unavailable: game assembly signatures differ.");
                    return;
                }

                // The game-mode check is optional. When it cannot be bound, the delegate is null
                // and the postfix spawns only through the multiplayer host path.
                Func<bool> isMultiplayer = multiplayer?.IsStatic == true
                    && multiplayer.ReturnType == typeof(bool)
                    && multiplayer.CreateDelegate(typeof(Func<bool>)) is Func<bool> modeCheck ? modeCheck : null;
                if (isMultiplayer == null) log.LogWarning("Upgrade material spawning unavailable: game mode signature differs.");
                // The instance is published before patching so the first callback after Patch
                // already finds its fields.
                _active = new EnemyDropPatch(dead, deadImpulse, enemyField, parentField, difficulty,
                    (Func<bool>)authority.CreateDelegate(typeof(Func<bool>)), engine, log, logRolls, isMultiplayer);
                harmony.Patch(method,
                    prefix: new HarmonyMethod(typeof(EnemyDropPatch), nameof(BeforeDeath)),
                    postfix: new HarmonyMethod(typeof(EnemyDropPatch), nameof(AfterDeath)));
                log.LogInfo("Enemy drop roll hook installed.");
            }
            catch (Exception ex)
            {
                // Partial setup is discarded so the callbacks do nothing if patching threw.
                _active = null;
                log.LogWarning("Enemy drop hook unavailable: " + ex.Message);
            }
        }

        /// <summary>Clears session state that must not survive an update reload.</summary>
        internal static void Clear() => _active = null;

        /// <summary>
        /// Harmony passes this out state to AfterDeath. It captures only on the authority, and only
        /// when the impulse flag is set and the dead flag is still false.
        /// </summary>
        private static void BeforeDeath(object __instance, out (int Level, Vector3? Position, string ExcludedName) __state)
        {
            // A default state has no position, which tells AfterDeath to skip this call.
            __state = default;
            EnemyDropPatch drop = _active;
            if (drop == null || !drop._isAuthority() ||
                drop._dead.GetValue(__instance) is true || drop._deadImpulse.GetValue(__instance) is not true)
                return;
            object enemy = drop._enemy.GetValue(__instance);
            object info = enemy == null ? null : drop._parent.GetValue(enemy);
            // The difficulty enum is matched by value name: "Difficulty2" gives level 2, and any
            // other name or a missing parent gives 0.
            int level = info == null ? 0 : drop._difficulty.GetValue(info)?.ToString() switch
            {
                "Difficulty1" => 1, "Difficulty2" => 2, "Difficulty3" => 3, _ => 0
            };
            string excluded = null;
            // Exclusions apply only to level-1 enemies. The Gnome check runs before the Banger
            // check, and inactive children are searched too.
            if (level == 1 && enemy is Component component && component != null)
            {
                if (drop._gnome != null && component.GetComponentInChildren(drop._gnome, true) != null) excluded = "Gnome";
                else if (drop._banger != null && component.GetComponentInChildren(drop._banger, true) != null) excluded = "Banger";
            }
            // The drop point is the health component's own transform position. A non-component
            // instance leaves it null, so no drop follows.
            __state = (level, __instance is Component location && location != null ? location.transform.position : (Vector3?)null, excluded);
        }

        /// <summary>
        /// Runs after the game's death RPC with the state captured before it.
        /// </summary>
        private static void AfterDeath(object __instance, (int Level, Vector3? Position, string ExcludedName) __state)
        {
            EnemyDropPatch drop = _active;
            // Requiring the dead flag now, after it was false in the prefix, limits the roll to
            // the call that actually killed the enemy.
            if (drop == null || !__state.Position.HasValue || drop._dead.GetValue(__instance) is not true) return;
            if (__state.ExcludedName != null)
            {
                if (drop._logRolls()) drop._log.LogInfo("Enemy drop skipped: level 1 " + __state.ExcludedName + " is excluded.");
                return;
            }
            // The engine decides from the level whether any material drops; null means no drop.
            UpgradeType? material = drop._engine.RollDrop(__state.Level, drop._random);
            if (drop._logRolls()) drop._log.LogInfo($"Enemy drop roll: enemy level {__state.Level}, material {material?.ToString() ?? "none"}.");
            if (!material.HasValue) return;
            try
            {
                // Single-player, where the mode check returns false, spawns directly. Otherwise
                // only a compatible host spawns. If the mode check is null, null == false is
                // false, so CanHost alone decides.
                if (drop._isMultiplayer?.Invoke() == false || MultiplayerSession.CanHost)
                {
                    UpgradeMaterialDrop.Spawn(material.Value, __state.Position.Value);
                    drop._log.LogInfo($"Upgrade material spawned: {material.Value}.");
                }
            }
            catch (Exception ex) { drop._log.LogWarning("Upgrade material spawn failed: " + ex.Message); }
        }
    }
}
