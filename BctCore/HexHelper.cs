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
            string hexText = Convert.ToString(value, 16).ToUpper();

            // Two characters per byte (2*length)
            if (hexText.Length == 1)
            {
                // Only one leading zero is added, so values above 0xFF keep their natural width,
                // e.g. 0x1A3 gives "1A3h", while 5 gives "05h".
                hexText = "0" + hexText;
            }
            // make sure we designate this value has hex
            hexText = hexText + "h";

            return hexText;
        }
    }
}
