using System;
using System.Globalization;

namespace VoxelGame.Core.Simulation
{
    /// <summary>
    /// The day and night. Everything here is a pure function of the server
    /// tick, so no two clients can ever disagree about what time it is.
    ///
    /// A day is <see cref="DayLengthTicks"/> long, and
    /// <see cref="StartTimeOfDay"/> puts the first tick at noon. The clock is
    /// taken modulo the day, so a long-running world neither drifts nor wraps.
    /// </summary>
    public static class DayCycle
    {
        /// <summary>Ticks to a day: 180,000 at 50 ticks a second is an
        /// hour.</summary>
        public const int DayLengthTicks = 180_000;

        /// <summary>
        /// Where the clock starts: noon, with the sun at its highest.
        /// </summary>
        public const double StartTimeOfDay = 0.5;

        /// <summary>
        /// The time of day from 0 to 1, with 0.5 at noon, from the server's
        /// tick alone.
        /// </summary>
        public static double TimeOfDay(double tick)
        {
            // C#'s % on doubles keeps the dividend's sign, so a negative tick gives a negative
            // remainder here. Tick 45,000 gives 0.5 + 0.25 = 0.75, sunset; tick -135,000 gives
            // -0.25, which the next line folds to 0.75.
            double t = (StartTimeOfDay + tick / DayLengthTicks) % 1.0;
            return t < 0.0 ? t + 1.0 : t;
        }

        /// <summary>
        /// The sun's height from -1 (midnight) to 1 (noon): a full turn of the
        /// circle with a quarter to the sunrise.
        /// </summary>
        public static double SunHeight(double timeOfDay)
        {
            // Shifting by a quarter puts the zero crossing at 0.25: 0.25 gives 0, 0.5 gives
            // sin(π/2) = 1, and 0 gives sin(-π/2) = -1.
            return Math.Sin((timeOfDay - 0.25) * 2.0 * Math.PI);
        }

        /// <summary>
        /// How bright the world is, from 0 to 1, eased smoothly between night
        /// and day.
        /// </summary>
        public static double Daylight(double timeOfDay)
        {
            // Light starts when the sun is a quarter below the horizon and is full at 0.3 above
            // it, since -0.25 maps to 0 and 0.3 maps to 1.
            double strength = (SunHeight(timeOfDay) + 0.25) / 0.55;
            strength = strength < 0 ? 0 : strength > 1 ? 1 : strength;
            // Smoothstep 3s² - 2s³ keeps the ends flat; s = 0.5 stays 0.5.
            return strength * strength * (3 - 2 * strength);
        }

        /// <summary>
        /// The ticks from <paramref name="tick"/> until the clock reads
        /// <paramref name="timeOfDay"/>; 0 when it already does.
        /// </summary>
        public static long TicksUntil(long tick, double timeOfDay)
        {
            // The remainder can be negative, so one day is added to keep it forward. From noon at
            // tick 0 to 0.75 this is 0.25, or 45,000 ticks.
            var elapsed = (timeOfDay - TimeOfDay(tick)) % 1.0;
            if (elapsed < 0.0)
            {
                elapsed++;
            }

            var ticks = (long)Math.Round(elapsed * DayLengthTicks);
            // An elapsed value just under 1 can round to a whole day, which means the clock is
            // already there.
            return ticks == DayLengthTicks ? 0 : ticks;
        }

        /// <summary>
        /// A time of day from what an operator types: <c>HH:MM</c>, or one of
        /// the four names. False on anything else, including hours and minutes
        /// past the day.
        /// </summary>
        public static bool TryParseTime(string text, out double timeOfDay)
        {
            timeOfDay = 0;
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            switch (text.ToLowerInvariant())
            {
                case "midnight": timeOfDay = 0.0; return true;
                case "sunrise": timeOfDay = 0.25; return true;
                case "noon": timeOfDay = 0.5; return true;
                case "sunset": timeOfDay = 0.75; return true;
            }

            int colon = text.IndexOf(':');
            // The colon must sit at index 1 or 2 with exactly two characters after it, so "7:30"
            // and "07:30" pass while "730" and "07:3" fail.
            if (colon < 1 || colon > 2 || text.Length != colon + 3)
            {
                return false;
            }

            // Only ASCII digits count; a sign, a space or any other character fails the parse.
            if (!TryDigits(text, 0, colon, out int hours)
                || !TryDigits(text, colon + 1, 2, out int minutes)
                || hours > 23 || minutes > 59)
            {
                return false;
            }

            // A day has 1440 minutes, so "18:00" gives 1080 / 1440 = 0.75.
            timeOfDay = (hours * 60 + minutes) / 1440.0;
            return true;
        }

        static bool TryDigits(string text, int start, int length, out int value)
        {
            value = 0;
            for (int i = start; i < start + length; i++)
            {
                char c = text[i];
                if (c < '0' || c > '9')
                {
                    return false;
                }

                value = value * 10 + c - '0';
            }

            return true;
        }

        /// <summary>
        /// The clock as <c>HH:MM</c>, never in a culture's format, so two
        /// operators trading a log mean the same hour.
        /// </summary>
        public static string ClockText(double timeOfDay)
        {
            const double Epsilon = 1e-6;
            // Epsilon stops a product like 1079.9999 from truncating to "17:59". The % 1440 turns
            // a full day of 1.0 into "00:00".
            int minutes = (int)(timeOfDay * 24 * 60 + Epsilon) % 1440;
            return (minutes / 60).ToString("00", CultureInfo.InvariantCulture) + ":"
                + (minutes % 60).ToString("00", CultureInfo.InvariantCulture);
        }
    }
}
