using UnityEngine;

namespace BattleManager
{
    /// <summary>
    /// Keeps the actor's last move order. WaitingForCollision stops the unit; once the wait is
    /// over, the order is sent again so the unit asks for a fresh path from where it stands.
    /// </summary>
    public class AIComponent : ActorComponent
    {
        MovementComponent _movement;

        bool _hasOrder = false;
        Vector3 _destination;
        float _space;

        bool _waiting = false;
        float _waitTime;

        public AIComponent() { }

        public override void Init()
        {
            base.Init();
            _actor.ActorMovementEvent += actorMovement;
            _actor.ActorStopMoveEvent += actorStopMove;
        }

        public override void Start()
        {
            base.Start();
            _movement = _actor.GetComponent<MovementComponent>(ComponentType.MovementComponent);
        }

        public void WaitingForCollision(float seconds)
        {
            _movement.StopMove();
            _waiting = true;
            _waitTime = seconds;
        }

        public override void Update(float deltaTime)
        {
            if (_waiting)
            {
                _waitTime -= deltaTime;
                if (_waitTime <= 0.0f)
                {
                    _waiting = false;
                    if (_hasOrder)
                    {
                        _actor.OnActorMovementEvent(_destination, _space);
                    }
                }
            }
        }

        void actorMovement(Vector3 destination, float space)
        {
            _hasOrder = true;
            _destination = destination;
            _space = space;
        }

        void actorStopMove()
        {
            _hasOrder = false;
            _waiting = false;
        }
    }
}
