using System;
using System.Runtime.InteropServices;

namespace qualelia.nordaVo
{
    /// <summary>
    /// Identfier for channels in qualelia files
    /// </summary>
    public partial class ChannelID: IComparable<ChannelID>
    {
        /// <summary>
        /// Is the channel digital
        /// </summary>
        private bool m_digital;

        /// <summary>
        /// Is the channel digitally sorted
        /// </summary>
        private bool m_digitalSort;
        
        private string m_tag;
        
        /// <summary>
        /// Module number
        /// </summary>
        private int m_moduleNr;

        /// <summary>
        /// Number in module
        /// </summary>
        private int m_nrInModule;

        /// <summary>
        /// Number of subchannel
        /// </summary>
        private int m_subChannelNr;

        /// <summary>
        /// Is sub channel
        /// </summary>
        private bool m_isSubChannel;

        /// <summary>
        /// Is expression
        /// </summary>
        private bool m_isExpression;

        /// <summary>
        /// Number of expression (when isExpression)
        /// </summary>
        private int m_expressionNr;


        internal bool m_bSuppresTag;


        public ChannelID(int moduleNumber, int numberInModule, int subChannelNumber, bool digital)
        {
            m_digital = digital;
            m_digitalSort = false;
            m_moduleNr = moduleNumber;
            m_nrInModule = numberInModule;
            m_subChannelNr = subChannelNumber;
            m_isSubChannel = true;
            m_tag = "";
        }

        public ChannelID(int moduleNumber, int numberInModule,
             bool digitalSort, int subChannelNumber,
             bool digital)
        {
            m_digital = digital;
            m_digitalSort = digitalSort;
            m_moduleNr = moduleNumber;
            m_nrInModule = numberInModule;
            m_subChannelNr = subChannelNumber;
            m_isSubChannel = true;
            m_tag = "";
        }

        public ChannelID(int moduleNumber, int numberInModule,
             bool digitalSort, int subChannelNumber,
             bool digital, string tag)
        {
            m_digital = digital;
            m_digitalSort = digitalSort;
            m_moduleNr = moduleNumber;
            m_nrInModule = numberInModule;
            m_subChannelNr = subChannelNumber;
            m_isSubChannel = true;
            m_tag = String.IsNullOrEmpty(tag) ? "" : tag;
        }

        /// <summary>
        /// A plain channel, not a subchannel: SubChannelNumber is -1.
        /// </summary>
        public ChannelID(int moduleNumber, int numberInModule, bool digital)
        {
            m_digital = digital;
            m_moduleNr = moduleNumber;
            m_nrInModule = numberInModule;
            m_subChannelNr = -1;
            m_isSubChannel = false;
            m_tag = "";
        }

        public ChannelID(int moduleNumber, int numberInModule, bool digital, string tag)
        {
            m_digital = digital;
            m_moduleNr = moduleNumber;
            m_nrInModule = numberInModule;
            m_subChannelNr = -1;
            m_isSubChannel = false;
            m_tag = String.IsNullOrEmpty(tag) ? "" : tag;
        }

        internal ChannelID(int exprNr)
        {
            m_isExpression = true;
            m_expressionNr = exprNr;
            m_tag = "";
        }

        private ChannelID() { m_tag = ""; }

        /// <summary>
        /// Module number
        /// </summary>
        public int ModuleNumber
        {
            get { return m_moduleNr; }
            set
            {
                m_moduleNr = value;
            }
        }

        /// <summary>
        /// Number in module
        /// </summary>
        public int NumberInModule
        {
            get { return m_nrInModule; }
            set
            {
                m_nrInModule = value;
            }
        }

        /// <summary>
        /// Subchannel number (-1 if not subchannel)
        /// </summary>
        public int SubChannelNumber
        {
            get { return m_subChannelNr; }
            set
            {
                // Any negative value is normalised to -1, and IsSubChannel follows it. Setting -5
                // gives SubChannelNumber -1 and IsSubChannel false.
                m_subChannelNr = value < 0 ? -1 : value;
                m_isSubChannel = (m_subChannelNr >= 0);
            }
        }

        /// <summary>
        /// Is the channel digital
        /// </summary>
        public bool Digital
        {
            get { return m_digital; }
            set
            {
                m_digital = value;
            }
        }

