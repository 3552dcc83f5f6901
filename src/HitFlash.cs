/*
 * Mirrors the game's native damage overlay onto per-enemy copies of a Rugrat's materials. The
 * constructor picks a source material that carries the overlay color and amount. It takes the
 * original renderer's material, or else the first fitting one from EnemyHealth's instanced
 * material list, and throws when none exists. Add clones each renderer's materials once and swaps
 * the clones in. Update polls the source each frame and copies its overlay onto the clones, and
 * Dispose puts back the original arrays and destroys the clones.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Pelmelix;

internal sealed class HitFlash : IDisposable
{
    private sealed class Target
    {
        internal Renderer Renderer;
        internal Material[] Original;
        internal Material[] Replacement;
    }

    private sealed class Surface
    {
        internal Material Material;
        internal Color Color;
        internal Color Emission;
        internal bool Native;
    }

    /// <summary>
    /// Read by reflection; if the field is absent this is null and only the renderer's own material
    /// can serve as the source.
    /// </summary>
    private static readonly FieldInfo NativeMaterials =
        typeof(EnemyHealth).GetField("instancedMaterials", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    private static readonly int OverlayColor = Shader.PropertyToID("_ColorOverlay");
    private static readonly int OverlayAmount = Shader.PropertyToID("_ColorOverlayAmount");
    private static readonly int BaseColor = Shader.PropertyToID("_Color");
    private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");
    private static readonly int BodyAlbedo = Shader.PropertyToID("_AlbedoTexture");

    private readonly Action<string> log;
    private readonly List<Surface> surfaces = new List<Surface>();
    private readonly List<Target> targets = new List<Target>();
    /// <summary>
    /// Maps each original material to its single clone, so renderers sharing a material within one
    /// HitFlash also share the copy.
    /// </summary>
    private readonly Dictionary<Material, Material> copies = new Dictionary<Material, Material>();
    private Material source;
    /// <summary>
    /// Starts at -1, a value the clamped amount can never take, so the first Update always writes
    /// to the clones.
    /// </summary>
    private float lastAmount = -1f;
    private Color lastColor;
    private bool hitObserved;
    private bool resetObserved;

    internal HitFlash(EnemyHealth health, Renderer original, Action<string> logger)
    {
        log = logger;
        if (original != null && Compatible(original.sharedMaterial)) source = original.sharedMaterial;
        if (source == null && health != null && NativeMaterials != null && NativeMaterials.GetValue(health) is List<Material> materials)
            foreach (Material material in materials)
                if (Compatible(material)) { source = material; break; }
        if (source == null) throw new InvalidOperationException("Rugrat native damage material is unavailable.");
    }

    private static bool Compatible(Material material)
    {
        return material != null && material.HasProperty(OverlayColor) && material.HasProperty(OverlayAmount);
    }

    internal void Add(Renderer renderer, Texture2D bodyTexture)
    {
        bool body = bodyTexture != null;
        Material[] originals = renderer.sharedMaterials;
        // A copy of the array, so the originals stay intact for Dispose while slots are replaced.
        Material[] replacement = (Material[])originals.Clone();
        if (originals.Length == 0) throw new InvalidOperationException("Missing Rugrat surface material.");
        for (int i = 0; i < originals.Length; i++)
        {
            Material original = originals[i];
            // Body slots need the overlay properties plus the albedo texture, and portrait slots
            // need base and emission color. A throw here leaves the renderer untouched, while
            // clones already made for earlier slots stay listed for Dispose.
            if (original == null || (body ? !Compatible(original) || !original.HasProperty(BodyAlbedo)
                                         : !original.HasProperty(BaseColor) || !original.HasProperty(EmissionColor)))
                throw new InvalidOperationException("Unexpected Rugrat surface shader.");
            if (!copies.TryGetValue(original, out Material copy))
            {
                copy = new Material(original);
                copy.name = "Pelmelix " + (body ? "body" : "portrait") + " instance";
                Surface surface = new Surface { Material = copy, Native = body };
                surfaces.Add(surface);
                copies.Add(original, copy);
                if (body) copy.SetTexture(BodyAlbedo, bodyTexture);
                else
                {
                    surface.Color = copy.GetColor(BaseColor);
                    // Emission counts as black unless the keyword was on; the keyword is then
                    // enabled so the emission color can carry the flash.
                    surface.Emission = copy.IsKeywordEnabled("_EMISSION") ? copy.GetColor(EmissionColor) : Color.black;
                    copy.EnableKeyword("_EMISSION");
                }
            }
            replacement[i] = copy;
        }
        targets.Add(new Target { Renderer = renderer, Original = originals, Replacement = replacement });
        renderer.sharedMaterials = replacement;
    }

    internal void Update()
    {
        float amount = source == null ? 0f : source.GetFloat(OverlayAmount);
        if (!ModelValidation.Finite(amount)) amount = 0f;
        amount = Mathf.Clamp01(amount);
        Color color = source == null ? Color.black : source.GetColor(OverlayColor);
        // A non-finite channel cancels the flash entirely rather than passing NaN into the
        // shaders.
        if (!ModelValidation.Finite(color.r) || !ModelValidation.Finite(color.g) || !ModelValidation.Finite(color.b))
        {
            amount = 0f;
            color = Color.black;
        }
        // Skips redundant writes; at amount 0 the color has no visible effect, so only the amount
        // is compared.
        if (amount == lastAmount && (amount == 0f || color == lastColor)) return;

        foreach (Surface surface in surfaces)
        {
            if (surface.Material == null) continue;
            if (surface.Native)
            {
                surface.Material.SetColor(OverlayColor, color);
                surface.Material.SetFloat(OverlayAmount, amount);
            }
            else
            {
                // Fades base color toward black and emission toward the flash color. With amount
                // 0.5, base (0.8, 0.6, 0.4, 1) becomes (0.4, 0.3, 0.2, 1), and black emission
                // under a red flash (1, 0, 0) becomes (0.5, 0, 0); alpha keeps its stored value.
                Color renderColor = surface.Color * (1f - amount);
                renderColor.a = surface.Color.a;
                Color emission = surface.Emission * (1f - amount) + color * amount;
                emission.a = surface.Emission.a;
                surface.Material.SetColor(BaseColor, renderColor);
                surface.Material.SetColor(EmissionColor, emission);
            }
        }

        // Each log message fires at most once per instance: first on a clearly red flash, then on
        // its first return to zero.
        if (!hitObserved && amount > 0.05f && color.r > color.g && color.r > color.b)
        {
            hitObserved = true;
            log("Native red damage flash observed on Pelmelix head and body; per-enemy materials.");
        }
        if (hitObserved && !resetObserved && amount == 0f)
        {
            resetObserved = true;
            log("Pelmelix native damage flash completed; original colors restored.");
        }
        lastAmount = amount;
        lastColor = color;
    }

    public void Dispose()
    {
        foreach (Target target in targets)
        {
            if (target.Renderer == null) continue;
            Material[] current = target.Renderer.sharedMaterials;
            bool restored = false;
            // Only slots still holding this instance's clone are put back; the bound covers arrays
            // whose length changed meanwhile.
            for (int i = 0; i < current.Length && i < target.Replacement.Length; i++)
                if (current[i] == target.Replacement[i] && current[i] != target.Original[i])
                {
                    current[i] = target.Original[i];
                    restored = true;
                }
            if (restored) target.Renderer.sharedMaterials = current;
        }
        foreach (Surface surface in surfaces)
            if (surface.Material != null) UnityEngine.Object.Destroy(surface.Material);
        surfaces.Clear();
        targets.Clear();
        copies.Clear();
        source = null;
    }
}
