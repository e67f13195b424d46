using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SoundPropagation;

// Every row of the player list gets a volume slider, copied from the
// options menu's voice chat slider, set to 0-200% and placed left of
// the row's mute button.
internal static class PlayerVolumeRows
{
    /// <summary>
    /// Compared with Time.unscaledTime in PlayerVolumeRuntime.LateUpdate; the starting value of -1
    /// means the Tab screen is not forced on.
    /// </summary>
    public static float ShowTabUntil = -1f;

    private static Slider _template;

    public static void Apply(Harmony harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(PlayerListItem), "Start"),
            postfix: new HarmonyMethod(typeof(PlayerVolumeRows), nameof(AfterStart)));
    }

    /// <summary>
    /// Runs after each row's Start. An exception is logged here rather than thrown out of the
    /// patched method, so a failed slider only costs that row its slider.
    /// </summary>
    static void AfterStart(PlayerListItem __instance)
    {
        try
        {
            var mute = Traverse.Create(__instance).Field("mutebutton").GetValue<GameObject>();
            // Rows whose mute button is missing or inactive get no slider.
            if (mute == null || !mute.activeSelf) return;
            var textMute = Traverse.Create(__instance).Field("textmutebutton").GetValue<GameObject>();
            Build(__instance, mute.GetComponent<RectTransform>(), textMute);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Player Volume slider not added to {__instance.PlayerName}'s row: {e.Message}");
        }
    }

    public static string Debug(string[] parts)
    {
        var arg = parts.Length > 1 ? parts[1] : "";
        return DebugArg(arg, parts);
    }

    private static string DebugArg(string arg, string[] parts)
    {
        // FindObjectsOfTypeAll also returns objects that are not in a loaded scene, so the loops
        // below skip rows whose scene is not valid.
        var rows = Resources.FindObjectsOfTypeAll<PlayerListItem>();
        var added = 0;
        if (arg == "self")
        {
            // Adds a slider to every row in a scene that has none yet.
            foreach (var r in rows)
            {
                if (!r || !r.gameObject.scene.IsValid()) continue;
                // Rows that already have a slider are skipped, so running "self" twice adds
                // nothing the second time.
                if (r.GetComponentInChildren<PlayerVolumeRow>(true)) continue;
                var mute = Traverse.Create(r).Field("mutebutton").GetValue<GameObject>();
                if (!mute) continue;
                // With a null text mute button, the slider is placed only relative to the mute
                // button.
                Build(r, mute.GetComponent<RectTransform>(), null);
                added++;
            }
        }
        else if (arg == "tab")
        {
            // The Tab screen is kept shown for a few seconds.
            if (!PauseManager.Instance || !PauseManager.Instance.tabScreen)
                return "error: no Tab screen";
            ShowTabUntil = Time.unscaledTime + 5f;
            return "ok Tab screen shown for 5 s";
        }
        else if (arg == "block")
        {
            var flag = parts.Length > 2 ? parts[2] : "";
            if (flag != "on" && flag != "off")
                return "error: volumes block on|off";
            SliderFireBlock.Forced = flag == "on";
            // Applied at once so the report shows the bindings as they are after the change.
            SliderFireBlock.Tick();
            var player = SliderFireBlock.Player;
            return player
                ? $"ok forced {flag}: fire1 {(player.fire1?.enabled == true ? "enabled" : "disabled")}, fire2 {(player.fire2?.enabled == true ? "enabled" : "disabled")}"
                : "error: no local player";
        }
        else if (arg == "ammo")
        {
            // Each owned weapon's name and round count.
            var ammo = UnityEngine.Object.FindObjectsOfType<Weapon>()
                .Where(w => w.IsOwner);
            return "ok" + string.Concat(ammo.Select(w => $" || '{w.name}' ammo {w.currentAmmo}"));
        }
        else if (arg == "gain")
        {
            // Puts VoiceGain on the test voice, so the scaling can be
            // checked without a second player.
            if (parts.Length < 3
                || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var percent))
                return "error: volumes gain <percent>";
            var voice = TestSounds.Get(TestSounds.Kind.Voice);
            if (!voice) return "error: no test voice (sp \"speaker voice\" first)";
            var gain = voice.GetComponent<VoiceGain>();
            if (!gain) gain = voice.AddComponent<VoiceGain>();
            // Takes a percent and clamps it to the slider's range: 150 gives 1.5, and 300 gives 2.
            gain.Target = Mathf.Clamp(percent / 100f, 0f, PlayerVolumes.Max);
            // Also turns RMS measuring on.
            PlayerVolumeRuntime.ResetRms();
            return $"ok test voice gain {gain.Target * 100f:0}%";
        }
        else if (arg == "rms")
            // The listener's output level since the last "gain".
            return "ok " + PlayerVolumeRuntime.RmsReport();
        else if (arg != "")
            return "error: volumes | volumes self | volumes tab | volumes block on|off | volumes ammo | volumes gain <percent> | volumes rms";
        var listed = string.Concat(rows.Where(r => r && r.gameObject.scene.IsValid()).Select(r =>
        {
            var mute = Traverse.Create(r).Field("mutebutton").GetValue<GameObject>();
            var slider = r.GetComponentInChildren<PlayerVolumeRow>(true);
            return $" || '{r.PlayerName}' {r.PlayerSteamID} {(r.gameObject.activeInHierarchy ? "shown" : "hidden")}"
                + $", mute button {(mute && mute.activeSelf ? "on" : "off")}, slider {(slider ? slider.State : "none")}";
        }));
        return $"ok template {(Template() ? "found" : "MISSING")}, {PlayerVolumeRuntime.State}"
            + (arg == "self" ? $", added {added}" : "")
            + listed;
    }

    /// <summary>
    /// The result is cached. A destroyed slider tests false, so the search runs again. Only a
    /// DisplayLoadValues whose voiceChatVolume flag is true is used.
    /// </summary>
    static Slider Template()
    {
        if (_template) return _template;
        foreach (var d in Resources.FindObjectsOfTypeAll<DisplayLoadValues>())
        {
            var f = Traverse.Create(d).Field("voiceChatVolume");
            if (!f.GetValue<bool>()) continue;
            var s = d.GetComponent<Slider>();
            if (s) return _template = s;
        }
        return null;
    }

    // Left edge, vertical middle and height of a piece of the row in
    // the row's own (unscaled) units.
    static float LeftEdge(RectTransform row, RectTransform part, out float midY, out float height)
    {
        var corners = new Vector3[4];
        part.GetWorldCorners(corners);
        // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right. Converting to the
        // row's local space removes any canvas scaling.
        var bl = row.InverseTransformPoint(corners[0]);
        var tl = row.InverseTransformPoint(corners[1]);
        midY = (bl.y + tl.y) * 0.5f;
        height = Mathf.Abs(tl.y - bl.y);
        return bl.x;
    }

    // Anchored in the middle of the row, at a position in the row's
    // own units.
    static void Place(RectTransform rt, float x, float y, float width, float height)
    {
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
        var parent = (RectTransform)rt.parent;
        // With centre anchors, anchoredPosition is measured from the parent rect's centre. For
        // example, a centre of (10, 0) and x = -50 give -60.
        rt.anchoredPosition = new Vector2(x, y) - parent.rect.center;
        rt.sizeDelta = new Vector2(width, height);
        rt.localScale = Vector3.one;
        rt.localRotation = Quaternion.identity;
    }

    // The slider and its label are parented straight under the row,
    // outside its layout.
    static void Build(PlayerListItem row, RectTransform mute, GameObject textMute)
    {
        var template = Template();
        if (!template) throw new InvalidOperationException("the options menu's Voice Chat Volume slider was not found");
        // The copy is made under an inactive holder, so its scripts do not wake up before the
        // non-UI ones are stripped.
        var holder = new GameObject("PlayerVolumeHolder");
        holder.SetActive(false);
        var slider = UnityEngine.Object.Instantiate(template.gameObject, holder.transform);
        slider.name = "PlayerVolume";
        foreach (var b in slider.GetComponentsInChildren<MonoBehaviour>(true))
            if (!IsPlainUi(b))
                UnityEngine.Object.DestroyImmediate(b);
        foreach (var t in slider.GetComponentsInChildren<TMP_Text>(true))
            t.gameObject.SetActive(false);
        var s = slider.GetComponent<Slider>();
        // A fresh event drops any listeners that came over from the options slider.
        s.onValueChanged = new Slider.SliderEvent();
        s.minValue = 0f;
        s.maxValue = PlayerVolumes.Max;
        s.wholeNumbers = false;
        s.direction = Slider.Direction.LeftToRight;
        // Lays out the canvases so the mute button's corners match the current layout.
        UnityEngine.Canvas.ForceUpdateCanvases();
        var rt = (RectTransform)row.transform;
        // The slider left of the mute button and any text mute button,
        // the label left of the slider.
        float midY, height;
        var left = LeftEdge(rt, mute, out midY, out height);
        if (textMute && textMute.activeSelf)
        {
            // The slider goes left of whichever button reaches further left.
            left = Mathf.Min(left, LeftEdge(rt, textMute.GetComponent<RectTransform>(), out _, out _));
        }
        // All sizes follow the mute button's height. A height of 40 gives a gap of 10, a slider
        // 120 wide and 20 tall, and a label 64 wide.
        var gap = height * 0.25f;
        var w = height * 3f;
        var labelW = height * 1.6f;
        var x = left - gap - w * 0.5f;
        var srt = (RectTransform)slider.transform;
        // The holder is destroyed only after the slider has been moved out of it.
        srt.SetParent(rt, false);
        UnityEngine.Object.Destroy(holder);
        // ignoreLayout keeps any layout group on the row from moving or resizing the slider.
        slider.AddComponent<LayoutElement>().ignoreLayout = true;
        Place(srt, x, midY, w, height * 0.5f);
        var labelGo = new GameObject("PlayerVolumeLabel", typeof(RectTransform));
        var label = labelGo.AddComponent<TextMeshProUGUI>();
        var trt = label.rectTransform;
        trt.SetParent(rt, false);
        labelGo.AddComponent<LayoutElement>().ignoreLayout = true;
        // The label's centre is left of the slider and a gap. With height 40 and left 0, it sits
        // at -10 - 120 - 10 - 32 = -172.
        Place(trt, left - gap - w - gap - labelW * 0.5f, midY, labelW, height);
        if (row.PlayerNameText)
        {
            label.font = row.PlayerNameText.font;
            label.color = row.PlayerNameText.color;
        }
        label.fontSize = height * 0.45f;
        label.alignment = TextAlignmentOptions.MidlineRight;
        label.raycastTarget = false;
        slider.AddComponent<PlayerVolumeRow>().Init(row, s, label);
        // Init runs before activation, so Update already has its row and slider.
        slider.SetActive(true);
    }

    // Only UnityEngine and TMPro components are kept on the copy.
    static bool IsPlainUi(MonoBehaviour b)
    {
        // A type with no namespace counts as not plain UI and is removed.
        var ns = b.GetType().Namespace ?? "";
        return ns.StartsWith("UnityEngine") || ns.StartsWith("TMPro");
    }
}

