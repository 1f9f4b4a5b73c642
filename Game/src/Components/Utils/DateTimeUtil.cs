/*
 * Turns a Time into a short localized string with its two largest units from the first nonzero
 * one, such as days and hours or minutes and seconds, with a leading minus for negative times. The
 * two-argument FormatTime does the work, and the other overloads supply localized unit suffixes;
 * FormatChatTime leaves out seconds and returns an empty string for results it hides.
 */
using Ixtarex.Engine;

namespace Game.Components.Utils
{
    class DateTimeUtil
    {
        public static string FormatTime(Time time, bool roundToNextSecond = true)
        {
            return FormatTime(time, new string[] { LocalizationManager.ResolveStringId("menu.DateTimeUtilShortenedDay"),
                                                   LocalizationManager.ResolveStringId("menu.DateTimeUtilShortenedHour"),
                                                   LocalizationManager.ResolveStringId("menu.DateTimeUtilShortenedMinute"),
                                                   LocalizationManager.ResolveStringId("menu.DateTimeUtilShortenedSecond") }, roundToNextSecond);
        }

        public static string FormatChatTime(Time time)
        {
            string result = FormatTime(time, new string[] { LocalizationManager.ResolveStringId("menu.DateTimeUtilShortenedDay"),
                                                   LocalizationManager.ResolveStringId("menu.DateTimeUtilShortenedHour"),
                                                   LocalizationManager.ResolveStringId("menu.DateTimeUtilShortenedMinute") }, true);
            // With only three suffixes a seconds-only time falls to the fallback "0" plus second
            // suffix, and a negative time starts with "-"; both start checks make the result
            // empty.
            if (result.StartsWith("0s") || result.StartsWith("-"))
                return "";
            return result;
        }

        public static string FormatTime(ConstantTime time)
        {
            return FormatTime((Time)time);
        }
        /// <summary>
        /// Treats rtime's Days, Hours, Minutes and Seconds as totals and subtracts the larger
        /// units. For example, 3725000 ms rounded becomes 3725500 ms, giving 0 days, 1 hour, 62−60
        /// = 2 minutes and floor(3725.5−3720) = 5 seconds, so the output is 1 with the hour suffix,
        /// then 2 with the minute suffix.
        /// </summary>
        public static string FormatTime(Time time, string[] dateFormat, bool roundToNextSecond = true)
        {
            bool isNegative = time < Time.Zero;
            time = Time.FromMilliseconds(GameMath.Abs(time.Milliseconds)); //using absolute value

            Time rtime = time;
            if (roundToNextSecond)
            {
                // Adding 500 ms before flooring rounds to the nearest second.
                rtime = Time.FromMilliseconds(time.Milliseconds + 500);
            }
            
            float[] fields = new float[4];

            fields[0] = GameMath.FloorInt(rtime.Days);
            float daysToHours = fields[0] * 24;
            fields[1] = GameMath.FloorInt(rtime.Hours - daysToHours);
            float hoursToMinutes = (daysToHours + fields[1]) * 60;
            fields[2] = GameMath.FloorInt(rtime.Minutes - hoursToMinutes);
            if (roundToNextSecond)
            {
                fields[3] = GameMath.FloorInt(rtime.Seconds - 60 * (hoursToMinutes + fields[2]));
            }
            else
            {
                // Without rounding the seconds keep their fraction, which the formatting below can
                // print with one decimal.
                fields[3] = rtime.Seconds - 60 * (hoursToMinutes + fields[2]);
            }

            int significantField = -1;
            string sign = "";
            for (int i = 0; i < 4; ++i)
            {
                // The first nonzero field, largest unit first, becomes the leading unit; the sign
                // is applied only when one is found.
                if (fields[i] > 0)
                {
                    significantField = i;
                    if (isNegative)
                        sign = "-";
                    break;
                }
            }

            
            string formattedTime = "";
            if (significantField != -1 && significantField < dateFormat.Length)
            {
                // Only an unrounded seconds field between 0.1 and 1 gets one decimal, so 0.4 s
                // prints as 0.4; all other values print as whole numbers.
                if (roundToNextSecond || significantField != 3 || fields[significantField] >= 1 || fields[significantField] < 0.1f)
                {
                    formattedTime += LocalizationManager.FormatNumber(fields[significantField], 0) + dateFormat[significantField];
                }
                else
                {
                    formattedTime += LocalizationManager.FormatNumber(fields[significantField], 1) + dateFormat[significantField];
                }
                // The next smaller unit always follows when a suffix exists for it, even if it is
                // zero.
                int fatherField = significantField + 1;
                if (fatherField < dateFormat.Length)
                {
                    if (roundToNextSecond || fatherField != 3 || fields[fatherField] >= 1 || fields[fatherField] < 0.1f)
                    {
                        formattedTime += " " + LocalizationManager.FormatNumber(fields[fatherField], 0) + dateFormat[fatherField];
                    }
                    else
                    {
                        formattedTime += " " + LocalizationManager.FormatNumber(fields[fatherField], 1) + dateFormat[fatherField];
                    }
                }
            }
            else
            {
                // Zero time, or a leading unit with no suffix, prints zero seconds.
                formattedTime = "0" + LocalizationManager.ResolveStringId("menu.DateTimeUtilShortenedSecond");
            }

            return sign + formattedTime;
        }

    }
}
