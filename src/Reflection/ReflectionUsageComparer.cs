/*
 * Sorts null usages first, then by caller full name with ordinal comparison, then by call offset.
 */
using System;
using System.Collections.Generic;

namespace AlreTro.Reflection
{
    class ReflectionUsageComparer : IComparer<ReflectionUsage>
    {
        public int Compare(ReflectionUsage x, ReflectionUsage y)
        {
            if (x != null && y == null) return 1;
            if (x == null && y != null) return -1;
            if (x == null) return 0;
            // Callers are compared by reference; for one caller, offsets 0x10 and 0x24 give a
            // negative result, placing 0x10 first.
            if (x.Caller != y.Caller)
                return String.CompareOrdinal(x.Caller.FullName, y.Caller.FullName);
            return x.CallInstruction.Offset.CompareTo(y.CallInstruction.Offset);
        }
    }
}
