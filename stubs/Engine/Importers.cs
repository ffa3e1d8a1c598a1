// Stand-ins for the runtime OBJ and VRM model importers: they check the file's format and give a blank
// GameObject named after the file, or null. No mesh is read: there is no renderer here.
using System.Text;
using UnityEngine;

public static class ObjImporter
{
  public static GameObject Load(string path) => File.ReadLines(path).Any(line => line.StartsWith("v ")) ? new GameObject(Path.GetFileNameWithoutExtension(path)) : null;
}

public static class VrmImporter
{
  public static GameObject Load(string path) => File.ReadAllBytes(path).Take(4).SequenceEqual(Encoding.ASCII.GetBytes("glTF")) ? new GameObject(Path.GetFileNameWithoutExtension(path)) : null;
}
