/*
 * Runs one battle: one map per battle line, two actor lists per line indexed by group, a flat list
 * of all actors, and the path system. CreateActor gives each actor four components and registers
 * it. It then runs every Init before any Start, so each component has subscribed before another
 * looks it up. Update answers the queued path requests before updating components actor by actor
 * in creation order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BattleManager
{
    /// <summary>
    /// Holds one map per battle line, the actors of each line by group, and the path system.
    /// Update answers path requests first, then updates every actor's components.
    /// </summary>
    public class Battle
    {
        Map[] _maps;
        List<Actor>[][] _lineActors;
        List<Actor> _actors = new List<Actor>();
        int _nextActorID = 1;

        public event Action<AABB, Rectangle> BattleMapChangedEvent;

        public Battle(params Map[] maps)
        {
            _maps = maps;
            _lineActors = new List<Actor>[maps.Length][];
            for (int i = 0; i < maps.Length; ++i)
            {
                // Exactly two lists per line, so a Player's group numbers must be 0 or 1.
                _lineActors[i] = new List<Actor>[] { new List<Actor>(), new List<Actor>() };
            }
            PathSystem = new PathSystem();
        }

        public PathSystem PathSystem { get; private set; }

        public Map GetBattleMap(int battleLine)
        {
            return _maps[battleLine];
        }

        /// <summary>
        /// The battle's own list, kept up to date as actors come, go and change side.
        /// </summary>
        public List<Actor> GetBattleLineActors(int battleLine, int group)
        {
            return _lineActors[battleLine][group];
        }

        public Actor CreateActor(Player player, int battleLine, ActorType type, Vector3 position, float radius, float moveSpeed)
        {
            var transform = new Transform();
            transform.Position = position;
            transform.Radius = radius;
            // IDs start at 1 and only go up; RemoveActor never hands one back.
            var actor = new Actor(this, _nextActorID++, player, battleLine, type, transform);

            var attri = new AttriComponent();
            attri.Set(AttriType.moveSpeed, moveSpeed);
            actor.AddComponent(ComponentType.AttriComponent, attri);
            actor.AddComponent(ComponentType.AIComponent, new AIComponent());
            actor.AddComponent(ComponentType.NeighbourComponent, new NeighbourComponent());
            actor.AddComponent(ComponentType.MovementComponent, new MovementComponent());

            _actors.Add(actor);
            GetBattleLineActors(battleLine, player.MyGroup).Add(actor);

            // All Init calls come before any Start: AIComponent subscribes in Init and looks up
            // MovementComponent in Start.
            foreach (var component in actor.Components)
            {
                component.Init();
            }
            foreach (var component in actor.Components)
            {
                component.Start();
            }
            // Raised once every component has started.
            actor.OnActorAppearEvent();
            return actor;
        }

        public void RemoveActor(Actor actor)
        {
            foreach (var component in actor.Components)
            {
                component.Deposed();
            }
            // Deposed runs first, while the actor is still listed; the line list is found through
            // the actor's current line and group.
            _actors.Remove(actor);
            actor.GetBattleLineActors(actor.Player.MyGroup).Remove(actor);
        }

        public void AddBlock(int battleLine, AABB aabb)
        {
            // The map returns the grid area it blocked; listeners get both the box and that area.
            var area = _maps[battleLine].AddBlock(aabb);
            BattleMapChangedEvent?.Invoke(aabb, area);
        }

        public void Update(float deltaTime)
        {
            // Path requests that components make during this frame's updates wait for the next
            // call.
            PathSystem.Update();
            // Creating or removing actors inside a component's Update would change _actors while
            // it is enumerated, which List rejects with an exception.
            foreach (var actor in _actors)
            {
                foreach (var component in actor.Components)
                {
                    component.Update(deltaTime);
                }
            }
        }
    }
}
