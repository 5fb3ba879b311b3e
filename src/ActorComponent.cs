namespace BattleManager
{
    /// <summary>
    /// Base of the parts an actor is built from. The actor sets _actor and _transform when the
    /// component is added; the battle then calls Init on all of them, then Start, then Update each
    /// frame, and Deposed when the actor is removed.
    /// </summary>
    public class ActorComponent
    {
        protected internal Actor _actor;
        protected internal Transform _transform;

        public ActorComponent() { }

        public Transform Transform
        {
            get { return _transform; }
        }

        public virtual void Init() { }

        public virtual void Start() { }

        public virtual void Update(float deltaTime) { }

        public virtual void Deposed() { }
    }
}
