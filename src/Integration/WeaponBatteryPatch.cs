/*
 * Raises weapon battery capacity and lets battery use be skipped. It reads and writes the game's
 * battery fields through reflection and patches its methods with Harmony. Install resolves each
 * field and method up front, and the other entry points do nothing useful until it has succeeded.
 * ApplyCapacity or ApplyNetworkCapacity records a base bar count per battery in a weak table and
 * raises batteryBars; GetChargeScale then uses the base-to-current ratio to slow charging and
 * shrink each drain. Transpilers send the weapons' battery writes and full-bar removals into Drain
 * and DrainBars, which may waive the cost through SkipConsumption.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using System.Reflection;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using WeaponUpgradeStation.Upgrades;

namespace WeaponUpgradeStation.Integration
{
    internal static class WeaponBatteryPatch
    {
        /// <summary>
        /// Per-battery record: BaseBars is the bar count seen when the battery was first tracked
        /// and never changes, while Bars follows each capacity change.
        /// </summary>
        private sealed class Capacity
        {
            internal int BaseBars { get; }
            internal int Bars { get; set; }
            internal Capacity(int bars) { BaseBars = Bars = bars; }
        }
        /// <summary>
        /// Keyed weakly by the battery component, so an entry lives only as long as that component;
        /// a battery without an entry is treated as unupgraded.
        /// </summary>
        private static readonly ConditionalWeakTable<Component, Capacity> Capacities = new();
        /// <summary>
        /// Set only once every lookup and patch in Install has succeeded; the entry points below
        /// return early or fall back to game behaviour while it is false.
        /// </summary>
        private static bool _installed;
        private static Type _battery = null, _melee = null;
        private static FieldInfo _bars = null, _life = null, _visualBattery = null, _previousVisualBattery = null, _visualBars = null;
        private static FieldInfo _lifeInt = null, _itemAttributes = null, _shopItem = null;
        private static MethodInfo _initialize = null, _removeBars = null, _rebuildVisual = null;
        private static Func<bool> _isMultiplayer = null, _isShop = null, _logChanges = null;
        private static ManualLogSource _log = null;
        /// <summary>
        /// A missing type, field or method, or a transpiler that finds nothing to replace, throws
        /// inside the try; the hooks then stay marked as not installed and a warning is logged.
        /// </summary>
        internal static void Install(Harmony harmony, ManualLogSource log, Func<bool> logChanges)
        {
            try
            {
                _battery = AccessTools.TypeByName("ItemBattery");
                _melee = AccessTools.TypeByName("ItemMelee");
                Type gun = AccessTools.TypeByName("ItemGun"), visual = AccessTools.TypeByName("BatteryVisualLogic"), pun = AccessTools.TypeByName("Photon.Pun.PhotonMessageInfo");
                _bars = RequireField(_battery, "batteryBars", typeof(int));
                _life = RequireField(_battery, "batteryLife", typeof(float));
                _lifeInt = RequireField(_battery, "batteryLifeInt", typeof(int));
                Type attributes = AccessTools.TypeByName("ItemAttributes");
                _itemAttributes = RequireField(_battery, "itemAttributes", attributes);
                _shopItem = RequireField(attributes, "shopItem", typeof(bool));
                _visualBattery = RequireField(visual, "itemBattery", _battery);
                _previousVisualBattery = RequireField(visual, "itemBatteryPrev", _battery);
                _visualBars = RequireField(visual, "batteryBars", typeof(int));
                _initialize = RequireMethod(_battery, "BatteryStateInitialize");
                _removeBars = RequireMethod(_battery, "RemoveFullBar", typeof(int));
                _rebuildVisual = RequireMethod(visual, "BatteryBarsSet");
                _isMultiplayer = (Func<bool>)AccessTools.Method(AccessTools.TypeByName("SemiFunc"), "IsMultiplayer", Type.EmptyTypes).CreateDelegate(typeof(Func<bool>));
                _isShop = (Func<bool>)AccessTools.Method(AccessTools.TypeByName("SemiFunc"), "RunIsShop", Type.EmptyTypes).CreateDelegate(typeof(Func<bool>));
                _log = log;
                _logChanges = logChanges;
                // The second argument of Patch is a prefix, so RefreshVisual and ScaleChargerRate
                // run before Update and ChargeBattery.
                harmony.Patch(RequireMethod(visual, "Update"), Hook(nameof(RefreshVisual)));
                harmony.Patch(RequireMethod(_battery, "ChargeBattery", typeof(GameObject), typeof(float)), Hook(nameof(ScaleChargerRate)));
                // The same transpiler serves all four shooting and swing methods, and each must
                // contain at least one battery write or bar removal or it throws.
                harmony.Patch(RequireMethod(gun, "ShootRPC", pun), transpiler: Hook(nameof(InterceptConsumption)));
                harmony.Patch(RequireMethod(gun, "StateShooting", typeof(bool)), transpiler: Hook(nameof(InterceptConsumption)));
                harmony.Patch(RequireMethod(_melee, "SwingHitRPC", typeof(bool)), transpiler: Hook(nameof(InterceptConsumption)));
                harmony.Patch(RequireMethod(_melee, "EnemyOrPVPSwingHitRPC", typeof(bool)), transpiler: Hook(nameof(InterceptConsumption)));
                _installed = true;
                log.LogInfo("Weapon battery upgrade hooks installed.");
            }
            catch (Exception exception) { log.LogWarning("Weapon battery upgrade hooks unavailable: " + exception.Message); }
        }
        internal static void ApplyCapacity(Rigidbody weapon, WeaponUpgradeState state, bool preserveChargePercent = false)
        {
            if (!_installed || weapon.GetComponentInChildren(_battery) is not Component battery) return;
            // Only batteries reporting a positive bar count are upgraded.
            if (_bars.GetValue(battery) is not int currentBars || currentBars <= 0) return;
            // The amount is counted in whole extra bars, and melee weapons get a multiplier of 2
            // from GetMultiplier.
            double extra = Plugin.Engine.GetAmount(state, UpgradeType.BatteryCapacity, GetMultiplier(weapon));
            if (extra < 1d) return;
            // The first call captures the current count as the base, so later calls add to that
            // base and not to an already raised count.
            Capacity capacity = Capacities.GetValue(battery, _ => new Capacity(currentBars));
            int ceiling = Math.Max(capacity.BaseBars, 64);
            // Extra bars are floored and capped so the total never passes 64 unless the base
            // already does: base 4 with 2.7 extra gives 6, base 10 with 100 extra gives 10 +
            // min(54, 100) = 64, and a base of 70 stays at 70.
            int newBars = capacity.BaseBars + (int)Math.Min(ceiling - capacity.BaseBars, Math.Floor(extra));
            SetCapacity(weapon, battery, capacity, currentBars, newBars, preserveChargePercent);
        }
        /// <summary>
        /// Returns the recorded bar count for syncing, or 0 when the weapon has no tracked battery
        /// or the hooks are off.
        /// </summary>
        internal static int GetNetworkCapacity(Rigidbody weapon) => _installed && weapon.GetComponentInChildren(_battery) is Component battery && Capacities.TryGetValue(battery, out Capacity capacity) ? capacity.Bars : 0;
        internal static void ApplyNetworkCapacity(Rigidbody weapon, int bars)
        {
            if (!_installed || bars <= 0 || weapon.GetComponentInChildren(_battery) is not Component battery || _bars.GetValue(battery) is not int current || current <= 0) return;
            Capacity capacity = Capacities.GetValue(battery, _ => new Capacity(current));
            // A received count is applied only inside the range ApplyCapacity can produce, from
            // the base up to max(base, 64), and the current charge value is kept as it is.
            if (bars >= capacity.BaseBars && bars <= Math.Max(capacity.BaseBars, 64)) SetCapacity(weapon, battery, capacity, current, bars, true);
        }
        private static void SetCapacity(Rigidbody weapon, Component battery, Capacity capacity, int currentBars, int newBars, bool preserveChargePercent)
        {
            // Matching counts change nothing, so repeated applies don't rerun initialization or
            // rescale charge.
            if (newBars == currentBars) return;
            float percent = (float)_life.GetValue(battery);
            _bars.SetValue(battery, newBars);
            // Without preservation the stored charge is rescaled so the filled amount in bar terms
            // survives, for example 90 on 4 bars becomes 90 * 4 / 6 = 60 on 6 bars.
            if (!preserveChargePercent) _life.SetValue(battery, percent * currentBars / newBars);
            capacity.Bars = newBars;
            // BatteryStateInitialize is invoked after the fields change so the battery rebuilds
            // its own state from the new bar count.
            _initialize.Invoke(battery, null);
            _log.LogInfo($"Weapon battery capacity upgrade: {currentBars} -> {newBars} bars on {weapon.name}.");
        }
        /// <summary>
        /// Prefix on the visual's Update: it rebuilds the bar display only for a tracked battery
        /// that was also shown last frame and whose bar count no longer matches the visual's count.
        /// </summary>
        private static void RefreshVisual(Component __instance)
        {
            if (_installed && _visualBattery.GetValue(__instance) is Component battery && battery != null && Capacities.TryGetValue(battery, out Capacity _) &&
                battery == _previousVisualBattery.GetValue(__instance) && !Equals(_visualBars.GetValue(__instance), _bars.GetValue(battery))) _rebuildVisual.Invoke(__instance, null);
        }
        /// <summary>
        /// Multiplies the charge amount passed to ChargeBattery by base over current bars, so 4
        /// base bars raised to 6 charge at 4/6 of the rate.
        /// </summary>
        private static void ScaleChargerRate(Component __instance, ref float __1) { __1 *= GetChargeScale(__instance); }
        /// <summary>
        /// Replaces every stfld of batteryLife with a call to Drain and every call to RemoveFullBar
        /// with a call to DrainBars; the battery instance and the value already on the stack become
        /// the static method's two parameters.
        /// </summary>
        private static IEnumerable<CodeInstruction> InterceptConsumption(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo drain = AccessTools.DeclaredMethod(typeof(WeaponBatteryPatch), nameof(Drain));
            MethodInfo drainBars = AccessTools.DeclaredMethod(typeof(WeaponBatteryPatch), nameof(DrainBars));
            int replacements = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.opcode == OpCodes.Stfld && Equals(instruction.operand, _life)) { instruction.opcode = OpCodes.Call; instruction.operand = drain; replacements++; }
                else if (instruction.Calls(_removeBars)) { instruction.opcode = OpCodes.Call; instruction.operand = drainBars; replacements++; }
                yield return instruction;
            }
            // Throwing makes the Harmony patch fail, which Install catches.
            if (replacements == 0) throw new InvalidOperationException("Expected weapon battery consumption instructions.");
        }
        /// <summary>
        /// Receives each write of batteryLife from the patched methods.
        /// </summary>
        private static void Drain(Component battery, float requestedCharge)
        {
            float chargeBefore = (float)_life.GetValue(battery);
            // A value at or above the current charge is a recharge or no change, and it is written
            // unchanged.
            if (requestedCharge >= chargeBefore) { _life.SetValue(battery, requestedCharge); return; }
            // A drop is multiplied by the charge scale, so a 10-point drop on 6 bars with base 4
            // costs 10 * 4 / 6 ≈ 6.67; when consumption is skipped nothing is written and the
            // charge stays where it was.
            if (!SkipConsumption(battery)) _life.SetValue(battery, chargeBefore - (chargeBefore - requestedCharge) * GetChargeScale(battery));
        }
        /// <summary>
        /// Receives each RemoveFullBar call from the patched methods.
        /// </summary>
        private static void DrainBars(Component battery, int bars)
        {
            // The skip roll applies only when the hooks are installed, at least one bar is
            // requested, the battery still has bars, its item is not a shop item and the run is
            // not in the shop.
            bool shopItemDrain = _installed && bars > 0 && _lifeInt.GetValue(battery) is int barsBefore && barsBefore > 0 && _itemAttributes.GetValue(battery) is Component attributes && _shopItem.GetValue(attributes) is bool item && !item && !_isShop();
            // In every other case the game's RemoveFullBar runs with the requested count.
            if (!shopItemDrain || !SkipConsumption(battery)) _removeBars.Invoke(battery, new object[] { bars });
        }
        /// <summary>
        /// Decides whether one use is free; multiplayer clients that can't host and batteries
        /// without a WeaponSlots parent always consume.
        /// </summary>
        private static bool SkipConsumption(Component battery)
        {
            if (!_installed || _isMultiplayer() && !MultiplayerSession.CanHost || battery.GetComponentInParent<WeaponSlots>() is not WeaponSlots slots) return false;
            double chance = Plugin.Engine.GetAmount(slots.State, UpgradeType.BatteryConsumptionImmunity, GetMultiplier(slots));
            // A chance of 1 or more always skips, and anything between 0 and 1 is compared against
            // a Unity random value in [0, 1].
            bool skip = chance > 0d && (chance >= 1d || UnityEngine.Random.value < chance);
            if (chance > 0d && _logChanges()) _log.LogInfo($"Weapon battery consumption: {chance:P0} skip chance, {(skip ? "skipped" : "consumed")} on {slots.name}.");
            return skip;
        }
        /// <summary>
        /// Ratio of base to current bars, or 1 for untracked batteries; both Drain and
        /// ScaleChargerRate use it.
        /// </summary>
        private static float GetChargeScale(Component battery) => _installed && Capacities.TryGetValue(battery, out Capacity capacity) ? (float)capacity.BaseBars / capacity.Bars : 1f;
        /// <summary>
        /// Melee weapons double the upgrade amount.
        /// </summary>
        private static int GetMultiplier(Component weapon) => weapon.GetComponentInChildren(_melee) != null ? 2 : 1;
        private static HarmonyMethod Hook(string name) => new(typeof(WeaponBatteryPatch), name);
        private static FieldInfo RequireField(Type type, string name, Type fieldType)
        {
            FieldInfo field = AccessTools.Field(type, name);
            // A field is accepted only if it exists, has exactly the expected type and is an
            // instance field.
            return field != null && field.FieldType == fieldType && !field.IsStatic ? field : throw new InvalidOperationException("Unexpected battery field: " + name + ".");
        }
        private static MethodInfo RequireMethod(Type type, string name, params Type[] arguments)
        {
            MethodInfo method = AccessTools.Method(type, name, arguments);
            // A method is accepted only if it exists, returns void and is an instance method.
            return method != null && method.ReturnType == typeof(void) && !method.IsStatic ? method : throw new InvalidOperationException("Unexpected battery method: " + name + ".");
        }
    }
}
