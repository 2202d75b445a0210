/*
 * Exception type for a refused sign-in; it adds no members.
 */
using System;

namespace CommonLib
{
    public class LoginException : Exception
    {
    }
}
