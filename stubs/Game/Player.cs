// Stand-in for the game's player and grabbing: PlayerAvatar, PlayerHealth, PlayerLocalCamera, PhysGrabber, PhysGrabObject and the grab components the plug-in adds (PhysGrabObjectCollider, PhysGrabObjectImpactDetector, RoomVolumeCheck).
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    // The local player.
    public static PlayerAvatar instance;
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PhysGrabber physGrabber;
    public PlayerLocalCamera localCamera;
}

public class PlayerHealth : MonoBehaviour
{
    public int health;
    public int maxHealth;

    public void Heal(int healAmount, bool effect) => health = Mathf.Min(maxHealth, health + Mathf.Max(0, healAmount));
}

public class PlayerLocalCamera : MonoBehaviour
{
    // Its own transform is the camera: position and forward are the aim.
    public Transform GetOverrideTransform() => transform;
}

public class PhysGrabber : MonoBehaviour
{
    public bool isLocal;
    public bool grabbed;
    public PhysGrabObject grabbedPhysGrabObject;
    public PhysGrabObject currentlyLookingAtPhysGrabObject;
    public PlayerAvatar playerAvatar;

    private void Update() => ShowValue();

    // Shows the price of a shop item held or looked at in the shop.
    public void ShowValue()
    {
        if (!isLocal || WorldSpaceUIValue.instance == null) return;
        var target = grabbed ? grabbedPhysGrabObject : currentlyLookingAtPhysGrabObject;
        if (target != null && target.TryGetComponent<ItemAttributes>(out var attributes) && attributes.shopItem && SemiFunc.RunIsShop())
            WorldSpaceUIValue.instance.Show(target, attributes.value, true, Vector3.zero);
    }

    // Host API: grab and let go of an object, and look at one (null for nothing).
    public void Grab(PhysGrabObject target)
    {
        Release();
        if (target == null) return;
        grabbed = true;
        grabbedPhysGrabObject = target;
        target.grabbedLocal = isLocal;
        target.playerGrabbing.Add(this);
    }

    public void Release()
    {
        if (grabbedPhysGrabObject != null)
        {
            grabbedPhysGrabObject.playerGrabbing.Remove(this);
            if (isLocal) grabbedPhysGrabObject.grabbedLocal = false;
        }
        grabbed = false;
        grabbedPhysGrabObject = null;
    }

    public void LookAt(PhysGrabObject target) => currentlyLookingAtPhysGrabObject = target;
}

public class PhysGrabObject : MonoBehaviour
{
    public bool grabbedLocal;
    public List<PhysGrabber> playerGrabbing = new();
    public Vector3 centerPoint;

    private void Awake() => centerPoint = transform.position;

    private void Update() => centerPoint = transform.position;
}

public class PhysGrabObjectCollider : MonoBehaviour
{
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
}

public class RoomVolumeCheck : MonoBehaviour
{
}
