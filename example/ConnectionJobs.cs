// The example's jobs: status, buttons.
using System;

namespace LaExample
{
    public static partial class Program
    {
        private static void Status(string[] args)
        {
            throw new NotImplementedException();
        }

        private static void Buttons(string[] args)
        {
            throw new NotImplementedException();
        }
    }
}
