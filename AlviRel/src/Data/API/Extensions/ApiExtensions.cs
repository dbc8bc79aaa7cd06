/*
 * Extends nullable DateTime with IsValid: a null date counts as valid, otherwise the date must lie
 * after the current UTC time.
 */
using System;

namespace AlviRel.Data.API.Extensions;

public static class ApiExtensions
{
    public static bool IsValid(this DateTime? validUntil)
    {
        if (validUntil.HasValue)
        {
            var date = validUntil.Value;
            date = date.ToUniversalTime();
            return date.CompareTo(DateTime.UtcNow) > 0;
        }
        
        return true;
    }
}
