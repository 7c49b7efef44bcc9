/*
 * Temporarily moves transforms and later puts them back. Move records each target's current pose
 * before moving it, and also its Rigidbody pose when it has one. RestoreAll undoes every recorded
 * move and then empties the record, so each batch of Move calls should end with one RestoreAll
 * before the next batch starts.
 */
extern alias Unity;
using System.Collections.Generic;
using Unity::UnityEngine;

namespace Solvalia.Valheim;

// Moves only the bodies needed to remain stable within one detached remote view.
internal sealed class CyronorProxySet
{
    private readonly List<(Transform target, Vector3 position, Quaternion rotation, Rigidbody body, Vector3 bodyPosition, Quaternion bodyRotation)> _moved = new();
    internal void Move(Transform target, Vector3 position, Quaternion rotation)
    {
        // A target already recorded keeps its first saved pose, and a second Move on it before
        // RestoreAll is ignored entirely, so the target is not moved again either.
        foreach (var moved in _moved)
            if (moved.target == target) { return; }
        var body = target.GetComponent<Rigidbody>();
        _moved.Add(body != null
            ? (target, target.position, target.rotation, body, body.position, body.rotation)
            : (target, target.position, target.rotation, null, default, default));
        target.SetPositionAndRotation(position, rotation);
    }

    internal void RestoreAll()
    {
        if (_moved.Count == 0) { return; }
        var usedPhysics = false;
        // Walks from newest to oldest, so later moves are undone before earlier ones.
        for (var index = _moved.Count - 1; index >= 0; index--)
        {
            var moved = _moved[index];
            // Unity's == reports destroyed objects as null, so targets destroyed since Move are
            // skipped.
            if (moved.target == null) { continue; }
            moved.target.SetPositionAndRotation(moved.position, moved.rotation);
            usedPhysics |= moved.body != null;
        }
        if (usedPhysics)
        {
            // Pushes the restored transforms into the physics scene first, then reassigns each
            // body its own recorded position and rotation.
            Unity::UnityEngine.Physics.SyncTransforms();
            foreach (var moved in _moved)
                if (moved.target != null && moved.body != null)
                {
                    moved.body.position = moved.bodyPosition;
                    moved.body.rotation = moved.bodyRotation;
                }
        }
        _moved.Clear();
    }
}
