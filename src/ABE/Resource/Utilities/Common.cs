/*
 * Removes every literal "&#10;" line-feed entity from a message.
 */
using System;

namespace Bravilio.ixreRio.ABE.Resource.Utilities
{
    public class Common
    {
        public static string Refine(string message)
        {
            return message.Replace("&#10;", "");
        }
    }
}
