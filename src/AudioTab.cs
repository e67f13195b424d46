using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SoundPropagation
{
    /// <summary>
    /// A handle on the Audio tab of the game's settings panel.
    ///
    /// It is the tab with the Voice Chat toggle on it, and that toggle is what acts as the
    /// anchor.
    /// </summary>
    internal static class AudioTab
    {
        /// <summary>The tab's Voice Chat toggle, or null until the panel has built it.</summary>
        public static Toggle VoiceToggle()
        {
            foreach (var d in Resources.FindObjectsOfTypeAll<DisplayLoadValues>())
                if (d)
                {
                    // FindObjectsOfTypeAll also sees prefabs, which are not in any scene.
                    if (!d.gameObject.scene.IsValid())
                        continue;
                    if (!d.GetComponent<Toggle>())
                        continue;
                    // Of the settings objects carrying a toggle, only the one whose private
                    // enableVoiceChat field is true counts, and the first such one wins.
                    if (!Traverse.Create(d).Field("enableVoiceChat").GetValue<bool>())
                        continue;
                    return d.GetComponent<Toggle>();
                }
            return null;
        }

        /// <summary>The tab's container, or null until the panel has built it.</summary>
        public static Transform Find()
        {
            var toggle = VoiceToggle();
            // The toggle sits directly in the tab, so its parent is the tab's container.
            return toggle ? toggle.transform.parent : null;
        }
    }
}
