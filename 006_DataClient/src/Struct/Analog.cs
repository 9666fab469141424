/*
 * Plain data types: Analog is one timestamped channel sample, and ConfAnalog is a channel's
 * configuration as Configuration deserializes it from JSON.
 */
using System;

namespace DataClient.Struct
{
#nullable enable
    public class Analog
    {
        public double? value;
        public DateTime date;
    }
    public class ConfAnalog
    {
        public int id;
        public string name;
        public string sname;
        public string measure;
        public double min;
        public double max;
        public double zero;
        public double mul;
        public bool logarithm;
        public int[] byteId;
    }
}
