/*
 * Writes timestamped lines to the console, keeping only messages whose level appears in the
 * public, replaceable show array.
 */
using System;
using System.Linq;

namespace SupportClasses
{
    public static class Logger
    {


        /// <summary>
        /// Only levels listed here are printed; by default all of them.
        /// </summary>
        public static Level[] show = { Level.fatal, Level.error, Level.info, Level.warning, Level.debug };

        public enum Level
        {
            fatal,
            error,
            warning,
            info,
            debug
        }


        public static void Add(string msg, Level l = Level.info)
        {
            // This is a linear search of show, so a level removed from the array is silently
            // dropped and an empty array silences everything.
            if (show.Contains(l))
            {

                // The timestamp carries hundredths of a second, and a tab separates it from the
                // message.
                Console.Write(DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss.ff") + "\t");
                Console.WriteLine(msg);

            }
        }
    }
}
