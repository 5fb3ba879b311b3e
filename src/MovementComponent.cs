/*
 * Moves an actor across the battle map along waypoints from the path system, and keeps the map's
 * grid cells marked as held by the actor. SetDestination, which is also bound to the actor's
 * movement event, sends a PathRequest whose callback, getPathResult, stores the waypoints and
 * turns movement on. While movement is needed, Update releases the cells held last frame, advances
 * the state machine in movementState, then marks the cells under the new position. Each step heads
 * straight for the current waypoint, jumps ahead to any later waypoint that a clear corridor
 * reaches, and pauses through the AI component when a neighbour's predicted position would
 * overlap. Steering helpers build forces from neighbour lists that NeighbourComponent supplies.
 */
using UnityEngine;
using System.Collections.Generic;
using BattleManager.Matrix2D;

namespace BattleManager
{
    /// <summary>
    /// Per-actor movement state. Other actors' MovementComponents read PredictPosition, Velocity,
    /// Speed and NeedMove from it during their own collision and avoidance checks.
    /// </summary>
    public class MovementComponent : ActorComponent
    {
        /// <summary>
        /// Cap on velocity length in move, and the desired speed used by seek and arrival.
        /// moveToWaypoint takes its speed from the moveSpeed attribute instead.
        /// </summary>
        float _maxSpeed = 2.0f;
        Vector3 _vel;
        float _speed;
        /// <summary>
        /// Total length allowed for the steering vector that accumulate builds up across avoidance,
        /// separation and arrival.
        /// </summary>
        float _maxSteeringForce = 50.0f;
        float _mass = 1.0f;

        /// <summary>
        /// Init replaces this default with the transform radius. It is sent in path requests and
        /// widens the collision and corridor tests.
        /// </summary>
        float _boundingRaduis = 0.12f;
        float _slowingDistance = 2.0f;

        /// <summary>
        /// Size of the heading ring buffer that smoothHeading averages over.
        /// </summary>
        int _smoothCapacity = 10;

        /// <summary>
        /// _destination and _desSpace are kept so reFindPath can send the same request again after
        /// the map changes.
        /// </summary>
        Vector3 _destination;
        float _desSpace;

        /// <summary>
        /// Gates Update. startMove sets it once a usable path arrives, and StopMove clears it.
        /// </summary>
        bool _needMove = false;


        Vector3 _steeringForce = new Vector3();
        Vector3 _avoidanceForce = new Vector3();
        Vector3 _arrivalForce = new Vector3();
        Vector3 _seperateForce = new Vector3();

        NeighbourComponent _neighbour;

        /// <summary>
        /// Ring buffer of past headings, filled with zero vectors in Init. _nextUpdateSlot is the
        /// index that will be written next.
        /// </summary>
        List<Vector3> _historyHeading;
        int _nextUpdateSlot = 0;

        Actor _collisionTarget;

        /// <summary>
        /// Where the actor is expected to be one step ahead. Other actors' checkCollision compares
        /// their own prediction against this value, so it has to be updated whenever the position
        /// changes.
        /// </summary>
        Vector3 _predictPosition;

        CollisionPriority _currentCP;

        /// <summary>
        /// _waypoints holds the current path. Index 0 is always the position the actor had when the
        /// path arrived, so grabNextWaypoint starts from index 1.
        /// </summary>
        List<Point> _waypointGrids;

        List<Vector3> _waypoints;

        /// <summary>
        /// Inclusive grid box currently marked as held by this actor. It has to be released with
        /// the same corners before new ones are computed, or stale cells would stay held.
        /// </summary>
        Point _occupyStart = new Point();
        Point _occupyEnd = new Point();

        /// <summary>
        /// Half-extent of the held box on X and Z, 0.01 smaller than the radius. For example,
        /// radius 0.5 at X 3.0 spans 2.51 to 3.49.
        /// </summary>
        Vector3 _boundingOffset = new Vector3();


        Point _myGridPos;

        /// <summary>
        /// _lastMovingState is compared with this value at the start of each movementState call so
        /// that a change raises OnActorMovingStateChangeEvent once.
        /// </summary>
        MovingState _currentMovingState = MovingState.IncrementWaypoint;
        MovingState _lastMovingState;

        int _currentWaypointIndex = 0;

        Vector3 _currentWaypoint;

        bool _moving = false;
        /// <summary>
        /// Look-ahead time for avoidanceForce. Only collisions predicted within this many time
        /// units add force.
        /// </summary>
        float _tH = 0.5f;

        /// <summary>
        /// Grid cell of the requested destination. SetDestination uses it to drop repeated requests
        /// for the same cell while a path is still running.
        /// </summary>
        Point _targetGridPos;


        /// <summary>
        /// Actors added when a path request fails while SenseTarget is set. A successful path
        /// clears the list.
        /// </summary>
        List<int> _excludedActors = new List<int>();

        public Actor SenseTarget { get; set; }

        /// <summary>
        /// True once movement has stopped. While it is false, a request for the same target grid is
        /// ignored and reFindPath may re-request.
        /// </summary>
        bool _pathFinished = false;
        Vector3 _deltaMovement;

        /// <summary>
        /// Count of path failures in a row, used to grow the AI wait. It resets to zero on success.
        /// </summary>
        int _stuckedCount = 0;
        int _maxStuckedCount = 5;

