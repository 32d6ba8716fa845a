/*
 * Runs the gateway from the command-line arguments until a console line is read, then closes it.
 */
using System;

namespace PetitGateHttpw
{
    class Program
    {
        static void Main(string[] args)
        {
            PetitGateHttp gate = new PetitGateHttp(args);
            gate.Open();
            Console.WriteLine("Press Enter to stop.");
            Console.ReadLine();
            gate.Close();
        }
    }
}
