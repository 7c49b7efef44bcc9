/*
 * Temporarily strips global render state around a portal camera render and puts it back afterward.
 * Begin, on the outermost call only, reparses three config lists if their text changed, turns off
 * listed global shader keywords that are on, and swaps listed global textures for white or black,
 * recording each change. It then clears the camera's command buffers, optionally disables other
 * Behaviours on it, and calls CyronorRendering.Begin. End calls CyronorRendering.End and, when
 * nesting returns to zero, re-enables the recorded keywords and restores the saved textures, so
 * every Begin needs a matching End.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Solvalia.Valheim
{
    internal static class CyronorRenderIsolation
    {
        /// <summary>
        /// Parsed forms of the config strings, rebuilt only when the matching source string below
        /// changes.
        /// </summary>
        private static readonly List<string> Keywords = new List<string>();
        private static readonly List<int> WhiteTextures = new List<int>();
        private static readonly List<int> BlackTextures = new List<int>();

        /// <summary>
        /// Holds only keywords this class turned off, so End never enables a keyword that was
        /// already off before Begin.
        /// </summary>
        private static readonly List<string> DisabledKeywords = new List<string>();
        /// <summary>
        /// Property id paired with the global texture it held before the override, in the order it
        /// was replaced.
        /// </summary>
        private static readonly List<(int, Texture)> OverriddenTextures = new List<(int, Texture)>();
        /// <summary>
        /// Never cleared, so each foreign component type is logged once for the life of the process
        /// rather than every frame.
        /// </summary>
        private static readonly HashSet<string> LoggedForeign = new HashSet<string>(System.StringComparer.Ordinal);

        private static string _keywordSource;
        private static string _whiteSource;
        private static string _blackSource;

        /// <summary>
        /// Nesting count: global state is changed only on the 0 to 1 step and restored only on the
        /// 1 to 0 step, so nested renders share one snapshot.
        /// </summary>
        private static int _depth;

        internal static void Begin(Camera camera)
        {
            // Post-increment means the test sees the old value, so only the outermost call applies
            // the overrides.
            if (_depth++ == 0)
            {
                RefreshLists();

                foreach (string keyword in Keywords)
                {
                    if (Shader.IsKeywordEnabled(keyword))
                    {
                        Shader.DisableKeyword(keyword);
                        DisabledKeywords.Add(keyword);
                    }
                }

                Override(WhiteTextures, Texture2D.whiteTexture);
                Override(BlackTextures, Texture2D.blackTexture);
            }

            // Runs for every camera, nested or not, unlike the global overrides above.
            camera.RemoveAllCommandBuffers();

            if (PortalManagerConfig.DisableForeignCameraComponents.Value)
            {
                Behaviour[] components = camera.GetComponents<Behaviour>();
                foreach (Behaviour component in components)
                {
                    if (component == null || !component.enabled)
                    {
                        continue;
                    }

                    // The camera itself and this mod's own render component stay enabled.
                    if (component is Camera || component is CyronorRenderCamera)
                    {
                        continue;
                    }

                    component.enabled = false;

                    // FullName can be null for some types, so Name is the fallback key.
                    string typeName = component.GetType().FullName ?? component.GetType().Name;
                    if (LoggedForeign.Add(typeName))
                    {
                        SolvaliaPlugin.LogInfo("Disabled foreign component " + typeName + " on a portal camera.");
                    }
                }
            }

            CyronorRendering.Begin(camera);
        }

        internal static void End(Camera camera)
        {
            try
            {
                CyronorRendering.End(camera);
            }
            finally
            {
                // Clamping to zero stops an unmatched End from leaving a negative count, which
                // would make the next Begin skip its overrides.
                if (--_depth <= 0)
                {
                    _depth = 0;

                    foreach (string keyword in DisabledKeywords)
                    {
                        Shader.EnableKeyword(keyword);
                    }
                    DisabledKeywords.Clear();

                    // Reverse order matters when an id is in both lists: saved entries are (id,
                    // original) then (id, white), so writing white first and original last
                    // restores the pre-Begin texture.
                    for (int i = OverriddenTextures.Count - 1; i >= 0; i--)
                    {
                        Shader.SetGlobalTexture(OverriddenTextures[i].Item1, OverriddenTextures[i].Item2);
                    }
                    OverriddenTextures.Clear();
                }
            }
        }

        private static void Override(List<int> ids, Texture texture)
        {
            foreach (int id in ids)
            {
                // Read before the overwrite so End has the prior value.
                OverriddenTextures.Add((id, Shader.GetGlobalTexture(id)));
                Shader.SetGlobalTexture(id, texture);
            }
        }

        private static void RefreshLists()
        {
            // A null setting is treated as empty, which yields an empty list; since the sources
            // start null, the first call always rebuilds.
            string keywords = PortalManagerConfig.IsolationDisabledKeywords.Value ?? string.Empty;
            if (!string.Equals(keywords, _keywordSource, System.StringComparison.Ordinal))
            {
                _keywordSource = keywords;
                Keywords.Clear();
                foreach (string keyword in Split(keywords))
                {
                    Keywords.Add(keyword);
                }
            }

            string white = PortalManagerConfig.IsolationWhiteTextures.Value ?? string.Empty;
            if (!string.Equals(white, _whiteSource, System.StringComparison.Ordinal))
            {
                _whiteSource = white;
                WhiteTextures.Clear();
                foreach (string name in Split(white))
                {
                    WhiteTextures.Add(Shader.PropertyToID(name));
                }
            }

            string black = PortalManagerConfig.IsolationBlackTextures.Value ?? string.Empty;
            if (!string.Equals(black, _blackSource, System.StringComparison.Ordinal))
            {
                _blackSource = black;
                BlackTextures.Clear();
                foreach (string name in Split(black))
                {
                    BlackTextures.Add(Shader.PropertyToID(name));
                }
            }
        }

        private static IEnumerable<string> Split(string list)
        {
            // Commas, semicolons and spaces all separate, so "_A, _B;_C" gives "_A", "_B" and
            // "_C"; Trim then drops tabs or other whitespace left on a part.
            foreach (string part in list.Split(new[] { ',', ';', ' ' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                string trimmed = part.Trim();
                if (trimmed.Length > 0)
                {
                    yield return trimmed;
                }
            }
        }
    }
}
