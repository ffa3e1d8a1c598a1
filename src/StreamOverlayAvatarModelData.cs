
/// <summary>
/// Target for a model's data.json; with no fields it keeps nothing from the JSON.
/// </summary>
[Serializable]
public class StreamOverlayAvatarModelData
{
}
