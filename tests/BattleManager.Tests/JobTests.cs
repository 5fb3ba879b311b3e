/*
 * xUnit tests that drive the library as a game would. Each builds a Battle with maps and blocks,
 * creates units through CreateActor and gives orders through the actor's events. It then steps
 * Battle.Update in 0.1 s frames and checks positions, held map cells, event counts and the
 * movement component's state. The helpers share a unit radius of 0.12 and a default speed of 2;
 * speed 2 over a 0.1 s frame gives the step of 0.2 in the arrival tolerance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BattleManager;
using UnityEngine;
using Xunit;

namespace BattleManager.Tests
{
    /// <summary>
    /// One test for each thing the library does, each through Battle as the game joins it.
    /// </summary>
    public class JobTests
    {
        internal static Vector3 At(float x, float z)
        {
            return new Vector3(x, 0, z);
        }

        internal static Actor Unit(Battle battle, float x, float z, float speed = 2.0f, int line = 0, Player player = null)
        {
            return battle.CreateActor(player ?? new Player(0, 1), line, ActorType.Unit, At(x, z), 0.12f, speed);
        }

        static MovementComponent Movement(Actor actor)
        {
            return actor.GetComponent<MovementComponent>(ComponentType.MovementComponent);
        }

        /// <summary>
        /// afterFrame runs after each Update, so its checks see the state at each frame's end.
        /// </summary>
        static void Run(Battle battle, int frames, Action afterFrame = null)
        {
            for (int i = 0; i < frames; ++i)
            {
                battle.Update(0.1f);
                afterFrame?.Invoke();
            }
        }

        static void AssertArrived(Actor actor, Vector3 destination)
        {
            // One step of 0.2, and the 0.032 at which a predicted position counts as arrived.
            Assert.InRange((actor.Transform.Position - destination).Length(), 0.0f, 0.232f);
            Assert.False(Movement(actor).NeedMove);
        }

        /// <summary>
        /// The unit is on a walkable cell that it holds.
        /// </summary>
        static void AssertOnOwnFreeCell(Map map, Actor actor)
        {
            var cell = map.GetGridByPosition(actor.Transform.Position);
            Assert.False(map.IsGridBlocked(cell.X, cell.Y));
            // Assert.Same compares references, so the holder must be this very actor.
            Assert.Same(actor, map.GetGridHolder(cell.X, cell.Y));
        }

        [Fact]
        public void MovesAroundABlockToTheDestination()
        {
            var map = new Map(10, 10, 1.0f);
            var battle = new Battle(map);
            // Blocks cells x 4, z 0 through 7, leaving z 8 and 9 as the only way past column 4.
            // The shortest route runs 8 up, 8 across and 8 down: 24 steps, hence 25 cells.
            battle.AddBlock(0, new AABB(At(4, 0), At(5, 8)));
            var unit = Unit(battle, 8.5f, 0.5f);
            var waypoints = new List<Vector3>();
            var states = new List<MovingState>();
            unit.ActorWaypointEvent += waypoints.Add;
            unit.ActorMovingStateChangeEvent += states.Add;

            // A first order into cell (0, 0) is followed, since a new unit starts stopped.
            unit.OnActorMovementEvent(At(0.5f, 0.5f), 0);
            // AssertOnOwnFreeCell runs after every frame, so at no frame end may the unit stand on
            // a blocked cell or one it does not hold.
            Run(battle, 150, () => AssertOnOwnFreeCell(map, unit));

            AssertArrived(unit, At(0.5f, 0.5f));
            // The path has 25 cells; waypoints in sight of each other are skipped.
            Assert.InRange(waypoints.Count, 2, 5);
            Assert.Contains(MovingState.MoveToWaypoint, states);
            Assert.Contains(MovingState.ReachedGoal, states);
            // The start cell (8, 0) must be released once the unit has left it.
            Assert.Null(map.GetGridHolder(8, 0));
        }

        [Fact]
        public void StopKeepsTheUnitWhereItIsAndTheSameOrderIsFollowedAgain()
        {
            var battle = new Battle(new Map(10, 10, 1.0f));
            var unit = Unit(battle, 1.5f, 1.5f);
            unit.OnActorMovementEvent(At(8.5f, 1.5f), 0);
            // Five frames leave the unit partway along, so the stop comes mid-move.
            Run(battle, 5);

            unit.OnActorStopMoveEvent();
            var stoppedAt = unit.Transform.Position;
            Run(battle, 10);

            // Exact equality: over ten frames after the stop the unit must not drift at all.
            Assert.Equal(stoppedAt, unit.Transform.Position);
            Assert.Equal(0.0f, Movement(unit).Speed);
            Assert.Equal(MovingState.Stop, Movement(unit).CurrentMovingStatus);

            // Sending the same destination again must start the unit once more from where it
            // stopped.
            unit.OnActorMovementEvent(At(8.5f, 1.5f), 0);
            Run(battle, 50);
            AssertArrived(unit, At(8.5f, 1.5f));
        }

        [Fact]
        public void AnOrderWithoutSpeedIsIgnored()
        {
            var battle = new Battle(new Map(10, 10, 1.0f));
            // The fourth argument gives the unit speed 0.
            var unit = Unit(battle, 1.5f, 1.5f, 0.0f);
            var waypoints = 0;
            unit.ActorWaypointEvent += _ => waypoints++;

            unit.OnActorMovementEvent(At(8.5f, 1.5f), 0);
            Run(battle, 10);

            // Exact equality: the unit did not move at all and raised no waypoint.
            Assert.Equal(At(1.5f, 1.5f), unit.Transform.Position);
            Assert.Equal(0, waypoints);
        }

        [Fact]
        public void CrossingUnitsWaitAndBothArrive()
        {
            var battle = new Battle(new Map(12, 12, 1.0f));
            // a walks east along z 5.5 and b walks north along x 5.5, so their paths cross in cell
            // (5, 5).
            var a = Unit(battle, 1.5f, 5.5f);
            var b = Unit(battle, 5.5f, 1.5f);
            var orders = 0;
            a.ActorMovementEvent += (d, s) => orders++;
            b.ActorMovementEvent += (d, s) => orders++;
            var closest = float.MaxValue;

            // Both start 4 from the crossing at the same speed, so without waiting they would
            // reach it together.
            a.OnActorMovementEvent(At(9.5f, 5.5f), 0);
            b.OnActorMovementEvent(At(5.5f, 9.5f), 0);
            // Keeps the smallest squared distance between the two units over all frame ends.
            Run(battle, 150, () => closest = Math.Min(closest, (a.Transform.Position - b.Transform.Position).LengthSquared()));

            AssertArrived(a, At(9.5f, 5.5f));
            AssertArrived(b, At(5.5f, 9.5f));
            // The AI sent an order again after a wait.
            Assert.True(orders > 2);
            // checkCollision's threshold for two radii of 0.12.
            Assert.True(closest >= 0.24f * 0.24f - 0.02f, "closest squared distance " + closest);
        }

        [Fact]
        public void AnUnreachablePointBacksOffAndExcludesTheTarget()
        {
            var battle = new Battle(new Map(12, 12, 1.0f));
            // The two boxes block x 9 for z 9 through 11 and z 9 for x 10 and 11. Together with
            // the map edge they close off the corner cells x 10..11, z 10..11, which hold the
            // destination.
            battle.AddBlock(0, new AABB(At(9, 9), At(10, 12)));
            battle.AddBlock(0, new AABB(At(10, 9), At(12, 10)));
            var unit = Unit(battle, 1.5f, 1.5f);
            // A group 1 unit set as the mover's SenseTarget; the test expects its ID to end up in
            // ExcludedActors.
            var target = Unit(battle, 3.5f, 3.5f, 2.0f, 0, new Player(1, 0));
            Movement(unit).SenseTarget = target;
            var frame = 0;
            var resent = new List<int>();
            // Records the frame of each order raised on the unit, the first being the test's own
            // order at frame 0.
            unit.ActorMovementEvent += (d, s) => resent.Add(frame);

            unit.OnActorMovementEvent(At(10.5f, 10.5f), 0);
            // Sixty frames must yield the eight orders the gap checks read.
            Run(battle, 60, () => frame++);

            // No path reaches the corner, so the unit never leaves its start.
            Assert.Equal(At(1.5f, 1.5f), unit.Transform.Position);
            // Each retry follows a wait of 0, 0.2 ... 1.0 s and the path answer a frame after.
            var waits = new[] { 0.0f, 0.2f, 0.4f, 0.6f, 0.8f, 1.0f, 1.0f };
            for (int i = 0; i < waits.Length; ++i)
            {
                // Gaps are counted in 0.1 s frames; the upper bound leaves room for the frame of
                // the path answer and for rounding to whole frames.
                Assert.InRange((resent[i + 1] - resent[i]) * 0.1f, waits[i] - 0.01f, waits[i] + 0.15f);
            }
            Assert.Contains(target.ActorID, Movement(unit).ExcludedActors);

            // A stop from outside drops the order that the AI would retry.
            unit.OnActorStopMoveEvent();
            // After the stop the AI has no order left, so the count must not grow.
            var retries = resent.Count;
            Run(battle, 20);
            Assert.Equal(retries, resent.Count);

            // A reachable order; one frame later the exclusions must be empty.
            unit.OnActorMovementEvent(At(5.5f, 1.5f), 0);
            Run(battle, 1);
            Assert.Empty(Movement(unit).ExcludedActors);
        }

        [Fact]
        public void ABlockAcrossThePathMakesTheUnitWalkAroundIt()
        {
            var map = new Map(10, 10, 1.0f);
            var battle = new Battle(map);
            var unit = Unit(battle, 1.5f, 5.5f);
            var farthestAside = 0.0f;

            unit.OnActorMovementEvent(At(8.5f, 5.5f), 0);
            Run(battle, 5);
            // Added after five frames, while the unit is already moving. It blocks cells x 5, z 2
            // through 8, right across the straight line along z 5.5.
            battle.AddBlock(0, new AABB(At(5, 2), At(6, 9)));
            Run(battle, 100, () =>
            {
                AssertOnOwnFreeCell(map, unit);
                farthestAside = Math.Max(farthestAside, Math.Abs(unit.Transform.Position.Z - 5.5f));
            });

            AssertArrived(unit, At(8.5f, 5.5f));
            // Getting past the wall needs row z 1 or z 9, whose centres lie 4.0 from z 5.5; the
            // test asks for at least 3.
            Assert.True(farthestAside >= 3.0f);
        }

        [Fact]
        public void NeighboursAreLivingActorsOfTheLineWithinTenUnits()
        {
            var battle = new Battle(new Map(30, 30, 1.0f), new Map(30, 30, 1.0f));
            var me = Unit(battle, 5, 5);
            var ally = Unit(battle, 12, 5);
            // At 11 from me, beyond ten units.
            var far = Unit(battle, 16, 5);
            var dead = Unit(battle, 6, 6);
            var fow = battle.CreateActor(new Player(0, 1), 0, ActorType.OpenFOW, At(7, 7), 0.12f, 2.0f);
            // Group 1 at 7 from me.
            var enemy = Unit(battle, 5, 12, 2.0f, 0, new Player(1, 0));
            dead.OnActorDeadEvent(null);
            var neighbours = me.GetComponent<NeighbourComponent>(ComponentType.NeighbourComponent);

            // Only the ally counts: far is too far, dead is dead, fow is OpenFOW, and me itself is
            // left out. The lists are read without any Update.
            Assert.Equal(new[] { ally }, neighbours.MyNeighbours);
            Assert.Equal(new[] { enemy }, neighbours.EnemyNeighbours);

            enemy.ChangeOwner(new Player(0, 1));
            ally.ChangeBattleLine(1, At(12, 5));
            Assert.Equal(new[] { enemy }, neighbours.MyNeighbours);
            Assert.Empty(neighbours.EnemyNeighbours);

            me.ChangeBattleLine(1, At(5, 5));
            Assert.Equal(new[] { ally }, neighbours.MyNeighbours);
        }

        [Fact]
        public void MapCellsFollowTheActorsLife()
        {
            var line0 = new Map(10, 10, 1.0f);
            var line1 = new Map(10, 10, 1.0f);
            var battle = new Battle(line0, line1);
            var dying = Unit(battle, 1.5f, 1.5f);
            var special = Unit(battle, 3.5f, 1.5f);
            var removed = Unit(battle, 5.5f, 1.5f);
            var moved = Unit(battle, 7.5f, 1.5f);
            // Each new unit holds the cell under its start point.
            Assert.Same(dying, line0.GetGridHolder(1, 1));
            Assert.Same(special, line0.GetGridHolder(3, 1));
            Assert.Same(removed, line0.GetGridHolder(5, 1));

            dying.OnActorDeadEvent(null);
            special.OnActorSpecailDeadEvent(null);
            battle.RemoveActor(removed);
            moved.ChangeBattleLine(1, At(2.5f, 4.5f));

            Assert.Null(line0.GetGridHolder(1, 1));
            Assert.Null(line0.GetGridHolder(3, 1));
            Assert.Null(line0.GetGridHolder(5, 1));
            Assert.DoesNotContain(removed, battle.GetBattleLineActors(0, 0));
            Assert.Null(line0.GetGridHolder(7, 1));
            Assert.Same(moved, line1.GetGridHolder(2, 4));
        }
    }
}