        Map _map;


        AttriComponent _attriComponent;
        AIComponent _aiComponent;
        /// <summary>
        /// The map has to be fetched by changeBattleMap before any grid lookup here. The final
        /// StopMove leaves the actor idle in state Stop until a path result arrives.
        /// </summary>
        public override void Init()
        {
            base.Init();


            _boundingRaduis = _transform.Radius;

            _historyHeading = new List<Vector3>(_smoothCapacity);
            for (int i = 0; i < _smoothCapacity; ++i)
            {
                _historyHeading.Add(Vector3.Zero);
            }

            changeBattleMap();

            _boundingOffset = new Vector3(_transform.Radius - 0.01f, 0.0f, _transform.Radius - 0.01f);

            _myGridPos = _map.GetGridByPosition(_transform.Position);


            _waypoints = new List<Vector3>();
            _attriComponent = _actor.GetComponent<AttriComponent>(ComponentType.AttriComponent);
            _aiComponent = _actor.GetComponent<AIComponent>(ComponentType.AIComponent);
            // Re-paths when the battle map changes an area. Deposed unsubscribes this handler. The
            // actor events below are bound to this component's own actor.
            _actor.Battle.BattleMapChangedEvent += reFindPath;

            _actor.ActorMovementEvent += SetDestination;
            _actor.ActorStopMoveEvent += StopMove;


            _actor.ActorDeadEvent += actorDead;
            _actor.ActorChangeBattleLineEvent += changeBattleMap;

            _actor.ActorAppearEvent += actorAppear;
            _actor.ActorBeforeBreakoutEvent += actorBreakout;

            _actor.ActorSpecailDeadEvent += actorDead;

            StopMove();
        }

        /// <summary>
        /// The neighbour component is fetched here rather than in Init, so Update must not run
        /// before Start.
        /// </summary>
        public override void Start()
        {
            base.Start();
            _neighbour = _actor.GetComponent<NeighbourComponent>(ComponentType.NeighbourComponent);
        }

        /// <summary>
        /// Resets to idle: velocity and speed go to zero, the prediction goes to the current
        /// position, and the target grid resets, so the next SetDestination always sends a new path
        /// request.
        /// </summary>
        public void StopMove()
        {
            _pathFinished = true;
            _needMove = false;
            _vel = Vector3.Zero;
            _speed = 0.0f;
            _currentCP = CollisionPriority.StopMoving;
            _predictPosition = Transform.Position;
            _currentMovingState = MovingState.Stop;
            _targetGridPos = _myGridPos;
        }

        /// <summary>
        /// Does nothing when the moveSpeed attribute is zero or negative. Otherwise it records the
        /// destination and requests a path, unless the target cell equals the one already being
        /// followed on an unfinished path.
        /// </summary>
        public void SetDestination(Vector3 desination, float space)
        {

            _myGridPos = _map.GetGridByPosition(_transform.Position);
            _speed = _attriComponent.Get(AttriType.moveSpeed);
            if (_speed <= 0.0f)
            {
                return;
            }
            _destination = desination;
            _desSpace = space;


            Point targetPoint = _map.GetGridByPosition(desination);

            if (targetPoint == _targetGridPos && (!_pathFinished))
            {
                return;
            }

            _targetGridPos = targetPoint;
            // The request goes to the path system; movement only starts when getPathResult
            // receives more than one waypoint.
            findPath(desination, _targetGridPos, _desSpace);
        }

        /// <summary>
        /// Releases the held grid cells through the dead handler, which runs its work at most once,
        /// before the base teardown.
        /// </summary>
        public override void Deposed()
        {
            actorDead(null);
            base.Deposed();

            _actor.Battle.BattleMapChangedEvent -= reFindPath;

        }

        public Vector3 Velocity
        {
            get { return _vel; }
        }

        public float MaxSpeed
        {
            get
            {
                return _maxSpeed;
            }
        }

        public float Speed
        {
            get
            {
                return _speed;
            }
        }

        public float MaxForce
        {
            get
            {
                return _maxSteeringForce;
            }
        }

        public Vector3 AvoidanceForce
        {
            get
            {
                return _avoidanceForce;
            }
        }

        public Vector3 ArrivalForce
        {
            get
            {
                return _arrivalForce;
            }
        }

        public Vector3 SteeringForce
        {
            get
            {
                return _steeringForce;
            }
        }

        public CollisionPriority CurrentCP
        {
            get
            {
                return _currentCP;
            }
        }

        public Point MyGridPos
        {
            get { return _myGridPos; }
        }


        public Vector3 CurrentWaypoint
        {
            get { return _currentWaypoint; }

        }

        public Vector3 PredictPosition
        {
            get
            {
                return _predictPosition;
            }
        }

        public List<Vector3> Waypoints
        {
            get { return _waypoints; }
        }

        public MovingState CurrentMovingStatus
        {
            get
            {
                return _currentMovingState;
            }
        }

        public Vector3 SeperateForce
        {
            get
            {
                return _seperateForce;
            }
        }

        public bool NeedMove
        {
            get
            {
                return _needMove;
            }
        }

