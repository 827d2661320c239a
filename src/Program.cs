/*
 * The entry point only waits for one console line, then exits.
 */
using System;

namespace ChatTelegram
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.ReadLine();
        }
    }
}
