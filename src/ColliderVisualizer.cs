/*
 * Draws a green wireframe of the BoxCollider on the same GameObject. Awake caches the collider and
 * adds a thin, unshadowed LineRenderer. Each LateUpdate rebuilds the box's eight world-space
 * corners and sends them to the line as one open path. OnDestroy frees the material created for
 * the line.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace UmamusumeSemiBots
{
    internal class ColliderVisualizer : MonoBehaviour
    {
        private static readonly Color VisualizerColor = new Color(0f, 1f, 0f, 0.8f);

        private BoxCollider _col;
        private LineRenderer _line;
        private Material _lineMaterial;

        private void Awake()
        {
            _col = GetComponent<BoxCollider>();
            BuildLineRenderer();
        }

        private void BuildLineRenderer()
        {
            _line = gameObject.AddComponent<LineRenderer>();
            _line.useWorldSpace = true;
            _line.loop = false;
            _line.startWidth = 0.02f;
            _line.endWidth = 0.02f;
            _line.positionCount = 16;
            _line.material = _lineMaterial = new Material(Shader.Find("Sprites/Default"));
            _line.startColor = VisualizerColor;
            _line.endColor = VisualizerColor;
            _line.shadowCastingMode = ShadowCastingMode.Off;
            _line.receiveShadows = false;
        }

        private void LateUpdate()
        {
            // Without a BoxCollider, nothing is updated and the line keeps whatever positions it
            // already has.
            if (_col == null || _line == null) return;

            Vector3 center = transform.TransformPoint(_col.center);
            // These are half extents in world units: a collider size of 2 on an object with lossy
            // scale 3 gives 3 along that axis.
            Vector3 half = Vector3.Scale(_col.size * 0.5f, transform.lossyScale);

            // p0–p3 lie on the local -z face and p4–p7 on the +z face, each rotated about the
            // world center.
            Vector3 p0 = center + transform.rotation * new Vector3(-half.x, -half.y, -half.z);
            Vector3 p1 = center + transform.rotation * new Vector3( half.x, -half.y, -half.z);
            Vector3 p2 = center + transform.rotation * new Vector3( half.x,  half.y, -half.z);
            Vector3 p3 = center + transform.rotation * new Vector3(-half.x,  half.y, -half.z);
            Vector3 p4 = center + transform.rotation * new Vector3(-half.x, -half.y,  half.z);
            Vector3 p5 = center + transform.rotation * new Vector3( half.x, -half.y,  half.z);
            Vector3 p6 = center + transform.rotation * new Vector3( half.x,  half.y,  half.z);
            Vector3 p7 = center + transform.rotation * new Vector3(-half.x,  half.y,  half.z);

            // Because loop is false, all twelve edges form one open 16-point path, walking p1–p5
            // and p4–p7 twice so the path never breaks.
            Vector3[] points = {
                p0, p1, p2, p3, p0,
                p4, p5, p1, p5, p6, p7, p4, p7, p3, p2, p6
            };

            _line.positionCount = points.Length;
            _line.SetPositions(points);
        }

        private void OnDestroy()
        {
            // The line's material was made for this component alone.
            if (_lineMaterial != null) Destroy(_lineMaterial);
        }
    }
}
