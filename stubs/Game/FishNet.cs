// Stand-in for FishNet: the networked behaviour base, with its owner and client start.
using UnityEngine;

namespace FishNet.Object;

public abstract class NetworkBehaviour : MonoBehaviour
{
    public bool IsOwner { get; private set; }
    public int OwnerId { get; private set; } = -1;

    public virtual void OnStartClient() { }

    // Stand-in only: FishNet spawns a networked object on this client; the host calls this instead.
    // Like a NetworkObject, every NetworkBehaviour under this one gets the owner, then OnStartClient.
    public void Spawn(int ownerId, bool isOwner)
    {
        var behaviours = GetComponentsInChildren<NetworkBehaviour>(true);
        foreach (var behaviour in behaviours)
        {
            behaviour.OwnerId = ownerId;
            behaviour.IsOwner = isOwner;
        }
        foreach (var behaviour in behaviours) behaviour.OnStartClient();
    }
}
