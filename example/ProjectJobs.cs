// The example's jobs: experiment, holders, import.
using System;

namespace LaExample
{
    public static partial class Program
    {
        private static void Experiment(string[] args)
        {
            throw new NotImplementedException();
        }

        private static void Holders(string[] args)
        {
            throw new NotImplementedException();
        }

        private static void Import(string[] args)
        {
            throw new NotImplementedException();
        }
    }
}
