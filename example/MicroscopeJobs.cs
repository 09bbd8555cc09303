// The example's jobs: move, focus, autofocus, objective, channel.
using System;

namespace LaExample
{
    public static partial class Program
    {
        private static void Move(string[] args)
        {
            throw new NotImplementedException();
        }

        private static void Focus(string[] args)
        {
            throw new NotImplementedException();
        }

        private static void Autofocus(string[] args)
        {
            throw new NotImplementedException();
        }

        private static void Objective(string[] args)
        {
            throw new NotImplementedException();
        }

        private static void Channel(string[] args)
        {
            throw new NotImplementedException();
        }
    }
}
