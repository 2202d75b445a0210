/*
 * Exception type with no own members; tests expect it for region-blocked videos.
 */
using System;

namespace CommonLib
{
    public class RegionException : Exception
    {
    }
}
