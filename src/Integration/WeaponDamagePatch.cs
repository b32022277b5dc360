/*
 * Adds upgrade bonuses to weapon hits: extra damage, electric stun, fire and life steal. When a
 * gun fires, BeforeShot computes the bonuses into a thread-static current shot, and
 * BeforeBulletActivation copies that onto the bullet's hurt collider in a weak table for the
 * EnemyHurt hooks to read back. Melee hits instead compute bonuses directly from the melee
 * weapon's own collider. Damage is added to the collider's enemyDamage before the game's hit code
 * runs and restored by a finalizer afterwards, while stun, fire and healing are applied only after
 * a successful hit. Shotgun volleys split the damage bonus across pellets and give each enemy at
 * most one stun roll per volley.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using WeaponUpgradeStation.Upgrades;

namespace WeaponUpgradeStation.Integration
{
    internal static class WeaponDamagePatch
    {
        /// <summary>
        /// Bonuses for one hit, fixed at creation; Volley is set only for shotgun pellets.
        /// </summary>
        private sealed class HitEffects
        {
            internal int Damage { get; }
            internal float Stun { get; }
            internal int Fire { get; }
            internal int LifeSteal { get; }
            internal Component Attacker { get; }
            internal ShotgunVolley Volley { get; }
            internal bool IsMelee { get; }
            internal string WeaponKind { get; }
            internal HitEffects(int damage, float stun, int fire, int lifeSteal, Component attacker, string weaponKind, bool isMelee, ShotgunVolley volley = null)
            {
                Damage = damage; Stun = stun; Fire = fire; LifeSteal = lifeSteal;
                Attacker = attacker; WeaponKind = weaponKind; IsMelee = isMelee; Volley = volley;
            }
        }
        /// <summary>
        /// Tracks one shotgun firing: NextPellet counts pellets already handed out, and StunTargets
        /// holds instance IDs of enemies already given a stun roll by it.
        /// </summary>
        private sealed class ShotgunVolley
        {
            internal Component Weapon { get; }
            internal int PelletCount { get; }
            internal int NextPellet { get; set; }
            internal readonly HashSet<int> StunTargets = new HashSet<int>();
            internal ShotgunVolley(Component weapon, int pelletCount) { Weapon = weapon; PelletCount = pelletCount; }
        }
        /// <summary>
        /// Links a bullet's hurt collider to the bonuses of the shot that spawned it; weak keys let
        /// entries vanish with the collider.
        /// </summary>
        private static readonly ConditionalWeakTable<Component, HitEffects> ProjectileEffects = new ConditionalWeakTable<Component, HitEffects>();
        /// <summary>
        /// Thread-static context set by the prefixes and restored by the finalizers, so nested or
        /// failed calls don't carry it into later shots.
        /// </summary>
        [ThreadStatic] private static HitEffects _activeShot;
        [ThreadStatic] private static ShotgunVolley _activeVolley;
        private static bool _installed;
        private static FieldInfo _enemyDamage = null;
        private static FieldInfo _meleeCollider = null;
        private static Type _melee = null;
        private static Type _hurtCollider = null;
        private static Func<bool> _isMultiplayer = null;
        private static Func<bool> _logDamage = null;
        private static ManualLogSource _log = null;
        private static Type _itemAttributes = null;
        private static FieldInfo _itemAssetName = null;
        private static FieldInfo _pelletCount = null;
        internal static void Install(Harmony harmony, ManualLogSource log, Func<bool> logDamage)
        {
            try
            {
                Type gun = AccessTools.TypeByName("ItemGun"), bullet = AccessTools.TypeByName("ItemGunBullet");
                _melee = AccessTools.TypeByName("ItemMelee"); _hurtCollider = AccessTools.TypeByName("HurtCollider");
                Type enemy = AccessTools.TypeByName("Enemy"), photonMessage = AccessTools.TypeByName("Photon.Pun.PhotonMessageInfo"), semi = AccessTools.TypeByName("SemiFunc");
                _itemAttributes = AccessTools.TypeByName("ItemAttributes");
                _itemAssetName = AccessTools.Field(_itemAttributes, "itemAssetName");
                _pelletCount = AccessTools.Field(gun, "numberOfBullets");
                MethodInfo shoot = AccessTools.Method(gun, "ShootRPC", new Type[] { photonMessage }), shot = AccessTools.Method(gun, "ShootBulletRPC", new Type[] { typeof(Vector3), typeof(bool), typeof(int), typeof(bool), photonMessage });
                MethodInfo activation = AccessTools.Method(bullet, "ActivateAll", Type.EmptyTypes), hurt = AccessTools.Method(_hurtCollider, "EnemyHurt", new[] { enemy });
                _enemyDamage = AccessTools.Field(_hurtCollider, "enemyDamage");
                _meleeCollider = AccessTools.Field(_melee, "hurtCollider");
                // The required signatures are checked together, and any mismatch aborts
                // installation through the catch below.
                if (shot?.ReturnType != typeof(void) || activation?.ReturnType != typeof(void) || hurt?.ReturnType != typeof(bool) ||
                    _enemyDamage?.FieldType != typeof(int) || _meleeCollider?.FieldType != _hurtCollider) throw new InvalidOperationException("Weapon damage signatures differ.");
                _isMultiplayer = (Func<bool>)AccessTools.Method(semi, "IsMultiplayer", Type.EmptyTypes).CreateDelegate(typeof(Func<bool>));
                _log = log; _logDamage = logDamage;
                // EnemyHurt gets a prefix to raise damage, a postfix for side effects and a
                // finalizer that always restores the damage field.
                harmony.Patch(hurt, Hook(nameof(BeforeEnemyHurt)), Hook(nameof(AfterEnemyHurt)), finalizer: Hook(nameof(RestoreEnemyDamage)));
                harmony.Patch(activation, prefix: Hook(nameof(BeforeBulletActivation)));
                harmony.Patch(shot, Hook(nameof(BeforeShot)), finalizer: Hook(nameof(EndShot)));
                // Volley hooks are optional; without them each bullet of a multi-bullet shot
                // carries the full bonus.
                if (shoot?.ReturnType == typeof(void) && _itemAssetName?.FieldType == typeof(string) && _pelletCount?.FieldType == typeof(int))
                    harmony.Patch(shoot, Hook(nameof(BeforeVolley)), finalizer: Hook(nameof(EndVolley)));
                else log.LogWarning("Shotgun upgrade distribution unavailable: game signatures differ.");
                _installed = true;
                log.LogInfo("Weapon damage upgrade hooks installed.");
            }
            catch (Exception exception) { log.LogWarning("Weapon damage upgrade hooks unavailable: " + exception.Message); }
        }
        private static HarmonyMethod Hook(string name) => new HarmonyMethod(typeof(WeaponDamagePatch), name);
        /// <summary>
        /// Saves the outer volley into __state for EndVolley and clears the current one, so shots
        /// from other weapons never see it.
        /// </summary>
        private static void BeforeVolley(Component __instance, out ShotgunVolley __state)
        {
            __state = _activeVolley;
            _activeVolley = null;
            // Volleys are tracked only on the host or in single player, and only for weapons under
            // WeaponSlots that fire more than one bullet.
            if (!_installed || (_isMultiplayer() && !MultiplayerSession.CanHost) || __instance.GetComponentInParent<WeaponSlots>() == null ||
                !(_pelletCount.GetValue(__instance) is int pellets) || pellets <= 1) return;
            Component identity = __instance.GetComponent(_itemAttributes);
            // Only the item with this exact asset name, compared ordinally, is split into pellets.
            if (identity != null && _itemAssetName.GetValue(identity) is string asset && string.Equals(asset, "Item Gun Shotgun", StringComparison.Ordinal))
                _activeVolley = new ShotgunVolley(__instance, pellets);
        }
        private static void EndVolley(ShotgunVolley __state) => _activeVolley = __state;
        /// <summary>
        /// __2 is the third ShootBulletRPC argument, passed on as the photon ID used to find the
        /// attacker for life steal.
        /// </summary>
        private static void BeforeShot(Component __instance, int __2, out HitEffects __state)
        {
            __state = _activeShot;
            // Multiplayer clients that can't host get no effects, so their bullets carry none.
            _activeShot = _installed && (!_isMultiplayer() || MultiplayerSession.CanHost) ? GetEffects(__instance, false, "ranged", __2) : null;
            ShotgunVolley volley = _activeVolley;
            // The split applies only to bullets from the weapon that opened the volley, and only
            // when there are bonuses.
            if (volley == null || volley.Weapon != __instance || _activeShot == null) return;
            HitEffects effects = _activeShot;
            int pellet = volley.NextPellet++;
            // Pellet k gets floor((k+1)D/N) - floor(kD/N), so the parts sum to D: D = 10 over N =
            // 3 gives 3, 3 and 4. Pellets past N get 0 damage but keep stun, fire and life steal,
            // and long arithmetic keeps (k+1)*D from overflowing.
            _activeShot = new HitEffects(pellet < volley.PelletCount ? (int)((long)(pellet + 1) * effects.Damage / volley.PelletCount -
                (long)pellet * effects.Damage / volley.PelletCount) : 0, effects.Stun, effects.Fire, effects.LifeSteal,
                effects.Attacker, "shotgun pellet", false, volley);
            // Logged once per volley, on the first pellet.
            if (pellet == 0 && effects.Damage > 0 && _logDamage()) _log.LogInfo($"Shotgun damage upgrade: +{effects.Damage} per shot, distributed across {volley.PelletCount} pellets.");
        }
        private static void EndShot(HitEffects __state) => _activeShot = __state;
        /// <summary>
        /// Prefix on bullet activation that tags the bullet's hurt collider, inactive children
        /// included, with the current shot; GetValue adds only when the collider has no entry, so
        /// an existing tag is kept.
        /// </summary>
        private static void BeforeBulletActivation(Component __instance)
        {
            HitEffects effects = _activeShot;
            if (effects == null) return;
            Component projectile = __instance.GetComponentInChildren(_hurtCollider, true);
            if (projectile != null) ProjectileEffects.GetValue(projectile, _ => effects);
        }
        /// <summary>
        /// Projectile colliders use their stored effects; otherwise the collider must be the melee
        /// weapon's own hurtCollider, and melee effects are computed fresh for each hit on the host
        /// or in single player.
        /// </summary>
        private static void BeforeEnemyHurt(Component __instance, Component __0, out (HitEffects Effects, int? Damage, int EnemyHp) __state)
        {
            __state = default;
            if (!_installed) return;
            if (!ProjectileEffects.TryGetValue(__instance, out HitEffects effects)) {
                Component melee = __instance.GetComponentInParent(_melee);
                if (melee == null || _meleeCollider.GetValue(melee) != __instance || (_isMultiplayer() && !MultiplayerSession.CanHost)) return;
                effects = GetEffects(melee, true, "melee");
            }
            // Colliders without positive base damage are left untouched.
            if (!(effects != null && _enemyDamage.GetValue(__instance) is int current && current > 0)) return;
            __state.Effects = effects;
            // Enemy health is sampled before the hit only when life steal can apply, and -1 marks
            // no sample.
            __state.EnemyHp = effects.LifeSteal > 0 ? WeaponLifeSteal.GetEnemyHp(__0) : -1;
            if (effects.Damage <= 0) return;
            // The sum is clamped to int.MaxValue through long arithmetic.
            int total = (int)Math.Min(int.MaxValue, (long)current + effects.Damage);
            // Storing the original tells RestoreEnemyDamage to put it back; a state with no Damage
            // means nothing was changed.
            __state.Damage = current;
            _enemyDamage.SetValue(__instance, total);
            if (_logDamage()) _log.LogInfo($"Weapon damage upgrade ({effects.WeaponKind}): {current} -> {total} before enemy resistance.");
        }
        private static void AfterEnemyHurt(Component __0, bool __result, (HitEffects Effects, int? Damage, int EnemyHp) __state)
        {
            HitEffects effects = __state.Effects;
            // Side effects apply only after a hit the game reports as successful.
            if (!__result || __0 == null || effects == null) return;
            if (__state.EnemyHp > 0) {
                int after = WeaponLifeSteal.GetEnemyHp(__0);
                // Heals only when health was readable and actually fell during this hit.
                if (after >= 0 && after < __state.EnemyHp) WeaponLifeSteal.HealOnDamage(effects.Attacker, effects.LifeSteal);
            }
            float stun = 0f;
            // For pellets, HashSet.Add returns false for an enemy already handled by the volley,
            // so each enemy gets at most one stun roll per volley.
            if (effects.Stun > 0f && (effects.Volley == null || effects.Volley.StunTargets.Add(__0.GetInstanceID()))) {
                double chance = Plugin.Settings.ElectricChance(effects.IsMelee);
                // The chance comes from settings, split by melee or ranged, and 1 or more always
                // stuns.
                if (chance >= 1d || (chance > 0d && UnityEngine.Random.value < chance)) stun = effects.Stun;
            }
            // Called on every successful hit that has effects, with 0 stun when no roll was made
            // or the roll failed.
            WeaponElementEffects.Apply(__0, stun, effects.Fire, effects.WeaponKind);
        }
        /// <summary>
        /// As a finalizer it restores the original damage even if EnemyHurt throws; without it the
        /// bonus would stay on the collider and stack on later hits.
        /// </summary>
        private static void RestoreEnemyDamage(Component __instance, (HitEffects Effects, int? Damage, int EnemyHp) __state)
        {
            if (__state.Damage is int original) _enemyDamage.SetValue(__instance, original);
        }
        /// <summary>
        /// Reads the upgrades of the parent WeaponSlots: melee doubles damage, life steal and
        /// electric but not fire, and amounts are floored and clamped into int or float range.
        /// </summary>
        private static HitEffects GetEffects(Component weapon, bool melee, string weaponKind, int photonId = -1)
        {
            WeaponSlots slots = weapon.GetComponentInParent<WeaponSlots>();
            if (slots == null) return null;
            UpgradeEngine engine = Plugin.Engine;
            int multiplier = melee ? 2 : 1;
            int damage = (int)Math.Min(int.MaxValue, Math.Floor(engine.GetAmount(slots.State, UpgradeType.Damage, multiplier)));
            int fire = (int)Math.Min(int.MaxValue, Math.Floor(engine.GetAmount(slots.State, UpgradeType.Fire, 1d)));
            int lifeSteal = (int)Math.Min(int.MaxValue, Math.Floor(engine.GetAmount(slots.State, UpgradeType.LifeSteal, multiplier)));
            float electric = (float)Math.Min(float.MaxValue, engine.GetAmount(slots.State, UpgradeType.Electric, multiplier));
            // The attacker is looked up only when life steal is active.
            Component attacker = lifeSteal > 0 ? WeaponLifeSteal.GetAttacker(weapon, photonId) : null;
            // Returns null when no bonus is positive, so callers skip the hit entirely.
            return damage <= 0 && fire <= 0 && !(electric > 0f) && lifeSteal <= 0 ? null : new HitEffects(damage, electric, fire, lifeSteal, attacker, weaponKind, melee);
        }
    }
}