        /// <summary>
        /// Is the channel digitally sorted
        /// </summary>
        public bool DigitalSort
        {
            get { return m_digitalSort; }
            set
            {
                m_digitalSort = value;
                // Setting DigitalSort, even to false, also marks the id as a subchannel, because
                // the sort flag is only written in subchannel form.
                m_isSubChannel = true;
            }
        }

        /// <summary>
        /// Is sub channel
        /// </summary>
        public bool IsSubChannel
        {
            get
            {
                return m_isSubChannel;
            }
            set
            {
                m_isSubChannel = value;
            }
        }

        /// <summary>
        /// Is expression
        /// </summary>
        public bool IsExpression
        {
            get
            {
                return m_isExpression;
            }
            set
            {
                m_isExpression = value;
            }
        }

        /// <summary>
        /// Number of expression (when isExpression)
        /// </summary>
        public int ExpressionNumber
        {
            get
            {
                return m_expressionNr;
            }
            set
            {
                // A negative number turns the id into a non-expression and stores -1. Any value of
                // 0 or more turns it into an expression.
                m_expressionNr = value < 0 ? -1 : value;
                m_isExpression = (m_expressionNr >= 0);
            }
        }

        /// <summary>
        /// Tag name
        /// </summary>
        public string Tag
        {
            get
            {
                return m_tag;
            }

            set
            {
                m_tag = String.IsNullOrEmpty(value) ? "" : value;
            }
        }

        /// <summary>
        /// Returns the hashcode for this ChannelID
        /// </summary>
        /// <returns>The hashcode for this ChannelID</returns>
        public override int GetHashCode()
        {
            // Only the fields that Equals compares feed the hash, so equal ids hash alike.
            if (m_isExpression)
                return 8 ^ m_expressionNr;
            int dig = m_digital ? 1 : 0;
            int ds = m_isSubChannel && m_digitalSort ? 2 : 0;
            int sc = m_isSubChannel ? 4 : 0;
            int sub = m_isSubChannel ? m_subChannelNr : 0;
            // Precedence matters here: + binds tighter than ^, so the flag bits are summed first
            // and then XORed in.
            return sub ^ m_nrInModule ^ m_moduleNr ^ sc + ds + dig;
        }

        /// <summary>
        /// Parses a string into a ChannelID
        /// </summary>
        /// <param name="s">The string to parse</param>
        /// <returns>The parsed ChannelID</returns>
        public static ChannelID Parse(string s)
        {
            // The cast to object avoids the overloaded == operator for the null check.
            if((object)s == null)
                throw new ArgumentNullException();

            ChannelID result = null;
            // Parse throws FormatException whenever TryParse returns false.
            if (TryParse(s, ref result))
                return result;
            throw new FormatException("Could not parse id: " + s);
        }

        //string parsing state machine
        // 0 -> 1 [digit]
        // 1 -> 1 [digit]
        // 1 -> 2 [.] / [:]
        // 2 -> 3 [digit]
        // 3 -> 3 [digit]
        // 3 -> 4 [:] / [.]
        // 4 -> 5 [digit]
        // 5 -> 5 [digit]


        /// <summary>
        /// Parser state machine states
        /// </summary>
        enum ParseState
        {
            e_beginning,
            e_waitFirstDigit,
            e_firstDataDigit,
            e_waitRestDigits,
            e_firstChanDigit,
            e_waitRestChanDigits
        };

