using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SoundPropagation;

// The plug-in's on/off switches (every bool "Enabled" setting) as checkboxes in the game's
// Audio options tab, copied from its rows as MicTest's are and kept in step with the cfg.
internal sealed class AudioTabSettings : MonoBehaviour
{
    private readonly List<(ConfigEntry<bool> Entry, Toggle Toggle)> _switches = new();
    private ConfigFile _config;
    private float _nextFind;

    public static void Init(GameObject host, ConfigFile config)
    {
        host.AddComponent<AudioTabSettings>()._config = config;
    }

    private void Update()
    {
        // A destroyed checkbox counts as missing, so the rows are built again when the tab is.
        if ((_switches.Count == 0 || !_switches[0].Toggle) && Time.unscaledTime >= _nextFind)
        {
            _nextFind = Time.unscaledTime + 1f;
            try
            {
                Build();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Audio tab settings: could not add the switches to the Audio tab: " + e.Message);
                // After a failure the search never runs again, as in MicTest.
                _nextFind = float.MaxValue;
            }
        }
        // A setting changed elsewhere (the cfg, another menu) moves its checkbox without clicking it.
        foreach (var (entry, toggle) in _switches)
        {
            if (toggle && toggle.isOn != entry.Value)
            {
                toggle.SetIsOnWithoutNotify(entry.Value);
            }
        }
    }

    private void Build()
    {
        Toggle voice = AudioTab.VoiceToggle();
        if (voice == null)
        {
            return;
        }
        Transform panel = voice.transform.parent;
        Transform indicator = panel.Find("Disable Voice Chat Indicator UI");
        if (indicator == null)
        {
            throw new InvalidOperationException("the indicator checkbox not found");
        }
        Vector3 rowStep = indicator.localPosition - voice.transform.localPosition;
        _switches.Clear();
        // MicTest's Test row sits 1.35 steps past the indicator; the switches follow it a whole
        // step apart.
        float steps = 2.35f;
        foreach (var pair in _config)
        {
            if (pair.Key.Key != "Enabled" || pair.Value is not ConfigEntry<bool> entry)
            {
                continue;
            }
            string label = pair.Key.Section == "General" ? Plugin.Name : pair.Key.Section;
            GameObject row = MicTest.Copy(indicator.gameObject, panel, "SoundPropagationSwitch " + label);
            row.transform.localPosition = indicator.localPosition + rowStep * steps++;
            Toggle toggle = row.GetComponent<Toggle>();
            // Fresh events drop the listeners the clone carried over from the game's checkbox.
            toggle.onValueChanged = new Toggle.ToggleEvent();
            toggle.SetIsOnWithoutNotify(entry.Value);
            // Setting the value saves the cfg.
            toggle.onValueChanged.AddListener(on => entry.Value = on);
            foreach (TMP_Text text in row.GetComponentsInChildren<TMP_Text>(true))
            {
                text.text = label;
            }
            _switches.Add((entry, toggle));
        }
        Plugin.Log.LogInfo($"Audio tab settings: {_switches.Count} switches added to the Audio tab");
    }
}
