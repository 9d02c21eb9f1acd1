/*
 * Keeps three tiny coloured spheres on the rig's eye anchor, neck pivot and animated-eye points
 * while the marker option or calibration view is on, and hides them otherwise. Update is the
 * per-frame entry point: it builds the spheres and their materials on first need, switches them on
 * or off, and copies positions onto them. Once the shader lookup fails, Create gives up for the
 * rest of the run. Destroy releases the objects and nulls the sphere references, so a later Update
 * can build them again.
 */
using UnityEngine;

namespace VikingEyes
{
    /// <summary>Three small markers that show where the eye anchor, the neck pivot and the
    /// animated eye are, shown when the eye marker option is on or in calibration view.</summary>
    ///
    /// <remarks>Green is the eye anchor the camera tracks, orange is the neck pivot, white is
    /// the animated eye. Each marker draws on top of everything, has no collider and casts no
    /// shadow.</remarks>
    internal static class EyeMarkers
    {
        /// <summary>
        /// Only anchor is null-checked to decide whether the set exists. The three spheres are
        /// created and cleared together.
        /// </summary>
        private static Transform anchor;
        private static Transform pivot;
        private static Transform animated;
        private static Material anchorMaterial;
        private static Material pivotMaterial;
        private static Material animatedMaterial;
        /// <summary>
        /// Set when the shader is missing and never cleared, so Create returns false immediately on
        /// later calls without logging again.
        /// </summary>
        private static bool failed;

        public static void Update(CameraRig rig)
        {
            // A null rig hides the markers even when the option is on.
            bool show = rig != null && (VeConfig.EyeMarker.Value || rig.CalibrationViewActive);
            if (!show)
            {
                SetActive(false);
                return;
            }

            // Create runs only while the markers don't exist. If it fails, nothing is shown or
            // positioned this call.
            if (anchor == null && !Create())
            {
                return;
            }

            // Positions are copied on every call instead of the spheres being parented, so the
            // markers follow the rig's current values.
            SetActive(true);
            anchor.position = rig.EyeAnchorWorld;
            pivot.position = rig.NeckPivotWorld;
            animated.position = rig.AnimatedEyeWorld;
        }

        private static bool Create()
        {
            if (failed)
            {
                return false;
            }

            // Hidden/Internal-Colored is a built-in shader that exposes the _ZTest, _ZWrite and
            // _Cull properties that MakeMaterial sets.
            Shader shader = Shader.Find("Hidden/Internal-Colored");
            if (shader == null)
            {
                failed = true;
                Plugin.LogOnce("markers", "Eye markers need the built-in Hidden/Internal-Colored shader, "
                    + "which is missing; markers off.");
                return false;
            }

            anchorMaterial = MakeMaterial(shader, new Color(0.2f, 1.0f, 0.3f, 1f));
            pivotMaterial = MakeMaterial(shader, new Color(1.0f, 0.55f, 0.1f, 1f));
            // White at 0.9 alpha makes the animated-eye marker slightly translucent, while the
            // other two are opaque.
            animatedMaterial = MakeMaterial(shader, new Color(1.0f, 1.0f, 1.0f, 0.9f));
            // Sizes are in metres: spheres of 18, 14 and 10 mm, with the anchor the largest.
            anchor = MakeDot("VikingEyes_EyeAnchor", anchorMaterial, 0.018f);
            pivot = MakeDot("VikingEyes_NeckPivot", pivotMaterial, 0.014f);
            animated = MakeDot("VikingEyes_AnimatedEye", animatedMaterial, 0.01f);
            return true;
        }

        /// <summary>Always on top: no test, no write, no cull, so nothing ever hides it.</summary>
        private static Material MakeMaterial(Shader shader, Color color)
        {
            var material = new Material(shader);
            // HideAndDontSave keeps the material out of the hierarchy and out of scene saves, so
            // Destroy has to free it explicitly.
            material.hideFlags = HideFlags.HideAndDontSave;
            material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            material.SetInt("_ZWrite", 0);
            material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            material.color = color;
            // Queue 4000 is the overlay range, drawn after opaque and transparent geometry.
            material.renderQueue = 4000;
            return material;
        }

        /// <summary>A sphere with its collider removed.</summary>
        private static Transform MakeDot(string name, Material material, float diameter)
        {
            GameObject dot = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            dot.name = name;
            // DontDestroyOnLoad keeps the spheres across scene loads; in this class only Destroy
            // removes them.
            UnityEngine.Object.DontDestroyOnLoad(dot);

            Collider collider = dot.GetComponent<Collider>();
            if (collider != null)
            {
                // The collider is removed so the markers never block raycasts or take part in
                // physics.
                UnityEngine.Object.Destroy(collider);
            }

            MeshRenderer renderer = dot.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            // The primitive sphere has a diameter of 1, so the uniform scale equals the diameter.
            dot.transform.localScale = Vector3.one * diameter;
            return dot.transform;
        }

        private static void SetActive(bool value)
        {
            // Each object is switched only when its state differs, which avoids calling SetActive
            // on every frame.
            if (anchor != null && anchor.gameObject.activeSelf != value)
            {
                anchor.gameObject.SetActive(value);
            }
            if (pivot != null && pivot.gameObject.activeSelf != value)
            {
                pivot.gameObject.SetActive(value);
            }
            if (animated != null && animated.gameObject.activeSelf != value)
            {
                animated.gameObject.SetActive(value);
            }
        }

        /// <summary>Releases the marker objects and their materials.</summary>
        public static void Destroy()
        {
            if (anchor != null)
            {
                UnityEngine.Object.Destroy(anchor.gameObject);
            }
            if (pivot != null)
            {
                UnityEngine.Object.Destroy(pivot.gameObject);
            }
            if (animated != null)
            {
                UnityEngine.Object.Destroy(animated.gameObject);
            }
            if (anchorMaterial != null)
            {
                UnityEngine.Object.Destroy(anchorMaterial);
            }
            if (pivotMaterial != null)
            {
                UnityEngine.Object.Destroy(pivotMaterial);
            }
            if (animatedMaterial != null)
            {
                UnityEngine.Object.Destroy(animatedMaterial);
            }
            // The sphere references are nulled so that the next Update's null check on anchor
            // leads to a rebuild.
            animated = null;
            pivot = null;
            anchor = null;
        }
    }
}
