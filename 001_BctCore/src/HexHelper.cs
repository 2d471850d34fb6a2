using System;

namespace BctCore
{
    public static class HexHelper
    {
        /// <summary>
        /// Create a string that will display num as a hex value. all values will be 2 char len. 
        /// Include 'h' designation
        /// int 10  => 0ah; int 40 => 28h
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string CreateHexDisplay(UInt32 value)
        {
            // convert to hex string
            string size = Convert.ToString(value, 16).ToUpper();

            // Two characters per byte (2*length)
            if (size.Length == 1)
            {
                // Only one leading zero is added, so values above 0xFF keep their natural width,
                // e.g. 0x1A3 gives "1A3h", while 5 gives "05h".
                size = "0" + size;
            }
            // make sure we designate this value has hex
            size = size + "h";

            return size;
        }
    }
}
