using UnityEngine;

namespace BattleManager
{
    /// <summary>
    /// Where an actor stands and which way it faces. Components share the actor's one instance.
    /// </summary>
    public class Transform
    {
        public Vector3 Position { get; set; }
        public Vector3 Heading { get; set; }
        public Vector3 Siding { get; set; }
        public Vector3 SmoothHeading { get; set; }
        public float Radius { get; set; }
    }
}
