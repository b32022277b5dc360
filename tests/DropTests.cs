/*
 * Checks that an enemy kill rolls for an upgrade material and drops it, and that excluded, refused
 * or repeated deaths roll nothing. OnlyFireAlwaysDrops makes every eligible roll succeed and pick
 * Fire, and each test disposes those settings in finally. Log lines are counted before and after
 * each step, so lines from earlier tests don't skew the results.
 */
using Photon.Pun;
using UnityEngine;
using WeaponUpgradeStation.Integration;
using WeaponUpgradeStation.Upgrades;
using Xunit;

namespace WeaponUpgradeStation.Tests;

public class DropTests
{
    private static List<IDisposable> OnlyFireAlwaysDrops()
    {
        var settings = new List<IDisposable> { Host.Set("Enemy Drops", "LogRolls", true), Host.Set("Enemy Drops", "Level1Chance", 1f), Host.Set("Enemy Drops", "Level2Chance", 1f) };
        // Every upgrade type gets weight 0 except Fire, so Fire is the only material a roll can
        // pick.
        foreach (var type in UpgradeDefinition.Types) settings.Add(Host.Set("Drop Weights", type.ToString(), type == UpgradeType.Fire ? 1f : 0f));
        return settings;
    }

    private static RunManager Level()
    {
        var run = Host.Run();
        run.ResetProgress();
        run.ChangeLevel(RunManager.LevelType.Level);
        Host.Frames(0.2f);
        return run;
    }

    private static UpgradeMaterialDrop[] Drops() => UnityEngine.Object.FindObjectsByType<UpgradeMaterialDrop>(FindObjectsSortMode.None);

    private static Enemy Kill(RunManager run, EnemyParent.Difficulty difficulty, Type part = null)
    {
        // 100 damage is expected to kill every enemy spawned here. The assertion keeps a failed
        // kill from passing as a skipped drop.
        var enemy = run.SpawnEnemy(difficulty, new Vector3(3f, 0f, 8f), part);
        enemy.Health.Hurt(100, Vector3.forward);
        Assert.True(enemy.Health.dead);
        return enemy;
    }

    [Fact]
    public void KilledEnemyDropsMaterialAboveDeathPoint()
    {
        var settings = OnlyFireAlwaysDrops();
        try
        {
            var run = Level();
            var rolls = Host.CountLogged("Enemy drop roll: enemy level 2, material Fire.");
            var spawned = Host.CountLogged("Upgrade material spawned: Fire.");
            Kill(run, EnemyParent.Difficulty.Difficulty2);
            var drop = Assert.Single(Drops());
            Assert.Equal(UpgradeType.Fire, drop.Type);
            // The drop appears 0.5 above the point (3, 0, 8) where the enemy died.
            Assert.True(Vector3.Distance(new Vector3(3f, 0.5f, 8f), drop.transform.position) < 0.001f);
            Assert.Equal(LayerMask.NameToLayer("PhysGrabObject"), drop.gameObject.layer);
            Assert.NotNull(drop.GetComponent<PhysGrabObject>());
            Assert.Equal(rolls + 1, Host.CountLogged("Enemy drop roll: enemy level 2, material Fire."));
            Assert.Equal(spawned + 1, Host.CountLogged("Upgrade material spawned: Fire."));
        }
        finally { settings.ForEach(setting => setting.Dispose()); }
    }

    [Fact]
    public void DeathsThatMustNotDropLeaveNothing()
    {
        var settings = OnlyFireAlwaysDrops();
        try
        {
            var run = Level();
            Enemy dead;
            // Only this level-2 kill runs at chance 0. The dead enemy is kept for the repeated
            // death RPC below.
            using (Host.Set("Enemy Drops", "Level2Chance", 0f)) dead = Kill(run, EnemyParent.Difficulty.Difficulty2);
            var gnome = Host.CountLogged("Enemy drop skipped: level 1 Gnome is excluded.");
            var banger = Host.CountLogged("Enemy drop skipped: level 1 Banger is excluded.");
            // Level1Chance is still 1, so these two deaths drop nothing only because gnome and
            // banger are excluded at level 1.
            Kill(run, EnemyParent.Difficulty.Difficulty1, typeof(EnemyGnome));
            Kill(run, EnemyParent.Difficulty.Difficulty1, typeof(EnemyBang));
            Assert.Equal(gnome + 1, Host.CountLogged("Enemy drop skipped: level 1 Gnome is excluded."));
            Assert.Equal(banger + 1, Host.CountLogged("Enemy drop skipped: level 1 Banger is excluded."));

            // From here on, any roll of any kind counts against the final assertion.
            var rolls = Host.CountLogged("Enemy drop roll:");
            // Death RPCs that kill nobody: one to a living enemy, a repeat to a dead one.
            var alive = run.SpawnEnemy(EnemyParent.Difficulty.Difficulty2, new Vector3(-3f, 0f, 8f));
            alive.Health.photonView.ReceiveRpc(nameof(EnemyHealth.DeathImpulseRPC), PhotonNetwork.LocalPlayer);
            Assert.False(alive.Health.dead);
            dead.Health.photonView.ReceiveRpc(nameof(EnemyHealth.DeathImpulseRPC), PhotonNetwork.LocalPlayer);

            // Inside a joined room, neither this kill nor a death RPC sent by the master client
            // may roll.
            PhotonNetwork.JoinLocalRoom("drops", 2, 1);
            try
            {
                var enemy = run.SpawnEnemy(EnemyParent.Difficulty.Difficulty2, new Vector3(0f, 0f, 8f));
                enemy.Health.Hurt(100, Vector3.forward);
                enemy.Health.photonView.ReceiveRpc(nameof(EnemyHealth.DeathImpulseRPC), PhotonNetwork.MasterClient);
                Assert.True(enemy.Health.dead);
            }
            finally { PhotonNetwork.LeaveRoom(); }
            // Level2Chance is back at 1 by now, so the missing rolls and drops come from the death
            // paths and not from chance.
            Assert.Equal(rolls, Host.CountLogged("Enemy drop roll:"));
            Assert.Empty(Drops());
        }
        finally { settings.ForEach(setting => setting.Dispose()); }
    }
}
