// Stand-in for the JigglePhysics plug-in's rig builder: an enable-able component; no bones jiggle.
namespace JigglePhysicsPlugin
{
    public class JiggleRigBuilder : UnityEngine.MonoBehaviour
    {
    }
}
