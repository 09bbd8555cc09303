// The example's jobs: live, snapshot, preview, navcam.
using System;

namespace LaExample
{
    public static partial class Program
    {
        private static void Live(string[] args)
        {
            throw new NotImplementedException();
        }

        private static void Snapshot(string[] args)
        {
            throw new NotImplementedException();
        }

        private static void Preview(string[] args)
        {
            throw new NotImplementedException();
        }

        private static void NavCam(string[] args)
        {
            throw new NotImplementedException();
        }
    }
}
