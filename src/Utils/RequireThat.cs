/*
 * Throws ArgumentNullException with the given parameter name when a reference-type value is null;
 * otherwise returns with no effect.
 */
using System;

namespace SolmeLix.Utils
{
   internal static class RequireThat
   {
      public static void IsNotNull<T>(T value, string parameterName) where T : class
      {
         if (value == null)
         {
            throw new ArgumentNullException(parameterName);
         }
      }
   }
}
