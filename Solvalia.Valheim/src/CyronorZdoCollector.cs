/*
 * Gathers the ZDOs of one prefab for CyronorPairing's scan cycle. Collect is called repeatedly.
 * The first call of a cycle clears Found and the index, then calls ZDOMan's iterative scan by
 * reflection up to eight times per call, and the by-ref index lets the scan resume where it
 * stopped. It returns false until that scan reports completion. If the reflected call throws, the
 * collector switches for good to a single enumeration of the object dictionary. Reset drops a
 * partial cycle, so the next Collect starts over.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace Solvalia.Valheim
{
    /// <summary>
    /// Incremental scan for all ZDOs of one prefab.
    ///
    /// Uses ZDOMan's internal iterative scan when it is present, spread over several calls.
    /// A full scan of the object dictionary is the fallback if that method is missing or fails.
    /// </summary>
    internal sealed class CyronorZdoCollector
    {
        /// <summary>
        /// Number of iterative-scan calls made per Collect before it yields and returns false.
        /// </summary>
        private const int IterationsPerFrame = 8;

        private readonly ManualLogSource _logger;
        private readonly string _prefabName;
        private readonly int _prefabHash;
        private int _index;
        private bool _collecting;
        private bool _iterativeFailed;
        /// <summary>
        /// Reused argument array; slot 2 carries the by-ref index in and out of each Invoke.
        /// </summary>
        private readonly object[] _args = new object[3];

        internal List<ZDO> Found { get; } = new List<ZDO>();

        internal CyronorZdoCollector(
            ManualLogSource logger,
            string prefabName = "SeamlessPortal_Wood")
        {
            _logger = logger;
            _prefabName = prefabName;
            // Compared against GetPrefab in the dictionary fallback.
            _prefabHash = prefabName.GetStableHashCode();
        }

        /// <summary>
        /// Found is not cleared here; the next Collect clears it when it starts a new cycle.
        /// </summary>
        internal void Reset() => _collecting = false;

        /// <returns>True when <see cref="Found"/> is complete for this cycle.</returns>
        internal bool Collect(ZDOMan zdoMan)
        {
            if (!_collecting)
            {
                Found.Clear();
                _index = 0;
                _collecting = true;
            }

            if (IterativeMethod != null && !_iterativeFailed)
            {
                try
                {
                    for (int iteration = 0; iteration < IterationsPerFrame; ++iteration)
                    {
                        _args[0] = _prefabName;
                        _args[1] = Found;
                        _args[2] = _index;
                        bool complete = (bool)IterativeMethod.Invoke(zdoMan, _args);
                        // Reads back the advanced index from the by-ref slot, so the next
                        // iteration or call resumes from there.
                        _index = (int)_args[2];
                        if (!complete) continue;

                        _collecting = false;
                        return true;
                    }

                    return false; // resume on the next call
                }
                catch (Exception exc)
                {
                    // This flag is never reset, so every later cycle uses the full scan. The
                    // partial results are thrown away by the Clear below.
                    _iterativeFailed = true;
                    _logger?.LogWarning("Cyronor scan: iterative ZDO scan unavailable ("
                        + (exc.GetBaseException().Message) + "); using a full scan.");
                }
            }

            Found.Clear();
            // If the field is missing or not an IDictionary, Found stays empty, yet the cycle
            // still reports complete.
            if (ObjectsByIdField?.GetValue(zdoMan) is IDictionary objectsById)
            {
                foreach (DictionaryEntry entry in objectsById)
                {
                    if (!(entry.Value is ZDO zdo) || zdo.GetPrefab() != _prefabHash) continue;
                    Found.Add(zdo);
                }
            }
            _collecting = false;
            return true; // the dictionary fallback is one complete enumeration
        }

        /// <summary>
        /// Looked up by the exact parameter list, including the ref int. This is null if no method
        /// with that signature exists, which sends every call to the fallback.
        /// </summary>
        private static readonly MethodInfo IterativeMethod = AccessTools.Method(
            typeof(ZDOMan),
            "GetAllZDOsWithPrefabIterative",
            new[] { typeof(string), typeof(List<ZDO>), typeof(int).MakeByRefType() });

        private static readonly FieldInfo ObjectsByIdField = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
    }
}
