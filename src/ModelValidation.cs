/*
 * Defines the JSON shape of portrait and body models and checks it before any geometry is built.
 * Read deserializes with type-name handling off, metadata properties ignored, invariant culture
 * and a depth cap of 24, then runs Validate. ReadBody also runs ValidateBody. Validate checks the
 * format version, piece counts, reference bounds, every vertex, normal and UV, and every
 * triangle's indices, area and winding. Any failure throws InvalidDataException with a short
 * message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace Pelmelix;

internal sealed class ModelData
{
    public int version;
    public MeshData[] meshes;
    public ReferenceBounds referenceBounds;
}

internal sealed class ReferenceBounds
{
    public float[] min;
    public float[] max;
}

internal sealed class MeshData
{
    public string name;
    public float[] vertices;
    public float[] normals;
    public float[] uv;
    public int[] triangles;
    public int material;
}

internal static class ModelValidation
{
    /// <summary>
    /// The nine body animation variant names that a body model must contain exactly once each.
    /// </summary>
    internal static readonly Dictionary<string, int> NativeBodyVertices = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        { "body", 334 }, { "arm_straight_R", 115 }, { "arm_bent_R", 115 },
        { "arm_straight_L", 115 }, { "arm_bent_L", 115 }, { "leg_straight_R", 44 },
        { "leg_bent_R", 49 }, { "leg_straight_L", 46 }, { "leg_bent_L", 55 }
    };

    internal static bool Finite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    private static void Require(bool value, string message)
    {
        if (!value) throw new InvalidDataException(message);
    }

    internal static ModelData Read(string json)
    {
        return Read(json, false);
    }

    internal static ModelData ReadBody(string json)
    {
        return Read(json, true);
    }

    private static ModelData Read(string json, bool body)
    {
        // A null result, as from the JSON literal null, is rejected by Validate's first check.
        ModelData data = JsonConvert.DeserializeObject<ModelData>(json, new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.None,
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            MaxDepth = 24,
            Culture = CultureInfo.InvariantCulture
        });
        Validate(data);
        if (body) ValidateBody(data);
        return data;
    }

    internal static void ValidateBody(ModelData data)
    {
        // Runs the general checks itself, so it stays complete when called directly rather than
        // through ReadBody.
        Validate(data);
        // An equal count, with every name known and seen once, means the names are exactly the
        // nine keys.
        Require(data.meshes.Length == NativeBodyVertices.Count, "Missing body animation variants.");
        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (MeshData mesh in data.meshes)
        {
            Require(NativeBodyVertices.ContainsKey(mesh.name) && seen.Add(mesh.name),
                "Unknown or duplicate body animation variant.");
            Require(mesh.material == 0, "Unsupported body material.");
        }
    }

    internal static void Validate(ModelData data)
    {
        Require(data != null && data.version == 1, "Unsupported portrait format.");
        // Between 1 and 12 pieces; a body model's nine fit within this.
        Require(data.meshes != null && data.meshes.Length > 0 && data.meshes.Length <= 12, "Invalid portrait pieces.");
        Require(data.referenceBounds != null && data.referenceBounds.min != null && data.referenceBounds.max != null
                && data.referenceBounds.min.Length == 3 && data.referenceBounds.max.Length == 3, "Missing reference bounds.");
        // Each axis must be finite, strictly increasing and span less than 2 units.
        for (int axis = 0; axis < 3; axis++)
            Require(Finite(data.referenceBounds.min[axis]) && Finite(data.referenceBounds.max[axis])
                    && data.referenceBounds.max[axis] > data.referenceBounds.min[axis]
                    && data.referenceBounds.max[axis] - data.referenceBounds.min[axis] < 2f,
                    "Invalid reference bounds.");
        int triangles = 0;
        foreach (MeshData mesh in data.meshes)
        {
            // Names are at most 64 characters and contain no slash, backslash or colon.
            Require(mesh != null && !string.IsNullOrEmpty(mesh.name) && mesh.name.Length <= 64
                    && mesh.name.IndexOfAny(new char[] { '/', '\\', ':' }) < 0, "Invalid mesh name.");
            Require(mesh.material == 0 || mesh.material == 1, "Invalid material index.");
            // Between 3 and 30000 vertices, stored as whole x, y, z triples.
            Require(mesh.vertices != null && mesh.vertices.Length >= 9 && mesh.vertices.Length % 3 == 0
                    && mesh.vertices.Length <= 90000, "Invalid vertices.");
            int vertices = mesh.vertices.Length / 3;
            // For example, 12 position floats mean 4 vertices, 12 normal floats and 8 UV floats.
            Require(mesh.normals != null && mesh.normals.Length == mesh.vertices.Length
                    && mesh.uv != null && mesh.uv.Length == vertices * 2, "Invalid vertex attributes.");
            // At most 10000 triangles per piece; the total across all pieces is capped at the same
            // figure after the loop.
            Require(mesh.triangles != null && mesh.triangles.Length > 0 && mesh.triangles.Length % 3 == 0
                    && mesh.triangles.Length <= 30000, "Invalid triangle list.");
            triangles += mesh.triangles.Length / 3;
            for (int i = 0; i < vertices; i++)
            {
                double length = 0;
                for (int j = 0; j < 3; j++)
                {
                    float value = mesh.vertices[i * 3 + j];
                    float normal = mesh.normals[i * 3 + j];
                    Require(Finite(value) && Math.Abs(value) < 2f && Finite(normal), "Non-finite or oversized vertex.");
                    length += normal * normal;
                }
                // A squared length between 0.25 and 2.25 allows normals of length strictly between
                // 0.5 and 1.5, not just unit ones.
                Require(length > 0.25 && length < 2.25, "Invalid normal.");
                // UVs may repeat beyond 0 to 1 but stay within plus or minus 8.
                Require(Finite(mesh.uv[i * 2]) && Finite(mesh.uv[i * 2 + 1])
                        && Math.Abs(mesh.uv[i * 2]) <= 8f && Math.Abs(mesh.uv[i * 2 + 1]) <= 8f, "Invalid UV.");
            }
            // All indices are checked in a full pass first, so the loop below can read positions
            // and normals by index without going out of range.
            for (int i = 0; i < mesh.triangles.Length; i++)
                Require(mesh.triangles[i] >= 0 && mesh.triangles[i] < vertices, "Triangle index outside mesh.");
            for (int i = 0; i < mesh.triangles.Length; i += 3)
            {
                int a = mesh.triangles[i], b = mesh.triangles[i + 1], c = mesh.triangles[i + 2];
                Require(a != b && a != c && b != c, "Repeated triangle index.");
                double abX = mesh.vertices[b * 3] - mesh.vertices[a * 3];
                double abY = mesh.vertices[b * 3 + 1] - mesh.vertices[a * 3 + 1];
                double abZ = mesh.vertices[b * 3 + 2] - mesh.vertices[a * 3 + 2];
                double acX = mesh.vertices[c * 3] - mesh.vertices[a * 3];
                double acY = mesh.vertices[c * 3 + 1] - mesh.vertices[a * 3 + 1];
                double acZ = mesh.vertices[c * 3 + 2] - mesh.vertices[a * 3 + 2];
                // Cross product of AB and AC, a vector twice the triangle's area; a squared length
                // of at most 1e-20 means near-zero area.
                double cx = abY * acZ - abZ * acY;
                double cy = abZ * acX - abX * acZ;
                double cz = abX * acY - abY * acX;
                Require(cx * cx + cy * cy + cz * cz > 1e-20, "Degenerate triangle.");
                // The face normal must point the same way as the sum of the corner normals. For A
                // (0,0,0), B (1,0,0) and C (0,1,0) the cross product is (0,0,1). Corner normals of
                // (0,0,1) give facing 3 and pass, while (0,0,-1) gives -3 and throws.
                double facing = cx * (mesh.normals[a * 3] + mesh.normals[b * 3] + mesh.normals[c * 3])
                    + cy * (mesh.normals[a * 3 + 1] + mesh.normals[b * 3 + 1] + mesh.normals[c * 3 + 1])
                    + cz * (mesh.normals[a * 3 + 2] + mesh.normals[b * 3 + 2] + mesh.normals[c * 3 + 2]);
                Require(facing > 0, "Triangle winding disagrees with outward normals.");
            }
        }
        Require(triangles <= 10000, "Portrait exceeds triangle safety limit.");
    }
}
