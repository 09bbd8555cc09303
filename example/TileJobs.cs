// The example's jobs: tiles.
using System;

namespace LaExample
{
    public static partial class Program
    {
        private static void Tiles(string[] args)
        {
            throw new NotImplementedException();
        }
    }
}
