/*
 * Holds the avatar type a player carries over the network and, once the player is spawned, hands
 * it to the player's controller.
 */
using MLAPI;
using MLAPI.NetworkVariable;

public class NetworkPlayer : NetworkBehaviour
{
    public NetworkVariableString avatarType = new NetworkVariableString();

    public override void NetworkStart()
    {
        GetComponent<NetworkPlayerController>().SetAvatar(avatarType.Value);
    }

    public string GetActualAvatarType()
    {
        return avatarType.Value;
    }
}
