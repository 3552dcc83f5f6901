/*
 * Drives the loaded plug-in through simulated frames with spawned Rugrat enemies and checks what
 * it logs, its Harmony patch on the grab label, the swap of the Rugrat head and body, the
 * mirroring of the native damage flash, and how all of this is undone. Each test starts with Load,
 * creates its scene, advances the clock with Frame and asserts on log counts, object state and
 * ItemInfoUI.shown. Log lines are counted, so the tests also require that a message repeated over
 * many frames is written only once.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Pelmelix.Tests;

public sealed class JobTests : PluginTest
{
    /// <summary>
    /// Each name is the name of a native body object, which is expected to carry a mesh named
    /// "Pelmelix " plus that name once the body is replaced.
    /// </summary>
    private static readonly string[] BodyNames = ModelValidation.NativeBodyVertices.Keys.ToArray();

    private static bool LabelsPatched()
    {
        // Harmony returns null for a method that carries no patches, so the null check covers both
        // never-patched and fully unpatched states.
        Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(EnemyRigidbody), "Update"));
        return patches != null && patches.Owners.Contains("dorletor.pelmelix.visible_names");
    }

    [Fact]
    public void StartLogsLoadedAndPatchesTheGrabLabel()
    {
        Load();
        Assert.Equal(1, Count("Pelmelix 0.1.5 loaded;"));
        Assert.Equal(1, Count("Visible grab labels: CORVALO, BRANDOLI, MIGNÀ."));
        Assert.True(LabelsPatched());
    }

    [Fact]
    public void MissingAssetLeavesRugratsAloneAndRetriesAfterFifteenSeconds()
    {
        // Every asset except the head mesh is copied, so the first load attempt must fail on
        // exactly that file.
        string folder = Directory.CreateTempSubdirectory().FullName;
        foreach (string name in new[] { "pelmelix_body.mesh.json", "Pelmelix_BaseColor.png", "Pelmelix_Body_BaseColor.png" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(folder, name));
        Load();
        typeof(PelmelixPlugin).GetField("folder", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Plugin, folder);
        EnemyParent rugrat = Rugrat.Spawn();
        Frame();
        // After 14.9 seconds the failure must still be logged only once, so no retry has happened
        // yet; the 0.2-second frame below must then carry the clock past fifteen seconds and
        // trigger the retry.
        Frame(14.9f);
        Assert.Equal(1, Count("Pelmelix assets unavailable; original Rugrat remains visible. Missing or oversized pelmelix_head.mesh.json"));
        Assert.True(Untouched(rugrat));

        File.Copy(Path.Combine(AppContext.BaseDirectory, "pelmelix_head.mesh.json"), Path.Combine(folder, "pelmelix_head.mesh.json"));
        Frame(.2f);
        Assert.Equal(1, Count("Validated Pelmelix portrait and body geometry"));
        Assert.False(Untouched(rugrat));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void RugratGetsPortraitAndBodyWhileAReshapedRigIsWarnedOnce()
    {
        Load();
        EnemyParent rugrat = Rugrat.Spawn(), reshaped = Rugrat.Spawn();
        // Three hundred zero vertices no longer match the expected head calibration, so only this
        // rig must be skipped, and the three 1.1-second frames must repeat the scan while still
        // producing one warning.
        Find(reshaped, "mesh head").GetComponent<MeshFilter>().sharedMesh.vertices = new Vector3[300];
        for (int scan = 0; scan < 3; scan++) Frame(1.1f);

        Assert.All(Find(rugrat, "mesh head").GetComponentsInChildren<MeshRenderer>(true), item => Assert.True(item.forceRenderingOff));
        Transform portrait = Find(rugrat, "Pelmelix portrait");
        Assert.Equal("ANIM HEAD", portrait.parent.name);
        Assert.True(portrait.gameObject.activeSelf);
        Assert.All(BodyNames, name => Assert.Equal("Pelmelix " + name, Find(rugrat, name).GetComponent<MeshFilter>().sharedMesh.name));
        Assert.True(Untouched(reshaped));
        Assert.Equal(1, Count("Pelmelix replacement skipped: Rugrat head calibration changed"));
    }

    [Fact]
    public void PortraitFollowsTheNativeHeadAndRemovedEnemiesAreDropped()
    {
        Load();
        EnemyParent removed = Rugrat.Spawn(), rugrat = Rugrat.Spawn();
        Frame();
        MeshRenderer head = Find(rugrat, "mesh head").GetComponent<MeshRenderer>();
        // Hiding the native head must hide the portrait on the next frame, and showing it again
        // must bring the portrait back.
        head.enabled = false;
        Frame();
        Assert.False(Find(rugrat, "Pelmelix portrait").gameObject.activeSelf);

        // The removed enemy's body material is taken before destruction; the later assertion that
        // it equals null, under the destroyed-equals-null rule, shows the plug-in destroyed the
        // material it had made once that enemy was gone.
        Material copy = Find(removed, "body").GetComponent<MeshRenderer>().sharedMaterial;
        UnityEngine.Object.Destroy(removed.gameObject);
        head.enabled = true;
        Frame();
        Assert.True(copy == null);
        Assert.True(Find(rugrat, "Pelmelix portrait").gameObject.activeSelf);
    }

    [Fact]
    public void DamageFlashReachesBodyAndPortraitThenReturns()
    {
        Load();
        EnemyParent rugrat = Rugrat.Spawn();
        Frame();
        Material native = NativeMaterial(rugrat);
        Material body = Find(rugrat, "body").GetComponent<MeshRenderer>().sharedMaterial;
        Material face = Find(rugrat, "Pelmelix head").GetComponent<MeshRenderer>().sharedMaterial;
        int overlay = Shader.PropertyToID("_ColorOverlay"), amount = Shader.PropertyToID("_ColorOverlayAmount");
        int color = Shader.PropertyToID("_Color"), emission = Shader.PropertyToID("_EmissionColor");
        Color red = new Color(1f, 0f, 0f, 1f);

        native.SetColor(overlay, red);
        // Two hits must each mirror the flash and return afterwards, while each of the two log
        // lines appears only once.
        for (int hit = 0; hit < 2; hit++)
        {
            native.SetFloat(amount, .5f);
            Frame();
            Assert.Equal(red, body.GetColor(overlay));
            Assert.Equal(.5f, body.GetFloat(amount));
            // With amount 0.5 the face's base colour is white dimmed to 0.5 and its emission is
            // the red overlay scaled to 0.5, both with alpha kept at 1.
            Assert.Equal(new Color(.5f, .5f, .5f, 1f), face.GetColor(color));
            Assert.Equal(new Color(.5f, 0f, 0f, 1f), face.GetColor(emission));
            native.SetFloat(amount, 0f);
            Frame();
            Assert.Equal(0f, body.GetFloat(amount));
            Assert.Equal(Color.white, face.GetColor(color));
            Assert.Equal(Color.black, face.GetColor(emission));
        }
        Assert.Equal(1, Count("Native red damage flash observed"));
        Assert.Equal(1, Count("Pelmelix native damage flash completed"));
    }

    [Fact]
    public void GrabLabelNamesTheRecognisedHead()
    {
        Load();
        EnemyParent rugrat = Rugrat.Spawn();
        rugrat.GetComponentsInChildren<EnemyRigidbody>(true)[0].grabbed = true;
        Frame();
        Assert.Equal("MIGNÀ", ItemInfoUI.shown);
        Find(rugrat, "mesh head").GetComponent<MeshRenderer>().enabled = false;
        Frame();
        Frame();
        Assert.Equal("Rugrat", ItemInfoUI.shown);

        GameObject other = new GameObject("Headman");
        EnemyRigidbody grabbed = other.AddComponent<EnemyRigidbody>();
        grabbed.enemyParent = other.AddComponent<EnemyParent>();
        grabbed.grabbed = true;
        MeshFilter first = other.AddComponent<MeshFilter>(), second = new GameObject("second").AddComponent<MeshFilter>();
        second.transform.SetParent(other.transform, false);
        // A mesh name alone picks the label, but when the two known head meshes occur together the
        // label falls back to the object's own name.
        foreach ((string mesh, string extra, string label) in new[] { ("Corvalo Modeled Head", null, "CORVALO"), ("HeadmanPortrait skinned head", null, "BRANDOLI"), ("Corvalo Modeled Head", "HeadmanPortrait skinned head", "Headman") })
        {
            first.sharedMesh = new Mesh { name = mesh };
            second.sharedMesh = extra == null ? null : new Mesh { name = extra };
            Frame();
            Assert.Equal(label, ItemInfoUI.shown);
        }
    }

    [Fact]
    public void EnabledSettingRestoresAndReapplies()
    {
        Load();
        EnemyParent rugrat = Rugrat.Spawn();
        Frame();
        // Binding the same section and key returns the plug-in's own entry, so changing its Value
        // raises the change event the plug-in listens to.
        BepInEx.Configuration.ConfigEntry<bool> setting = Plugin.Config.Bind("General", "Enabled", true, "");
        setting.Value = false;
        Frame();
        Frame(1.1f);
        Assert.True(Untouched(rugrat));
        Assert.Null(Find(rugrat, "Pelmelix portrait"));

        setting.Value = true;
        Frame();
        Assert.False(Untouched(rugrat));
    }

    [Fact]
    public void DisablingUnpatchesAndRestoresAndDestroyingReleasesAssets()
    {
        Load();
        EnemyParent rugrat = Rugrat.Spawn();
        rugrat.GetComponentsInChildren<EnemyRigidbody>(true)[0].grabbed = true;
        Frame();
        Mesh portrait = Find(rugrat, "Pelmelix head").GetComponent<MeshFilter>().sharedMesh;

        // Through the enabled setter this sends OnDisable, which must remove the label patch and
        // restore the native Rugrat; enabling again must reapply both.
        Plugin.enabled = false;
        Frame();
        Assert.False(LabelsPatched());
        Assert.Equal("Rugrat", ItemInfoUI.shown);
        Assert.True(Untouched(rugrat));

        Plugin.enabled = true;
        Frame();
        Assert.Equal("MIGNÀ", ItemInfoUI.shown);

        // Destroying the host releases the plug-in at once in these stubs, so its portrait mesh
        // must already be destroyed and the Rugrat restored.
        UnityEngine.Object.Destroy(Host);
        Assert.True(portrait == null);
        Assert.True(Untouched(rugrat));
    }
}
