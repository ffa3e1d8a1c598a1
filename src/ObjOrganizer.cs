/// <summary>
/// Avatar organizer for folders holding an .obj file, imported with ObjImporter.Load.
/// </summary>
public class ObjOrganizer : AvatarModelOrganizer
{
    public ObjOrganizer() : base("obj", "OBJ", ObjImporter.Load)
    {
    }
}
