/*
 * Shows toasts by copying a prefab under a parent, through static calls that use the last Toaster
 * to wake. Toast fails before any Toaster has woken, since instance is then still null.
 */
using UnityEngine;

public class Toaster : MonoBehaviour
{
    [SerializeField] private GameObject toastPrefab;
    [SerializeField] private Transform toastParent;

    private static Toaster instance;

    private void Awake()
    {
        instance = this;
    }

    public static void Toast(string text)
    {
        Instantiate(instance.toastPrefab, instance.toastParent).GetComponent<Toast>().SetToast(text);
    }

    public static void RemoveToast(Toast toast)
    {
        Destroy(toast.gameObject);
    }
}
