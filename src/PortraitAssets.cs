/*
 * Loads and owns the Pelmelix head pieces, body meshes, two Standard-shader materials and two
 * textures. Load reads and validates both JSON models before creating any Unity object, then
 * builds the textures, materials and meshes. On any later failure it destroys everything made so
 * far and rethrows, leaving Ready false. Ready turns true only after a load that finished, and
 * Dispose destroys all owned objects so a later Load starts over.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Pelmelix;

internal sealed class PortraitAssets : IDisposable
{
    internal sealed class Piece
    {
        internal string Name;
        internal Mesh Mesh;
        internal int Material;
    }

    /// <summary>
    /// Assigned only after every mesh is built, so a non-null value means the load completed.
    /// </summary>
    internal Piece[] Pieces;
    internal readonly Dictionary<string, Mesh> BodyPieces = new Dictionary<string, Mesh>(StringComparer.Ordinal);
    internal Material Skin;
    internal Material Accessory;
    internal Texture2D BodyTexture;
    private Texture2D headTexture;

    internal bool Ready
    {
        // One body piece per native body mesh, the count ValidateBody requires.
        get { return Pieces != null && BodyPieces.Count == ModelValidation.NativeBodyVertices.Count && Skin != null && Accessory != null && BodyTexture != null; }
    }

    private static byte[] Read(string folder, string name)
    {
        FileInfo file = new FileInfo(Path.Combine(folder, name));
        // Accepts from 1 byte up to 24 MiB, which is 25,165,824 bytes.
        if (!file.Exists || file.Length <= 0 || file.Length > 24L * 1024 * 1024)
            throw new InvalidDataException("Missing or oversized " + name);
        return File.ReadAllBytes(file.FullName);
    }

    private static Texture2D Texture(string folder, string name, int requiredSize)
    {
        // A 2 by 2 placeholder with mipmaps in sRGB; LoadImage resizes it to the image, and its
        // last argument drops the CPU-side pixel copy.
        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, false);
        try
        {
            if (!ImageConversion.LoadImage(texture, Read(folder, name), true))
                throw new InvalidDataException("Invalid texture " + name);
            // The texture must be a square power of two from 256 to 2048, and exactly requiredSize
            // when that is above zero. For 1024, 1024 & 1023 is 0 and passes; for 1000, 1000 & 999
            // is 992 and fails.
            if (texture.width != texture.height || texture.width < 256 || texture.width > 2048
                || (texture.width & (texture.width - 1)) != 0 || (requiredSize > 0 && texture.width != requiredSize))
                throw new InvalidDataException("Unsupported texture dimensions: " + name);
            texture.name = name;
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Bilinear;
            texture.anisoLevel = 2;
            return texture;
        }
        catch
        {
            // The texture is destroyed before rethrowing so a rejected image is not left behind.
            UnityEngine.Object.Destroy(texture);
            throw;
        }
    }

    internal void Load(string folder)
    {
        if (Ready) return;
        // Both models are validated before any Unity object exists, so a failure here needs no
        // cleanup.
        ModelData data = ModelValidation.Read(Encoding.UTF8.GetString(Read(folder, "pelmelix_head.mesh.json")));
        ModelData body = ModelValidation.ReadBody(Encoding.UTF8.GetString(Read(folder, "pelmelix_body.mesh.json")));
        List<Piece> pieces = new List<Piece>();
        try
        {
            // The head atlas must be exactly 2048 square, while the body atlas may be any accepted
            // size.
            headTexture = Texture(folder, "Pelmelix_BaseColor.png", 2048);
            BodyTexture = Texture(folder, "Pelmelix_Body_BaseColor.png", 0);
            Shader shader = Shader.Find("Standard");
            if (shader == null || !shader.isSupported) throw new InvalidDataException("Supported Standard shader is required for portrait and damage flash.");
            Skin = new Material(shader);
            Skin.name = "Pelmelix portrait";
            Skin.SetTexture("_MainTex", headTexture);
            Skin.SetColor("_Color", Color.white);
            Skin.SetFloat("_Metallic", 0f);
            Skin.SetFloat("_Glossiness", 0.12f);
            // Starts as a copy of Skin, texture and colors included, and differs only in
            // glossiness.
            Accessory = new Material(Skin);
            Accessory.name = "Pelmelix glasses";
            Accessory.SetFloat("_Glossiness", 0.35f);

            foreach (MeshData item in data.meshes)
            {
                Mesh mesh = new Mesh();
                // Listed before it is filled, so the catch block destroys this mesh if a later
                // step throws.
                pieces.Add(new Piece { Name = item.name, Mesh = mesh, Material = item.material });
                int vertexCount = item.vertices.Length / 3;
                Vector3[] vertices = new Vector3[vertexCount], normals = new Vector3[vertexCount];
                Vector2[] uvs = new Vector2[vertexCount];
                for (int i = 0; i < vertexCount; i++)
                {
                    vertices[i] = new Vector3(item.vertices[i * 3], item.vertices[i * 3 + 1], item.vertices[i * 3 + 2]);
                    normals[i] = new Vector3(item.normals[i * 3], item.normals[i * 3 + 1], item.normals[i * 3 + 2]);
                    uvs[i] = new Vector2(item.uv[i * 2], item.uv[i * 2 + 1]);
                }
                mesh.name = "Pelmelix " + item.name;
                mesh.vertices = vertices;
                mesh.normals = normals;
                mesh.uv = uvs;
                // Triangles go in after vertices, and validation already kept every index below
                // the vertex count.
                mesh.triangles = item.triangles;
                mesh.RecalculateBounds();
                mesh.RecalculateTangents();
                // Passing true frees the CPU-side copy, so the mesh data can no longer be read
                // from script.
                mesh.UploadMeshData(true);
            }
            foreach (MeshData piece in body.meshes)
            {
                Mesh mesh = new Mesh();
                // ValidateBody has made the names unique, so Add does not hit a duplicate key.
                BodyPieces.Add(piece.name, mesh);
                int vertexCount = piece.vertices.Length / 3;
                Vector3[] vertices = new Vector3[vertexCount], normals = new Vector3[vertexCount];
                Vector2[] uvs = new Vector2[vertexCount];
                for (int i = 0; i < vertexCount; i++)
                {
                    vertices[i] = new Vector3(piece.vertices[i * 3], piece.vertices[i * 3 + 1], piece.vertices[i * 3 + 2]);
                    normals[i] = new Vector3(piece.normals[i * 3], piece.normals[i * 3 + 1], piece.normals[i * 3 + 2]);
                    uvs[i] = new Vector2(piece.uv[i * 2], piece.uv[i * 2 + 1]);
                }
                mesh.name = "Pelmelix " + piece.name;
                mesh.vertices = vertices;
                mesh.normals = normals;
                mesh.uv = uvs;
                mesh.triangles = piece.triangles;
                mesh.RecalculateBounds();
                mesh.RecalculateTangents();
                mesh.UploadMeshData(true);
            }
            Pieces = pieces.ToArray();
        }
        catch
        {
            // Pieces is still null here, so the head meshes are destroyed from the local list;
            // Dispose handles the rest.
            foreach (Piece piece in pieces)
                if (piece.Mesh != null) UnityEngine.Object.Destroy(piece.Mesh);
            Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        if (Pieces != null)
            foreach (Piece piece in Pieces) if (piece.Mesh != null) UnityEngine.Object.Destroy(piece.Mesh);
        Pieces = null;
        foreach (Mesh mesh in BodyPieces.Values) if (mesh != null) UnityEngine.Object.Destroy(mesh);
        BodyPieces.Clear();
        if (Skin != null) UnityEngine.Object.Destroy(Skin);
        if (Accessory != null) UnityEngine.Object.Destroy(Accessory);
        if (headTexture != null) UnityEngine.Object.Destroy(headTexture);
        if (BodyTexture != null) UnityEngine.Object.Destroy(BodyTexture);
        // Clearing the references makes Ready false and lets Load build afresh.
        Skin = null; Accessory = null; headTexture = null; BodyTexture = null;
    }
}
