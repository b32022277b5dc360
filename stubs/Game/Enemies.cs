// Stand-in for the game's enemies: Enemy, EnemyParent (difficulty), EnemyHealth (damage and death), EnemyStateStunned and the EnemyGnome / EnemyBang parts.
using Photon.Pun;
using UnityEngine;

public class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }

    public Difficulty difficulty;
}

public class Enemy : MonoBehaviour
{
    public EnemyParent EnemyParent;
    public EnemyHealth Health;
    public EnemyStateStunned StateStunned;
}

public class EnemyHealth : MonoBehaviour
{
    public int healthCurrent = 100;
    public bool dead;
    public bool deadImpulse;
    public Enemy enemy;
    public PhotonView photonView;

    public void Hurt(int _damage, Vector3 _hurtDirection)
    {
        if (dead || healthCurrent <= 0 || _damage <= 0) return;
        healthCurrent = Mathf.Max(0, healthCurrent - _damage);
        if (healthCurrent > 0) return;
        deadImpulse = true;
        if (!SemiFunc.IsMultiplayer()) DeathImpulseRPC(default);
        else if (PhotonNetwork.IsMasterClient) photonView.RPC(nameof(DeathImpulseRPC), RpcTarget.All);
    }

    [PunRPC]
    public void DeathImpulseRPC(PhotonMessageInfo _info)
    {
        if (deadImpulse) dead = true;
    }
}

public class EnemyStateStunned : MonoBehaviour
{
    public float stunTimer;

    public void Set(float time) => stunTimer = Mathf.Max(stunTimer, time);

    private void Update()
    {
        if (stunTimer > 0f) stunTimer = Mathf.Max(0f, stunTimer - Time.deltaTime);
    }
}

public class EnemyGnome : MonoBehaviour
{
}

public class EnemyBang : MonoBehaviour
{
}
