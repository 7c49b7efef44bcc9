using System.Collections.Generic;
using UnityEngine;

namespace Solvalia.Valheim;

// Measures a gate's opening from its frame: rays from the opening's centre,
// in the gate's plane, stop at the frame's solid colliders.  Angle 0 is the
// gate's +X, counter-clockwise, a quarter turn is up.
internal static class ValheimPortalGeometry
{
    private const int Samples = 32;
    private const float MaxRadius = 4f;
    private const float MinRadius = 0.05f;

    // The last shape measured for each gate prefab, for gates not loaded here.
    private static readonly Dictionary<int, ValheimPortalShape> ByPrefab = new();

    internal static float[] Expand(float[] radii, float margin)
    {
        var expanded = new float[radii.Length];
        for (int i = 0; i < radii.Length; i++)
            expanded[i] = Mathf.Max(MinRadius, radii[i] + margin);
        return expanded;
    }

    internal static ValheimPortalShape ForPrefab(int prefabHash)
        => ByPrefab.TryGetValue(prefabHash, out ValheimPortalShape shape) ? shape : Oval();

    internal static ValheimPortalShape Measure(Cyronor portal)
    {
        Transform root = portal.transform;
        Vector3 center = portal.m_openingVolume != null
            ? root.InverseTransformPoint(portal.m_openingVolume.bounds.center)
            : OdinPortalAsset.OpeningCenter;
        // Rays run in the gate's local XY plane, so the centre is flattened onto it.
        center.z = 0f;

        var frame = new List<Collider>();
        var bounds = new Bounds(center, Vector3.zero);
        foreach (Collider collider in portal.GetComponentsInChildren<Collider>())
        {
            if (!collider.enabled || collider.isTrigger) continue;
            frame.Add(collider);
            bounds.Encapsulate(root.InverseTransformPoint(collider.bounds.min));
            bounds.Encapsulate(root.InverseTransformPoint(collider.bounds.max));
        }

        // A ray that escapes through a gap in the frame takes the radius
        // interpolated between its measured neighbours.
        var radii = new float[Samples];
        var measured = new List<int>();
        Vector3 origin = root.TransformPoint(center);
        for (int i = 0; i < Samples; i++)
        {
            float angle = i * Mathf.PI * 2f / Samples;
            var ray = new Ray(origin, root.TransformDirection(new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f)));
            float nearest = float.MaxValue;
            foreach (Collider collider in frame)
                if (collider.Raycast(ray, out RaycastHit hit, MaxRadius) && hit.distance < nearest)
                    nearest = hit.distance;
            // A hit nearer than MinRadius, or none within MaxRadius, leaves the sample at 0, which
            // the fill below treats as unmeasured.
            if (nearest < MinRadius || nearest == float.MaxValue) continue;
            radii[i] = nearest;
            measured.Add(i);
        }
        // Without a hit on all four axes the frame is taken as open, so the gate falls back to the
        // authored oval.
        if (!Closed(measured)) return Oval();

        // Each unmeasured sample is filled linearly from the nearest positive samples on either
        // side, wrapping past index 0. Samples filled earlier serve as `before` and keep the
        // result on the same line: with hits at 4 and 8, sample 5 gets 3/4 of radius 4 plus 1/4 of
        // radius 8, and sample 6 gets half of each. Closed guarantees hits exist, so both walks
        // end.
        for (int i = 0; i < Samples; i++)
        {
            if (radii[i] > 0f) continue;
            int before = i, after = i, steps = 0;
            while (radii[before] <= 0f) before = (before + Samples - 1) % Samples;
            while (radii[after] <= 0f) { after = (after + 1) % Samples; steps++; }
            int span = (after - before + Samples) % Samples;
            radii[i] = Mathf.Lerp(radii[before], radii[after], 1f - (float)steps / span);
        }

        var shape = new ValheimPortalShape(center, radii, ValheimPortalShapeSource.Collider,
            new Vector2(bounds.size.x, bounds.size.y));
        // Only a gate with a ZDO has a prefab hash to cache under; the shape is returned either
        // way.
        if (portal.Zdo != null) ByPrefab[portal.Zdo.GetPrefab()] = shape;
        return shape;
    }

    // The frame must be found on every side of the opening.
    private static bool Closed(List<int> measured)
    {
        var quarters = new bool[4];
        foreach (int i in measured)
            if (i % (Samples / 4) == 0) quarters[i / (Samples / 4)] = true;
        return quarters[0] && quarters[1] && quarters[2] && quarters[3];
    }

    // The authored Odin opening, for a gate that could not be measured.
    private static ValheimPortalShape Oval()
    {
        float a = OdinPortalAsset.OpeningHalfWidth, b = OdinPortalAsset.OpeningHalfHeight;
        var radii = new float[Samples];
        for (int i = 0; i < Samples; i++)
        {
            float angle = i * Mathf.PI * 2f / Samples;
            float cos = Mathf.Cos(angle), sin = Mathf.Sin(angle);
            // The polar radius of an ellipse with half-axes a and b: a at angle 0 and b at a
            // quarter turn.
            radii[i] = 1f / Mathf.Sqrt(cos * cos / (a * a) + sin * sin / (b * b));
        }
        return new ValheimPortalShape(OdinPortalAsset.OpeningCenter, radii, ValheimPortalShapeSource.Oval);
    }
}
