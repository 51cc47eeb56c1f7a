using System;
using System.Runtime.InteropServices;

namespace qualelia.nordaVo
{
    public partial class ChannelID
    {
        /// <summary>
        /// Tries to parse a string such as "3:12:1" into a ChannelID
        /// </summary>
        /// <param name="s">The string to parse</param>
        /// <param name="result">The parsed ChannelID when ok</param>
        /// <returns>whether parsing ok</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool TryParse(string s, ref ChannelID result)
        {
            return s != null && TryParseHD(s, ref result);
        }

        /// <summary>
        /// returns a string representation of this id, such as "3:12:1"
        /// </summary>
        public override string ToString()
        {
            return ToStringHD();
        }
    }
}
