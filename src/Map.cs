using System;
using System.Collections.Generic;
using UnityEngine;

namespace BattleManager
{
    /// <summary>
    /// A grid on the XZ plane from the origin: cell (x, y) covers X in [x·g, (x+1)·g) and Z in
    /// [y·g, (y+1)·g). Each cell is blocked or not, and held by at most one actor.
    /// </summary>
    public class Map
    {
        int _width;
        int _height;
        float _gridSize;
        bool[,] _blocked;
        Actor[,] _holders;
        List<Block> _blocks = new List<Block>();

        public Map(int width, int height, float gridSize)
        {
            _width = width;
            _height = height;
            _gridSize = gridSize;
            _blocked = new bool[width, height];
            _holders = new Actor[width, height];
        }

        public List<Block> Blocks
        {
            get { return _blocks; }
        }

        public Point GetGridByPosition(Vector3 position)
        {
            return new Point((int)Math.Floor(position.X / _gridSize), (int)Math.Floor(position.Z / _gridSize));
        }

        public Vector3 GetGridPosition(int x, int y)
        {
            return new Vector3((x + 0.5f) * _gridSize, 0, (y + 0.5f) * _gridSize);
        }

        public bool IsGridBlocked(int x, int y)
        {
            return !inside(x, y) || _blocked[x, y];
        }

        public bool IsGridWalkable(int x, int y)
        {
            return !IsGridBlocked(x, y) && _holders[x, y] == null;
        }

        public void SetGridHoldStatus(int x, int y, Actor actor, bool status)
        {
            if (inside(x, y))
            {
                _holders[x, y] = status ? actor : null;
            }
        }

        public Actor GetGridHolder(int x, int y)
        {
            return inside(x, y) ? _holders[x, y] : null;
        }

        /// <summary>
        /// The distinct actors holding cells in the grid rectangle spanned by the two positions.
        /// </summary>
        public List<Actor> GetActors(Vector3 start, Vector3 end)
        {
            var a = GetGridByPosition(start);
            var b = GetGridByPosition(end);
            var actors = new List<Actor>();
            for (var y = Math.Min(a.Y, b.Y); y <= Math.Max(a.Y, b.Y); ++y)
            {
                for (var x = Math.Min(a.X, b.X); x <= Math.Max(a.X, b.X); ++x)
                {
                    var holder = GetGridHolder(x, y);
                    if (holder != null && !actors.Contains(holder))
                    {
                        actors.Add(holder);
                    }
                }
            }
            return actors;
        }

        /// <summary>
        /// Blocks the cells the box covers and returns them as a grid area. A box edge lying on a
        /// cell border does not reach into the next cell.
        /// </summary>
        public Rectangle AddBlock(AABB aabb)
        {
            _blocks.Add(new Block(aabb));
            var min = GetGridByPosition(aabb.Bounds[0]);
            var maxX = Math.Max(min.X, (int)Math.Ceiling(aabb.Bounds[1].X / _gridSize) - 1);
            var maxY = Math.Max(min.Y, (int)Math.Ceiling(aabb.Bounds[1].Z / _gridSize) - 1);
            var area = new Rectangle(min.X, min.Y, maxX - min.X + 1, maxY - min.Y + 1);
            for (var y = min.Y; y <= maxY; ++y)
            {
                for (var x = min.X; x <= maxX; ++x)
                {
                    if (inside(x, y))
                    {
                        _blocked[x, y] = true;
                    }
                }
            }
            return area;
        }

        bool inside(int x, int y)
        {
            return x >= 0 && y >= 0 && x < _width && y < _height;
        }
    }
}