        /// <summary>
        /// Exposes the live list, so callers see and can change this component's exclusions
        /// directly.
        /// </summary>
        public List<int> ExcludedActors
        {
            get
            {
                return _excludedActors;
            }
        }


        /// <summary>
        /// The order matters: the cells held last frame are released before movement and re-marked
        /// at the new position after it, so the map never keeps the old box.
        /// </summary>
        public override void Update(float deltaTime)
        {
            if (_needMove&&(!_actor.Dead))
            {
                setGridOccupiedStatus(_occupyStart, _occupyEnd, false);
                movementState(deltaTime);
                occupyGrid();
            }
        }

        /// <summary>
        /// Releases the held box and recomputes its corners at the current position without marking
        /// them. The next occupyGrid call, from Update or actorAppear, marks them.
        /// </summary>
        void actorBreakout()
        {
            setGridOccupiedStatus(_occupyStart, _occupyEnd, false);

            var currentPos = _transform.Position;
            var start = currentPos - _boundingOffset;
            var end = currentPos + _boundingOffset;
            _occupyStart = _map.GetGridByPosition(start);
            _occupyEnd = _map.GetGridByPosition(end);
        }

        void changeBattleMap()
        {
            _map = _actor.GetBattleMap();
            _myGridPos = _map.GetGridByPosition(_transform.Position);
        }

        /// <summary>
        /// Force-based movement. Avoidance is added first, scaled by 5, then separation, then
        /// arrival toward _destination scaled by 3. Each is added only while the 50-unit budget has
        /// room, so nearby actors take priority over arriving. Velocity is integrated with mass 1
        /// and clamped to _maxSpeed.
        /// </summary>
        void move(float deltaTime)
        {
            _steeringForce = Vector3.Zero;
            _avoidanceForce = avoidanceForce(_neighbour.MyNeighbours) * 5.0f;

            var nextMove = accumulate(_avoidanceForce, _maxSteeringForce, ref _steeringForce);
            if (nextMove)
            {
                accumulate(_seperateForce, _maxSteeringForce, ref _steeringForce);
            }

            if (nextMove)
            {
                _arrivalForce = arrival(_destination) * 3.0f;
                accumulate(_arrivalForce, _maxSteeringForce, ref _steeringForce);
            }


            var acceleration = _steeringForce / _mass;
            _vel += acceleration * deltaTime;
            // smoothHeading gets the heading from before this step, because Heading is only
            // updated further down.
            _transform.SmoothHeading = smoothHeading(_transform.Heading);

            _speed = _vel.Length();

            if (_speed > _maxSpeed)
            {
                _vel = Vector3.Normalize(_vel) * _maxSpeed;
                _speed = _maxSpeed;
            }

            var newPos = _transform.Position + _vel * deltaTime;
            var predictPos = newPos + deltaTime * _vel;

            _transform.Position = newPos;
            _myGridPos = _map.GetGridByPosition(_transform.Position);
            _predictPosition = predictPos;

            // A heading is only derived when the velocity is not near zero, which avoids
            // normalising a zero vector. Siding is the heading turned 90 degrees in the XZ plane.
            if (_vel.LengthSquared() >= 0.0001f)
            {
                var heading = Vector3.Normalize(_vel);
                _transform.Heading = heading;

                _transform.Siding = new Vector3(-heading.Z, heading.Y, heading.X);
            }
        }

        void actorAppear()
        {
            occupyGrid();
        }

        bool _deadHandled = false;
        /// <summary>
        /// Guarded by _deadHandled because both the dead and special-dead events, and Deposed,
        /// route here. The box is recomputed from the current position rather than trusting the
        /// stored corners.
        /// </summary>
        void actorDead(Actor source)
        {
            if (!_deadHandled)
            {
                var currentPos = _transform.Position;
                var start = currentPos - _boundingOffset;
                var end = currentPos + _boundingOffset;
                _occupyStart = _map.GetGridByPosition(start);
                _occupyEnd = _map.GetGridByPosition(end);
                setGridOccupiedStatus(_occupyStart, _occupyEnd, false);
                _deadHandled = true;
            }
        }

        /// <summary>
        /// The change event fires on the Update after the state changed, not at the moment
        /// changeStatus is called. Stop and any other state fall to default and do nothing.
        /// </summary>
        void movementState(float deltaTime)
        {
            if (_lastMovingState != _currentMovingState)
            {
                _lastMovingState = _currentMovingState;
                _actor.OnActorMovingStateChangeEvent(_currentMovingState);
            }

            switch (_currentMovingState)
            {
                case MovingState.IncrementWaypoint:
                    {
                        // grabNextWaypoint returning false means the last waypoint was passed.
                        // ReachedGoal then calls StopMove on the next Update.
                        if (!grabNextWaypoint())
                        {
                            changeStatus(MovingState.ReachedGoal);
                        }
                        else
                        {
                            changeStatus(MovingState.MoveToWaypoint);
                            _currentCP = CollisionPriority.Moving;
                            Vector3 waypoint = _waypoints[_currentWaypointIndex];
                            setWaypoint(waypoint);
                            // The first step toward the new waypoint is taken in the same frame,
                            // so there is no idle frame between waypoints.
                            moveToWaypoint(deltaTime);
                        }
                    }
                    break;
                case MovingState.MoveToWaypoint:
                    {
                        moveToWaypoint(deltaTime);
                    }
                    break;
                case MovingState.ReachedGoal:
                    {
                        StopMove();
                    }
                    break;
                case MovingState.FutureCollision:
                    {
                        StopMove();
                        _aiComponent.WaitingForCollision(0.2f);
                    }
                    break;
                default:
                    break;
            }
        }

