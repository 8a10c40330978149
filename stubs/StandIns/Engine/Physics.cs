// Stand-in for the Unity engine's physics components and Light: they keep the values set on them;
// nothing is simulated or lit.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum ForceMode { Force, Impulse, VelocityChange, Acceleration }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum ConfigurableJointMotion { Locked, Limited, Free }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public float drag;
        public float angularDrag = 0.05f;
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        /// <summary>
        /// Stored only: nothing here caps angularVelocity, which Unity's solver limits to this
        /// value.
        /// </summary>
        public float maxAngularVelocity = 7f;

        // Only VelocityChange acts at once; the other modes would need a simulation step.
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (mode == ForceMode.VelocityChange)
                velocity += force;
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (mode == ForceMode.VelocityChange)
                angularVelocity += torque;
        }
    }

    public class Collider : Component
    {
        public bool isTrigger;
    }

    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f;
        public float height = 2f;
        // 0 = X, 1 = Y, 2 = Z axis.
        public int direction = 1;
        public Vector3 center;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    public struct SoftJointLimit
    {
        public float limit;
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody;
        public Vector3 anchor;
        public Vector3 connectedAnchor;
        public Vector3 axis = Vector3.right;
        public bool autoConfigureConnectedAnchor = true;
    }

    public class CharacterJoint : Joint
    {
        public SoftJointLimit lowTwistLimit;
        public SoftJointLimit highTwistLimit;
        public SoftJointLimit swing1Limit;
        public SoftJointLimit swing2Limit;
        public bool enableProjection;
        public float projectionDistance = 0.1f;
        public float projectionAngle = 180f;
    }

    public class ConfigurableJoint : Joint
    {
        public Vector3 secondaryAxis = Vector3.up;
        public ConfigurableJointMotion xMotion = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularYMotion = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularZMotion = ConfigurableJointMotion.Free;
    }

    public static class Physics
    {
        // Ignored pairs, stored in both orders and compared by reference.
        static readonly HashSet<(Collider, Collider)> _ignored = new HashSet<(Collider, Collider)>(new PairComparer());

        sealed class PairComparer : IEqualityComparer<(Collider, Collider)>
        {
            public bool Equals((Collider, Collider) a, (Collider, Collider) b) =>
                ReferenceEquals(a.Item1, b.Item1) && ReferenceEquals(a.Item2, b.Item2);
            public int GetHashCode((Collider, Collider) p) =>
                RuntimeHelpers.GetHashCode(p.Item1) * 31 + RuntimeHelpers.GetHashCode(p.Item2);
        }

        /// <summary>
        /// Pairs are only recorded, and nothing here reads _ignored, whereas in Unity the physics
        /// engine stops contacts between the two colliders.
        /// </summary>
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore)
            {
                _ignored.Add((collider1, collider2));
                _ignored.Add((collider2, collider1));
            }
            else
            {
                _ignored.Remove((collider1, collider2));
                _ignored.Remove((collider2, collider1));
            }
        }
    }

    public class Light : Behaviour
    {
        public int cullingMask = -1;
    }
}
