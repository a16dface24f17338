/*
 * Holds the earliest and latest Inici read from the source table; the copy constructor duplicates
 * both dates.
 */
using System;
using System.Xml.Serialization;

namespace ODB
{
    public class IntervalOptimitzador
    {
        public DateTime DataMinima { set; get; }
        public DateTime DataMaxima { set; get; }

        public IntervalOptimitzador()
        {
        }

        public IntervalOptimitzador(IntervalOptimitzador interval)
        {
            DataMaxima = interval.DataMaxima;
            DataMinima = interval.DataMinima;
        }

    }
}
