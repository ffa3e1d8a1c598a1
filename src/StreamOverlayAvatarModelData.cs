using System;

[Serializable]
public class StreamOverlayAvatarModelData
{
}
