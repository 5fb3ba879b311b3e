/*
 * Gives an actor its nearby allies and enemies, picked from the battle-line actor lists of its own
 * group and its enemy group. Those lists are fetched again when the actor changes battle line or
 * owner. Each read of MyNeighbours or EnemyNeighbours rebuilds one reused list, so holding the
 * returned reference across reads shows only the latest result.
 */
using System.Collections.Generic;
using UnityEngine;
using BattleManager;

namespace BattleManager
{
    public class NeighbourComponent : ActorComponent
    {
        List<Actor> _myNeighbours = new List<Actor>();
        List<Actor> _enemyNeighbours = new List<Actor>();

        List<Actor> _targets = new List<Actor>();
        List<Actor> _allies = new List<Actor>();

        public NeighbourComponent() { }

        public List<Actor> MyNeighbours
        {
            get
            {
                // The same list instance is cleared and refilled on every read.
                _myNeighbours.Clear();
                getNeighbour(_myNeighbours, _allies, 100);
                return _myNeighbours;
            }
        }

        public List<Actor> EnemyNeighbours
        {
            get
            {
                _enemyNeighbours.Clear();
                getNeighbour(_enemyNeighbours, _targets, 100);
                return _enemyNeighbours;
            }
        }

        public List<Actor> Targets
        {
            get
            {
                return _targets;
            }
        }

        public List<Actor> Allies
        {
            get
            {
                return _allies;
            }
        }

        /// <summary>
        /// The target and ally lists come from the actor's battle line, so GetBattleLineActors must
        /// work by the time Init runs.
        /// </summary>
        public override void Init()
        {
            base.Init();

            _targets = _actor.GetBattleLineActors(_actor.Player.EnemyGroup);
            _allies = _actor.GetBattleLineActors(_actor.Player.MyGroup);

            _actor.ActorChangeBattleLineEvent += actorChangeBattleLine;

            _actor.ActorChangeOwnerEvent += actorChangeBattleLine;
        }

        void actorChangeBattleLine()
        {
            _targets = _actor.GetBattleLineActors(_actor.Player.EnemyGroup);
            _allies = _actor.GetBattleLineActors(_actor.Player.MyGroup);
        }

        /// <summary>
        /// Keeps candidates other than this actor that are alive, not of type OpenFOW, and within a
        /// squared distance rangeSqr. Callers pass 100, which is a range of 10.
        /// </summary>
        void getNeighbour(List<Actor> neighbours, List<Actor> candidates, float rangeSqr)
        {
            for (int i = 0; i < candidates.Count; ++i)
            {
                var act = candidates[i];
                if (act != _actor&&(!act.Dead)&&act.ActorType != ActorType.OpenFOW && ( act.Transform.Position - _actor.Transform.Position).LengthSquared() <= rangeSqr)
                {
                    neighbours.Add(act);
                }
            }
        }

    }

}
