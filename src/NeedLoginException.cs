/*
 * Exception type that adds no members; only its type carries meaning.
 */
using System;

namespace CommonLib
{
    public class NeedLoginException : Exception
    {
    }
}
