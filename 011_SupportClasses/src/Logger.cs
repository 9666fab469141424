using System;
using System.Linq;

namespace SupportClasses
{
    public static class Logger
    {


        /// <summary>
        /// Only levels listed here are printed; with this default set, fatal and error messages are
        /// filtered out.
        /// </summary>
        public static Level[] show = { Level.info, Level.warning, Level.debug };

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
            if (show.Contains(l))
            {

                // Timestamp goes to hundredths of a second, with a tab before the message.
                Console.Write(DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss.ff") + "\t");
                Console.WriteLine(msg);

            }
        }
    }
}
