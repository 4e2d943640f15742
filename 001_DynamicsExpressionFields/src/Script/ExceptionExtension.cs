/*
 * Reflectively calls the base Exception's non-public PrepForRemoting method so a later rethrow
 * keeps the existing stack trace; any failure, including the method being absent, is swallowed.
 */
using System;
using System.Reflection;

namespace DynamicsExpressionFields.Script
{
    public static class ExceptionExtension
    {
        public static void PreserveStackTrace(this Exception exception)
        {
            try
            {
                typeof(Exception).GetMethod("PrepForRemoting", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(exception, new object[0]);
            }
            catch (Exception)
            {
            }
        }
    }
}
