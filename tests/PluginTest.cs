using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The engine stand-in's state and the Harmony patch are shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pelmelix.Tests;

/// <summary>
/// Drives the plug-in as the loader and the engine do and reads its console log. Every object a
/// test made is destroyed at its end, the plug-in with it.
/// </summary>
public abstract class PluginTest : IDisposable
{
    private readonly TextWriter console = Console.Out;
    private readonly StringWriter log = new StringWriter();
    protected readonly GameObject Host = new GameObject("BepInEx_Manager");
    protected PelmelixPlugin Plugin;

    protected PluginTest()
    {
        Console.SetOut(log);
        ItemInfoUI.shown = null;
    }

    protected void Load()
    {
        Plugin = Host.AddComponent<PelmelixPlugin>();
    }

    protected static void Frame(float seconds = .02f)
    {
        Time.RunFrame(seconds);
    }

    protected int Count(string text)
    {
        return log.ToString().Split('\n').Count(line => line.Contains(text));
    }

    protected static Transform Find(EnemyParent enemy, string name)
    {
        return enemy.GetComponentsInChildren<Transform>(true).FirstOrDefault(item => item.name == name);
    }

    protected static Material NativeMaterial(EnemyParent enemy)
    {
        return enemy.GetComponentsInChildren<EnemyHealth>(true)[0].instancedMaterials[0];
    }

    // As spawned: no portrait, no Pelmelix mesh, every renderer drawn with the enemy material.
    protected static bool Untouched(EnemyParent enemy)
    {
        return enemy.GetComponentsInChildren<MeshRenderer>(true).All(item => !item.forceRenderingOff && item.sharedMaterials.Single() == NativeMaterial(enemy))
            && enemy.GetComponentsInChildren<MeshFilter>(true).All(item => !item.sharedMesh.name.StartsWith("Pelmelix"));
    }

    public void Dispose()
    {
        foreach (Transform item in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
            if (item.parent == null) UnityEngine.Object.Destroy(item.gameObject);
        Console.SetOut(console);
    }
}
