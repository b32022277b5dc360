/*
 * Checks the on-hit upgrade effects against an enemy spawned 5 ahead of the guns: bonus damage,
 * its split across shotgun pellets, electric stun, fire burn and life steal. Weapon applies each
 * slot level through Plugin.Engine. Level loads a level without the charger and without resetting
 * progress, and DisplayTests reuses both.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using WeaponUpgradeStation.Integration;
using WeaponUpgradeStation.Upgrades;
using Xunit;

namespace WeaponUpgradeStation.Tests;

public class HitTests
{
    internal const string Handgun = "Item Gun Handgun";

    internal static RunManager Level()
    {
        var run = Host.Run();
        run.ChangeLevel(RunManager.LevelType.Level, charger: false);
        return run;
    }

    // A weapon whose WeaponSlots got each slot and level through the engine; no slots given: none added.
    internal static GameObject Weapon(string name, Vector3 position, params (UpgradeType Type, int Level)[] slots)
    {
        var weapon = RunManager.instance.SpawnItem(name, position, Quaternion.identity);
        if (slots.Length == 0) return weapon;
        var state = weapon.AddComponent<WeaponSlots>().State;
        foreach (var (type, level) in slots)
            for (var at = 0; at < level; at++)
                Assert.Equal(UpgradeResult.Success, Plugin.Engine.TryApply(state, type, true, true, true, at == 0 ? null : state.SlotCount - 1));
        return weapon;
    }

    // 5 ahead of the guns placed at (x, 1, 0), which aim along +z.
    private static Enemy Enemy(RunManager run, int health = 1000) => run.SpawnEnemy(EnemyParent.Difficulty.Difficulty1, new Vector3(0f, 0f, 5f), health: health);

    private static void Shoot(GameObject gun) => gun.GetComponent<ItemGun>().Shoot();

    [Fact]
    public void BonusDamageIsAddedForTheHitOnly()
    {
        var run = Level();
        var enemy = Enemy(run);
        Shoot(Weapon(Handgun, new Vector3(0f, 1f, 0f), (UpgradeType.Damage, 2)));
        Assert.Equal(1000 - 30 - 20, enemy.Health.healthCurrent);
        // The handgun did 30 + 20 at Damage level 2. This sword, 1 short of the enemy, does 40 +
        // 20 at level 1, yet its hurtCollider.enemyDamage still reads 40, and a plain handgun then
        // does only 30.
        var sword = Weapon("Item Melee Sword", new Vector3(0f, 1f, 4f), (UpgradeType.Damage, 1)).GetComponent<ItemMelee>();
        sword.Swing();
        Assert.Equal(950 - 40 - 20, enemy.Health.healthCurrent);
        Assert.Equal(40, sword.hurtCollider.enemyDamage);
        Shoot(Weapon(Handgun, new Vector3(0.3f, 1f, 0f)));
        Assert.Equal(890 - 30, enemy.Health.healthCurrent);
    }

    [Fact]
    public void ShotgunSplitsTheBonusAcrossPellets()
    {
        var run = Level();
        var enemy = Enemy(run);
        int start;
        // Host.Log is read under its lock, and only lines after start are kept, so hits logged
        // earlier are left out.
        lock (Host.Log) start = Host.Log.Count;
        using (Host.Set("Effect.Damage", "LogHits", true))
            Shoot(Weapon("Item Gun Shotgun", new Vector3(0f, 1f, 0f), (UpgradeType.Damage, 1)));
        Assert.Equal(1000 - 3 * 15 - 10, enemy.Health.healthCurrent);
        string[] hits;
        lock (Host.Log) hits = Host.Log.Skip(start).Where(line => line.Contains("(shotgun pellet)")).ToArray();
        // The bonus of 10 is split over three 15-damage pellets as 3, 3 and 4, so the enemy loses
        // 3 * 15 + 10 = 55.
        Assert.Equal(new[] { "15 -> 18", "15 -> 18", "15 -> 19" }, hits.Select(line => Regex.Match(line, @"15 -> \d+").Value));
    }

    [Fact]
    public void ElectricStunsOncePerReapplyDelay()
    {
        var run = Level();
        var stun = Enemy(run).StateStunned;
        using var chance = Host.Set("Effect.Electric", "RangedProcChance", 1f);
        using var delay = Host.Set("Effect.Electric", "ReapplyDelaySeconds", 2f);
        var gun = Weapon(Handgun, new Vector3(0f, 1f, 0f), (UpgradeType.Electric, 2));
        Shoot(gun);
        // The first shot stuns for 1 s. A shot 0.5 s later is inside the 2 s delay, so the timer
        // keeps falling to about 0.5. After 2.1 s in all, a third shot stuns for 1 s again.
        Assert.Equal(1f, stun.stunTimer);
        Host.Frames(0.5f);
        Shoot(gun);
        Assert.InRange(stun.stunTimer, 0.4f, 0.6f);
        Host.Frames(1.6f);
        Shoot(gun);
        Assert.Equal(1f, stun.stunTimer);
    }

    [Fact]
    public void FireBurnsOneTickPerSecondThenStops()
    {
        var run = Level();
        var health = Enemy(run).Health;
        using var duration = Host.Set("Effect.Fire", "BurnDurationSeconds", 3f);
        Shoot(Weapon(Handgun, new Vector3(0f, 1f, 0f), (UpgradeType.Fire, 1)));
        // The hit alone does 30. After 1.5 s one tick has taken 5, and by 5.5 s the 3 s burn has
        // ticked three times (15) and stopped.
        Assert.Equal(970, health.healthCurrent);
        Host.Frames(1.5f);
        Assert.Equal(965, health.healthCurrent);
        Host.Frames(4f);
        Assert.Equal(970 - 15, health.healthCurrent);
        // Hits less than a second apart keep the burn ticking each second.
        var gun = Weapon(Handgun, new Vector3(0.3f, 1f, 0f), (UpgradeType.Fire, 1));
        Shoot(gun);
        Host.Frames(0.8f);
        Shoot(gun);
        Host.Frames(0.8f);
        Shoot(gun);
        Host.Frames(0.5f);
        // Shots land at 0, 0.8 and 1.6 s and health is read at 2.1 s: 90 comes from the hits and
        // 10 from two ticks.
        Assert.Equal(955 - 90 - 10, health.healthCurrent);
    }

    [Fact]
    public void LifeStealHealsTheShooterOncePerCooldown()
    {
        var run = Level();
        var enemy = Enemy(run, 100);
        // With no level-1 drop, the kill adds nothing to the scene. The gun is grabbed so the
        // player holds it as the shooter.
        using var drops = Host.Set("Enemy Drops", "Level1Chance", 0f);
        var player = run.player.playerHealth;
        player.health = 50;
        var gun = Weapon(Handgun, new Vector3(0f, 1f, 0f), (UpgradeType.LifeSteal, 1));
        run.player.physGrabber.Grab(gun.GetComponent<PhysGrabObject>());
        Shoot(gun);
        Shoot(gun);
        // Two quick shots heal 5 only once. Two more after 0.55 s heal 5 again and kill the
        // 100-health enemy (4 * 30), and a later shot heals nothing.
        Assert.Equal(55, player.health);
        Host.Frames(0.55f);
        Shoot(gun);
        Shoot(gun);
        Assert.Equal(60, player.health);
        Assert.True(enemy.Health.dead);
        Host.Frames(0.55f);
        Shoot(gun);
        Assert.Equal(60, player.health);
    }
}
