/*
 * Adds a string extension that upper-cases the first character.
 */
using Jalrinix.AssetManagement.Assets.Dtos;
using System;

namespace Jalrinix.AssetManagement.Assets
{
    namespace Extensions
    {
        public static class StringExtensions
        {
            unsafe public static string? ToUpperFirst(this string str)
            {
                if (str == null) { return null; }
                // Writes into a new copy, so the caller's string, which may be interned or shared,
                // is not changed in place.
                var r = string.Copy(str);
                fixed (char* c = r)
                {
                    *c = char.ToUpper(*c);
                }
                return r;
            }
        }
    }
}
