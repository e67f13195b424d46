/*
 * Sends voice from the lobby RPC to the speaking player's in-match body stream, so it is heard
 * from that body. Apply finds the RPC's logic method by name prefix and has Harmony rewrite its
 * IL. The rewrite replaces the call to VoiceStream.PlayVoiceData with a call to Play. Play asks
 * InMatchStream for the speaker's body stream and falls back to the original lobby stream.
 * InMatchStream caches the body it finds for each owner id and waits RetrySeconds before searching
 * again after a failed search.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using HeathenEngineering.SteamworksIntegration;
using UnityEngine;

namespace SoundPropagation;

/// <summary>
/// Voice that arrives through the lobby voice RPC is played on the speaking player's
/// in-match voice stream when there is one, so it is heard from where that player stands.
/// </summary>
internal static class VoiceRouting
{
    /// <summary>
    /// After a failed body search for an owner, no new search runs for this long.
    /// </summary>
    private const float RetrySeconds = 0.5f;

    public static void Apply(Harmony harmony)
    {
        // The first declared method whose name starts with this prefix is used.
        var rpc = AccessTools.GetDeclaredMethods(typeof(ClientInstance))
            .FirstOrDefault(m => m.Name.StartsWith("RpcLogic___PlayVoiceChatObservers"));
        if (rpc == null)
        {
            Plugin.Log.LogWarning("Lobby voice RPC not found; voice that comes through the lobby path stays flat");
            return;
        }
        harmony.Patch(rpc, transpiler: new HarmonyMethod(typeof(VoiceRouting), nameof(Transpiler)));
    }

    /// <summary>
    /// Each call to PlayVoiceData becomes ldarg.0 followed by a static call to Play. The stream and
    /// data the original call expected are still on the stack, and ldarg.0 adds the RPC's
    /// ClientInstance, which matches Play's three parameters. Moving the labels keeps any branch
    /// that targeted the old call pointing at the new code.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var play = AccessTools.Method(typeof(VoiceStream), "PlayVoiceData");
        var route = AccessTools.Method(typeof(VoiceRouting), nameof(Play));
        var replaced = 0;
        foreach (var instruction in instructions)
        {
            if ((instruction.opcode == OpCodes.Callvirt || instruction.opcode == OpCodes.Call)
                && instruction.operand is MethodInfo method && method == play)
            {
                yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction);
                yield return new CodeInstruction(OpCodes.Call, route);
                replaced++;
                continue;
            }
            yield return instruction;
        }
        // Exactly one call is expected. Any other count only logs a warning, and whatever calls
        // were found stay rewritten.
        if (replaced == 1)
        {
            Plugin.Log.LogInfo("Lobby voice RPC routed to in-match voice during matches");
        }
        else
        {
            Plugin.Log.LogWarning($"Lobby voice RPC: expected 1 PlayVoiceData call, found {replaced}; voice that comes through the lobby path may stay flat");
        }
    }

    private static void Play(VoiceStream lobbyStream, byte[] data, ClientInstance speaker)
    {
        // With no in-match stream the lobby stream plays the data, as the unpatched RPC did.
        var stream = InMatchStream(speaker);
        (stream ? stream : lobbyStream).PlayVoiceData(data);
    }

    private static VoiceStream InMatchStream(ClientInstance speaker)
    {
        // Voice goes to the lobby stream when the feature is off, when there is no speaker, or
        // when the speaker is the local player.
        if (!Plugin.Settings.Enabled.Value || !speaker || speaker.IsOwner)
        {
            return null;
        }
        var owner = speaker.OwnerId;
        // A cached body is used only while it still exists and still has the same owner id;
        // otherwise the bodies are searched again.
        if (!PlayersByOwner.TryGetValue(owner, out var player) || !player || player.OwnerId != owner)
        {
            var now = Time.unscaledTime;
            // For example, a search that fails at 10.0 s blocks new searches until 10.5 s, and
            // voice plays on the lobby stream in between.
            if (RetryAt.TryGetValue(owner, out var retry) && now < retry)
            {
                return null;
            }
            player = null;
            foreach (var candidate in Object.FindObjectsOfType<FirstPersonController>())
            {
                if (candidate.OwnerId == owner)
                {
                    player = candidate;
                    break;
                }
            }
            // A failed search caches null too, so the retry throttle applies on the next packet.
            PlayersByOwner[owner] = player;
            if (player)
            {
                RetryAt.Remove(owner);
            }
            else
            {
                RetryAt[owner] = now + RetrySeconds;
            }
        }
        if (!player || player.IsOwner)
        {
            return null;
        }
        var source = speaker.GetComponent<AudioSource>();
        // A muted lobby AudioSource on the speaker keeps the lobby path, so routing does not get
        // around the mute.
        if (source && source.mute)
        {
            return null;
        }
        var stream = PlayerStream(player);
        // The body stream must be active and enabled and have an output source, or the lobby
        // stream is used.
        if (!stream || !stream.isActiveAndEnabled || !stream.outputSource)
        {
            return null;
        }
        return stream;
    }

    private static readonly AccessTools.FieldRef<FirstPersonController, VoiceStream> PlayerStream =
        AccessTools.FieldRefAccess<FirstPersonController, VoiceStream>("vstream");
    /// <summary>
    /// Both maps are keyed by OwnerId; a RetryAt entry is removed once a body is found.
    /// </summary>
    private static readonly Dictionary<int, FirstPersonController> PlayersByOwner = new();
    private static readonly Dictionary<int, float> RetryAt = new();
}