        void startMove()
        {
            _pathFinished = false;
            _needMove = true;
        }

        /// <summary>
        /// Moves straight toward _currentWaypoint at the moveSpeed attribute and does not use the
        /// steering forces. It snaps onto the waypoint when closer than 0.0001 or when this step
        /// would overshoot. Otherwise it advances, unless the predicted position would overlap a
        /// neighbour, in which case it stays put and asks the AI component to wait.
        /// </summary>
        void moveToWaypoint(float deltaTime)
        {


            var currentDeltaMovement = _currentWaypoint - _transform.Position;
            var linearDistance = currentDeltaMovement.Length();


            if (linearDistance <= 0.0001f)
            {
                _transform.Position = _currentWaypoint;
                _moving = false;
                changeStatus(MovingState.IncrementWaypoint);
            }
            else
            {
                currentDeltaMovement.Normalize();
                _speed = _attriComponent.Get(AttriType.moveSpeed);
                _vel = _speed * currentDeltaMovement;

                var step = _vel * deltaTime;
                var stepLinearDistance = step.Length();

                // Overshoot example: speed 3 and deltaTime 0.1 give a step length of 0.3. With 0.2
                // left, the actor lands exactly on the waypoint.
                if (linearDistance > 0 && stepLinearDistance > 0 && stepLinearDistance > linearDistance)
                {
                    _transform.Position = _currentWaypoint;
                    changeStatus(MovingState.IncrementWaypoint);
                }
                else
                {
                    var newPos = _transform.Position + step;
                    Vector3 predictPos = newPos + deltaTime * _vel;

                    _collisionTarget = checkFutureCollision(predictPos);


                    if (_collisionTarget != null)
                    {
                        var otherMC = _collisionTarget.GetComponent<MovementComponent>(ComponentType.MovementComponent);
                        var otherAi = _collisionTarget.GetComponent<AIComponent>(ComponentType.AIComponent);
                        // When the blocker is also moving but slower, the blocker is told to wait
                        // 0.5 and this actor only 0.1, so the faster actor gets through first.
                        // Otherwise only this actor waits 0.2.
                        if (otherMC != null && otherMC.NeedMove && otherMC.Speed < _speed)
                        {
                            otherAi.WaitingForCollision(0.5f);
                            _aiComponent.WaitingForCollision(0.1f);
                        }
                        else
                        {
                            _aiComponent.WaitingForCollision(0.2f);
                        }

                    }
                    else
                    {
                        _transform.Position = newPos;
                        _myGridPos = _map.GetGridByPosition(_transform.Position);
                        _predictPosition = predictPos;

                        if (_vel.LengthSquared() >= 0.0001f)
                        {

                            var heading = Vector3.Normalize(_vel);
                            _transform.Heading = heading;

                            _transform.Siding = new Vector3(-heading.Z, heading.Y, heading.X);
                        }

                        var newLinearDis = predictPos - _currentWaypoint;

                        // Switches early when the next predicted step or the current position is
                        // within about 0.032 (the square root of 0.001) of the waypoint.
                        if (newLinearDis.LengthSquared() < 0.001f || (_transform.Position - _currentWaypoint).LengthSquared() < 0.001f)
                        {
                            changeStatus(MovingState.IncrementWaypoint);
                        }
                    }
                }

            }
        }


