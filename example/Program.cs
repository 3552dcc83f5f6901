// The host's part and no more: creates the plug-in on a GameObject as BepInEx does, then plays
// the game's side with two Rugrats over a few seconds of frames.
using System;
using Pelmelix;
using UnityEngine;

const float Frame = 1f / 60f;
GameObject loader = new GameObject("BepInEx_Manager");
loader.AddComponent<PelmelixPlugin>();
EnemyParent hurt = Rugrat.Spawn(), other = Rugrat.Spawn();
for (int i = 0; i < 70; i++) Time.RunFrame(Frame);

// A hit, as the game shows it: the overlay turns red and its amount rises, then falls back to 0.
Material material = hurt.GetComponentsInChildren<EnemyHealth>(true)[0].instancedMaterials[0];
material.SetColor("_ColorOverlay", new Color(1f, 0f, 0f, 1f));
foreach (float amount in new[] { .5f, 1f, .66f, .33f, 0f })
{
    material.SetFloat("_ColorOverlayAmount", amount);
    Time.RunFrame(Frame);
}

hurt.GetComponentsInChildren<EnemyRigidbody>(true)[0].grabbed = true;
Time.RunFrame(Frame);
Console.WriteLine("Grab tooltip: " + ItemInfoUI.shown);

UnityEngine.Object.Destroy(other.gameObject);
Time.RunFrame(Frame);
UnityEngine.Object.Destroy(loader);
