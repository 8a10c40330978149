using System.Collections;
using UnityEngine;

namespace UmamusumeSemiBots
{
    // =============================================================================
    // DynEmissionStepper
    // =============================================================================

    public class DynEmissionStepper : MonoBehaviour
    {
        /// <summary>
        /// Matched as a prefix because instanced material names carry a suffix.
        /// </summary>
        private const string TargetMaterialName = "UmaEmission";
        private const float StepInterval = 3f;
        /// <summary>
        /// Four steps, each shown for StepInterval seconds, make a 12 s cycle before wrapping to 0.
        /// </summary>
        private static readonly float[] OffsetSteps = { 0f, 0.07f, 0.14f, 0.21f };

        private Material _mat;
        private Material[] _mats;
        private int _stepIndex = 0;

        private void Start()
        {
            var smr = GetComponent<SkinnedMeshRenderer>();
            // Disabled before the coroutine starts, so nothing ever steps.
            if (smr == null) { enabled = false; return; }

            // Find material by name prefix (instances carry a suffix)
            Material[] mats = _mats = smr.materials; // instanced copies - doesn't modify shared material
            for (int i = 0; i < mats.Length; i++)
            {
                if (mats[i] != null && mats[i].name.StartsWith(TargetMaterialName))
                {
                    _mat = mats[i];
                    break;
                }
            }

            if (_mat == null) { enabled = false; return; }

            // Stop the shader's own scrolling
            _mat.SetVector("_DynEmissionScrollDir", Vector4.zero);
            _mat.SetFloat("_DynEmissionScrollSpeed", 0f);

            // Apply first step immediately
            ApplyCurrentStep();

            // Then cycle every 3 seconds
            StartCoroutine(StepCoroutine());
        }

        private IEnumerator StepCoroutine()
        {
            while (true)
            {
                yield return new WaitForSeconds(StepInterval);

                // Wraps from 3 back to 0.
                _stepIndex = (_stepIndex + 1) % OffsetSteps.Length;
                ApplyCurrentStep();
            }
        }

        private void ApplyCurrentStep()
        {
            // Keep the current tiling - only touch Offset
            Vector2 tiling = _mat.GetTextureScale("_DynEmissionTex");
            _mat.SetTextureOffset("_DynEmissionTex", new Vector2(OffsetSteps[_stepIndex], 0f));
            _mat.SetTextureScale("_DynEmissionTex", tiling);
        }

        private void OnDestroy()
        {
            // Materials from .materials are instances this component owns, so it destroys every
            // copy it made, the stepped one among them.
            if (_mats != null)
                foreach (var m in _mats)
                    if (m != null) Destroy(m);
        }
    }
}
