/*
 * Parses and formats times in two precisions: OnlineTime keeps milliseconds and OnlineRoundedTime
 * keeps hundredths. Text is matched by OnlineTime.Parse against TimeHelper.TimeRegex, and
 * OnlineRoundedTime.Parse builds on that by rounding up to the next hundredth. Both structs
 * compute a ThousandsCount total in milliseconds once, in the constructor. TimeHelper turns
 * integer totals back into hour, minute, second and fraction parts, and ToString on either struct
 * omits leading zero units.
 */
namespace WelmeTia.Omega.Data.Infrastructure.ResultMarks
{
    using System;
    using System.Text.RegularExpressions;
    public struct OnlineRoundedTime
    {
        public readonly int Hours;
        public readonly int Minutes;
        public readonly int Seconds;
        public readonly int Houndreads;
        /// <summary>
        /// Total milliseconds, with hundredths multiplied by 10; for example, 1:02:03.45 gives
        /// 3600000 + 120000 + 3000 + 450 = 3723450.
        /// </summary>
        public readonly long ThousandsCount;

        /// <summary>
        /// Internal, so code outside this assembly gets values only from Parse, OnlineTime.RoundUp
        /// or TimeHelper.
        /// </summary>
        internal OnlineRoundedTime(int hours, int minutes, int seconds, int houndreads)
        {
            this.Hours = hours;
            this.Minutes = minutes;
            this.Seconds = seconds;
            this.Houndreads = houndreads;
            this.ThousandsCount = (this.Hours * TimeHelper.ThousandsInHour) + (this.Minutes * TimeHelper.ThousandsInMinute) + (this.Seconds * TimeHelper.ThousandsInSecond) + (this.Houndreads * 10);
        }

        /// <summary>
        /// Null or empty text gives null, but any other text that does not match TimeRegex throws
        /// ArgumentException from OnlineTime.Parse. A match is then rounded up, so 5.123 becomes
        /// 5.13.
        /// </summary>
        public static OnlineRoundedTime? Parse(string strTime)
        {
            if (string.IsNullOrEmpty(strTime))
            {
                return null;
            }

            var baseTime = OnlineTime.Parse(strTime);
            if (baseTime == null)
            {
                return null;
            }

            return baseTime.Value.RoundUp();
        }

        /// <summary>
        /// Leading zero units are omitted and the largest unit shown is not zero-padded: minutes 2,
        /// seconds 3 and hundredths 45 print as 2:03.45, seconds 5 and hundredths 7 as 5.07, and a
        /// time under one second as 0.45.
        /// </summary>
        public override string ToString()
        {
            if (this.Hours > 0)
            {
                return string.Format("{0}:{1:00}:{2:00}.{3:00}", this.Hours, this.Minutes, this.Seconds, this.Houndreads);
            }
            if (this.Minutes > 0)
            {
                return string.Format("{0}:{1:00}.{2:00}", this.Minutes, this.Seconds, this.Houndreads);
            }

            if (this.Seconds > 0)
            {
                return string.Format("{0}.{1:00}", this.Seconds, this.Houndreads);
            }

            return string.Format("0.{0:00}", this.Houndreads);
        }
    }
    /// <summary>
    /// Millisecond-precision time, where Thousands is the millisecond part of the last second.
    /// </summary>
    public struct OnlineTime
    {
        public readonly int Hours;
        public readonly int Minutes;
        public readonly int Seconds;
        public readonly int Thousands;
        public readonly long ThousandsCount;

        /// <summary>
        /// Parts are not range-checked; ThousandsCount is computed from them here and the fields
        /// are readonly, so the total always matches the parts.
        /// </summary>
        public OnlineTime(int h, int m, int s, int ttt)
        {
            this.Hours = h;
            this.Minutes = m;
            this.Seconds = s;
            this.Thousands = ttt;
            this.ThousandsCount = (this.Hours * TimeHelper.ThousandsInHour) + (this.Minutes * TimeHelper.ThousandsInMinute) + (this.Seconds * TimeHelper.ThousandsInSecond) + this.Thousands;
        }

