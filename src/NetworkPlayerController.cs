/*
 * Replaces the player's child objects with a copy of the avatar for a type: a built-in prefab, a
 * loaded model, or the dummy while a model is still missing.
 */
using UnityEngine;

public class NetworkPlayerController : MonoBehaviour
{
    private StreamOverlayCompanionController controller;

    private void Awake()
    {
        controller = FindObjectOfType<StreamOverlayCompanionController>();
    }

    public void SetAvatar(string avatarType)
    {
        // Counts down, since each Destroy can take the child out of this transform's list.
        for (int i = transform.childCount - 1; i >= 0; i--)
        {
            Destroy(transform.GetChild(i).gameObject);
        }
        GameObject model;
        // Prefabs are looked up by the upper-cased type, so "cat" finds "CAT", while models use
        // the type as given.
        if (!controller.avatarPrefabMap.TryGetValue(avatarType.ToUpper(), out model))
        {
            if (controller.avatarModelNameTypeMap.ContainsKey(avatarType))
            {
                model = controller.GetModelForAvatar(avatarType, this);
            }
            else
            {
                controller.RequestAvatar(avatarType, this);
            }
        }
        // model is still null while loading or after a request, so the dummy is shown.
        Instantiate(model ?? controller.GetAvatarDummyPrefab(), transform).SetActive(true);
    }
}
