/*
 * Adds two rows to the game's Audio options panel, a read-only microphone level meter and a
 * checkbox that plays the microphone back with a short delay, and keeps the microphone running
 * only while those rows are visible. Update does all the work. It retries Build once a second
 * until the rows exist and shows or hides them with the MicTest setting. It starts or stops
 * capture as their visibility changes, and each frame it turns the newest samples into a dB level
 * for the meter and keeps playback trailing the recording point. Init sets Instance, which lets
 * the static State and SetTest report on and drive the component.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SoundPropagation;

// A microphone level meter and a hear-yourself checkbox, copied from the rows
// of the game's Audio options tab and shown while the setting is on.
internal sealed class MicTest : MonoBehaviour
{
    /// <summary>
    /// Capture rate in samples per second, also used to turn PlaybackDelay into a sample count.
    /// </summary>
    private const int Rate = 48000;
    /// <summary>
    /// Seconds that playback trails the microphone write position: 0.15 s at 48000 Hz is 7200
    /// samples.
    /// </summary>
    private const float PlaybackDelay = 0.15f;
    /// <summary>
    /// Bottom of the meter: this level and anything below it shows as an empty bar, and it is the
    /// level held while nothing is captured.
    /// </summary>
    private const float FloorDb = -60f;

    /// <summary>
    /// Window of the latest 1024 samples used for each RMS reading, about 21 ms at 48000 Hz.
    /// </summary>
    private readonly float[] _samples = new float[1024];
    private GameObject _meterRow;
    private GameObject _testRow;
    private Slider _meter;
    private TMP_Text _value;
    private Toggle _test;
    private AudioClip _clip;
    private AudioSource _playback;
    private string _device;
    private float _level = FloorDb;
    /// <summary>
    /// Unscaled time before which Update does not try Build again; float.MaxValue stops retries for
    /// good.
    /// </summary>
    private float _nextFind;

    public static MicTest Instance { get; private set; }

    /// <summary>
    /// One-line status text for diagnostics, or "off" when no component exists.
    /// </summary>
    public static string State
    {
        get
        {
            if (Instance == null)
            {
                return "off";
            }
            return "rows " + (Instance._meterRow != null ? Instance._meterRow.activeInHierarchy ? "shown" : "built, hidden" : "not built") + ", "
                + $"mic {(Instance._clip != null ? "on" : "off")} ('{Instance._device ?? "default"}', {Microphone.devices.Length} devices), "
                + $"level {Instance._level:0.0} dB, test {(Instance._test != null && Instance._test.isOn ? "on" : "off")}";
        }
    }

    /// <summary>
    /// Sets the checkbox through isOn, so its listener runs and turning it off stops playback;
    /// returns an error text until Build has made the checkbox.
    /// </summary>
    public static string SetTest(bool on)
    {
        if (Instance == null || Instance._test == null)
        {
            return "error: the Test checkbox is not built (open the options menu's Audio tab)";
        }
        Instance._test.isOn = on;
        return "ok " + State;
    }

    public static void Init(GameObject host)
    {
        Instance = host.AddComponent<MicTest>();
    }

    private void Update()
    {
        // A Build that finds no voice toggle returns without building, so the next try comes a
        // second later.
        if (_meterRow == null && Time.unscaledTime >= _nextFind)
        {
            _nextFind = Time.unscaledTime + 1f;
            try
            {
                Build();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Mic test: could not add the meter to the Audio tab: " + e.Message);
                // A Build that throws is not tried again.
                _nextFind = float.MaxValue;
            }
        }
        bool wanted = Plugin.Settings.MicTest.Value;
        // The rows follow the setting through their own active flag; activeInHierarchy below is
        // also false while the panel holding them is closed.
        if (_meterRow != null && _meterRow.activeSelf != wanted)
        {
            _meterRow.SetActive(wanted);
            _testRow.SetActive(wanted);
        }
        // The microphone runs only while the meter is really visible, so closing the options menu
        // releases it.
        bool shown = _meterRow != null && _meterRow.activeInHierarchy;
        if (shown && _clip == null)
        {
            StartMic();
        }
        else if (!shown && _clip != null)
        {
            StopMic();
        }
        if (_clip == null)
        {
            return;
        }
        _level = ReadLevelDb();
        // Maps FloorDb..0 dB onto the 0..1 slider with clamping: -30 dB fills half, -75 dB shows
        // empty.
        float fill = Mathf.InverseLerp(FloorDb, 0f, _level);
        _meter.SetValueWithoutNotify(fill);
        if (_value != null)
        {
            _value.text = fill.ToString("0.00");
        }
        UpdatePlayback();
    }

    /// <summary>
    /// Clones the voice chat volume row as the meter and the voice chat indicator checkbox as the
    /// Test row, placing the copies by multiples of the spacing between the voice toggle and the
    /// indicator rows.
    /// </summary>
    private void Build()
    {
        Toggle voice = AudioTab.VoiceToggle();
        if (voice == null)
        {
            return;
        }
        Transform panel = voice.transform.parent;
        Transform volume = panel.Find("VoiceChatVolumeHolder");
        Transform indicator = panel.Find("Disable Voice Chat Indicator UI");
        if (volume == null || indicator == null)
        {
            throw new InvalidOperationException("VoiceChatVolumeHolder or the indicator checkbox not found");
        }
        // One row's offset in the panel; the copies go 2.4 and 1.35 of these steps from their
        // sources.
        Vector3 rowStep = indicator.localPosition - voice.transform.localPosition;

        _meterRow = Copy(volume.gameObject, panel, "MicLevelHolder");
        _meterRow.transform.localPosition = volume.localPosition + rowStep * 2.4f;
        _meter = _meterRow.GetComponentInChildren<Slider>(true);
        // A fresh event object drops any listeners carried over from the copied row.
        _meter.onValueChanged = new Slider.SliderEvent();
        _meter.interactable = false;
        _meter.minValue = 0f;
        _meter.maxValue = 1f;
        _meter.wholeNumbers = false;
        RectTransform handle = _meter.handleRect;
        if (handle != null)
        {
            handle.gameObject.SetActive(false);
        }
        // The text named ValueDisplay becomes the numeric readout; every other text in the row is
        // relabelled.
        foreach (TMP_Text text in _meterRow.GetComponentsInChildren<TMP_Text>(true))
        {
            if (text.gameObject.name == "ValueDisplay")
            {
                _value = text;
            }
            else
            {
                text.text = "Microphone Level";
            }
        }

        _testRow = Copy(indicator.gameObject, panel, "MicTestToggle");
        _testRow.transform.localPosition = indicator.localPosition + rowStep * 1.35f;
        _test = _testRow.GetComponent<Toggle>();
        _test.onValueChanged = new Toggle.ToggleEvent();
        _test.SetIsOnWithoutNotify(false);
        // Turning the box off stops playback at once; turning it on is picked up by UpdatePlayback
        // on the next frame.
        _test.onValueChanged.AddListener(on =>
        {
            if (!on && _playback != null)
            {
                _playback.Stop();
            }
        });
        foreach (TMP_Text text in _testRow.GetComponentsInChildren<TMP_Text>(true))
        {
            text.text = "Test Mic (hear yourself)";
        }
        Plugin.Log.LogInfo("Mic test: meter and Test checkbox added to the Audio tab");
    }

    // Clones a row under an inactive holder so the game's own scripts on it are
    // removed before any of them wakes up.
    internal static GameObject Copy(GameObject source, Transform parent, string name)
    {
        GameObject holder = new GameObject("MicTestHolder");
        holder.SetActive(false);
        GameObject copy = Instantiate(source, holder.transform);
        copy.name = name;
        // Keeps only behaviours from the UnityEngine and TMPro namespaces and removes the rest
        // immediately, because a deferred Destroy would leave them alive when the copy moves into
        // the active panel.
        foreach (MonoBehaviour behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
        {
            string ns = behaviour.GetType().Namespace ?? "";
            if (!ns.StartsWith("UnityEngine") && !ns.StartsWith("TMPro"))
            {
                DestroyImmediate(behaviour);
            }
        }
        copy.transform.SetParent(parent, false);
        // The empty holder is discarded once the copy has moved out of it.
        Destroy(holder);
        return copy;
    }

    private void StartMic()
    {
        // With no devices the clip stays null, so Update calls this again every frame while the
        // rows are shown, leaving "none" in the readout.
        if (Microphone.devices.Length == 0)
        {
            if (_value != null)
            {
                _value.text = "none";
            }
            return;
        }
        _device = null;
        // A null device picks the default microphone, recording into a one-second looping clip.
        _clip = Microphone.Start(_device, true, 1, Rate);
        if (_playback == null)
        {
            // Created once and kept: a 2D looping source that skips reverb zones.
            _playback = gameObject.AddComponent<AudioSource>();
            _playback.spatialBlend = 0f;
            _playback.loop = true;
            _playback.playOnAwake = false;
            _playback.bypassReverbZones = true;
        }
    }

    private void StopMic()
    {
        if (_playback != null)
        {
            _playback.Stop();
        }
        Microphone.End(_device);
        if (_clip != null)
        {
            Destroy(_clip);
        }
        _clip = null;
        // Cleared without notify, so the next time the rows appear playback starts off.
        if (_test != null)
        {
            _test.SetIsOnWithoutNotify(false);
        }
        // Resetting the level keeps the next start's meter from decaying from an old reading.
        _level = FloorDb;
    }

    private float ReadLevelDb()
    {
        // Reads the 1024 samples just before the write position; a negative start wraps to the
        // clip's end, e.g. position 500 in a 48000-sample clip gives 47476.
        int start = Microphone.GetPosition(_device) - _samples.Length;
        if (start < 0)
        {
            start += _clip.samples;
        }
        if (!_clip.GetData(_samples, start))
        {
            return FloorDb;
        }
        double sum = 0d;
        foreach (float sample in _samples)
        {
            sum += sample * sample;
        }
        float rms = (float)Math.Sqrt(sum / _samples.Length);
        // RMS to dB: rms 0.1 gives -20 dB and full scale 1 gives 0 dB; near-silence is pinned to
        // FloorDb instead of taking the log of zero.
        float db = rms > 1e-06f ? 20f * Mathf.Log10(rms) : FloorDb;
        // Rises at once, falls by at most 40 dB a second.
        return db >= _level ? db : Mathf.Max(db, _level - 40f * Time.unscaledDeltaTime);
    }

    private void UpdatePlayback()
    {
        // Playback is stopped whenever the box is off or missing.
        if (_test == null || !_test.isOn)
        {
            if (_playback.isPlaying)
            {
                _playback.Stop();
            }
            return;
        }
        // Follows the game's voice chat volume, or full volume when its settings object is absent.
        _playback.volume = Settings.Instance != null ? Settings.Instance.voiceChatVolume : 1f;
        int delay = Mathf.RoundToInt(Rate * PlaybackDelay);
        // Aims 7200 samples (0.15 s) behind the write position, wrapped into the clip as in
        // ReadLevelDb.
        int target = Microphone.GetPosition(_device) - delay;
        if (target < 0)
        {
            target += _clip.samples;
        }
        if (!_playback.isPlaying)
        {
            _playback.clip = _clip;
            _playback.timeSamples = target;
            _playback.Play();
            return;
        }
        // Distance is measured around the loop, so 47000 against 1000 in a 48000-sample clip
        // counts as 2000, not 46000; only drift over half the delay (3600 samples) makes playback
        // jump to the target.
        int drift = Mathf.Abs(_playback.timeSamples - target);
        drift = Mathf.Min(drift, _clip.samples - drift);
        if (drift > delay / 2)
        {
            _playback.timeSamples = target;
        }
    }

    /// <summary>
    /// Releases the microphone when the component is disabled or destroyed.
    /// </summary>
    private void OnDisable()
    {
        if (_clip != null)
        {
            StopMic();
        }
    }
}
