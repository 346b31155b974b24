// Stand-in for Unity's Mesh, MeshFilter, Renderer and MeshRenderer (UnityEngine): meshes only carry the bounds the host
// gives them; renderers hold their material (nothing is drawn).
namespace UnityEngine;

public class Mesh : Object
{
    public Bounds bounds { get; set; }
}

public class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
}

public class Renderer : Component
{
    private bool instanced;

    public Material sharedMaterial { get; set; }

    // Like Unity, reading `material` gives this renderer its own copy of the shared material once.
    public Material material
    {
        get
        {
            if (!instanced && sharedMaterial != null)
            {
                sharedMaterial = new Material(sharedMaterial) { name = sharedMaterial.name + " (Instance)" };
                instanced = true;
            }
            return sharedMaterial;
        }
        set
        {
            sharedMaterial = value;
            instanced = true;
        }
    }
}

public class MeshRenderer : Renderer
{
}