// Keeps the local player from firing while a volume slider is hovered,
// pressed or was released a moment ago.
internal static class SliderFireBlock
{
    // How long after a release firing stays blocked.
    private const float AfterRelease = 0.2f;

    /// <summary>
    /// Destroyed rows are cleared out of both sets on each Tick.
    /// </summary>
    public static readonly HashSet<PlayerVolumeRow> Hovered = new();
    public static readonly HashSet<PlayerVolumeRow> Pressed = new();
    public static FirstPersonController Player;

    // Forces the fire bindings off - debug.
    public static bool Forced;

    private static FirstPersonController _blocked;
    /// <summary>
    /// A value of -1 means no release has happened yet.
    /// </summary>
    private static float _releasedAt = -1f;

    public static void Release(PlayerVolumeRow row)
    {
        // Only releasing a row that was pressed starts the AfterRelease delay.
        if (Pressed.Remove(row))
            _releasedAt = Time.unscaledTime;
    }

    // Called every Update: the bindings are switched off while blocked
    // and switched back on once the block ends or the player changes.
    public static void Tick()
    {
        Hovered.RemoveWhere(r => !r);
        Pressed.RemoveWhere(r => !r);
        // After a release at 10.0 s of unscaled time, firing stays blocked until 10.2 s.
        var blocked = Forced || Hovered.Count > 0 || Pressed.Count > 0
            || _releasedAt >= 0f && Time.unscaledTime - _releasedAt < AfterRelease;
        if (_blocked)
        {
            // If the player has changed, the old player's bindings are switched back on before the
            // new player's are switched off.
            if (!blocked || _blocked != Player)
                Unblock();
        }
        // Blocking needs both bindings. _blocked records whose bindings must be restored later.
        if (blocked && Player && Player.isActiveAndEnabled
            && Player.fire1 != null && Player.fire2 != null)
        {
            if (Player.fire1.enabled) Player.fire1.Disable();
            if (Player.fire2.enabled) Player.fire2.Disable();
            _blocked = Player;
        }
    }

