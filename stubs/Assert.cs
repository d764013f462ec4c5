// Stand-in for Utilities.Validation, the maker's utility library, which is not to be had here.
using System;

namespace Utilities.Validation
{
    public static class Assert
    {
        public static void IsNotNull(object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
        }
    }
}
