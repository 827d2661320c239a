/*
 * Left returns at most count leading characters: "abc".Left(5) returns "abc".
 */
using System;
using System.Linq;

namespace ChatTelegram
{
    public static class StringHelper
    {
        public static string Left(this string input, int count)
        {
            return input.Substring(0, Math.Min(input.Length, count));
        }
    }
}
