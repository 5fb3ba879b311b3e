using System.Collections.Generic;
using UnityEngine;

namespace BattleManager
{
    /// <summary>
    /// Queues path requests and answers them all in Update, never from inside FindPathRequest.
    /// The search is A* over the four side neighbours. A cell is passable when it is not blocked
    /// and is held by nobody or by the asking actor.
    /// </summary>
    public class PathSystem
    {
        List<PathRequest> _requests = new List<PathRequest>();

        static readonly Point[] _directions = new Point[]{
            new Point(0,-1),
            new Point(1,0),
            new Point(0,1),
            new Point(-1,0)
        };

        public void FindPathRequest(PathRequest request)
        {
            _requests.Add(request);
        }

        /// <summary>
        /// Requests made while answering wait for the next Update.
        /// </summary>
        public void Update()
        {
            var requests = _requests;
            _requests = new List<PathRequest>();
            foreach (var request in requests)
            {
                var waypoints = findPath(request);
                request.PathComplete(waypoints.Count > 0, waypoints);
            }
        }

        /// <summary>
        /// The goal is TargetGrid, or the first cell whose centre lies within DesSpace of DesPoint.
        /// Gives the centres of the path's cells from the start cell on, the last replaced by
        /// DesPoint when the goal is TargetGrid; an empty list when there is no path.
        /// </summary>
        List<Vector3> findPath(PathRequest request)
        {
            var map = request.BattleMap;
            var target = request.TargetGrid;
            var cameFrom = new Dictionary<Point, Point>();
            var cost = new Dictionary<Point, int>();
            var open = new PriorityQueue<Point, int>();

            cost[request.StartGrid] = 0;
            open.Enqueue(request.StartGrid, 0);

            while (open.Count > 0)
            {
                var current = open.Dequeue();
                var atTarget = current == target;
                if (atTarget || (map.GetGridPosition(current.X, current.Y) - request.DesPoint).Length() <= request.DesSpace)
                {
                    var waypoints = new List<Vector3>();
                    for (var p = current; ; p = cameFrom[p])
                    {
                        waypoints.Insert(0, map.GetGridPosition(p.X, p.Y));
                        if (p == request.StartGrid) break;
                    }
                    if (atTarget)
                    {
                        waypoints[waypoints.Count - 1] = request.DesPoint;
                    }
                    return waypoints;
                }

                foreach (var dir in _directions)
                {
                    var next = new Point(current.X + dir.X, current.Y + dir.Y);
                    if (map.IsGridBlocked(next.X, next.Y))
                    {
                        continue;
                    }
                    var holder = map.GetGridHolder(next.X, next.Y);
                    if (holder != null && holder.ActorID != request.ActorID)
                    {
                        continue;
                    }
                    var nextCost = cost[current] + 1;
                    int oldCost;
                    if (!cost.TryGetValue(next, out oldCost) || nextCost < oldCost)
                    {
                        cost[next] = nextCost;
                        cameFrom[next] = current;
                        open.Enqueue(next, nextCost + MathHelper.Abs(target.X - next.X) + MathHelper.Abs(target.Y - next.Y));
                    }
                }
            }
            return new List<Vector3>();
        }
    }
}
