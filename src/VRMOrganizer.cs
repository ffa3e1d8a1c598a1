/// <summary>
/// Avatar organizer for folders holding a .vrm file, imported with VrmImporter.Load.
/// </summary>
public class VRMOrganizer : AvatarModelOrganizer
{
    public VRMOrganizer() : base("vrm", "VRM", VrmImporter.Load)
    {
    }
}
