/*
 * Extends the shopkeeper's pricing to slot material cubes through reflection and Harmony. Install
 * resolves the shop types, fields and methods it needs, then patches three things: the grabber's
 * value display, the shopkeeper's discount target check and its discount apply step. The display
 * hook shows a for-sale cube's PriceThousands. The target check lets such cubes be discounted. The
 * apply prefix replaces the discount for them with one computed in thousands and stored through
 * SetSalePrice. Every hook passes through unchanged until _ready is set at the very end of a
 * successful install.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace WeaponUpgradeStation.Integration
{
    internal static class SlotMaterialShopDisplay
    {
        /// <summary>
        /// Reflection handles cached by Install. The hooks read them only after _ready is true.
        /// </summary>
        private static FieldInfo _valueUi;
        private static FieldInfo _local;
        private static FieldInfo _grabbed;
        private static FieldInfo _held;
        private static FieldInfo _aimed;
        private static FieldInfo _discountTarget;
        private static FieldInfo _discountRange;
        private static FieldInfo _discountMinimum;
        private static FieldInfo _center;
        private static MethodInfo _show;
        private static MethodInfo _targetValid;
        private static MethodInfo _discountFeedback;
        private static Func<bool> _inShop;
        private static Func<bool> _multiplayer;
        private static ManualLogSource _log;
        /// <summary>
        /// Set last in Install, so a failure at any earlier step leaves every hook inert:
        /// ShowSlotPrice returns, AllowDiscount keeps the result, and ApplyDiscount lets the
        /// original run.
        /// </summary>
        private static bool _ready;

        internal static void Install(Harmony harmony, ManualLogSource log)
        {
            try
            {
                var physGrabber = AccessTools.TypeByName("PhysGrabber");
                var physGrabObject = AccessTools.TypeByName("PhysGrabObject");
                var shopKeeper = AccessTools.TypeByName("ShopKeeper");
                var value = AccessTools.TypeByName("WorldSpaceUIValue");
                var semi = AccessTools.TypeByName("SemiFunc");
                _valueUi = Field(value, "instance", value);
                _local = Field(physGrabber, "isLocal", typeof(bool));
                _grabbed = Field(physGrabber, "grabbed", typeof(bool));
                _held = Field(physGrabber, "grabbedPhysGrabObject", physGrabObject);
                _aimed = Field(physGrabber, "currentlyLookingAtPhysGrabObject", physGrabObject);
                _discountTarget = Field(shopKeeper, "itemReactObject", physGrabObject);
                _discountRange = Field(shopKeeper, "itemLikeDiscountRange", typeof(Vector2));
                _discountMinimum = Field(shopKeeper, "itemLikeDiscountMinimumValue", typeof(int));
                _center = Field(physGrabObject, "centerPoint", typeof(Vector3));
                _show = Method(value, "Show", typeof(void),
                    physGrabObject, typeof(int), typeof(bool), typeof(Vector3));
                _targetValid = Method(shopKeeper, "ItemTargetValid", typeof(bool));
                _discountFeedback = Method(shopKeeper, "ItemDiscountLogic", typeof(void),
                    physGrabObject, typeof(Vector3), typeof(int));
                // The static shop and multiplayer queries become direct delegates, so the hooks
                // avoid a reflective invoke on each call.
                _inShop = (Func<bool>)Method(semi, "RunIsShop", typeof(bool)).CreateDelegate(typeof(Func<bool>));
                _multiplayer = (Func<bool>)Method(semi, "IsMultiplayer", typeof(bool)).CreateDelegate(typeof(Func<bool>));
                _log = log;
                harmony.Patch(Method(physGrabber, "ShowValue", typeof(void)),
                    postfix: Hook(nameof(ShowSlotPrice)));
                harmony.Patch(Method(shopKeeper, "ItemDiscountTargetValid", typeof(bool), physGrabObject),
                    postfix: Hook(nameof(AllowDiscount)));
                harmony.Patch(Method(shopKeeper, "ItemDiscountApply", typeof(void)),
                    prefix: Hook(nameof(ApplyDiscount)));
                _ready = true;
                log.LogInfo("Slot material price and shopkeeper hooks installed.");
            }
            catch (Exception exception)
            {
                log.LogWarning("Slot material price and shopkeeper hooks unavailable: " + exception.Message);
            }
        }

        /// <summary>
        /// Postfix on the grabber's value display. It acts only for the local grabber, in the shop,
        /// with the cursor hidden.
        /// </summary>
        private static void ShowSlotPrice(Component __instance)
        {
            if (!_ready || _local.GetValue(__instance) is not bool local ||
                !local || Cursor.visible || !_inShop())
                return;

            bool held = _grabbed.GetValue(__instance) is bool grabbed && grabbed;
            // While grabbing, the held object is priced; otherwise the object being looked at is.
            var target = (held ? _held : _aimed).GetValue(__instance) as Component;
            var cube = GetSaleCube(target);
            if (cube == null)
                return;

            // The price goes through the shared value UI instance, and nothing is shown if that
            // instance is missing.
            var ui = _valueUi.GetValue(null) as Component;
            if (ui != null)
                _show.Invoke(ui, new object[] { target, cube.PriceThousands, true, Vector3.zero });
        }

        /// <summary>
        /// Postfix on the shopkeeper's target check. A target that is already valid is left alone.
        /// A for-sale cube priced above zero becomes valid in single player, or for a player with
        /// MultiplayerSession.CanHost.
        /// </summary>
        private static void AllowDiscount(Component __0, ref bool __result)
        {
            if (!_ready || __result)
                return;

            var cube = GetSaleCube(__0);
            if (cube != null && cube.PriceThousands > 0 &&
                (!_multiplayer() || MultiplayerSession.CanHost))
                __result = true;
        }

        /// <summary>
        /// Prefix that returns true so the original discount runs for anything that is not a
        /// for-sale cube. For a cube it always returns false, so the original never runs, even when
        /// the custom discount is refused or throws.
        /// </summary>
        private static bool ApplyDiscount(Component __instance)
        {
            var cube = _ready ? GetSaleCube(_discountTarget.GetValue(__instance) as Component) : null;
            if (cube == null)
                return true;

            try
            {
                // A client without host rights, an invalid shopkeeper target or a zero price ends
                // here with no change.
                if (_multiplayer() && !MultiplayerSession.CanHost ||
                    _targetValid.Invoke(__instance, null) is not bool valid ||
                    !valid || cube.PriceThousands <= 0)
                    return false;

                // Min, Max and Clamp01 keep the random draw inside 0..1 even if the configured
                // range is reversed or out of bounds.
                var range = (Vector2)_discountRange.GetValue(__instance);
                float randomPercent = UnityEngine.Random.Range(
                    Mathf.Clamp01(Mathf.Min(range.x, range.y)),
                    Mathf.Clamp01(Mathf.Max(range.x, range.y)));
                // The minimum is divided by 1000 and rounded up to match the thousands price, so
                // 1500 becomes 2.
                int minimum = Mathf.CeilToInt(Mathf.Max(
                    0, (int)_discountMinimum.GetValue(__instance)) / 1000f);
                // Example: price 10, draw 0.3 and minimum 2 give discount max(3, 2) = 3, updated
                // 7, charged 3. Price 1 with minimum 2 gives discount 2, updated clamped to 0, and
                // charged 1.
                int discount = Mathf.Max(Mathf.CeilToInt(cube.PriceThousands * randomPercent), minimum);
                int updated = Mathf.Max(0, cube.PriceThousands - discount);
                int charged = cube.PriceThousands - updated;
                if (charged <= 0)
                    return false;

                // SetSalePrice stores the new price and, on the host, buffers it to the other
                // clients. The feedback then reports the amount actually taken off.
                cube.SetSalePrice(updated);
                // The feedback needs the object of the shopkeeper's target type, found on the cube
                // or a parent, together with its center point.
                var target = cube.GetComponentInParent(_discountTarget.FieldType);
                _discountFeedback.Invoke(__instance, new object[] {
                    target, _center.GetValue(target), charged });
                RunUpgradeInventory.RefreshShopCost();
                _log.LogInfo($"Shopkeeper discounted slot material by {charged}K to {updated}K.");
            }
            catch (Exception exception)
            {
                _log.LogWarning("Shopkeeper could not finish the slot material discount: " + exception.Message);
            }
            return false;
        }

        /// <summary>
        /// Returns the SlotMaterial on the target's own object only when it is marked ForSale. A
        /// null target, another object or an unsold cube gives null.
        /// </summary>
        private static SlotMaterial GetSaleCube(Component target)
        {
            if (target == null)
                return null;
            var cube = target.GetComponent<SlotMaterial>();
            return cube != null && cube.ForSale ? cube : null;
        }

        private static HarmonyMethod Hook(string name) =>
            new HarmonyMethod(typeof(SlotMaterialShopDisplay), name);

        /// <summary>
        /// Both lookups throw on a missing member or a differing type. That sends Install into its
        /// warning and leaves _ready false.
        /// </summary>
        private static FieldInfo Field(Type type, string name, Type fieldType)
        {
            var field = AccessTools.Field(type, name);
            if (field == null || field.FieldType != fieldType)
                throw new InvalidOperationException("Unexpected shop display field: " + name + ".");
            return field;
        }

        private static MethodInfo Method(Type type, string name, Type returnType,
            params Type[] parameters)
        {
            var method = AccessTools.Method(type, name, parameters);
            if (method == null || method.ReturnType != returnType)
                throw new InvalidOperationException("Unexpected shop display method: " + name + ".");
            return method;
        }
    }
}
