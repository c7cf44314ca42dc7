/*
 * Adds an in-place random shuffle for lists, drawing from one shared Random.
 */
using System.Collections.Generic;

namespace TelviNix
{
    public static class Extensions
    {
        private static Random _random = new Random();

        public static void Shuffle<T>(this List<T> list)  
        {  
            int n = list.Count;  
            while (n > 1) {  
                n--;  
                // Next(n + 1) returns 0 to n inclusive, so the item at n can stay in place, which
                // is the Fisher–Yates shuffle.
                int k = _random.Next(n + 1);  
                T value = list[k];  
                list[k] = list[n];  
                list[n] = value;  
            }  
        }
    }

}
