/*
 * Builds a toolbox-shaped upgrade tray in the truck and turns items dropped into it into weapon
 * upgrades or slot cubes. Install uses Harmony to add postfixes to the truck safety spawn point's
 * Awake and the charging station's Start. Both start a coroutine that waits for the run, and in
 * multiplayer for the session, then calls Place, which builds the tray near the charger markers or
 * beside the anchor and spawns any test supplies and stock. Each placed tray polls its intake box
 * every 0.2 seconds: one weapon, one material and one slot cube apply or level a slot, and two
 * materials of the same type on their own are exchanged for a slot cube. In solo play, F8 lets the
 * player move the tray and saves the result as a config offset; the static reflection handles set
 * in Install and ConfigurePlacement are shared by every instance.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace WeaponUpgradeStation.Integration;

internal sealed class TruckUpgradeStation : MonoBehaviour
{
    private const string StationName = "Weapon Upgrade Station";
    /// <summary>
    /// Bound by Install and null if it failed first, so callers use ?.Invoke() == true, which
    /// treats a missing delegate as false.
    /// </summary>
    private static System.Func<bool> _runIsLevel;
    /// <summary>
    /// Bound to the "RunIsLobby" method; preparation-phase logic throughout the class is gated on
    /// it.
    /// </summary>
    private static System.Func<bool> _runIsPreparation;
    /// <summary>
    /// Static "instance" field of the safety spawn point type, so it is read with GetValue(null).
    /// </summary>
    private static System.Reflection.FieldInfo _truckAnchor;
    /// <summary>
    /// The last station built; Place skips building again while this object still exists in the
    /// anchor's scene.
    /// </summary>
    private static GameObject _placedStation;
    private static System.Func<bool> _isMultiplayer;
    private static System.Type _roomVolume;
    /// <summary>
    /// Bool "Truck" field on the room volume type, checked by InsideTruck to tell the truck's room
    /// from other rooms.
    /// </summary>
    private static System.Reflection.FieldInfo _truckFlag;
    private static System.Reflection.FieldInfo _chargerInstance;
    private static System.Reflection.FieldInfo _chargeBar;
    private static System.Reflection.FieldInfo _chargerCylinder;
    private static ManualLogSource _log;
    /// <summary>
    /// Default offset applied in the charger placement's rotation frame; a saved solo offset
    /// replaces it in Place.
    /// </summary>
    private static readonly Vector3 ShutterOffset = new(3.768211f, 0f, -3.37956f);
    private static System.Func<bool> _spawnTestSlot;
    private static System.Func<bool> _testBatteryMaterials;
    private static System.Func<bool> _testElementMaterials;
    private static System.Type _gun;
    private static System.Type _melee;
    private static System.Type _battery;
    private static System.Type _grabbable;
    /// <summary>
    /// Read in IsReleased: grabbedLocal must be a bool field, and playerGrabbing is treated as a
    /// list whose count shows remote grabbers.
    /// </summary>
    private static System.Reflection.FieldInfo _grabbedLocal, _playersGrabbing;
    /// <summary>
    /// Maintained by the trigger callbacks; entries are also removed when a material is consumed or
    /// exchanged.
    /// </summary>
    private readonly HashSet<UpgradeMaterialDrop> _materials = new();
    /// <summary>
    /// Scratch sets cleared at the start of every scan; using sets means a body with several
    /// colliders is counted once.
    /// </summary>
    private readonly HashSet<Rigidbody> _weapons = new();
    private readonly HashSet<UpgradeMaterialDrop> _inputMaterials = new();
    private Collider[] _placementColliders = System.Array.Empty<Collider>();
    private BoxCollider _intake;
    /// <summary>
    /// The weapon, material and slot combination seen on the last scan; a change resets _attempted
    /// so each new combination gets exactly one try.
    /// </summary>
    private Rigidbody _pendingWeapon;
    private UpgradeMaterialDrop _pendingMaterial;
    private SlotMaterial _pendingSlot;
    /// <summary>
    /// Second material of a pending exchange pair; cleared whenever a scan is not an exchange.
    /// </summary>
    private UpgradeMaterialDrop _pendingExchange;
    /// <summary>
    /// Set before an upgrade or exchange is tried and stays set after a rejection or failure, so
    /// nothing repeats until the items in the tray change.
    /// </summary>
    private bool _attempted;
    /// <summary>
    /// Bound by ConfigurePlacement and holds "x,z,yaw" relative to the charger placement.
    /// </summary>
    private static ConfigEntry<string> _placementOffset;
    private const float BasinDepth = 0.68f;
    /// <summary>
    /// Degrees added to the charger placement's yaw together with ShutterOffset.
    /// </summary>
    private const float ShutterYaw = 117.67525f;
    private static System.Reflection.FieldInfo _placementPlayer, _placementCamera;
    private static System.Reflection.MethodInfo _placementAim;
    /// <summary>
    /// Origin is the charger-based pose before any offset, and saved offsets are measured from it;
    /// previous pose is where a move began, for F9 cancel and the height limit.
    /// </summary>
    private Vector3 _placementOrigin, _previousPosition;
    private Quaternion _placementRotation, _previousRotation;
    private bool _canMoveStation, _movingStation, _validPlacement;

    /// <summary>
    /// Resolves game types and members by name, checks that their shapes are what this class relies
    /// on, and applies the patches. A missing method makes CreateDelegate throw, and the signature
    /// check below throws on purpose; the catch logs both, and no patch is applied.
    /// </summary>
    internal static void Install(Harmony harmony, ManualLogSource log,
        System.Func<bool> spawnTestSlot, System.Func<bool> testBatteryMaterials, System.Func<bool> testElementMaterials)
    {
        try
        {
            var safety = AccessTools.TypeByName("TruckSafetySpawnPoint");
            var awake = AccessTools.DeclaredMethod(safety, "Awake");
            _truckAnchor = AccessTools.Field(safety, "instance");
            var semiFunc = AccessTools.TypeByName("SemiFunc");
            _runIsLevel = (System.Func<bool>)AccessTools
                .Method(semiFunc, "RunIsLevel").CreateDelegate(typeof(System.Func<bool>));
            _runIsPreparation = (System.Func<bool>)AccessTools
                .Method(semiFunc, "RunIsLobby").CreateDelegate(typeof(System.Func<bool>));
            _isMultiplayer = (System.Func<bool>)AccessTools
                .Method(semiFunc, "IsMultiplayer").CreateDelegate(typeof(System.Func<bool>));
            _roomVolume = AccessTools.TypeByName("RoomVolume");
            _truckFlag = AccessTools.Field(_roomVolume, "Truck");
            var charger = AccessTools.TypeByName("ChargingStation");
            var start = AccessTools.DeclaredMethod(charger, "Start");
            _chargerInstance = AccessTools.Field(charger, "instance");
            _chargeBar = AccessTools.Field(charger, "chargeBar");
            _chargerCylinder = AccessTools.Field(charger, "crystalCylinder");
            // The Awake postfix only needs these members; any mismatch aborts before _log and the
            // test callbacks are stored, so they stay null.
            if (awake is null || awake.IsStatic || awake.ReturnType != typeof(void) ||
                _roomVolume is null || !typeof(Component).IsAssignableFrom(_roomVolume) ||
                _truckFlag?.FieldType != typeof(bool) ||
                _chargerInstance?.IsStatic != true || _chargerInstance.FieldType != charger ||
                _chargeBar?.FieldType != typeof(Transform) || _chargerCylinder?.FieldType != typeof(Transform))
                throw new System.InvalidOperationException("Truck placement signatures differ.");
            _log = log;
            _spawnTestSlot = spawnTestSlot;
            _testBatteryMaterials = testBatteryMaterials;
            _testElementMaterials = testElementMaterials;
            _gun = AccessTools.TypeByName("ItemGun");
            _melee = AccessTools.TypeByName("ItemMelee");
            _battery = AccessTools.TypeByName("ItemBattery");
            _grabbable = AccessTools.TypeByName("PhysGrabObject");
            _grabbedLocal = AccessTools.Field(_grabbable, "grabbedLocal");
            _playersGrabbing = AccessTools.Field(_grabbable, "playerGrabbing");

            // The Awake hook is patched unconditionally at this point, while the charger hook
            // below needs its own extra checks.
            harmony.Patch(awake, postfix: new HarmonyMethod(typeof(TruckUpgradeStation),
                nameof(AfterTruckAwake)));
            // AfterChargerStart reads _truckAnchor as a component, so that field must hold the
            // safety spawn type before the hook is added.
            if (start?.ReturnType == typeof(void) && _chargerInstance?.IsStatic == true &&
                _chargerInstance.FieldType == charger && _truckAnchor?.FieldType == safety)
                harmony.Patch(start, postfix: new HarmonyMethod(typeof(TruckUpgradeStation),
                    nameof(AfterChargerStart)));
        }
        catch (System.Exception exception)
        {
            log.LogWarning("Truck station hook unavailable: " + exception.Message);
        }
    }

    /// <summary>
    /// Harmony fills __instance with the patched object; placement is deferred to a coroutine on
    /// that object so it can wait for the run state.
    /// </summary>
    private static void AfterTruckAwake(MonoBehaviour __instance)
    {
        __instance.StartCoroutine(PlaceAfterTruckAwake(__instance.transform));
    }

    /// <summary>
    /// Acts only in the preparation phase, anchoring on the truck spawn point when one exists in
    /// the same scene and otherwise on the charger itself.
    /// </summary>
    private static void AfterChargerStart(MonoBehaviour __instance)
    {
        if (_runIsPreparation?.Invoke() != true) return;
        var anchor = _truckAnchor?.GetValue(null) as Component;
        var useAnchor = anchor != null && anchor.gameObject.scene == __instance.gameObject.scene;
        __instance.StartCoroutine(PlaceAfterTruckAwake(useAnchor ? anchor.transform : __instance.transform));
    }

    /// <summary>
    /// Works out a floor pose for the tray, builds it under the anchor, and then spawns host
    /// weapons, test materials and stock relative to it.
    /// </summary>
    private static void Place(Transform anchor, bool preparation)
    {
        if (_placedStation != null && _placedStation.scene == anchor.gameObject.scene) return;
        // A charger gives the primary placement; without it, only the preparation phase may fall
        // back to a spot beside the truck anchor.
        var hasCharger = TryGetChargerPlacement(out var position, out var rotation);
        if (!hasCharger)
        {
            if (!preparation || !(_truckAnchor?.GetValue(null) is Component startupAnchor) ||
                startupAnchor == null || startupAnchor.gameObject.scene != anchor.gameObject.scene)
            {
                _log?.LogWarning("Truck upgrade station placement skipped: charging station markers unavailable.");
                return;
            }
            // Fallback sits 1.25 units to the anchor's right, with only its yaw kept so the tray
            // stays level.
            position = anchor.position + anchor.right * 1.25f;
            rotation = Quaternion.Euler(0f, anchor.eulerAngles.y, 0f);
        }
        // The unshifted pose is kept both for the floor-snap retry and as the origin that saved
        // solo offsets are measured from.
        var basePosition = position;
        var baseRotation = rotation;
        if (hasCharger)
        {
            var shutterOffset = ShutterOffset;
            var yaw = ShutterYaw;
            // Saved offsets apply only outside a multiplayer room, so every player in a room sees
            // the default placement.
            if (!MultiplayerSession.InRoom && TryReadPlacementOffset(out var savedOffset, out var savedYaw))
            {
                shutterOffset = savedOffset;
                yaw = savedYaw;
            }
            // The offset is rotated into the charger frame before it is added, matching how Update
            // stores it with the inverse rotation.
            position += rotation * shutterOffset;
            rotation *= Quaternion.Euler(0f, yaw, 0f);
        }
        // The shifted spot skips the in-truck check (custom = hasCharger); if no floor is hit
        // there, the code retries at the unshifted pose, which must lie in a truck volume unless
        // in preparation.
        if (!TrySnapToFloor(ref position, anchor.position.y, preparation, hasCharger))
        {
            position = basePosition;
            rotation = baseRotation;
            if (!TrySnapToFloor(ref position, anchor.position.y, preparation))
            {
                _log?.LogWarning("Truck upgrade station placement skipped: no valid floor at the tray position.");
                return;
            }
        }
        var station = new GameObject(StationName);
        // worldPositionStays is false, and the world pose is then set explicitly, so the anchor's
        // transform only matters as a parent.
        station.transform.SetParent(anchor, false);
        station.transform.SetPositionAndRotation(position, rotation);
        var behaviour = station.AddComponent<TruckUpgradeStation>();
        behaviour.BuildBasin();
        var forward = station.transform.forward;
        // The toolbox front is turned toward the anchor, and forward is flipped to match for the
        // test supplies and stock placement below.
        var facesAnchor = Vector3.Dot(anchor.position - position, forward) >= 0f;
        if (!facesAnchor) forward = -forward;
        behaviour.BuildToolboxDetails(facesAnchor);
        // Only trays placed from the charger in solo play can be moved, because saved offsets are
        // charger-relative.
        behaviour.InitializePlacement(basePosition, baseRotation,
            hasCharger && !MultiplayerSession.InRoom);
        _placedStation = station;
        _log?.LogInfo(preparation ? "Upgrade station placed in preparation phase."
            : $"Upgrade station placed in truck at {position}.");
        // Everything after this, including stock placement, runs only when the session can resolve
        // upgrades.
        if (!MultiplayerSession.CanResolve) return;
        // The weapon line uses the unshifted rotation, flipped toward the anchor, so host weapons
        // spawn on the anchor's side of the base pose.
        var weaponForward = baseRotation * Vector3.forward;
        if (Vector3.Dot(anchor.position - basePosition, weaponForward) < 0f)
            weaponForward = -weaponForward;
        if (MultiplayerSession.CanHost)
            behaviour.StartCoroutine(TestWeaponOwnership.EnsureMultiplayerWeapons(position + weaponForward * 1.35f + Vector3.up * 0.35f,
                station.transform.right, Quaternion.LookRotation(weaponForward)));
        var elementMaterials = _testElementMaterials?.Invoke() == true;
        var batteryMaterials = _testBatteryMaterials?.Invoke() == true;
        if (_spawnTestSlot?.Invoke() == true)
        {
            var testCenter = position + forward * 0.6f;
            var testSide = station.transform.right * 0.32f;
            var testHeight = Vector3.up * 0.24f;
            if (elementMaterials || batteryMaterials)
            {
                var primary = elementMaterials ? WeaponUpgradeStation.Upgrades.UpgradeType.Fire
                    : WeaponUpgradeStation.Upgrades.UpgradeType.BatteryCapacity;
                var secondary = elementMaterials ? WeaponUpgradeStation.Upgrades.UpgradeType.Electric
                    : WeaponUpgradeStation.Upgrades.UpgradeType.BatteryConsumptionImmunity;
                // slot - 1.5 gives -1.5, -0.5, 0.5 and 1.5, so with the 0.32 side step the four
                // spawns sit at -0.48, -0.16, 0.16 and 0.48. The first two get the primary type,
                // and each has a slot cube 0.3 further forward.
                for (var slot = 0; slot < 4; slot++)
                {
                    var spawn = testCenter + testSide * (slot - 1.5f) + testHeight;
                    UpgradeMaterialDrop.SpawnMaterial(slot < 2 ? primary : secondary, spawn);
                    UpgradeMaterialDrop.SpawnSlotMaterial(spawn + forward * 0.3f);
                }
                _log?.LogInfo($"Truck upgrade station spawned two {primary}, two {secondary} and four slot materials for testing.");
                if (elementMaterials)
                {
                    // Element tests add a second row 0.62 ahead of the test center: two life-steal
                    // materials on the left and two slot cubes on the right.
                    var statusSpawn = testCenter + forward * 0.62f + testHeight;
                    UpgradeMaterialDrop.SpawnMaterial(WeaponUpgradeStation.Upgrades.UpgradeType.LifeSteal, statusSpawn - testSide * 1.5f);
                    UpgradeMaterialDrop.SpawnMaterial(WeaponUpgradeStation.Upgrades.UpgradeType.LifeSteal, statusSpawn - testSide * 0.5f);
                    UpgradeMaterialDrop.SpawnSlotMaterial(statusSpawn + testSide * 0.5f);
                    UpgradeMaterialDrop.SpawnSlotMaterial(statusSpawn + testSide * 1.5f);
                }
            }
            else
            {
                // Default test set: two slot cubes on the left and two damage materials on the
                // right, at the same four lateral offsets.
                UpgradeMaterialDrop.SpawnSlotMaterial(testCenter - testSide * 1.5f + testHeight);
                UpgradeMaterialDrop.SpawnSlotMaterial(testCenter - testSide * 0.5f + testHeight);
                UpgradeMaterialDrop.SpawnMaterial(
                    WeaponUpgradeStation.Upgrades.UpgradeType.Damage,
                    testCenter + testSide * 0.5f + testHeight);
                UpgradeMaterialDrop.SpawnMaterial(
                    WeaponUpgradeStation.Upgrades.UpgradeType.Damage,
                    testCenter + testSide * 1.5f + testHeight);
                _log?.LogInfo("Truck upgrade station spawned two red damage materials and two white slot materials for testing.");
            }
        }
        RunUpgradeInventory.PlaceStock(position + forward * 0.94f, station.transform.right, forward);
    }

    /// <summary>
    /// Derives a tray pose from the charger's bar and crystal cylinder. The tray sits 1.65 units
    /// beyond the cylinder along the horizontal bar-to-cylinder line, and its forward is
    /// perpendicular to that line, so its local x axis runs along it.
    /// </summary>
    private static bool TryGetChargerPlacement(out Vector3 position, out Quaternion rotation)
    {
        position = default;
        rotation = Quaternion.identity;
        if (_chargerInstance?.GetValue(null) is not Component charger || charger == null ||
            _chargeBar?.GetValue(charger) is not Transform bar || bar == null ||
            _chargerCylinder?.GetValue(charger) is not Transform cylinder || cylinder == null)
            return false;
        var outward = Vector3.ProjectOnPlane(cylinder.position - bar.position, Vector3.up);
        // A horizontal separation under 0.05 units (squared 0.0025) gives no usable direction, so
        // the charger is treated as missing.
        if (outward.sqrMagnitude < 0.0025f) return false;
        outward.Normalize();
        position = cylinder.position + outward * 1.65f;
        rotation = Quaternion.LookRotation(Vector3.Cross(Vector3.up, outward));
        return true;
    }

    /// <summary>
    /// Builds the solid tray parts and the trigger intake. The intake fits inside the rims: 2 ×
    /// (1.1275 − 0.035) = 2.185 wide and 2 × (0.305 − 0.035) = 0.54 deep, at rim height.
    /// </summary>
    private void BuildBasin()
    {
        var darkSteel = new Color(0.16f, 0.17f, 0.16f);
        var railPaint = new Color(0.33f, 0.37f, 0.22f);
        AddBasinPart("Base", Vector3.zero, new Vector3(2.325f, 0.08f, BasinDepth), darkSteel);
        var shortRail = new Vector3(0.07f, 0.22f, BasinDepth);
        AddBasinPart("Left Rim", new Vector3(-1.1275f, 0.15f, 0f), shortRail, railPaint);
        AddBasinPart("Right Rim", new Vector3(1.1275f, 0.15f, 0f), shortRail, railPaint);
        var longRail = new Vector3(2.185f, 0.22f, 0.07f);
        AddBasinPart("Front Rim", new Vector3(0f, 0.15f, 0.305f), longRail, railPaint);
        AddBasinPart("Back Rim", new Vector3(0f, 0.15f, -0.305f), longRail, railPaint);
        _intake = gameObject.AddComponent<BoxCollider>();
        _intake.isTrigger = true;
        _intake.center = new Vector3(0f, 0.15f, 0f);
        _intake.size = new Vector3(2.185f, 0.22f, 0.54f);
    }

    /// <summary>
    /// Runs as a coroutine for the tray's lifetime. It stops at once if the weapon or grab types
    /// did not resolve, and otherwise scans every 0.2 seconds, except while the tray is being moved
    /// or the session cannot resolve.
    /// </summary>
    private IEnumerator Start()
    {
        if (_gun == null || _melee == null || _battery == null || _grabbable == null ||
            _grabbedLocal?.FieldType != typeof(bool) || _playersGrabbing == null)
        {
            _log?.LogWarning("Truck upgrade slot creation unavailable: weapon signatures differ.");
            yield break;
        }
        var interval = new WaitForSeconds(0.2f);
        while (true)
        {
            yield return interval;
            if (!_movingStation && MultiplayerSession.CanResolve) CheckSlotInputs();
        }
    }

    /// <summary>
    /// Classifies the rigidbodies in the intake and decides between an exchange and an upgrade. The
    /// overlap box repeats the intake's geometry, scaled by the tray's world scale, and checks only
    /// the PhysGrabObject layer.
    /// </summary>
    private void CheckSlotInputs()
    {
        _weapons.Clear();
        _inputMaterials.Clear();
        UpgradeMaterialDrop firstMaterial = null, secondMaterial = null;
        SlotMaterial slotMaterial = null;
        var materialCount = 0;
        var slotCount = 0;
        var half = Vector3.Scale(_intake.size * 0.5f, transform.lossyScale);
        var hits = Physics.OverlapBox(transform.TransformPoint(_intake.center), half, transform.rotation,
            LayerMask.GetMask("PhysGrabObject"), QueryTriggerInteraction.Ignore);
        foreach (var hit in hits)
        {
            var body = hit.attachedRigidbody;
            if (body == null) continue;
            // Materials are checked before slot cubes and weapons, so each body is classed at most
            // once; slot cubes still for sale are ignored.
            if (body.TryGetComponent<UpgradeMaterialDrop>(out var material))
            {
                if (_inputMaterials.Add(material))
                {
                    if (materialCount == 0) firstMaterial = material;
                    else if (materialCount == 1) secondMaterial = material;
                    materialCount++;
                }
            }
            else if (body.TryGetComponent<SlotMaterial>(out var slotCube) && !slotCube.ForSale)
            {
                slotMaterial = slotCube;
                slotCount++;
            }
            else if (body.GetComponentInChildren(_gun) != null || body.GetComponentInChildren(_melee) != null)
                _weapons.Add(body);
        }
        // Exchange mode needs exactly two distinct materials of one type and nothing else in the
        // tray.
        if (_weapons.Count == 0 && slotCount == 0 && materialCount == 2 &&
            firstMaterial != null && secondMaterial != null && firstMaterial.Type == secondMaterial.Type)
        {
            _pendingWeapon = null;
            CheckExchange(firstMaterial, secondMaterial);
            return;
        }
        // Any other content ends a pending exchange, so returning to two materials later starts a
        // fresh attempt.
        _pendingExchange = null;
        // An upgrade needs exactly one weapon, one material and one slot cube; anything else
        // clears the pending weapon.
        if (_weapons.Count != 1 || materialCount != 1 || slotCount != 1 || firstMaterial == null || slotMaterial == null)
        {
            _pendingWeapon = null;
            return;
        }
        // _weapons holds exactly one body here, so this loop body runs once.
        foreach (var weapon in _weapons)
        {
            if (_pendingWeapon != weapon || _pendingMaterial != firstMaterial || _pendingSlot != slotMaterial)
            {
                _pendingWeapon = weapon;
                _pendingMaterial = firstMaterial;
                _pendingSlot = slotMaterial;
                _attempted = false;
            }
            // Returning while any item is still held keeps the pending combination, so the upgrade
            // happens on a later scan once everything is let go.
            if (!IsReleased(weapon) || !IsReleased(firstMaterial.GetComponent<Rigidbody>()) ||
                !IsReleased(slotMaterial.GetComponent<Rigidbody>())) return;
            if (_attempted) return;
            _attempted = true;
            var slots = weapon.GetComponent<WeaponSlots>() ?? weapon.gameObject.AddComponent<WeaponSlots>();
            // && binds tighter than ||, so any material other than the two battery types counts as
            // having a battery, while those two need a battery component on the weapon.
            var hasBattery = firstMaterial.Type != WeaponUpgradeStation.Upgrades.UpgradeType.BatteryCapacity
                && firstMaterial.Type != WeaponUpgradeStation.Upgrades.UpgradeType.BatteryConsumptionImmunity
                || weapon.GetComponentInChildren(_battery) != null;
            // A slot of the same type is leveled when one exists; null asks the engine to create a
            // new slot.
            var existingSlot = FindMatchingSlot(slots.State, firstMaterial.Type);
            var result = Plugin.Engine.TryApply(
                slots.State, firstMaterial.Type, hasBattery, true, true, existingSlot);
            if (result != WeaponUpgradeStation.Upgrades.UpgradeResult.Success)
            {
                _log?.LogInfo($"Truck upgrade station rejected upgrade: {result}.");
                return;
            }
            // The items are consumed and removed from the session before the weapon's new state is
            // applied and published.
            _materials.Remove(firstMaterial);
            RunUpgradeInventory.Consume(firstMaterial, slotMaterial);
            MultiplayerSession.RemoveMaterial(firstMaterial);
            MultiplayerSession.RemoveMaterial(slotMaterial);
            if (firstMaterial.Type == WeaponUpgradeStation.Upgrades.UpgradeType.BatteryCapacity) WeaponBatteryPatch.ApplyCapacity(weapon, slots.State, false);
            RunUpgradeInventory.RememberWeapon(weapon, slots);
            MultiplayerSession.PublishWeapon(weapon, slots);
            // A new slot is taken to be the last one: a weapon that had 2 slots reports index 2
            // after the upgrade.
            var changedSlot = existingSlot ?? slots.State.SlotCount - 1;
            var slotInfo = slots.State.GetSlot(changedSlot);
            var action = existingSlot.HasValue ? "leveled slot" : "created slot";
            _log?.LogInfo($"Truck upgrade station {action}: {slotInfo.Type} Lv{slotInfo.Level} on {weapon.name}. Total slots: {slots.State.SlotCount}.");
        }
    }

    /// <summary>
    /// Turns a pair of same-type materials into one slot cube once both are released, trying at
    /// most once per pair.
    /// </summary>
    private void CheckExchange(UpgradeMaterialDrop first, UpgradeMaterialDrop second)
    {
        // Ordering by instance ID makes the pair compare equal no matter which order the overlap
        // returned it in.
        if (first.GetInstanceID() > second.GetInstanceID()) (first, second) = (second, first);
        if (_pendingMaterial != first || _pendingExchange != second)
        {
            _pendingMaterial = first;
            _pendingExchange = second;
            _attempted = false;
        }
        if (!IsReleased(first.GetComponent<Rigidbody>()) || !IsReleased(second.GetComponent<Rigidbody>())) return;
        if (_attempted) return;
        _attempted = true;
        try
        {
            // The cube is spawned 0.38 above the tray before the inputs are recorded and removed;
            // a throw anywhere here is logged and not retried for the same pair.
            var slotMaterial = UpgradeMaterialDrop.SpawnSlotMaterial(transform.position + Vector3.up * 0.38f);
            RunUpgradeInventory.RecordExchange(first, second, slotMaterial);
            _materials.Remove(first);
            _materials.Remove(second);
            MultiplayerSession.RemoveMaterial(first);
            MultiplayerSession.RemoveMaterial(second);
            _log?.LogInfo($"Truck upgrade station exchanged two {first.Type} materials for one slot cube.");
        }
        catch (System.Exception exception)
        {
            _log?.LogWarning("Truck upgrade station could not exchange materials: " + exception.Message);
        }
    }

    /// <summary>
    /// Picks the lowest-level slot of the given type, keeping the earlier index on ties. For
    /// example, [Fire Lv2, Damage Lv1, Fire Lv1] with Fire gives 2, and no Fire slot gives null.
    /// </summary>
    private static int? FindMatchingSlot(WeaponUpgradeStation.Upgrades.WeaponUpgradeState state,
        WeaponUpgradeStation.Upgrades.UpgradeType type)
    {
        int? selected = null;
        var selectedLevel = int.MaxValue;
        for (var index = 0; index < state.SlotCount; index++)
        {
            var slot = state.GetSlot(index);
            if (slot.Type != type) continue;
            if (selected == null || slot.Level < selectedLevel)
            {
                selected = index;
                selectedLevel = slot.Level;
            }
        }
        return selected;
    }

    /// <summary>
    /// True only when nobody holds the body. In a room, the local client must own its PhotonView,
    /// and the remote grabber list must be empty as well as grabbedLocal being false.
    /// </summary>
    private static bool IsReleased(Rigidbody body)
    {
        var phys = body.GetComponent(_grabbable);
        var view = body.GetComponent<PhotonView>();
        if (MultiplayerSession.InRoom && (view == null || !view.IsMine)) return false;
        if (phys == null) return false;
        if (_grabbedLocal?.GetValue(phys) is not bool local || local != false) return false;
        if (!MultiplayerSession.InRoom) return true;
        return _playersGrabbing?.GetValue(phys) is System.Collections.IList list && list.Count == 0;
    }

    private void AddBasinPart(string name, Vector3 position, Vector3 size, Color color)
    {
        AddToolboxPart(transform, name, position, size, color, 0f, true);
    }

    /// <summary>
    /// Adds a coloured cube primitive under parent, turned by angle about its local z axis.
    /// Non-solid parts lose their collider, so decoration never blocks items. The property block
    /// sets both common colour names without creating new material instances.
    /// </summary>
    private static void AddToolboxPart(Transform parent, string name, Vector3 position, Vector3 size, Color color, float angle = 0f, bool solid = false)
    {
        var part = GameObject.CreatePrimitive(PrimitiveType.Cube);
        part.name = name;
        part.transform.SetParent(parent, false);
        part.transform.localPosition = position;
        part.transform.localRotation = Quaternion.Euler(0f, 0f, angle);
        part.transform.localScale = size;
        if (!solid) part.GetComponent<Collider>().enabled = false;
        var properties = new MaterialPropertyBlock();
        properties.SetColor("_Color", color);
        properties.SetColor("_BaseColor", color);
        part.GetComponent<MeshRenderer>().SetPropertyBlock(properties);
    }

    /// <summary>
    /// Probes a 0.03-radius sphere with triggers included, because room volumes are triggers, and
    /// accepts any hit whose parent room volume has its Truck flag set.
    /// </summary>
    private static bool InsideTruck(Vector3 position, int roomMask)
    {
        foreach (var hit in Physics.OverlapSphere(position, 0.03f, roomMask, QueryTriggerInteraction.Collide))
            if (hit.GetComponentInParent(_roomVolume) is Component room && _truckFlag?.GetValue(room) is bool truck && truck)
                return true;
        return false;
    }

    /// <summary>
    /// GetComponentInParent maps a material's child colliders to the material itself; destroyed
    /// entries are pruned first so the logged count stays accurate.
    /// </summary>
    private void OnTriggerEnter(Collider other)
    {
        var material = other.GetComponentInParent<UpgradeMaterialDrop>();
        _materials.RemoveWhere(entry => entry == null);
        if (material != null && _materials.Add(material))
            _log?.LogInfo($"Truck upgrade station detected material: {material.Type}. Materials inside: {_materials.Count}.");
    }

    private void OnTriggerExit(Collider other)
    {
        var material = other.GetComponentInParent<UpgradeMaterialDrop>();
        if (material != null && _materials.Remove(material))
            _log?.LogInfo($"Truck upgrade station removed material: {material.Type}. Materials inside: {_materials.Count}.");
    }

    /// <summary>
    /// Binds the saved solo offset and resolves the player, camera and aim-transform members that
    /// Update needs for moving the tray.
    /// </summary>
    internal static void ConfigurePlacement(ConfigFile config)
    {
        _placementOffset = config.Bind("Station Placement", "ChargerOffset", "",
            "Solo placement override saved by F8. Clear this setting to restore the default shutter placement.");
        var player = AccessTools.TypeByName("PlayerAvatar");
        var camera = AccessTools.TypeByName("PlayerLocalCamera");
        _placementPlayer = AccessTools.Field(player, "instance");
        _placementCamera = AccessTools.Field(player, "localCamera");
        _placementAim = AccessTools.Method(camera, "GetOverrideTransform");
    }

    /// <summary>
    /// Movement is enabled only when the player instance is static and the aim method returns a
    /// Transform. Only colliders enabled now are captured, so SetMoving never turns on the
    /// decorative parts' disabled colliders.
    /// </summary>
    private void InitializePlacement(Vector3 origin, Quaternion rotation, bool canMove)
    {
        _placementOrigin = origin;
        _placementRotation = rotation;
        _canMoveStation = canMove && _placementPlayer?.IsStatic == true &&
            _placementCamera != null && _placementAim?.ReturnType == typeof(Transform);
        if (_canMoveStation) _placementColliders = System.Array.FindAll(
            GetComponentsInChildren<Collider>(), collider => collider.enabled);
    }

    /// <summary>
    /// Parses "x,z" or "x,z,yaw" with the invariant culture. x and z must be finite; yaw is kept
    /// only if it parses and |yaw| &lt;= 360, so NaN or infinity leaves it at 0. "0.5,-1,30" gives
    /// offset (0.5, 0, -1) and yaw 30.
    /// </summary>
    private static bool TryReadPlacementOffset(out Vector3 offset, out float yaw)
    {
        offset = Vector3.zero;
        yaw = 0f;
        var parts = _placementOffset.Value.Split(',');
        if (parts.Length is not (2 or 3)) return false;
        if (!float.TryParse(parts[0], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var x) ||
            !float.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var z) ||
            float.IsNaN(x) || float.IsInfinity(x) || float.IsNaN(z) || float.IsInfinity(z)) return false;
        if (parts.Length == 3 && float.TryParse(parts[2], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var savedYaw) && Mathf.Abs(savedYaw) <= 360f)
            yaw = savedYaw;
        offset = new Vector3(x, 0f, z);
        return true;
    }

    /// <summary>
    /// Casts down from just above the anchor height (0.75 in preparation, 0.25 otherwise) for 3
    /// units onto the Default layer and rests the tray 0.04 above the hit. With an anchor at y 10
    /// in a level, the ray covers y 10.25 down to 7.25.
    /// </summary>
    private static bool TrySnapToFloor(ref Vector3 position, float anchorHeight, bool preparation, bool custom = false)
    {
        if (!Physics.Raycast(new Vector3(position.x, anchorHeight + (preparation ? 0.75f : 0.25f), position.z),
                Vector3.down, out var floor, 3f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
            return false;
        position.y = floor.point.y + 0.04f;
        // Custom and preparation placements skip the truck-volume check; all others must land
        // inside a truck room.
        return custom || preparation || InsideTruck(position, LayerMask.GetMask("RoomVolume"));
    }

    /// <summary>
    /// Solo-only move mode, ignored while the cursor is shown. F8 starts within 2.5 units of the
    /// aim, F6/F7 turn 5 degrees per press, F8 saves and F9 restores the pose from when the move
    /// began.
    /// </summary>
    private void Update()
    {
        if (!_canMoveStation || MultiplayerSession.InRoom || Cursor.visible) return;
        var start = Input.GetKeyDown(KeyCode.F8);
        if (!_movingStation && !start) return;
        if (_movingStation && Input.GetKeyDown(KeyCode.F9))
        {
            transform.SetPositionAndRotation(_previousPosition, _previousRotation);
            SetMoving(false);
            return;
        }
        if (_placementPlayer.GetValue(null) is not Component player || player == null ||
            _placementCamera.GetValue(player) is not Component camera || camera == null ||
            _placementAim.Invoke(camera, null) is not Transform aim || aim == null)
        {
            _validPlacement = false;
            return;
        }
        // The F8 press that starts a move returns here, so that same press cannot save straight
        // away.
        if (!_movingStation)
        {
            if (Vector3.Distance(aim.position, transform.position) <= 2.5f)
            {
                _previousPosition = transform.position;
                _previousRotation = transform.rotation;
                SetMoving(true);
            }
            return;
        }

        var turn = (Input.GetKeyDown(KeyCode.F7) ? 1 : 0) - (Input.GetKeyDown(KeyCode.F6) ? 1 : 0);
        var candidateRotation = transform.rotation * Quaternion.Euler(0f, 5f * turn, 0f);
        // Candidates more than 0.5 units above or below the starting height are rejected, which
        // keeps the tray from being dropped onto other floors.
        _validPlacement = TryGetPlacement(aim, ref candidateRotation, out var candidatePosition) &&
            Mathf.Abs(candidatePosition.y - _previousPosition.y) <= 0.5f;
        if (!_validPlacement) return;
        transform.SetPositionAndRotation(candidatePosition, candidateRotation);
        if (!start) return;

        // Stores the pose in the origin's frame, the inverse of Place's rotation * offset, with
        // yaw as a signed delta in [-180, 180]. Round-trip "R" formatting lets
        // TryReadPlacementOffset get the exact values back.
        var localPosition = Quaternion.Inverse(_placementRotation) * (transform.position - _placementOrigin);
        var yaw = Mathf.DeltaAngle(_placementRotation.eulerAngles.y, candidateRotation.eulerAngles.y);
        _placementOffset.Value = System.FormattableString.Invariant(
            $"{localPosition.x:R},{localPosition.z:R},{yaw:R}");
        _log?.LogInfo("Upgrade station position saved. ChargerOffset = " + _placementOffset.Value);
        SetMoving(false);
    }

    /// <summary>
    /// Finds a floor spot along the aim ray. For a near-vertical hit (|normal.y| &lt;= 0.15), it
    /// steps 0.36 out from the wall, casts down from 0.55 above the starting height, and turns the
    /// tray to face away from the wall. Only surfaces with normal.y &gt;= 0.9 are accepted.
    /// </summary>
    private bool TryGetPlacement(Transform aim, ref Quaternion rotation, out Vector3 position)
    {
        position = default;
        var floorMask = LayerMask.GetMask("Default");
        if (!Physics.Raycast(aim.position, aim.forward, out var hit, float.PositiveInfinity,
                floorMask, QueryTriggerInteraction.Ignore))
            return false;
        if (Mathf.Abs(hit.normal.y) <= 0.15f)
        {
            var outward = Vector3.ProjectOnPlane(hit.normal, Vector3.up).normalized;
            var wallCheck = hit.point + outward * 0.36f;
            wallCheck.y = _previousPosition.y + 0.55f;
            if (!Physics.Raycast(wallCheck, Vector3.down, out hit, 1.1f, floorMask, QueryTriggerInteraction.Ignore))
                return false;
            rotation = Quaternion.LookRotation(outward);
        }
        position = hit.point + Vector3.up * 0.04f;
        return hit.normal.y >= 0.9f;
    }

    /// <summary>
    /// The tray's parts are created on the Default layer that TryGetPlacement searches, so their
    /// colliders are off during a move to keep the aim ray from hitting the tray itself.
    /// </summary>
    private void SetMoving(bool moving)
    {
        _movingStation = moving;
        _validPlacement = false;
        foreach (var collider in _placementColliders) collider.enabled = !moving;
    }
    /// <summary>
    /// Draws only on Repaint events: a 420-wide box centred horizontally at three quarters of the
    /// screen height, with hints that depend on whether the current aim is a valid spot.
    /// </summary>
    private void OnGUI()
    {
        if (!_movingStation || Cursor.visible ||
            Event.current.type != EventType.Repaint) return;
        var help = _validPlacement
            ? "F6 / F7  Rotate on floor     F8  Save     F9  Cancel"
            : "Aim at the floor or shutter     F9  Cancel";
        GUI.Box(new Rect((Screen.width - 420f) * 0.5f, Screen.height * 0.75f, 420f, 28f), help);
    }

    /// <summary>
    /// Adds collider-less decoration under one child so a single 180-degree turn puts the front
    /// details toward the anchor. The lid hinges at the rear top edge and tilts 7 degrees about its
    /// x axis.
    /// </summary>
    private void BuildToolboxDetails(bool facesAnchor)
    {
        var details = new GameObject("Toolbox details").transform;
        details.SetParent(transform, false);
        details.localRotation = Quaternion.Euler(0f, facesAnchor ? 0f : 180f, 0f);
        var steel = new Color(0.35f, 0.39f, 0.23f);
        var steelLight = new Color(0.49f, 0.52f, 0.34f);
        var interior = new Color(0.21f, 0.23f, 0.18f);
        var shadow = new Color(0.12f, 0.13f, 0.12f);
        var tool = new Color(0.61f, 0.64f, 0.64f);
        var orange = new Color(0.94f, 0.46f, 0.12f);
        var halfDepth = BasinDepth * 0.5f;
        var rearHeight = 0.24f;
        var lidTilt = -7f;

        var lid = new GameObject("Open lid").transform;
        lid.SetParent(details, false);
        lid.localPosition = new Vector3(0f, rearHeight, -halfDepth + 0.05f);
        lid.localRotation = Quaternion.Euler(lidTilt, 0f, 0f);
        AddToolboxPart(lid, "Lid shell", new Vector3(0f, 0.24f, 0f), new Vector3(2.22f, 0.48f, 0.07f), steel);
        AddToolboxPart(lid, "Lid lining", new Vector3(0f, 0.23f, 0.039f), new Vector3(2.04f, 0.34f, 0.02f), interior);
        AddToolboxPart(lid, "Reinforced lid edge", new Vector3(0f, 0.47f, 0.018f), new Vector3(2.22f, 0.065f, 0.095f), steelLight);
        AddToolboxPart(lid, "Tool rail", new Vector3(0f, 0.25f, 0.061f), new Vector3(1.75f, 0.1f, 0.025f), shadow);
        AddToolboxPart(lid, "Hex key shank", new Vector3(-0.72f, 0.23f, 0.082f), new Vector3(0.037f, 0.24f, 0.027f), tool);
        AddToolboxPart(lid, "Hex key tip", new Vector3(-0.63f, 0.34f, 0.082f), new Vector3(0.21f, 0.037f, 0.027f), tool);
        AddToolboxPart(lid, "Screwdriver shaft", new Vector3(-0.23f, 0.26f, 0.087f), new Vector3(0.34f, 0.025f, 0.028f), tool);
        AddToolboxPart(lid, "Screwdriver grip", new Vector3(0.065f, 0.26f, 0.09f), new Vector3(0.26f, 0.07f, 0.06f), orange);
        AddToolboxPart(lid, "Pliers jaw left", new Vector3(0.59f, 0.34f, 0.087f), new Vector3(0.04f, 0.13f, 0.035f), tool, -20f);
        AddToolboxPart(lid, "Pliers jaw right", new Vector3(0.66f, 0.34f, 0.087f), new Vector3(0.04f, 0.13f, 0.035f), tool, 20f);
        AddToolboxPart(lid, "Pliers grip left", new Vector3(0.58f, 0.2f, 0.09f), new Vector3(0.05f, 0.16f, 0.045f), orange, -22f);
        AddToolboxPart(lid, "Pliers grip right", new Vector3(0.67f, 0.2f, 0.09f), new Vector3(0.05f, 0.16f, 0.045f), orange, 22f);

        AddToolboxPart(details, "Front lip", new Vector3(0f, 0.255f, halfDepth - 0.035f), new Vector3(2.16f, 0.025f, 0.07f), steelLight);
        AddToolboxPart(details, "Orange clasp", new Vector3(0f, 0.16f, halfDepth), new Vector3(0.27f, 0.14f, 0.045f), orange);
        AddToolboxPart(details, "Clasp inset", new Vector3(0f, 0.17f, halfDepth + 0.026f), new Vector3(0.14f, 0.048f, 0.014f), shadow);
        foreach (var side in new[] { -1f, 1f })
        {
            AddToolboxPart(details, "Lid hinge", new Vector3(side * 0.77f, rearHeight, -halfDepth + 0.055f), new Vector3(0.21f, 0.08f, 0.065f), tool);
            AddToolboxPart(details, "Corner guard", new Vector3(side * 1.1f, 0.11f, halfDepth - 0.041f), new Vector3(0.115f, 0.19f, 0.089f), shadow);
            AddToolboxPart(details, "Fastener", new Vector3(side * 0.82f, 0.16f, halfDepth + 0.008f), new Vector3(0.04f, 0.04f, 0.015f), tool);
        }
    }

    /// <summary>
    /// Waits one frame and stops if the anchor was destroyed. In multiplayer it waits up to 30
    /// real-time seconds for the session to become usable, then places the tray only during
    /// preparation or a level and logs any exception.
    /// </summary>
    private static IEnumerator PlaceAfterTruckAwake(Transform anchor)
    {
        yield return null;
        if (anchor == null) yield break;
        var waitForRun = _isMultiplayer?.Invoke() == true;
        if (waitForRun)
        {
            var deadline = Time.realtimeSinceStartup + 30f;
            while (anchor != null && !MultiplayerSession.CanUse && Time.realtimeSinceStartup < deadline)
                yield return null;
            if (anchor == null || !MultiplayerSession.CanUse) yield break;
        }
        try
        {
            var preparation = _runIsPreparation?.Invoke() == true;
            if ((preparation || _runIsLevel?.Invoke() == true) && (!waitForRun || MultiplayerSession.CanUse))
                Place(anchor, preparation);
        }
        catch (System.Exception exception)
        {
            _log?.LogWarning("Truck upgrade station placement failed: " + exception.Message);
        }
    }
}
