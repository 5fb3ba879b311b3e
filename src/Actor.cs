/*
 * Ties one unit to its battle. It keeps the components the battle adds, both by type and in order,
 * and forwards map and line-list lookups to the battle through its current BattleLine. When its
 * line or owner changes, it moves itself between the battle's lists. Components reach each other
 * through its events, which only the matching On methods raise, and the death methods set Dead in
 * the same call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BattleManager
{
    /// <summary>
    /// A unit in a battle: its transform, owner, battle line and components, and the events its
    /// components listen to. Each event is raised through the method named On + its name.
    /// </summary>
    public class Actor
    {
        /// <summary>
        /// One entry per type. Adding a second component of the same type replaces this entry, but
        /// both stay in _components and both still get updated.
        /// </summary>
        Dictionary<ComponentType, ActorComponent> _componentsByType = new Dictionary<ComponentType, ActorComponent>();
        List<ActorComponent> _components = new List<ActorComponent>();

        public event Action<Vector3, float> ActorMovementEvent;
        public event Action ActorStopMoveEvent;
        public event Action<Actor> ActorDeadEvent;
        public event Action<Actor> ActorSpecailDeadEvent;
        public event Action ActorAppearEvent;
        public event Action<MovingState> ActorMovingStateChangeEvent;
        public event Action<Vector3> ActorWaypointEvent;
        public event Action ActorBeforeBreakoutEvent;
        public event Action ActorChangeBattleLineEvent;
        public event Action ActorChangeOwnerEvent;

        public Actor(Battle battle, int actorID, Player player, int battleLine, ActorType actorType, Transform transform)
        {
            Battle = battle;
            ActorID = actorID;
            Player = player;
            BattleLine = battleLine;
            ActorType = actorType;
            Transform = transform;
        }

        public int ActorID { get; private set; }

        public ActorType ActorType { get; private set; }

        public bool Dead { get; private set; }

        public Transform Transform { get; private set; }

        public Player Player { get; private set; }

        public Battle Battle { get; private set; }

        public int BattleLine { get; private set; }

        /// <summary>
        /// In the order they were added; the battle inits, starts and updates them in this order.
        /// </summary>
        internal List<ActorComponent> Components
        {
            get { return _components; }
        }

        internal void AddComponent(ComponentType type, ActorComponent component)
        {
            // Both references are set before Init runs, so components can use _actor in Init, as
            // AIComponent does to subscribe to events.
            component._actor = this;
            component._transform = Transform;
            _componentsByType[type] = component;
            _components.Add(component);
        }

        public T GetComponent<T>(ComponentType type) where T : ActorComponent
        {
            ActorComponent component;
            // An unknown type, or a component that is not a T, gives null instead of throwing.
            _componentsByType.TryGetValue(type, out component);
            return component as T;
        }

        public Map GetBattleMap()
        {
            return Battle.GetBattleMap(BattleLine);
        }

        public List<Actor> GetBattleLineActors(int group)
        {
            return Battle.GetBattleLineActors(BattleLine, group);
        }

        public void ChangeBattleLine(int battleLine, Vector3 position)
        {
            // Raised while BattleLine still names the old line, so listeners can still reach the
            // old map; the later events see the new line and position.
            ActorBeforeBreakoutEvent?.Invoke();
            // The removal must come before BattleLine changes, since GetBattleLineActors reads
            // BattleLine.
            GetBattleLineActors(Player.MyGroup).Remove(this);
            Battle.GetBattleLineActors(battleLine, Player.MyGroup).Add(this);
            BattleLine = battleLine;
            Transform.Position = position;
            ActorChangeBattleLineEvent?.Invoke();
            OnActorAppearEvent();
        }

        public void ChangeOwner(Player player)
        {
            // Both lookups use the current line, and the old group's list is read through Player
            // before it is replaced. If both players share a group, the actor is removed and added
            // back to the same list, so it ends up at the end.
            GetBattleLineActors(Player.MyGroup).Remove(this);
            GetBattleLineActors(player.MyGroup).Add(this);
            Player = player;
            ActorChangeOwnerEvent?.Invoke();
        }

        public void OnActorMovementEvent(Vector3 destination, float space)
        {
            ActorMovementEvent?.Invoke(destination, space);
        }

        public void OnActorStopMoveEvent()
        {
            ActorStopMoveEvent?.Invoke();
        }

        public void OnActorDeadEvent(Actor source)
        {
            // Dead is set before listeners run, so they already see it.
            Dead = true;
            ActorDeadEvent?.Invoke(source);
        }

        public void OnActorSpecailDeadEvent(Actor source)
        {
            Dead = true;
            ActorSpecailDeadEvent?.Invoke(source);
        }

        public void OnActorAppearEvent()
        {
            ActorAppearEvent?.Invoke();
        }

        public void OnActorMovingStateChangeEvent(MovingState state)
        {
            ActorMovingStateChangeEvent?.Invoke(state);
        }

        public void OnActorWaypointEvent(Vector3 waypoint)
        {
            ActorWaypointEvent?.Invoke(waypoint);
        }
    }
}
