/*
 * Exception carrying a reward table's name, both in its message and in a public field.
 */
using System;

namespace Game
{
    class NoValidRewardException: System.Exception
    {
        public readonly string Table;
        public NoValidRewardException(string table) :base("No valid reward in table " + table)
        {
            Table = table;
        }
    }

}
