/*
 * Draws a box beside the screen centre that lists each slot's upgrade name and level for the
 * weapon the local player holds or looks at. Initialize resolves the game's player and grabber
 * fields by reflection and must run before any drawing. If their types differ, it logs a warning
 * and OnGUI draws nothing. Each repaint reads the local player's grabber, picks the held or aimed
 * object, and looks for WeaponSlots on it or a parent.
 */
using System;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace WeaponUpgradeStation.Integration;

/// <summary>Shows the slots and levels of the upgraded weapon the local player holds or aims at.</summary>
internal sealed class WeaponUpgradeDisplay : MonoBehaviour
{
    private FieldInfo _localPlayer, _grabber, _grabbed, _held, _aimed;
    private Func<bool> _show;
    private bool _ready;

    internal void Initialize(ManualLogSource log, Func<bool> show)
    {
        _show = show;
        Type player = AccessTools.TypeByName("PlayerAvatar"), grabber = AccessTools.TypeByName("PhysGrabber"), grabbable = AccessTools.TypeByName("PhysGrabObject");
        _localPlayer = AccessTools.Field(player, "instance");
        _grabber = AccessTools.Field(player, "physGrabber");
        _grabbed = AccessTools.Field(grabber, "grabbed");
        _held = AccessTools.Field(grabber, "grabbedPhysGrabObject");
        _aimed = AccessTools.Field(grabber, "currentlyLookingAtPhysGrabObject");
        // _ready needs all five fields found with the expected types; a missing member makes it
        // false.
        _ready = _localPlayer?.IsStatic == true && _localPlayer.FieldType == player && _grabber?.FieldType == grabber &&
            _grabbed?.FieldType == typeof(bool) && _held?.FieldType == grabbable && _aimed?.FieldType == grabbable;
        if (!_ready) log.LogWarning("Weapon upgrade display unavailable: game grabber signatures differ.");
    }

    private void OnGUI()
    {
        // Draws only on Repaint events, and only while the show callback returns true and the
        // cursor is hidden.
        if (!_ready || !_show() || Cursor.visible || Event.current.type != EventType.Repaint ||
            _localPlayer.GetValue(null) is not Component player || player == null ||
            _grabber.GetValue(player) is not Component grabber || grabber == null) return;
        // A held object takes precedence over one only aimed at.
        var target = (_grabbed.GetValue(grabber) is true ? _held : _aimed).GetValue(grabber) as Component;
        // GetComponentInParent lets an aimed-at child part of the weapon still find its slots.
        var slots = target != null ? target.GetComponentInParent<WeaponSlots>() : null;
        if (slots == null || slots.State.SlotCount == 0) return;
        var text = new StringBuilder();
        for (var index = 0; index < slots.State.SlotCount; index++)
        {
            var slot = slots.State.GetSlot(index);
            if (index > 0) text.Append('\n');
            text.Append(UpgradeMaterialAppearance.Name(slot.Type)).Append(" Lv").Append(slot.Level);
        }
        // The box grows by 22 per slot plus 10 of padding: 3 slots give 76. It is centred
        // vertically and starts 40 right of the screen centre.
        var height = 10f + 22f * slots.State.SlotCount;
        GUI.Box(new Rect(Screen.width * 0.5f + 40f, (Screen.height - height) * 0.5f, 220f, height), text.ToString());
    }
}
