using UnityEngine;
using UnityEngine.Rendering;

namespace Solvalia.Valheim
{
    /// <summary>
    /// Draws a fog-coloured veil over a gate's surface mesh.
    /// </summary>
    internal static class CyronorFogVeil
    {
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        internal static Material CreateMaterial(Shader shader, string name)
        {
            return CyronorRenderManager.CreateStencilMaterial(
                shader,
                name,
                CompareFunction.Always,
                0,
                StencilOp.Keep,
                0x0f,
                CompareFunction.LessEqual);
        }

        internal static void Draw(
            CommandBuffer buffer,
            CyronorView portal,
            Vector3 observer,
            Material material,
            MaterialPropertyBlock block)
        {
            if (portal.SurfaceMesh == null)
                return;

            Color veil = portal.FogVeil(observer);
            // Near-transparent veils are skipped to save a draw.
            if (veil.a < 0.005f)
                return;

            // The block is shared between calls, so earlier properties are cleared first.
            block.Clear();
            // A white texture leaves the veil colour alone to set the output.
            block.SetTexture(MainTexId, Texture2D.whiteTexture);
            block.SetVector(ColorId, veil);
            buffer.DrawMesh(
                portal.SurfaceMesh,
                portal.transform.localToWorldMatrix,
                material,
                0,
                0,
                block);
        }

        /// <summary>
        /// Transmittance under the scene's fog mode at <paramref name="distance"/>;
        /// 1 when fog is off or the distance is not positive.
        /// </summary>
        internal static float Transmittance(float density, float distance)
        {
            if (!RenderSettings.fog || distance <= 0f)
                return 1f;

            switch (RenderSettings.fogMode)
            {
                case FogMode.Linear:
                    float start = RenderSettings.fogStartDistance;
                    float end = RenderSettings.fogEndDistance;
                    // Density plays no part in linear fog, so near and far match and the veil
                    // alpha is 0; an empty or inverted range counts as no fog.
                    return end <= start ? 1f : Mathf.Clamp01((end - distance) / (end - start));
                case FogMode.Exponential:
                    return Mathf.Exp(-density * distance);
                default:
                    // Squared exponential, e.g. density 0.01 at distance 100 gives exp(-1) ≈ 0.37.
                    float x = density * distance;
                    return Mathf.Exp(-x * x);
            }
        }

        /// <summary>
        /// The fog colour, with alpha set to <c>1 - T_near / T_far</c> at
        /// <paramref name="distance"/>, where the near side uses the scene's
        /// density and the far side <paramref name="farDensity"/>.
        /// </summary>
        internal static Color Veil(float distance, float farDensity)
        {
            float near = Transmittance(RenderSettings.fogDensity, distance);
            float far = Transmittance(farDensity, distance);
            // Alpha is 0 when the far side passes almost no light, which avoids dividing by a
            // near-zero value; otherwise it is 1 - near/far, clamped, e.g. near 0.5 and far 0.8
            // give alpha 0.375, and near >= far gives 0.
            float ratio = far <= 1e-4f ? 0f : 1f - Mathf.Clamp01(near / far);
            Color color = RenderSettings.fogColor;
            color.a = ratio;
            return color;
        }
    }
}
