using System;
using System.Collections.Generic;
using UnityEngine;

namespace BattleManager
{
    /// <summary>
    /// What a unit asks the path system for. The answer comes later through PathComplete.
    /// </summary>
    public class PathRequest
    {
        public Vector3 StartPoint;
        public Point StartGrid;
        public Vector3 DesPoint;
        public Point TargetGrid;
        public float Radius;
        public Action<bool, List<Vector3>> PathComplete;
        public float DesSpace;
        public int ActorID;
        public Map BattleMap;
    }
}
