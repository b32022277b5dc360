/*
 * Finds the game's enemy, player and grab types by reflection once, then reads an enemy's current
 * health, works out which player dealt a weapon hit, and heals that player. Initialize must run
 * first, because it resolves every field and method and sets _ready only when all their types
 * match. Until then, and after a failed check, the other methods give a neutral result: -1, null
 * or nothing. GetAttacker tries a Photon view id first, then the players grabbing the weapon, then
 * the local player outside multiplayer. HealOnDamage limits heals per attacker with a cooldown
 * time stored against that player's component.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace WeaponUpgradeStation.Integration;

/// <summary>Heals the attacking player through the game's player health after a hit that hurt.</summary>
internal static class WeaponLifeSteal
{
    /// <summary>
    /// Keys are held weakly, so an entry can be collected along with its player component. The box
    /// lets the stored time be updated in place without writing back to the table.
    /// </summary>
    private static readonly ConditionalWeakTable<Component, StrongBox<float>> LastHeal = new();
    private static Type _player, _grabbable;
    private static FieldInfo _enemyHealth, _currentHealth, _localPlayer, _grabbers, _grabberPlayer, _playerHealth;
    private static MethodInfo _heal;
    /// <summary>
    /// _isMultiplayer is assigned only when Initialize succeeds, so it is read only behind the
    /// _ready check.
    /// </summary>
    private static Func<bool> _isMultiplayer, _logElements;
    private static ManualLogSource _log;
    private static bool _ready;

    internal static void Initialize(ManualLogSource log, Func<bool> logElements)
    {
        _log = log;
        _logElements = logElements;
        Type enemy = AccessTools.TypeByName("Enemy"), health = AccessTools.TypeByName("EnemyHealth"), grabber = AccessTools.TypeByName("PhysGrabber"), playerHealth = AccessTools.TypeByName("PlayerHealth");
        _player = AccessTools.TypeByName("PlayerAvatar");
        _grabbable = AccessTools.TypeByName("PhysGrabObject");
        _enemyHealth = AccessTools.Field(enemy, "Health");
        _currentHealth = AccessTools.Field(health, "healthCurrent");
        _localPlayer = AccessTools.Field(_player, "instance");
        _grabbers = AccessTools.Field(_grabbable, "playerGrabbing");
        _grabberPlayer = AccessTools.Field(grabber, "playerAvatar");
        _playerHealth = AccessTools.Field(_player, "playerHealth");
        _heal = AccessTools.Method(playerHealth, "Heal", new[] { typeof(int), typeof(bool) });
        MethodInfo multiplayer = AccessTools.Method(AccessTools.TypeByName("SemiFunc"), "IsMultiplayer", Type.EmptyTypes);
        // A member that isn't found is null, so its ?. comparison is false and _ready ends false
        // instead of throwing. The IsStatic check matters because GetAttacker reads instance with
        // a null target.
        _ready = _enemyHealth?.FieldType == health && _currentHealth?.FieldType == typeof(int) && _localPlayer?.IsStatic == true && _localPlayer.FieldType == _player &&
            typeof(IList).IsAssignableFrom(_grabbers?.FieldType) && _grabberPlayer?.FieldType == _player && _playerHealth?.FieldType == playerHealth &&
            _heal?.ReturnType == typeof(void) && multiplayer?.ReturnType == typeof(bool);
        if (!_ready)
        {
            log.LogWarning("Weapon life steal unavailable: game player signatures differ.");
            return;
        }
        // The delegate is built only after the checks, which proved multiplayer non-null and
        // returning bool.
        _isMultiplayer = (Func<bool>)multiplayer.CreateDelegate(typeof(Func<bool>));
    }

    /// <summary>The enemy's current health, or -1 when it can't be read.</summary>
    internal static int GetEnemyHp(Component enemy)
        => _ready && enemy != null && _enemyHealth.GetValue(enemy) is Component health && health != null && _currentHealth.GetValue(health) is int hp ? hp : -1;

    /// <summary>The player whose view is photonId, else the one holding the weapon, else the local player in solo play.</summary>
    internal static Component GetAttacker(Component weapon, int photonId)
    {
        if (!_ready) return null;
        // A photonId of 0 or less skips this step. A positive id wins only when its view exists
        // and carries a player component; otherwise the lookup falls through to the grabbers.
        if (photonId > 0 && PhotonView.Find(photonId) is PhotonView view && view != null && view.GetComponent(_player) is Component shooter && shooter != null) return shooter;
        // Takes the first grabber whose player field is set. A weapon that nobody is grabbing
        // falls through.
        if (weapon.GetComponentInParent(_grabbable) is Component grabbed && _grabbers.GetValue(grabbed) is IList grabbers)
            foreach (object grabber in grabbers)
                if (grabber is Component holder && holder != null && _grabberPlayer.GetValue(holder) is Component player && player != null) return player;
        // In multiplayer an unresolved attacker gives null, so nobody is healed. In solo play the
        // static instance counts as the attacker.
        return _isMultiplayer() ? null : _localPlayer.GetValue(null) as Component;
    }

    internal static void HealOnDamage(Component attacker, int amount)
    {
        // Only hits that did damage heal: an amount of 0 or below returns before the cooldown is
        // touched.
        if (!_ready || attacker == null || amount <= 0 || _playerHealth.GetValue(attacker) is not Component health || health == null) return;
        // At most one heal per cooldown for each player.
        StrongBox<float> last = LastHeal.GetValue(attacker, _ => new StrongBox<float>(float.NegativeInfinity));
        // The first heal always passes because the stored time starts at negative infinity.
        // Example: with a cooldown of 0.5 and a last heal at 10.0, a hit at 10.3 is skipped and a
        // hit at 10.6 heals.
        if (Time.time - last.Value < Plugin.Settings.LifeStealCooldown) return;
        // The time is stored only when a heal goes ahead, so skipped hits don't push the next heal
        // back.
        last.Value = Time.time;
        // The heal equals the damage amount passed in.
        _heal.Invoke(health, new object[] { amount, true });
        if (_logElements()) _log.LogInfo($"Life steal: healed {attacker.name} by {amount}.");
    }
}
