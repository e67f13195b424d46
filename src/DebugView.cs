/*
 * Draws a debug overlay of sound paths from pooled line renderers. Draw rewinds the _used cursor,
 * then every Segment or DrawRoute call takes the next renderer from Next. Next builds the hidden
 * holder and material on first use and adds a renderer whenever the pool runs out. After drawing,
 * renderers past the cursor are disabled, and Hide switches them all off until the next Draw.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SoundPropagation
{
    // Pool of LineRenderers for debug lines. They live in their own hidden hierarchy, which is
    // never saved and survives scene loads.
    internal static class DebugView
    {
        private static readonly List<LineRenderer> Lines = new List<LineRenderer>();
        private static Transform _holder;
        private static Material _material;
        /// <summary>
        /// Number of renderers handed out in the current Draw, which is also the index of the one
        /// Next returns.
        /// </summary>
        private static int _used;
        /// <summary>
        /// Scratch two-point array shared by every Segment call.
        /// </summary>
        private static readonly Vector3[] Two = new Vector3[2];
        /// <summary>
        /// Lets Hide skip its loop when the lines are already off; Draw clears it.
        /// </summary>
        private static bool _hidden = true;

        private static readonly Color[] RouteColours = { Color.yellow, new Color(1f, .5f, 0f), Color.magenta };

        public static void Draw(IReadOnlyList<SoundRuntime.Emitter> emitters, Vector3? ear)
        {
            _used = 0;
            _hidden = false;
            var listener = SoundRuntime.Listener;
            // The ear marker is drawn only when there is no listener or the listener is more than
            // 2 m from the ear, since 4 is 2 squared.
            if (ear != null && (!listener || (listener.transform.position - ear.Value).sqrMagnitude > 4f))
            {
                var marker = ear.Value;
                // Three crossed 1 m cyan bars centred on the ear.
                Segment(marker - Vector3.up * .5f, marker + Vector3.up * .5f, Color.cyan, .1f);
                Segment(marker - Vector3.right * .5f, marker + Vector3.right * .5f, Color.cyan, .1f);
                Segment(marker - Vector3.forward * .5f, marker + Vector3.forward * .5f, Color.cyan, .1f);
            }
            foreach (var emitter in emitters)
            {
                if (!emitter.WasPlaying || emitter.OwnBody || !emitter.Go) continue;
                var geometry = emitter.Geo;
                // Route 0 is green when the geometry marks it straight and yellow otherwise; later
                // routes take RouteColours[i] and are drawn thinner.
                for (int i = 0; i < geometry.Routes && i < emitter.Routes.Length; i++)
                    DrawRoute(emitter.Routes[i],
                        i == 0 ? geometry.R0.Straight ? Color.green : Color.yellow : RouteColours[i],
                        i == 0 ? .07f : .05f);

                // Ear to mouth, drawn when walls lie between them, with each wall span in red.
                if (geometry.Walls == 0) continue;
                var axis = emitter.Mouth - emitter.Ear;
                var n = axis.normalized;
                Segment(emitter.Ear, emitter.Mouth, new Color(.75f, .75f, .75f), .025f);
                // WallSpans holds start and end distance pairs along the ear-to-mouth direction; a
                // lone trailing value is skipped.
                for (int i = 0; i + 1 < emitter.WallSpans.Count; i += 2)
                    Segment(emitter.Ear + n * emitter.WallSpans[i], emitter.Ear + n * emitter.WallSpans[i + 1], Color.red, .16f);
            }
            // Renderers used last time but not this time are disabled rather than destroyed, so
            // the pool is kept.
            for (int i = _used; i < Lines.Count; i++)
                if (Lines[i].enabled) Lines[i].enabled = false;
        }

        /// <summary>
        /// A point with NaN x splits the route into sections, and each section of two or more
        /// points becomes one polyline. For example, [A, B, NaN, C, D] gives lines AB and CD plus a
        /// cyan bridge from B to C.
        /// </summary>
        private static void DrawRoute(List<Vector3> points, Color colour, float width)
        {
            int start = 0;
            // The loop runs to Count inclusive so that the last section is flushed even without a
            // trailing NaN.
            for (int i = 0; i <= points.Count; i++)
            {
                if (i < points.Count && !float.IsNaN(points[i].x)) continue;
                var count = i - start;
                if (count >= 2)
                {
                    var line = Next(colour, width);
                    line.positionCount = count;
                    for (int k = 0; k < count; k++) line.SetPosition(k, points[start + k]);
                }
                // Bridge the break between two sections
                if (i < points.Count && i > 0 && i + 1 < points.Count)
                    Segment(points[i - 1], points[i + 1], Color.cyan, .03f);
                start = i + 1;
            }
        }

        public static void Hide()
        {
            if (_hidden) return;
            _hidden = true;
            foreach (var line in Lines)
                if (line) line.enabled = false;
        }

        private static void Segment(Vector3 a, Vector3 b, Color colour, float width)
        {
            var line = Next(colour, width);
            Two[0] = a;
            Two[1] = b;
            line.positionCount = 2;
            line.SetPositions(Two);
        }

        private static LineRenderer Next(Color colour, float width)
        {
            // If the holder was destroyed, its child renderers were destroyed with it, so the list
            // is emptied and everything is rebuilt.
            if (!_holder)
            {
                Lines.Clear();
                _holder = new GameObject("SoundPropagationDebugView").transform;
                _holder.gameObject.hideFlags = HideFlags.HideAndDontSave;
                Object.DontDestroyOnLoad(_holder.gameObject);
                // This mod ships no assets: both shaders are built into every Unity player
                var shader = Shader.Find("Hidden/Internal-Colored");
                if (!shader) shader = Shader.Find("Sprites/Default");
                _material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
                // The depth test always passes and no depth is written, so lines show through
                // walls; the overlay queue draws them after the scene.
                _material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
                _material.SetInt("_ZWrite", 0);
                _material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Overlay;
            }
            // The pool grows by one only when every existing renderer is already in use in this
            // Draw.
            if (_used == Lines.Count)
            {
                var go = new GameObject("line") { hideFlags = HideFlags.HideAndDontSave };
                go.transform.SetParent(_holder, false);
                var line = go.AddComponent<LineRenderer>();
                line.sharedMaterial = _material;
                line.useWorldSpace = true;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                line.numCapVertices = 2;
                Lines.Add(line);
            }
            var result = Lines[_used++];
            result.enabled = true;
            result.startColor = result.endColor = colour;
            result.startWidth = result.endWidth = width;
            return result;
        }
    }
}