        public static OnlineTime? Parse(string strTime)
        {
            if (string.IsNullOrEmpty(strTime))
            {
                return null;
            }

            // Text that does not match throws rather than returning null; only null or empty text
            // yields null.
            var match = TimeHelper.TimeRegex.Match(strTime);
            if (!match.Success)
            {
                throw new ArgumentException(string.Format("Invalid time! {0}", strTime));
            }

            // Group names repeat across the three alternatives of TimeRegex, so each lookup finds
            // whichever alternative matched; groups from an alternative that did not match report
            // Success false.
            var hourGroup = match.Groups["hour"];
            var minuteGroup = match.Groups["minute"];
            var secondsGroup = match.Groups["sec"];
            var thousandGroup = match.Groups["thous"];
            var hundredGroup = match.Groups["hound"];
            var tenthsGroup = match.Groups["tenths"];

            // Hours, minutes and seconds default to 0 when absent or empty, so :7.3 parses as
            // 0:00:07.300. Hundreds and tenths start at -1 instead of 0 because a captured 0 is a
            // real value that must still set the fraction.
            var hour = 0;
            var minute = 0;
            var second = 0;
            var thousands = 0;
            var hundreds = -1;
            var tenths = -1;

            if (hourGroup.Success && !string.IsNullOrEmpty(hourGroup.Value))
            {
                hour = Convert.ToInt32(hourGroup.Value);
            }

            if (minuteGroup.Success && !string.IsNullOrEmpty(minuteGroup.Value))
            {
                minute = Convert.ToInt32(minuteGroup.Value);
            }

            if (secondsGroup.Success && !string.IsNullOrEmpty(secondsGroup.Value))
            {
                second = Convert.ToInt32(secondsGroup.Value);
            }

            if (thousandGroup.Success && !string.IsNullOrEmpty(thousandGroup.Value))
            {
                thousands = Convert.ToInt32(thousandGroup.Value);
            }

            if (hundredGroup.Success && !string.IsNullOrEmpty(hundredGroup.Value))
            {
                hundreds = Convert.ToInt32(hundredGroup.Value);
            }

            if (tenthsGroup.Success && !string.IsNullOrEmpty(tenthsGroup.Value))
            {
                tenths = Convert.ToInt32(tenthsGroup.Value);
            }

            // The fraction is scaled to milliseconds, two digits times 10 and one digit times 100,
            // so 1:02.5 gives 500 and prints as 1:02.500. Only one fraction group can capture,
            // because the pattern tries three digits, then two, then one.
            if (hundreds != -1)
            {
                thousands = hundreds * 10;
            }
            else if (tenths != -1)
            {
                thousands = tenths * 100;
            }

            return new OnlineTime(hour, minute, second, thousands);
        }

        /// <summary>
        /// Rounds up to hundredths. A millisecond part that is a multiple of 10 converts exactly,
        /// so 5.120 becomes 5.12.
        /// </summary>
        public OnlineRoundedTime? RoundUp()
        {
            if (this.Thousands % 10 == 0)
            {
                return new OnlineRoundedTime(this.Hours, this.Minutes, this.Seconds, this.Thousands / 10);
            }

            // Otherwise total hundredths are truncated, one is added, and the result is decomposed
            // again so carries propagate. For example, 5.123 gives 5123 / 10 + 1 = 513, which is
            // 5.13, and 59.999 gives 5999 + 1 = 6000, which is 1:00.00 rather than 59 seconds and
            // 100 hundredths.
            return TimeHelper.OnlineRoundedTimeFromDecimal((this.ThousandsCount / 10) + 1);
        }

        /// <summary>
        /// Same layout as OnlineRoundedTime but with three fraction digits, so 45 milliseconds
        /// print as 0.045.
        /// </summary>
        public override string ToString()
        {
            if (this.Hours > 0)
            {
                return string.Format("{0}:{1:00}:{2:00}.{3:000}", this.Hours, this.Minutes, this.Seconds, this.Thousands);
            }
            if (this.Minutes > 0)
            {
                return string.Format("{0}:{1:00}.{2:000}", this.Minutes, this.Seconds, this.Thousands);
            }

            if (this.Seconds > 0)
            {
                return string.Format("{0}.{1:000}", this.Seconds, this.Thousands);
            }

            // if the time is in range between 0 and 1 second 
            return string.Format("0.{0:000}", this.Thousands);
        }
    }

