/*
 * Tests the path search, the ray-against-box test and the lookup of actors over a stretch of
 * cells, using the `At` and `Unit` helpers from `JobTests`. `FindPath` runs one search to
 * completion and hands back what the completion callback received. The tests then check waypoint
 * counts, the waypoint contents and whether a path was found.
 */
using System.Collections.Generic;
using BattleManager;
using UnityEngine;
using Xunit;
using static BattleManager.Tests.JobTests;

namespace BattleManager.Tests
{
    /// <summary>
    /// The rules that the jobs rest on: the path search, the ray test against blocks, and which
    /// actors a stretch of the map holds.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Runs one search synchronously and returns the list given to `PathComplete`. Its `found`
        /// argument reports that callback's result flag.
        /// </summary>
        static List<Vector3> FindPath(Map map, Point start, Vector3 destination, float space, int actorID, out bool found)
        {
            var system = new PathSystem();
            var answer = false;
            List<Vector3> waypoints = null;
            system.FindPathRequest(new PathRequest
            {
                StartGrid = start,
                DesPoint = destination,
                TargetGrid = map.GetGridByPosition(destination),
                DesSpace = space,
                ActorID = actorID,
                BattleMap = map,
                PathComplete = (result, path) => { answer = result; waypoints = path; }
            });
            // The request only queues the search, so the callback must not have run yet.
            Assert.Null(waypoints);
            // A single `Update` is expected to finish a search on these small maps.
            system.Update();
            found = answer;
            return waypoints;
        }

        [Fact]
        public void SearchGoesAroundBlocksAndOtherUnitsButThroughItsOwnCells()
        {
            var battle = new Battle(new Map(5, 3, 1.0f));
            var map = battle.GetBattleMap(0);
            map.AddBlock(new AABB(At(2, 2), At(3, 3)));
            var other = Unit(battle, 2.5f, 0.5f);
            bool found;

            // Row 0 is held by the other unit at (2, 0), row 2 is blocked at (2, 2): only row 1 is open.
            var path = FindPath(map, new Point(0, 0), At(4.2f, 0.3f), 0, 99, out found);
            Assert.True(found);
            // The route starts at the start cell's centre and ends at the exact destination point,
            // with cell centres in between.
            Assert.Equal(7, path.Count);
            Assert.Equal(At(0.5f, 0.5f), path[0]);
            Assert.Contains(At(2.5f, 1.5f), path);
            Assert.Equal(At(4.2f, 0.3f), path[6]);

            // When the search runs for the other unit's own ID, that unit's cell stops being an
            // obstacle, so the straight row-0 route is shorter.
            path = FindPath(map, new Point(0, 0), At(4.2f, 0.3f), 0, other.ActorID, out found);
            Assert.Equal(5, path.Count);
        }

        [Fact]
        public void SearchStopsWithinDesSpaceOrGivesAnEmptyList()
        {
            var map = new Map(6, 6, 1.0f);
            map.AddBlock(new AABB(At(3, 0), At(4, 6)));
            bool found;

            // The target cell (2, 2) is reachable, but cell (1, 2) lies within 1.2 of the point.
            var path = FindPath(map, new Point(0, 2), At(2.3f, 2.5f), 1.2f, 1, out found);
            Assert.True(found);
            // Cell (1, 2) has its centre at x 1.5, which is 0.8 from x 2.3 and so within 1.2. The
            // search stops there and the destination point itself is not appended.
            Assert.Equal(new[] { At(0.5f, 2.5f), At(1.5f, 2.5f) }, path);

            // The block spans the full height at x 3 to 4, cutting the map in two. An unreachable
            // goal yields an empty list, not null.
            path = FindPath(map, new Point(0, 2), At(5.5f, 2.5f), 0, 1, out found);
            Assert.False(found);
            Assert.Empty(path);
        }

        [Fact]
        public void InsectRayMeetsTheBoxOnlyWithinTheDistance()
        {
            var box = new AABB(At(2, 2), At(3, 3));
            var east = new Vector3(1, 0, 0);

            // From x 0 the ray meets the face at x 2, which is 2 away and within 2.5.
            Assert.True(box.InsectRay(new Ray(At(0, 2.5f), east), 2.5f));
            // An origin inside the box counts as a hit.
            Assert.True(box.InsectRay(new Ray(At(2.5f, 2.5f), -east), 0.1f));
            Assert.False(box.InsectRay(new Ray(At(0, 3.5f), east), 10));
            // The face at x 2 lies beyond 1.5.
            Assert.False(box.InsectRay(new Ray(At(0, 2.5f), east), 1.5f));
        }

        [Fact]
        public void GetActorsGivesEachHolderInTheSpannedCellsOnce()
        {
            var battle = new Battle(new Map(10, 10, 1.0f));
            var map = battle.GetBattleMap(0);
            var inside = Unit(battle, 3.5f, 2.5f);
            var onTwoCells = Unit(battle, 5.0f, 1.5f);
            Unit(battle, 8.5f, 8.5f);

            // The corners are passed larger-first, spanning cells 1–6 by 1–3. The unit at x 5.0
            // sits on the border of cells 4 and 5 but is returned once. The unit at (8.5, 8.5)
            // lies outside the span.
            var actors = map.GetActors(At(6.5f, 3.5f), At(1.5f, 1.5f));
            Assert.Equal(2, actors.Count);
            Assert.Contains(inside, actors);
            Assert.Contains(onTwoCells, actors);
        }
    }
}
