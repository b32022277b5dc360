/*
 * A weapon's upgrades as an ordered list of slots, each holding a type and a level. New slots
 * start at level 1, and slot indices stay stable because slots are only appended.
 */
namespace WeaponUpgradeStation.Upgrades;

[System.Serializable]
public readonly struct UpgradeSlot
{
    public UpgradeType Type { get; }
    public int Level { get; }

    internal UpgradeSlot(UpgradeType type, int level)
    {
        Type = type;
        Level = level;
    }
}

[System.Serializable]
public sealed class WeaponUpgradeState
{
    private readonly System.Collections.Generic.List<UpgradeSlot> _slots = new System.Collections.Generic.List<UpgradeSlot>();

    public int SlotCount => _slots.Count;
    public UpgradeSlot GetSlot(int index) => _slots[index];

    internal void AddSlot(UpgradeType type, int level = 1)
    {
        _slots.Add(new UpgradeSlot(type, level));
    }

    /// <summary>
    /// Slots are readonly structs, so the entry is replaced rather than changed. There is no
    /// overflow check here; TryApply checks for int.MaxValue first.
    /// </summary>
    internal void LevelUp(int index)
    {
        var slot = _slots[index];
        _slots[index] = new UpgradeSlot(slot.Type, slot.Level + 1);
    }
}
