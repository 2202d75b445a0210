/*
 * Exception type with no own members; tests expect it for unsupported addresses.
 */
using System;

namespace CommonLib
{
    public class ParsingException : Exception
    {
    }
}
