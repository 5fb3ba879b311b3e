/*
 * Builds a battle with one wall and one unit, and prints the unit's waypoint and moving-state
 * events as they are raised. It then orders the unit across the wall and steps the battle in 0.1 s
 * frames until movement stops or 300 frames pass.
 */
using System;
using BattleManager;
using UnityEngine;

// One battle line on a 10 x 10 map with a wall across the middle; one unit walks around it.
var battle = new Battle(new Map(10, 10, 1.0f));
// With a grid size of 1 the box blocks cells x 4, z 2 through 7.
battle.AddBlock(0, new AABB(new Vector3(4, 0, 2), new Vector3(5, 0, 8)));

var unit = battle.CreateActor(new Player(0, 1), 0, ActorType.Unit, new Vector3(1.5f, 0, 5.5f), 0.12f, 2.0f);
unit.ActorWaypointEvent += waypoint => Console.WriteLine("waypoint " + show(waypoint));
unit.ActorMovingStateChangeEvent += state => Console.WriteLine("state " + state);

var destination = new Vector3(8.5f, 0, 5.5f);
Console.WriteLine("from " + show(unit.Transform.Position) + " to " + show(destination) + ", around the wall x 4..5, z 2..8");
unit.OnActorMovementEvent(destination, 0);

var movement = unit.GetComponent<MovementComponent>(ComponentType.MovementComponent);
// The frame == 0 term makes the first Update run whatever NeedMove reads before it.
for (int frame = 0; frame < 300 && (frame == 0 || movement.NeedMove); ++frame)
{
    battle.Update(0.1f);
}
Console.WriteLine("ends at " + show(unit.Transform.Position) + ", " + (unit.Transform.Position - destination).Length().ToString("0.###") + " from the destination");

static string show(Vector3 v)
{
    return "(" + v.X.ToString("0.##") + ", " + v.Z.ToString("0.##") + ")";
}