        /// <summary>
        /// Try parse hardware as or variant
        /// </summary>
        /// <param name="s">string to parse</param>
        /// <param name="result">getting result when ok</param>
        /// <returns>whether parsing ok</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        private static bool TryParseHD(string s, ref ChannelID result)
        {
            try
            {
                if (s.Length == 0)
                    return false;

                int nrLength = s.Length;
                ParseState state = ParseState.e_beginning;
                char ch;

                int val = 0;
                // The result is created before parsing starts. On failure the caller's ref may
                // already hold a partly filled id even though false is returned.
                result = new ChannelID();
                for (int i = 0; i < nrLength; ++i)
                {
                    ch = s[i];
                    switch (state)
                    {
                        case ParseState.e_beginning:
                            if (!Char.IsDigit(ch))
                                return false;
                            val = ch - '0';
                            state = ParseState.e_waitFirstDigit;
                            break;
                        case ParseState.e_waitFirstDigit:
                            // Digits accumulate in base 10. Reading "12" gives 1, then 2 + 1*10 =
                            // 12. Overflow is not checked, so a long run of digits wraps silently.
                            if (Char.IsDigit(ch))
                                val = ch + val * 10 - '0';
                            else if (ch == ':')
                            {
                                result.m_moduleNr = val;
                                // Between module and number, ':' means not digitally sorted and
                                // '.' means digitally sorted. Either separator makes the id a
                                // subchannel-form id.
                                result.m_digitalSort = false; result.m_isSubChannel = true;
                                state = ParseState.e_firstDataDigit;
                            }
                            else if (ch == '.')
                            {
                                result.m_moduleNr = val;
                                result.m_digitalSort = true; result.m_isSubChannel = true;
                                state = ParseState.e_firstDataDigit;
                            }
                            else
                                return false;

                            break;
                        case ParseState.e_firstDataDigit:
                            if (!Char.IsDigit(ch))
                                return false;
                            val = ch - '0';
                            state = ParseState.e_waitRestDigits;
                            break;

                        case ParseState.e_waitRestDigits:
                            if (Char.IsDigit(ch))
                                val = ch + val * 10 - '0';
                            else if (ch == ':')
                            {
                                // Between number and subchannel, ':' means analog and '.' means
                                // digital.
                                result.m_nrInModule = val;
                                result.m_isSubChannel = true;
                                result.m_digital = false;
                                state = ParseState.e_firstChanDigit;
                            }
                            else if (ch == '.')
                            {
                                result.m_nrInModule = val;
                                result.m_isSubChannel = true;
                                result.m_digital = true;
                                state = ParseState.e_firstChanDigit;
                            }
                            else
                                return false;

                            break;

                        case ParseState.e_firstChanDigit:
                            if (!Char.IsDigit(ch))
                                return false;
                            val = ch - '0';
                            state = ParseState.e_waitRestChanDigits;
                            break;

                        case ParseState.e_waitRestChanDigits:
                            if (!Char.IsDigit(ch))
                                return false;
                            val = ch + val * 10 - '0';
                            break;

                    }
                }

                // Only two end states are accepted. "mod:nr" ends with only the number set, and
                // "mod:nr:sub" also sets the subchannel. A trailing separator or a bare module is
                // rejected.
                if (state == ParseState.e_waitRestDigits)
                {
                    // For the two-part form "5:3", m_isSubChannel is already true from the first
                    // separator. The result still counts as a subchannel with subchannel 0, and
                    // Digital stays false even when '.' is used.
                    result.m_nrInModule = val;
                }
                else if (state == ParseState.e_waitRestChanDigits)
                {
                    result.m_subChannelNr = val;
                }
                else
                    return false;

                return true;

            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Equals to other channel id
        /// </summary>
        /// <param name="a">First qualelia channel id</param>
        /// <param name="b">Second qualelia channel id</param>
        /// <returns>whether a and b are equal</returns>
        public static bool Equals(ChannelID a, ChannelID b)
        {
            return a == null ? b == null : a.Equals(b);
        }


        /// <summary>
        /// Equals to other channel id
        /// </summary>
        /// <param name="id">qualelia channel id</param>
        /// <returns>whether this and id are equal</returns>
        public bool Equals(ChannelID id)
        {
            // This goes through the overloaded == operator, whose left side is null here only when
            // id is null.
            if (id == null)
                return false;

            // Expression ids compare only by expression number; all hardware fields are ignored
            // once both sides are expressions.
            bool isRef = m_isExpression;

            if (isRef != id.m_isExpression)
                return false;

            if (isRef)
                return m_expressionNr == id.m_expressionNr;

            isRef = m_isSubChannel;

            if (isRef != id.m_isSubChannel)
                return false;

            if (m_moduleNr != id.m_moduleNr)
                return false;
            if (m_nrInModule != id.m_nrInModule)
                return false;
            if (m_digital != id.m_digital)
                return false;

            // The subchannel number and the digital-sort flag only count when both ids are
            // subchannels. Two plain channels that differ only in those fields are equal here.
            if (isRef)
            {
                if (m_subChannelNr != id.m_subChannelNr)
                    return false;
                if (m_digitalSort != id.m_digitalSort)
                    return false;
            }
   
            return true;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public override bool Equals(object obj)
        {
            if(obj == null)
                return false;
            ChannelID id = obj as ChannelID;
            return Equals(id);
        }

        public virtual int CompareTo(ChannelID other)
        {
            //any object is greater than null
            if (object.ReferenceEquals(other, null))
                return 1;
            
            //expression are at the end
            if (m_isExpression)
            {
                if (!other.m_isExpression)
                    return 1;
                return m_expressionNr.CompareTo(other.m_expressionNr);
            }
            if (other.m_isExpression)
                return -1;

            //module number
            int mod = m_moduleNr;
            int otherMod = other.m_moduleNr;
            if (mod != otherMod)
                return mod.CompareTo(otherMod);

            //digital sort (after module number, but before analog)
            bool dsort = m_digitalSort;
            // A digitally sorted id comes after every non-sorted id of the same module, whatever
            // its number in module. For example, 3.0:0 sorts after 3:9:0.
            if (dsort != other.m_digitalSort)
                return dsort ? 1 : -1;

            //number in module
            int nr = m_nrInModule;
            int otherNr = other.m_nrInModule;
            if (nr != otherNr)
                return nr.CompareTo(otherNr);

            //SubChannel (after the main channel)
            bool isSub = m_isSubChannel;
            // A main channel sorts before its subchannels with the same module and number. For
            // example, 2:5 comes before 2:5:0.
            if (isSub != other.m_isSubChannel)
                return isSub ? 1 : -1;
            
            //digital (after the analog ones)
            bool dig = m_digital;
            if (dig != other.m_digital)
                return dig ? 1 : -1;

            //subchannel number
            int sub = m_subChannelNr;
            int otherSub = other.m_subChannelNr;
            if (sub != otherSub)
                return sub.CompareTo(otherSub);

            //compare tags
            return m_tag.CompareTo(other.m_tag);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static bool operator ==(ChannelID a, ChannelID b)
        {
            // Equality through == follows Equals, which ignores tags, unlike CompareTo.
            if(object.ReferenceEquals(a, null))
                return object.ReferenceEquals(b, null); //if a is null, then return true if b is null, else return false  
            return a.Equals(b);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        
        public static bool operator !=(ChannelID a, ChannelID b)
        {
            if (object.ReferenceEquals(a, null))
                return !object.ReferenceEquals(b, null); //if a is null, then return true if b is not null, else return false  
            return !a.Equals(b);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static bool operator <(ChannelID a, ChannelID b)
        {
            // These null rules make null the smallest value. null < x is true for any non-null x,
            // and null <= x is always true.
            if (object.ReferenceEquals(a, null))
                return !object.ReferenceEquals(b, null);
            return a.CompareTo(b) < 0;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static bool operator >(ChannelID a, ChannelID b)
        {
            if (object.ReferenceEquals(a, null))
                return false;
            return a.CompareTo(b) > 0;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static bool operator >=(ChannelID a, ChannelID b)
        {
            if (object.ReferenceEquals(a, null))
                return object.ReferenceEquals(b, null);
            return a.CompareTo(b) >= 0;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static bool operator <=(ChannelID a, ChannelID b)
        {
            if (object.ReferenceEquals(a, null))
                return true;
            return a.CompareTo(b) <= 0;
        }

        /// <summary>
        /// returns a string representation of this id
        /// </summary>
        /// <returns>string representation</returns>
        private string ToStringHD()
        {
            if(!ValidHD())
                return "";

            int mod = m_moduleNr;
            int chan = m_nrInModule;
            // In plain-channel form the separator shows the digital flag, so "4.7" is a digital
            // channel 7 on module 4.
            char dig = m_digital ? '.' : ':';

            if(m_isSubChannel)
            {
                int sub = m_subChannelNr;
                // In subchannel form, the first separator shows digital sort and the second shows
                // digital. For example, 1.2:3 is digitally sorted, analog, subchannel 3.
                return mod + (m_digitalSort ? "." : ":") + chan + (m_digital ? "." : ":") + sub;
            }
            else
                return mod.ToString() + dig + chan;

        }

        /// <summary>
        /// Returns false if not valid
        /// </summary>
        /// <returns>whether valid</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool ValidHD()
        {
            int mod = m_moduleNr;
            if(mod < 0)
                return false;
            int nr = m_nrInModule;
            if (nr < 0)
                return false;
            if(m_isSubChannel)
            {
                int sub = m_subChannelNr;
                if(sub < 0)
                    return false;
                // The limits are module below 65536, number below 524288 and subchannel below
                // 16384. An id outside them formats as an empty string.
                if (mod >= 64 * 1024 || nr >= 1024 * 512 || sub >= 16 * 1024)
                    return false;

            }
            else
                if (mod >= 64 * 1024 || nr >= 1024 * 512 || m_subChannelNr >= 16 * 1024)
                    return false;
            return true;

        }
    }
}