        /// <summary>
        /// Maps the position to its grid cell and reports whether the map has that cell blocked.
        /// </summary>
        bool checkPositionIsBlocked(Vector3 position)
        {
            var grid = _map.GetGridByPosition(position);
            if (_map.IsGridBlocked(grid.X, grid.Y))
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Returns the neighbour that will collide at the predicted position, or null
        /// </summary>
        /// <param name="predictPosition"></param>
        /// <returns></returns>
        Actor checkFutureCollision(Vector3 predictPosition)
        {
            var allies = _neighbour.MyNeighbours;
            var collisionTarget = checkCollision(allies, predictPosition);

            if (collisionTarget == null)
            {
                collisionTarget = checkCollision(_neighbour.EnemyNeighbours, predictPosition);
            }
            return collisionTarget;
        }


        /// <summary>
        /// Compares predicted positions rather than current ones. The squared sum of radii is
        /// reduced by 0.02, so near-touching is allowed: radii 0.5 and 0.5 give a limit of 0.98, a
        /// distance of about 0.99.
        /// </summary>
        Actor checkCollision(List<Actor> neighbours, Vector3 predictPosition)
        {
            foreach (var actor in neighbours)
            {
                if (actor.ActorID != _actor.ActorID)
                {
                    var movementComp = actor.GetComponent<MovementComponent>(ComponentType.MovementComponent);
                    var br = actor.Transform.Radius + _boundingRaduis;
                    var sqrbr = br * br - 0.02f;
                    if ((movementComp.PredictPosition - predictPosition).LengthSquared() < sqrbr)
                    {
                        return actor;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Same overlap test as above, but on current positions, against allies only, and with the
        /// full sum of radii.
        /// </summary>
        Actor checkCollision(Vector3 position)
        {
            List<Actor> allies = _neighbour.MyNeighbours;
            foreach (var actor in allies)
            {
                if (actor.ActorID != _actor.ActorID)
                {
                    var br = actor.Transform.Radius + _boundingRaduis;
                    var sqrbr = br * br;
                    if ((actor.Transform.Position - position).LengthSquared() < sqrbr)
                    {
                        return actor;
                    }
                }
            }
            return null;
        }

        void changeStatus(MovingState status)
        {
            if (status == MovingState.MoveToWaypoint)
            {

            }
            _currentMovingState = status;
        }

        /// <summary>
        /// Only reacts while a path is being followed, and only if some stored waypoint, including
        /// ones already passed, lies in the changed area. The old destination and target grid are
        /// then sent again.
        /// </summary>
        void reFindPath(AABB aabb, Rectangle area)
        {
            if (_needMove)
            {
                if (!_pathFinished)
                {
                    foreach (var waypoint in _waypoints)
                    {
                        var grid = _map.GetGridByPosition(waypoint);
                        if (area.Contains(grid))
                        {
                            findPath(_destination, _targetGridPos, _desSpace);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// PathComplete is set to getPathResult, so the waypoints arrive through that callback. The
        /// start grid is the last cached _myGridPos, not a fresh lookup.
        /// </summary>
        void findPath(Vector3 des, Point targetGrid, float desSpace)
        {
            PathRequest pr = new PathRequest();
            pr.StartPoint = _transform.Position;
            pr.StartGrid = _myGridPos;
            pr.DesPoint = des;
            pr.TargetGrid = targetGrid;
            pr.Radius = _boundingRaduis;
            pr.PathComplete = getPathResult;
            pr.DesSpace = desSpace;
            pr.ActorID = _actor.ActorID;
            pr.BattleMap = _actor.GetBattleMap();
            _actor.Battle.PathSystem.FindPathRequest(pr);
        }


        /// <summary>
        /// One waypoint or fewer counts as a failure. The AI wait is 0.2 times the failure count,
        /// read before the increment and capped at 5: 0, 0.2, 0.4 and so on, reaching at most 1.0.
        /// The result flag is not read.
        /// </summary>
        void getPathResult(bool result, List<Vector3> waypoints)
        {
            if (waypoints.Count <= 1)
            {
                _stuckedCount = MathHelper.Min(_stuckedCount, _maxStuckedCount);
                if (SenseTarget != null)
                {
                    _excludedActors.Add(SenseTarget.ActorID);
                }
                _aiComponent.WaitingForCollision(0.2f * _stuckedCount);
                _stuckedCount++;
                return;
            }

            _stuckedCount = 0;
            _excludedActors.Clear();
            _pathFinished = false;
            _waypoints.Clear();
            // The current position is prepended as index 0, so the path always starts from where
            // the actor stands when the result arrives.
            _waypoints.Add(_transform.Position);
            for (var i = 0; i < waypoints.Count; ++i)
            {
                var vec = waypoints[i];
                _waypoints.Add(vec);
            }
            _currentWaypointIndex = 0;
            startMove();
            changeStatus(MovingState.IncrementWaypoint);
        }

        /// <summary>
        /// Advances at least one index, then keeps skipping while the corridor from the current
        /// waypoint to a later one is clear. Example: from index 0 with five points, if 0 to 2 is
        /// clear and 0 to 3 is not, the index becomes 2.
        /// </summary>
        bool grabNextWaypoint()
        {
            int currentIndex = _currentWaypointIndex;

            int nextIndex = _currentWaypointIndex + 1;

            if (nextIndex >= _waypoints.Count)
            {
                return false;
            }

            int i = nextIndex + 1;

            while (i < _waypoints.Count)
            {
                // Only actors the map reports between the two points are tested for the corridor.
                var actors = _map.GetActors(_waypoints[currentIndex], _waypoints[i]);

                if (checkConnectivity(_waypoints[currentIndex], _waypoints[i], actors))
                {
                    nextIndex = i;
                    i++;
                }
                else
                {
                    break;
                }
            }
            _currentWaypointIndex = nextIndex;
            return true;
        }

        void occupyGrid()
        {
            var currentPos = _transform.Position;
            var start = currentPos - _boundingOffset;
            var end = currentPos + _boundingOffset;
            _occupyStart = _map.GetGridByPosition(start);
            _occupyEnd = _map.GetGridByPosition(end);
            setGridOccupiedStatus(_occupyStart, _occupyEnd, true);

        }

        /// <summary>
        /// Marks or clears every cell in the inclusive box, rows by Y then columns by X. Actors
        /// with a radius of zero or less never hold cells.
        /// </summary>
        void setGridOccupiedStatus(Point start, Point end, bool status)
        {
            if (_transform.Radius > 0)
            {
                for (var z = start.Y; z <= end.Y; ++z)
                {
                    for (var x = start.X; x <= end.X; ++x)
                    {
                        _map.SetGridHoldStatus(x, z, _actor, status);
                    }
                }
            }

        }

        /// <summary>
        /// Also raises the actor's waypoint event, so listeners learn each new target as it is
        /// taken.
        /// </summary>
        void setWaypoint(Vector3 waypoint)
        {
            _moving = true;
            _currentWaypoint = waypoint;
            _actor.OnActorWaypointEvent(waypoint);
        }

        /// <summary>
        /// Looks at the four cells next to the position's cell, in the order up, right, down, left.
        /// Bit i of mask excludes direction i. The walkable cell closest to _currentWaypoint is
        /// written into waypoint, which is left untouched when none is found.
        /// </summary>
        bool getValidPathStartPos(Vector3 position, int mask, ref Point waypoint)
        {
            var directions = new Point[]{
            new Point(0,-1),
            new Point(1,0),
            new Point(0,1),
            new Point(-1,0)
        };
            var startGrid = _map.GetGridByPosition(position);

            float minDis = float.MaxValue;
            bool result = false;

            for (int i = 0; i < directions.Length; ++i)
            {
                if ((mask & (1 << i)) == 0)
                {
                    var x = startGrid.X + directions[i].X;
                    var y = startGrid.Y + directions[i].Y;

                    if (_map.IsGridWalkable(x, y))
                    {
                        var gridPos = _map.GetGridPosition(x, y);
                        var dis = (gridPos - _currentWaypoint).LengthSquared();

                        if (dis < minDis)
                        {

                            result = true;
                            minDis = dis;
                            waypoint.X = x;
                            waypoint.Y = y;
                        }
                    }
                }
            }
            return result;
        }



        /// <summary>
        /// A corridor of the actor's width is clear when neither of the two edge rays, offset by
        /// the radius on each side, hits a map block, and no other actor sits ahead within it.
        /// </summary>
        bool checkConnectivity(Vector3 startPos, Vector3 endPos, List<Actor> neighbours)
        {
            var delta = endPos - startPos;

            float mag = delta.Length();
            var dir = delta / mag;
            var dirSide = new Vector3(-dir.Z, 0, dir.X);


            if (intersectWithBlocks(startPos + dirSide * _transform.Radius, dir, mag))
            {
                return false;
            }
            if (intersectWithBlocks(startPos - dirSide * _transform.Radius, dir, mag))
            {
                return false;
            }

            // Builds a 2D transform from world X/Z into a frame whose origin is startPos, with x
            // along the travel direction and y along its side, so each actor can be tested with
            // two range checks.
            C2DMatrix matrix = new C2DMatrix();

            var x = Vector3.Dot(-startPos, dir);
            var y = Vector3.Dot(-startPos, dirSide);

            matrix._11 = dir.X;
            matrix._12 = dir.Z;
            matrix._13 = x;

            matrix._21 = -dir.Z;
            matrix._22 = dir.X;
            matrix._23 = y;

            matrix._31 = 0;
            matrix._32 = 0;
            matrix._33 = 1;


            foreach (var actor in neighbours)
            {
                if (actor != _actor)
                {

                    var trans = actor.Transform;
                    var otherMC = actor.GetComponent<MovementComponent>(ComponentType.MovementComponent);
                    var newPos = matrix.TransformVector2Ds(new Vector2(trans.Position.X, trans.Position.Z));

                    // An actor blocks when it is ahead of the start, no farther than the length
                    // plus this radius, and its sideways offset is below the sum of both radii.
                    if (newPos.X > 0 && newPos.X < mag + _boundingRaduis)
                    {
                        if (MathHelper.Abs(newPos.Y) < _boundingRaduis + otherMC._boundingRaduis)
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// 阻挡地图上检测件与物体相交
        /// </summary>
        /// <param name="origin"></param>
        /// <param name="dir"></param>
        /// <param name="mag"></param>
        /// <returns></returns>
        bool intersectWithBlocks(Vector3 origin, Vector3 dir, float mag)
        {
            // Casts a ray against every block's box, limited to length mag. Any single hit returns
            // true.
            var blocks = _map.Blocks;
            Ray r = new Ray(origin, dir);

            for (int i = 0; i < blocks.Count; ++i)
            {
                if (blocks[i].aabb.InsectRay(r, mag))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Slab test in the XZ plane, using the inverse direction. The sign of each component picks
        /// which bound is the near side. It returns true only when the entry distance is positive
        /// and the exit distance is below t.
        /// </summary>
        bool intersectWithAABB(Vector3 orignal, Vector3 inverDir, AABB aabb, float t)
        {
            var signs = new int[2];

            signs[0] = inverDir.X < 0 ? 1 : 0;
            signs[1] = inverDir.Z < 0 ? 1 : 0;

            var bounds = aabb.Bounds;

            float tmix = (bounds[signs[0]].X - orignal.X) * inverDir.X;
            float tmax = (bounds[1 - signs[0]].X - orignal.X) * inverDir.X;

            float tymin = (bounds[signs[1]].Z - orignal.Z) * inverDir.Z;
            float tymax = (bounds[1 - signs[1]].Z - orignal.Z) * inverDir.Z;

            if (tmix > tymax || tymin > tmax)
            {
                return false;
            }

            if (tymin > tmix)
            {
                tmix = tymin;
            }
            if (tymax < tmax)
            {
                tmax = tymax;
            }

            return tmix > 0 && tmax < t;
        }

        /// <summary>
        /// Grid line test between two cells. When dx equals dy it walks the cells (x1+i, y1+i) for
        /// i from 1 to dx, plus the two cells beside each diagonal step. Equal cells return true
        /// without any check.
        /// </summary>
        bool checkConnectivityByBlock(Point start, Point end)
        {
            var x1 = start.X;
            var y1 = start.Y;
            var x2 = end.X;
            var y2 = end.Y;
            var dx = MathHelper.Abs(x2 - x1);
            var dy = MathHelper.Abs(y2 - y1);


            if (dy == dx)
            {
                for (var i = 1; i <= dx; ++i)
                {
                    if (_map.IsGridBlocked(x1 + i, y1 + i))
                    {
                        return false;
                    }
                    if (_map.IsGridBlocked(x1 + i - 1, y1 + i))
                    {
                        return false;
                    }
                    if (_map.IsGridBlocked(x1 + i, y1 + i - 1))
                    {
                        return false;
                    }
                }
                return true;
            }


            int x = x1;
            int y = y1;
            // Otherwise it visits 1 + dx + dy cells, stepping one axis at a time by the error
            // term. Example: (0,0) to (2,1) visits (0,0), (1,0), (1,1), (2,1).
            int n = 1 + dx + dy;
            int x_inc = (x2 <= x1) ? -1 : 1;
            int y_inc = (y2 <= y1) ? -1 : 1;
            var error = dx - dy;
            dx *= 2;
            dy *= 2;
            for (; n > 0; --n)
            {
                if (_map.IsGridBlocked(x, y))
                {
                    return false;
                }

                if (error > 0)
                {
                    x += x_inc;
                    error -= dy;
                }
                else
                {
                    y += y_inc;
                    error += dx;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the unnormalised mean of the last 10 headings. Because the buffer starts with
        /// zero vectors, the first result after one heading (1,0,0) is (0.1,0,0).
        /// </summary>
        Vector3 smoothHeading(Vector3 currentHeading)
        {
            _historyHeading[_nextUpdateSlot++] = currentHeading;

            if (_nextUpdateSlot >= _smoothCapacity) _nextUpdateSlot = 0;

            var av = Vector3.Zero;

            for (var i = 0; i < _historyHeading.Count; ++i)
            {
                av = av + _historyHeading[i];
            }

            return av / (float)_historyHeading.Count;
        }

        /// <summary>
        /// 寻找目标点
        /// </summary>
        /// <param name="targetPos"></param>
        /// <returns></returns>
        protected Vector3 seek(Vector3 targetPos)
        {
            var desiredVec = targetPos - _transform.Position;

            var destinationVec = Vector3.Normalize(desiredVec);

            // Steering equals the desired velocity at full speed minus the current velocity.
            return destinationVec * _maxSpeed - _vel;
        }

        /// <summary>
        /// 到达目标点xx距离停止
        /// </summary>
        /// <param name="targetPos"></param>
        /// <returns></returns>
        protected Vector3 arrival(Vector3 targetPos)
        {
            var desiredVec = targetPos - _transform.Position;

            var destinationVec = Vector3.Normalize(desiredVec);
            var distanceToTarget = desiredVec.Length();

            // Inside the slowing distance the desired speed scales down linearly. At distance 1,
            // with a maximum speed of 2 and a slowing distance of 2, it is 2 × 1 / 2 = 1.
            if (distanceToTarget <= _slowingDistance)
            {
                destinationVec *= _maxSpeed * distanceToTarget / _slowingDistance;
            }
            else
            {
                destinationVec *= _maxSpeed;
            }
            return destinationVec - _vel;
        }


        /// <summary>
        /// Sums unit vectors pointing away from each neighbour, divided by the distance with a
        /// floor of 0.01. A neighbour 0.5 away contributes a length of 2.
        /// </summary>
        Vector3 seperate(List<Actor> neighbours)
        {
            var av = Vector3.Zero;
            foreach (var actor in neighbours)
            {
                if (actor != _actor)
                {
                    var otherPos = actor.Transform.Position;
                    var posDelta = _transform.Position - otherPos;

                    av += Vector3.Normalize(posDelta) / MathHelper.Max(0.01f, posDelta.Length());

                }
            }

            return av;
        }

        /// <summary>
        /// For each neighbour expected to collide within _tH, pushes away from, and sideways to,
        /// where both will be at that moment. The weight is (_tH - t)/(t + 0.001): t = 0.25 gives
        /// about 0.996, and an immediate collision gives a very large push.
        /// </summary>
        Vector3 avoidanceForce(List<Actor> neighbours)
        {
            var avoidance = Vector3.Zero;
            for (int i = 0; i < neighbours.Count; ++i)
            {
                var otherActor = neighbours[i];
                var otherMC = otherActor.GetComponent<MovementComponent>(ComponentType.MovementComponent);

                var timeToCol = timeToCollision(otherMC, this);


                if (timeToCol <= _tH && timeToCol >= 0)
                {
                    var relDistFuture = (_transform.Position + _vel * timeToCol) - (otherMC.Transform.Position + otherMC._vel * timeToCol);

                    // When both would be at the same point, actor IDs decide the push direction,
                    // so the two actors push opposite ways.
                    if (relDistFuture.LengthSquared() <= 0)
                    {
                        if (_actor.ActorID > otherActor.ActorID)
                        {
                            relDistFuture = Vector3.Forward;
                        }
                        else
                        {
                            relDistFuture = -Vector3.Forward;
                        }
                    }
                    relDistFuture.Normalize();

                    var sidePush = new Vector3(-relDistFuture.Z, relDistFuture.Y, relDistFuture.X);
                    var margin = _tH - timeToCol;
                    var t = margin / (timeToCol + 0.001f);
                    avoidance = avoidance + relDistFuture * t + sidePush * t;
                }
            }
            return avoidance;
        }


        /// <summary>
        /// Solves for the first time the two circles touch when moving at their current velocities.
        /// It returns 0 if they already overlap, and positive infinity if they never touch or
        /// touched only in the past. When the relative velocity is zero, disc is zero and infinity
        /// is returned, so a is never divided by when zero.
        /// </summary>
        float timeToCollision(MovementComponent av, MovementComponent bv)
        {
            var distR = av.Transform.Radius + bv.Transform.Radius;

            var relPos = bv.Transform.Position - av.Transform.Position;
            var c = Vector3.Dot(relPos, relPos) - distR * distR;

            if (c < 0)
            {
                return 0.0f;
            }


            var velDelta = av.Velocity - bv.Velocity;
            var a = Vector3.Dot(velDelta, velDelta);

            var b = Vector3.Dot(relPos, velDelta);

            var disc = b * b - a * c;

            if (disc <= 0) return float.PositiveInfinity;
            var t = (b - MathHelper.Sqrt(disc)) / a;

            if (t < 0) return float.PositiveInfinity;

            return t;
        }

        Vector3 avoidanceForceWithBox(List<Actor> neighbours)
        {
            var boxDetectLength = 4.0f;
            var boxDetectWidth = 2.0f;
            // The detection length grows with speed: 2 at rest and 4 at maximum speed. At speed 1
            // with a maximum of 2 it is 3.
            boxDetectLength = boxDetectWidth + _speed / _maxSpeed * boxDetectWidth;
            var detectLengthSqr = boxDetectLength * boxDetectLength;
            var nearestDis = float.PositiveInfinity;

            MovementComponent nearestMC = null;
            Vector3 nearestLocalPos = new Vector3();
            var transform = _actor.Transform;
            //detect in local
            foreach (var actor in neighbours)
            {
                if (actor != _actor)
                {
                    var otherTrans = actor.Transform;
                    var otherMC = actor.GetComponent<MovementComponent>(ComponentType.MovementComponent);
                    var distSqr = (otherTrans.Position - transform.Position).LengthSquared();

                    if (distSqr <= detectLengthSqr)
                    {
                        var localPos = Transformation.PointToLocalSpace(otherTrans.Position,
                        transform.Heading, transform.Siding, transform.Position);
                        if (localPos.X > 0)
                        {
                            //collision detect
                            var expandRaduis = otherMC.Transform.Radius + _boundingRaduis;
                            if (MathHelper.Abs(localPos.Z) < expandRaduis)
                            {
                                // x is where the forward axis enters the expanded circle around
                                // the neighbour. If that entry lies behind, the exit point is
                                // used. The nearest such point picks the neighbour to avoid.
                                var sqrt = MathHelper.Sqrt(expandRaduis * expandRaduis - localPos.Z * localPos.Z);
                                var x = localPos.X - sqrt;
                                if (x < 0)
                                {
                                    x = localPos.X + sqrt;
                                }
                                if (x < nearestDis)
                                {
                                    nearestDis = x;
                                    nearestMC = otherMC;
                                    nearestLocalPos = localPos;
                                }
                            }
                        }
                    }
                }
            }


            if (nearestMC != null)
            {
                // Closeness runs from 1 at the far end of the box to 2 at the actor, scaling the
                // sideways push. A fixed factor of 0.2 scales the braking part. The result is
                // turned back into world space.
                var closePercent = 1 + (boxDetectLength - nearestLocalPos.X) / boxDetectLength;
                var localCollisionResultVec = Vector3.Zero;
                localCollisionResultVec.Z = (nearestMC.Transform.Radius - nearestLocalPos.Z) * closePercent;

                var forceX = 0.2f;

                localCollisionResultVec.X = (nearestMC.Transform.Radius - nearestLocalPos.X) * forceX;
                return Transformation.DirToWorldSpace(localCollisionResultVec, transform.Heading, transform.Siding);
            }

            return Vector3.Zero;
        }


        /// <summary>
        /// Adds ToAdd without letting current grow beyond maxMag, shortening it to the room left.
        /// It returns false only when no room was left beforehand. Example: current 40, maximum 50,
        /// add 20, so a length of 10 is added along ToAdd.
        /// </summary>
        bool accumulate(Vector3 ToAdd, float maxMag, ref Vector3 current)
        {
            var magSoFar = current.Length();
            var magRemaining = maxMag - magSoFar;

            if (magRemaining <= 0.0f) return false;

            var magToAdd = ToAdd.Length();
            if (magToAdd < magRemaining)
            {
                current = current + ToAdd;
            }
            else
            {
                current = current + Vector3.Normalize(ToAdd) * magRemaining;
            }
            return true;
        }
    }
}
