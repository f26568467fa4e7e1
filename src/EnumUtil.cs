/*
 * Computes, once per enum type in a static constructor, the smallest and largest values converted
 * to int and the number of bits needed to encode an index into the enum's values.
 */
using System;
using System.Linq;

namespace BelviFen
{
    public static class EnumUtil<T> where T : struct, System.Enum
    {
        public static readonly int bitsNeeded;
        public static readonly int minValue;
        public static readonly int maxValue;
        static EnumUtil()
        {
            var type = Enum.GetUnderlyingType(typeof(T));
            var vals = Enum.GetValues(typeof(T)).Cast<T>();
            var valsInts = vals.Select(v => Convert.ChangeType(v, type)).Select(v => Convert.ToInt32(v)).ToList();
            valsInts.Sort();

            minValue = valsInts[0];
            maxValue = valsInts[valsInts.Count - 1];

            // The bit count comes from the number of values, not their range. For example, 4
            // values give GetBitsForInt(3) = 2 bits.
            bitsNeeded = NetUtil.GetBitsForInt(vals.Count() - 1);
        }
    }
}
