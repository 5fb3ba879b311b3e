/*
 * Stores float attributes by AttriType in a dictionary. Get falls back to the float default 0 for
 * a type never Set, and Set overwrites any earlier value.
 */
using System.Collections.Generic;

namespace BattleManager
{
    /// <summary>
    /// The actor's attributes. One never set reads 0.
    /// </summary>
    public class AttriComponent : ActorComponent
    {
        Dictionary<AttriType, float> _values = new Dictionary<AttriType, float>();

        public AttriComponent() { }

        public float Get(AttriType type)
        {
            float value;
            _values.TryGetValue(type, out value);
            return value;
        }

        public void Set(AttriType type, float value)
        {
            _values[type] = value;
        }
    }
}
