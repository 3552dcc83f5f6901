/*
 * Checks the asset rules directly, without frames. Each Refusals row edits a shipped model file in
 * memory through a JSON path and expects the matching reader to throw InvalidDataException with
 * exactly the given message. The three facts check that a failed texture load keeps nothing, that
 * body mesh overrides refuse a repeated filter and leave a mesh changed by someone else, and that
 * the hit flash refuses a source without the native overlay and restores only the material slots
 * it still owns.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Pelmelix.Tests;

public sealed class RuleTests : PluginTest
{
    private const string Head = "pelmelix_head.mesh.json", Body = "pelmelix_body.mesh.json";

    /// <summary>
    /// Each row holds the file, a JSON path that may select several tokens, the replacement JSON or
    /// "null" to remove the token, and the expected message.
    /// </summary>
    public static TheoryData<string, string, string, string> Refusals => new TheoryData<string, string, string, string>
    {
        { Head, "version", "2", "Unsupported portrait format." },
        { Head, "meshes", "[]", "Invalid portrait pieces." },
        { Head, "referenceBounds.min", "[0, 0]", "Missing reference bounds." },
        { Head, "referenceBounds.max[0]", "-1", "Invalid reference bounds." },
        { Head, "referenceBounds.max[0]", "2", "Invalid reference bounds." },
        { Head, "meshes[0].name", "'a/b'", "Invalid mesh name." },
        { Head, "meshes[0].material", "2", "Invalid material index." },
        { Head, "meshes[0].vertices", "[0, 0, 0, 1, 0, 0]", "Invalid vertices." },
        { Head, "meshes[0].vertices[0]", "2", "Non-finite or oversized vertex." },
        { Head, "meshes[0].uv", "[0, 0]", "Invalid vertex attributes." },
        { Head, "meshes[0].normals[2]", "0.4", "Invalid normal." },
        { Head, "meshes[0].uv[0]", "9", "Invalid UV." },
        { Head, "meshes[0].triangles", "[0, 1]", "Invalid triangle list." },
        { Head, "meshes[0].triangles[2]", "3", "Triangle index outside mesh." },
        { Head, "meshes[0].triangles[2]", "1", "Repeated triangle index." },
        { Head, "meshes[0].vertices", "[0, 0, 0, 0.1, 0, 0, 0.2, 0, 0]", "Degenerate triangle." },
        { Head, "meshes[0].triangles", "[0, 2, 1]", "Triangle winding disagrees with outward normals." },
        // 5001 triangles in each of the two pieces: each within its own cap, the model over its.
        { Head, "meshes[*].triangles", "[" + string.Join(",", Enumerable.Range(0, 15003).Select(index => index % 3)) + "]", "Portrait exceeds triangle safety limit." },
        { Body, "meshes[8]", "null", "Missing body animation variants." },
        { Body, "meshes[1].name", "'body'", "Unknown or duplicate body animation variant." },
        { Body, "meshes[0].material", "1", "Unsupported body material." }
    };

    [Theory]
    [MemberData(nameof(Refusals))]
    public void ModelValidationRefuses(string file, string path, string value, string message)
    {
        JObject model = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, file)));
        // The matches are copied to a list first, because replacing or removing tokens changes the
        // tree that SelectTokens is still walking.
        foreach (JToken token in model.SelectTokens(path).ToList())
            if (value == "null") token.Remove();
            else token.Replace(JToken.Parse(value));
        // Portrait rows go to Read and body rows to ReadBody, both taking the edited JSON as text.
        Func<string, ModelData> read = file == Head ? ModelValidation.Read : ModelValidation.ReadBody;
        Assert.Equal(message, Assert.Throws<InvalidDataException>(() => read(model.ToString())).Message);
    }

    [Fact]
    public void PortraitAssetsRefuseAWrongSizedTextureAndKeepNothing()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        PortraitAssets assets = new PortraitAssets();
        // First a face atlas of a body atlas's size, then a body atlas too small, which fails
        // after the face atlas has loaded.
        foreach ((string face, string body) in new[] { ("Pelmelix_Body_BaseColor.png", "Pelmelix_Body_BaseColor.png"), ("Pelmelix_BaseColor.png", "small.png") })
        {
            foreach ((string from, string to) in new[] { (Head, Head), (Body, Body), (face, "Pelmelix_BaseColor.png"), (body, "Pelmelix_Body_BaseColor.png") })
                File.Copy(Path.Combine(AppContext.BaseDirectory, from), Path.Combine(folder, to), true);
            // In the first round the face atlas has the body atlas's size and is refused; in the
            // second the face atlas is valid and the small body atlas is refused.
            string refused = body == "small.png" ? "Pelmelix_Body_BaseColor.png" : "Pelmelix_BaseColor.png";
            Assert.Equal("Unsupported texture dimensions: " + refused, Assert.Throws<InvalidDataException>(() => assets.Load(folder)).Message);
            Assert.False(assets.Ready);
            // In the second round the face texture had loaded before the failure, so a null field
            // shows that the partial load was discarded.
            Assert.Null(typeof(PortraitAssets).GetField("headTexture", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(assets));
        }
        Directory.Delete(folder, true);
    }

    [Fact]
    public void BodyMeshOverridesRefuseADuplicateAndLeaveAChangedFilterAlone()
    {
        MeshFilter filter = new GameObject("body").AddComponent<MeshFilter>();
        filter.sharedMesh = new Mesh();
        Mesh replacement = new Mesh(), changed = new Mesh();
        BodyMeshOverrides overrides = new BodyMeshOverrides();
        overrides.Add(filter, replacement);

        // Registering the same filter twice throws, even with the same replacement mesh.
        Assert.Throws<InvalidOperationException>(() => overrides.Add(filter, replacement));
        filter.sharedMesh = changed;
        overrides.Dispose();
        // Dispose must leave a filter whose mesh was changed after the override, rather than
        // putting back the mesh it first saw.
        Assert.Same(changed, filter.sharedMesh);
    }

    [Fact]
    public void HitFlashRefusesAPlainSourceAndRestoresOnlyItsOwnSlots()
    {
        Shader standard = Shader.Find("Standard");
        MeshRenderer plain = new GameObject("plain").AddComponent<MeshRenderer>();
        plain.sharedMaterial = new Material(standard);
        // A renderer using a plain Standard material is refused, while the native Rugrat head
        // renderer below is accepted as a flash source.
        Assert.Throws<InvalidOperationException>(() => new HitFlash(null, plain, _ => { }));

        EnemyParent rugrat = Rugrat.Spawn();
        HitFlash flash = new HitFlash(null, Find(rugrat, "mesh head").GetComponent<MeshRenderer>(), _ => { });
        Material first = new Material(standard), second = new Material(standard), other = new Material(standard);
        plain.sharedMaterials = new[] { first, second };
        flash.Add(plain, null);
        // Slot 0 keeps whatever Add put there and slot 1 is replaced from outside, so Dispose must
        // restore slot 0 to first and leave other in place.
        plain.sharedMaterials = new[] { plain.sharedMaterials[0], other };
        flash.Dispose();
        Assert.Equal(new[] { first, other }, plain.sharedMaterials);
    }
}
