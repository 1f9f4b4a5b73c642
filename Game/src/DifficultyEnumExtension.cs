/*
 * Turns a difficulty value into title case by lowercasing its name and capitalizing the first
 * letter, so HARD becomes "Hard".
 */
using Ixtarex.Engine;
using System;

namespace Game
{
    public static class DifficultyEnumExtension
    {
        public static string ToPascalString( this  ForgottenCityEvent.DifficultyEnum diff )
        {
            var str = diff.ToString();
            str = str.ToLower();
            str = str[0].ToString().ToUpper() + str.Substring(1);

            return str;
        }
    }
}
