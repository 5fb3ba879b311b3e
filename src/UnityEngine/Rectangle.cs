namespace UnityEngine
{
    /// <summary>
    /// An area of map cells, from (X, Y) on, Width cells across and Height cells along.
    /// </summary>
    public struct Rectangle
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;

        public Rectangle(int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public bool Contains(Point p)
        {
            return p.X >= X && p.X < X + Width && p.Y >= Y && p.Y < Y + Height;
        }
    }
}
