/*
 * BepInEx plugin that swaps Rugrat's look for Pelmelix while the Enabled setting is on. Update
 * loads and validates the assets, retrying every 15 seconds of unscaled time while loading fails.
 * After that, it finds every EnemyValuableThrower once a second and hands it to the bindings.
 * LateUpdate lets the bindings maintain what they applied. A setting change, or disabling or
 * destroying the plugin, restores every bound enemy.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace Pelmelix;

[BepInPlugin("dorletor.pelmelix", "MIGNÀ", "0.1.5")]
public sealed class PelmelixPlugin : BaseUnityPlugin
{
    private ConfigEntry<bool> enabledSetting;
    private readonly PortraitAssets assets = new PortraitAssets();
    private readonly PortraitBindings bindings = new PortraitBindings();
    private readonly VisibleEnemyNames visibleNames = new VisibleEnemyNames();
    /// <summary>
    /// Instance IDs already warned about, so a thrower that keeps failing logs once until the
    /// setting changes.
    /// </summary>
    private readonly HashSet<int> warned = new HashSet<int>();
    private float nextScan;
    private float nextLoad;
    private bool settingsChanged;
    private string folder;

    private void Awake()
    {
        enabledSetting = Config.Bind("General", "Enabled", true, "Replace Rugrat's appearance with Pelmelix. Native AI, attacks and colliders remain unchanged.");
        enabledSetting.SettingChanged += SettingsChanged;
        folder = Path.GetDirectoryName(Info.Location);
        InstallVisibleNames();
        Logger.LogInfo("Pelmelix 0.1.5 loaded; Rugrat visual replacement with native head animation and per-enemy damage flash.");
    }

    private void InstallVisibleNames()
    {
        try { visibleNames.Install(message => Logger.LogInfo(message)); }
        catch (System.Exception error) { Logger.LogWarning("Visible enemy labels unchanged: " + error.Message); }
    }

    private void OnEnable()
    {
        // Reinstalls the labels that OnDisable disposed; folder stays null only until Awake has
        // run.
        if (folder != null) InstallVisibleNames();
    }

    private void SettingsChanged(object sender, System.EventArgs args)
    {
        // The change is only flagged here and handled at the start of the next Update.
        settingsChanged = true;
    }

    private void Update()
    {
        if (settingsChanged)
        {
            settingsChanged = false;
            // Restores first and then scans at once, so turning the setting off leaves originals
            // and turning it on reapplies without waiting.
            bindings.RestoreAll();
            warned.Clear();
            nextScan = 0f;
        }
        if (!enabledSetting.Value) return;
        if (!assets.Ready)
        {
            if (Time.unscaledTime < nextLoad) return;
            // Set before loading so a failed load is retried 15 seconds later rather than every
            // frame.
            nextLoad = Time.unscaledTime + 15f;
            try
            {
                assets.Load(folder);
                Logger.LogInfo("Validated Pelmelix portrait and body geometry, face atlas and body atlas loaded.");
            }
            catch (System.Exception error)
            {
                Logger.LogWarning("Pelmelix assets unavailable; original Rugrat remains visible. " + error.Message);
                return;
            }
        }

        if (Time.unscaledTime < nextScan) return;
        nextScan = Time.unscaledTime + 1f;
        foreach (EnemyValuableThrower thrower in Object.FindObjectsByType<EnemyValuableThrower>(FindObjectsSortMode.None))
            try { bindings.Apply(thrower, assets, message => Logger.LogInfo(message)); }
            catch (System.Exception error)
            {
                // Destroyed throwers compare equal to null and are not logged.
                if (thrower != null && warned.Add(thrower.GetInstanceID()))
                    Logger.LogWarning("Pelmelix replacement skipped: " + error.Message);
            }
    }

    private void LateUpdate()
    {
        if (enabledSetting != null && enabledSetting.Value) bindings.Maintain();
    }

    private void OnDisable()
    {
        visibleNames.Dispose();
        bindings.RestoreAll();
        nextScan = 0f;
    }

    private void OnDestroy()
    {
        if (enabledSetting != null) enabledSetting.SettingChanged -= SettingsChanged;
        visibleNames.Dispose();
        bindings.RestoreAll();
        assets.Dispose();
    }
}
