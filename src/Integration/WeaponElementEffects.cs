using System;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace WeaponUpgradeStation.Integration;

/// <summary>
/// Electric stun and fire burn on enemies hit by upgraded weapons, through the game's enemy stun
/// state and enemy health.
/// </summary>
internal static class WeaponElementEffects
{
    private sealed class EnemyState
    {
        internal float LastStun = float.NegativeInfinity;
        internal float NextBurnTick = float.NegativeInfinity;
        internal Coroutine Burn;
    }
    private static readonly ConditionalWeakTable<Component, EnemyState> States = new();
    private static FieldInfo _stunned, _health, _currentHealth, _dead;
    private static MethodInfo _stun, _hurt;
    private static Func<bool> _logElements;
    private static ManualLogSource _log;
    private static bool _ready;

    internal static void Initialize(ManualLogSource log, Func<bool> logElements)
    {
        _log = log;
        _logElements = logElements;
        Type enemy = AccessTools.TypeByName("Enemy"), stunState = AccessTools.TypeByName("EnemyStateStunned"), health = AccessTools.TypeByName("EnemyHealth");
        _stunned = AccessTools.Field(enemy, "StateStunned");
        _health = AccessTools.Field(enemy, "Health");
        _currentHealth = AccessTools.Field(health, "healthCurrent");
        _dead = AccessTools.Field(health, "dead");
        _stun = AccessTools.Method(stunState, "Set", new[] { typeof(float) });
        _hurt = AccessTools.Method(health, "Hurt", new[] { typeof(int), typeof(Vector3) });
        _ready = enemy != null && typeof(MonoBehaviour).IsAssignableFrom(enemy) && _stunned?.FieldType == stunState && _health?.FieldType == health &&
            _currentHealth?.FieldType == typeof(int) && _dead?.FieldType == typeof(bool) && _stun?.ReturnType == typeof(void) && _hurt?.ReturnType == typeof(void);
        if (!_ready) log.LogWarning("Weapon element effects unavailable: game enemy signatures differ.");
    }

    internal static void Apply(Component enemy, float stun, int fire, string weaponKind)
    {
        if (!_ready || enemy is not MonoBehaviour behaviour || behaviour == null) return;
        EnemyState state = States.GetOrCreateValue(enemy);
        // A stun within the reapply delay of this plug-in's last stun on the same enemy is dropped.
        if (stun > 0f && Time.time - state.LastStun >= Plugin.Settings.ElectricReapplyDelay && _stunned.GetValue(enemy) is Component stunState && stunState != null)
        {
            state.LastStun = Time.time;
            _stun.Invoke(stunState, new object[] { stun });
            if (_logElements()) _log.LogInfo($"Electric stun ({weaponKind}): {stun:0.##} seconds.");
        }
        // One tick per full second of the burn; a new burn replaces the running one on its tick clock.
        int ticks = (int)Math.Min(int.MaxValue, Math.Floor(Plugin.Settings.FireDuration));
        if (fire <= 0 || ticks <= 0) return;
        if (state.Burn != null) behaviour.StopCoroutine(state.Burn);
        state.Burn = behaviour.StartCoroutine(Burn(enemy, state, fire, ticks, weaponKind));
    }

    private static IEnumerator Burn(Component enemy, EnemyState state, int damage, int ticks, string weaponKind)
    {
        // A burn that replaces a running one keeps that burn's next tick, so hits less than a second
        // apart still burn each second.
        if (float.IsNegativeInfinity(state.NextBurnTick)) state.NextBurnTick = Time.time + 1f;
        for (int tick = 0; tick < ticks; tick++)
        {
            yield return new WaitForSeconds(state.NextBurnTick - Time.time);
            state.NextBurnTick = Time.time + 1f;
            // The burn stops once the enemy is gone or dead.
            if (enemy == null || _health.GetValue(enemy) is not Component health || health == null || _dead.GetValue(health) is true) yield break;
            _hurt.Invoke(health, new object[] { damage, Vector3.zero });
            if (_logElements()) _log.LogInfo($"Fire burn ({weaponKind}): {damage} damage.");
        }
        state.NextBurnTick = float.NegativeInfinity;
    }
}
