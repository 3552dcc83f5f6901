// Stand-in for the game's classes that Pelmelix reads, and a host call, Rugrat.Spawn, that builds
// a Rugrat with the rig the game's enemy has. The AI, attacks and physics are not here.
using System.Collections.Generic;
using UnityEngine;

public sealed class EnemyParent : MonoBehaviour
{
}

public sealed class EnemyValuableThrower : MonoBehaviour
{
    public EnemyValuableThrowerAnim anim;
}

public sealed class EnemyValuableThrowerAnim : MonoBehaviour
{
    public EnemyValuableThrower controller;
}

public sealed class EnemyHealth : MonoBehaviour
{
    public List<Material> instancedMaterials = new List<Material>();
}

public sealed class ItemAttributes
{
}

public static class ItemInfoUI
{
    // Host side: the text of the tooltip shown last.
    public static string shown;

    public static void ItemInfoText(ItemAttributes attributes, string message, bool enemy)
    {
        shown = message;
    }
}

public sealed class EnemyRigidbody : MonoBehaviour
{
    public EnemyParent enemyParent;
    // Host side: true while the player holds this enemy.
    public bool grabbed;

    // The name stays in local 0 across the branch, so the IL holds "ldloc.0; ldc.i4.1; call
    // ItemInfoText" in Debug and Release alike.
    private void Update()
    {
        string label = enemyParent.name;
        if (grabbed) ItemInfoUI.ItemInfoText(null, label, true);
    }
}

public static class Rugrat
{
    private static readonly Shader EnemyShader = new Shader("Enemy", "_ColorOverlay", "_ColorOverlayAmount", "_AlbedoTexture");
    private static readonly (string Name, int Vertices)[] Body =
    {
        ("body", 334), ("arm_straight_R", 115), ("arm_bent_R", 115), ("arm_straight_L", 115), ("arm_bent_L", 115),
        ("leg_straight_R", 44), ("leg_bent_R", 49), ("leg_straight_L", 46), ("leg_bent_L", 55)
    };

    // Host side: every renderer uses one instanced enemy material, which EnemyHealth lists too.
    public static EnemyParent Spawn()
    {
        Material material = new Material(EnemyShader) { name = "Rugrat (Instance)" };
        GameObject root = new GameObject("Rugrat");
        EnemyParent parent = root.AddComponent<EnemyParent>();
        GameObject controllerObject = Child(root, "Controller");
        EnemyValuableThrower controller = controllerObject.AddComponent<EnemyValuableThrower>();
        controllerObject.AddComponent<EnemyHealth>().instancedMaterials.Add(material);
        Child(root, "Rigidbody").AddComponent<EnemyRigidbody>().enemyParent = parent;
        GameObject visuals = Child(root, "Visuals");
        controller.anim = visuals.AddComponent<EnemyValuableThrowerAnim>();
        controller.anim.controller = controller;

        GameObject body = Child(visuals, "ANIM BODY"), neck = Child(body, "ANIM NECK");
        neck.transform.localPosition = new Vector3(0f, .27126074f, -.01176444f);
        GameObject head = Child(Child(neck, "ANIM HEAD"), "mesh head");
        Vector3[] vertices = new Vector3[322];
        // Two opposite corners give the native bounds; the rest sit at their centre.
        for (int i = 0; i < vertices.Length; i++) vertices[i] = new Vector3(0f, .15112521f, .13254835f);
        vertices[0] = new Vector3(-.27643389f, .15112521f - .24636467f, .13254835f - .23048638f);
        vertices[1] = new Vector3(.27643389f, .15112521f + .24636467f, .13254835f + .23048638f);
        Part(head, "head", vertices.Length, material).vertices = vertices;
        foreach (string eye in new[] { "eyes open", "eyes angry", "eyes closed" }) Part(Child(head, eye), "eye", 24, material);
        foreach ((string name, int count) in Body) Part(Child(body, name), name, count, material);
        return parent;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    private static Mesh Part(GameObject owner, string meshName, int vertexCount, Material material)
    {
        Mesh mesh = new Mesh { name = meshName, vertices = new Vector3[vertexCount] };
        owner.AddComponent<MeshFilter>().sharedMesh = mesh;
        owner.AddComponent<MeshRenderer>().sharedMaterial = material;
        return mesh;
    }
}