    /// <summary>
    /// Unit constants, and converters from integer totals back into time parts.
    /// </summary>
    public static class TimeHelper
    {
        public const int ThousandsInHour = 3600 * 1000;
        public const int ThousandsInMinute = 60 * 1000;
        public const int ThousandsInSecond = 1000;
        /// <summary>
        /// Hundredths per unit: 360000 per hour, 6000 per minute and 100 per second.
        /// </summary>
        public const int HoundreadsInHour = ThousandsInHour / 10;
        public const int HoundreadsInMinute = ThousandsInMinute / 10;
        public const int HoundreadsInSecond = ThousandsInSecond / 10;

        /// <summary>
        /// The separator before the fraction is a literal ".", so a time without a fraction does
        /// not match. Empty digit groups are allowed, for example ":5.12".
        /// </summary>
        public static readonly Regex TimeRegex =
            new Regex("^(M ?)?(C ?)?(" + "(?<hour>\\d{0,2}):(?<minute>\\d{0,2}):(?<sec>\\d{0,2})\\.((?<thous>\\d{3})|(?<hound>\\d{2})|(?<tenths>\\d))" +
                "|" + "(?<minute>\\d{0,2}):(?<sec>\\d{0,2})\\.((?<thous>\\d{3})|(?<hound>\\d{2})|(?<tenths>\\d))" +
                "|" + @"(?<sec>\d{0,2})\.((?<thous>\d{3})|(?<hound>\d{2})|(?<tenths>\d))" +
                ")", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Treats the input as total hundredths, and null gives null. For example, 372345 / 360000
        /// = 1 hour, the remainder 12345 / 6000 = 2 minutes, and the remainder 345 gives 3 seconds
        /// and 45 hundredths, which is 1:02:03.45.
        /// </summary>
        public static OnlineRoundedTime? OnlineRoundedTimeFromDecimal(long? sqlDtime)
        {
            int hours = 0, minutes = 0, seconds = 0, houndreads = 0;
            if (sqlDtime == null)
            {
                return null;
            }
            var sqlDtimeValue = sqlDtime.Value;
            hours = (int)(sqlDtimeValue / HoundreadsInHour);
            var houndreadsOnHour = sqlDtimeValue % HoundreadsInHour;
            minutes = (int)(houndreadsOnHour / HoundreadsInMinute);
            var houndreadsOnMinute = (houndreadsOnHour % HoundreadsInMinute);
            seconds = (int)(houndreadsOnMinute / HoundreadsInSecond);
            houndreads = (int)(houndreadsOnMinute % HoundreadsInSecond);
            return new OnlineRoundedTime(hours, minutes, seconds, houndreads);
        }

        /// <summary>
        /// Same decomposition with the input as total milliseconds, so 3723450 gives 1 hour, 2
        /// minutes, 3 seconds and 450 milliseconds.
        /// </summary>
        public static OnlineTime? OnlineTimeFromDecimal(long? sqlDtime)
        {
            int hours = 0, minutes = 0, seconds = 0, thousands = 0;
            if (sqlDtime == null)
            {
                return null;
            }
            var sqlDtimeValue = sqlDtime.Value;
            hours = (int)(sqlDtimeValue / ThousandsInHour);
            var thousandsOnHour = sqlDtimeValue % ThousandsInHour;
            minutes = (int)(thousandsOnHour / ThousandsInMinute);
            var thousandsOnMinute = (thousandsOnHour % ThousandsInMinute);
            seconds = (int)(thousandsOnMinute / ThousandsInSecond);
            thousands = (int)(thousandsOnMinute % ThousandsInSecond);
            return new OnlineTime(hours, minutes, seconds, thousands);
        }
    }
}