    private static void Unblock()
    {
        // A disabled or destroyed player is not re-enabled, but _blocked is cleared either way.
        if (_blocked && _blocked.isActiveAndEnabled)
        {
            _blocked.fire1?.Enable();
            _blocked.fire2?.Enable();
        }
        _blocked = null;
    }
}

// One per player row: keeps the slider and its label in step with the
// saved volume. A value close to 100% snaps to it, right-click goes
// back to 100%.
internal sealed class PlayerVolumeRow : MonoBehaviour, IPointerClickHandler,
    IPointerEnterHandler,
    IPointerExitHandler,
    IPointerDownHandler,
    IPointerUpHandler
{
    /// <summary>
    /// Values between 0.94 and 1.06 snap to 1.
    /// </summary>
    private const float Snap = 0.06f;

    private static readonly HashSet<PlayerVolumeRow> All = new();

    private PlayerListItem _row;
    private Slider _slider;
    private TextMeshProUGUI _label;

    public static void ShowAll(bool on)
    {
        // Destroyed rows are dropped first.
        All.RemoveWhere(r => !r);
        foreach (var r in All)
        {
            // ShowAll runs every frame, so SetActive is called only when the state actually
            // differs. The label is a sibling of the slider and is toggled on its own.
            if (r.gameObject.activeSelf != on)
                r.gameObject.SetActive(on);
            if (r._label && r._label.gameObject.activeSelf != on)
                r._label.gameObject.SetActive(on);
        }
    }

    public void Init(PlayerListItem row, Slider slider, TextMeshProUGUI label)
    {
        _row = row;
        _slider = slider;
        _label = label;
        All.Add(this);
        // Setting the value without notifying means the initial value is not saved back.
        _slider.SetValueWithoutNotify(PlayerVolumes.Get(row.PlayerSteamID));
        _slider.onValueChanged.AddListener(Changed);
        Show();
    }

    public string State => $"{Mathf.RoundToInt(_slider.value * 100f)}%";

    private void Changed(float value)
    {
        // The Approximately check skips the snap when the value is already 1.
        if (Mathf.Abs(value - 1f) < Snap && !Mathf.Approximately(value, 1f))
        {
            _slider.SetValueWithoutNotify(1f);
            value = 1f;
        }
        PlayerVolumes.Set(_row.PlayerSteamID, value);
        Show();
    }

    // While the pointer is over the slider, and between a press and
    // the release, firing is blocked.
    public void OnPointerEnter(PointerEventData e) => SliderFireBlock.Hovered.Add(this);
    public void OnPointerExit(PointerEventData e) => SliderFireBlock.Hovered.Remove(this);

    public void OnPointerDown(PointerEventData e) => SliderFireBlock.Pressed.Add(this);
    public void OnPointerUp(PointerEventData e) => SliderFireBlock.Release(this);

    /// <summary>
    /// A disabled slider gets no exit or up event, so it is removed from both sets here. A press
    /// that ends this way starts no release delay.
    /// </summary>
    private void OnDisable()
    {
        SliderFireBlock.Hovered.Remove(this);
        SliderFireBlock.Pressed.Remove(this);
    }

    public void OnPointerClick(PointerEventData e)
    {
        if (e.button == PointerEventData.InputButton.Right)
            _slider.value = 1f;
    }

    private void Update()
    {
        // Picks up a volume changed elsewhere.
        if (!_row) return;
        var saved = PlayerVolumes.Get(_row.PlayerSteamID);
        // Approximately keeps the value from being reset every frame over float noise.
        if (!Mathf.Approximately(_slider.value, saved))
        {
            _slider.SetValueWithoutNotify(saved);
            Show();
        }
    }

    private void Show()
    {
        if (_label) _label.text = Mathf.RoundToInt(_slider.value * 100f) + "%";
    }

    private void OnDestroy()
    {
        All.Remove(this);
        // The label is a sibling, not a child, so it is not destroyed along with the slider.
        if (_label) UnityEngine.Object.Destroy(_label.gameObject);
    }
}
