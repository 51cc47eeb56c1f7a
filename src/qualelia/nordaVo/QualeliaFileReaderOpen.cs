/*
 * Reads and writes the .dat text format for QualeliaFileReader. Open reads and, for a password
 * file, decrypts the lines. Parse then builds the native file header, a native list of module
 * nodes and one QualeliaFileChannelReader per channel section. A later key:value line goes into
 * whichever header was opened last. Close writes the file back when it was opened for update, then
 * Free releases every native header and module node. The sentinel head and the native file itself
 * stay until CleanupUnmanaged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using std;

namespace qualelia.nordaVo
{
    /// <summary>
    /// Reading and writing of the .dat format: a "QUALELIA &lt;version&gt;" line, then key:value
    /// lines; beginmodule and beginchannel open the sections of modules and channels, data lines
    /// hold the samples of the channel above. A password file holds the same text AES encrypted.
    /// </summary>
    public partial class QualeliaFileReader
    {
        /// <summary>
        /// Six fraction digits, for example "2021-03-04 05:06:07.123456"; ParseTime demands exactly
        /// this layout after trimming.
        /// </summary>
        internal const string TimeFormat = "yyyy-MM-dd HH:mm:ss.ffffff";

        string m_fileName;
        string m_password;
        bool m_bEncrypted;
        /// <summary>
        /// Channels in file order; Write emits them in this order.
        /// </summary>
        internal List<QualeliaFileChannelReader> m_channels = new List<QualeliaFileChannelReader>();

        /// <summary>
        /// Creates the native file, which lives until CleanupUnmanaged and keeps RawMode and
        /// PreLoad over every Open.
        /// </summary>
        public unsafe QualeliaFileReader()
        {
            // A new reader counts as closed until Open succeeds.
            m_bFileClosed = new FileClosedSignaller(true);
            m_file = (CQualeliaFile*)Module1.@new((uint)sizeof(CQualeliaFile));
            // The zeroed sentinel is linked to itself, so the module list starts empty, and acp,
            // Free and Write need no null checks.
            fn* head = (fn*)Module1.@new((uint)sizeof(fn));
            head->_Next = head->_Prev = head;
            m_file->m_modules._Myhead = head;
        }

        ~QualeliaFileReader()
        {
            Dispose(false);
        }

        /// <summary>
        /// Opens a qualelia file; with forUpdate its info fields may change and Close writes them
        /// back.
        /// </summary>
        /// <param name="fileName">file name</param>
        /// <param name="password">password for encrypted files; may be null</param>
        /// <param name="forUpdate">whether the info fields may change</param>
        public unsafe void Open(string fileName, string password, bool forUpdate)
        {
            // Close comes first, so a previous file opened for update is written back before the
            // new one is read.
            Close();
            bool encrypted;
            // The lines are read before any state changes, so a missing file or a wrong password
            // leaves the reader closed.
            string[] lines = ReadLines(fileName, password, out encrypted);
            m_fileName = fileName;
            m_password = password;
            m_bEncrypted = encrypted;
            // A new signaller is used, so channel readers from the previous file keep their closed
            // one.
            m_bFileClosed = new FileClosedSignaller(false);
            try
            {
                Parse(lines);
            }
            catch
            {
                // AllowModifications is still 0 at this point, so Close frees the half-parsed data
                // without writing it to disk.
                Close();
                throw;
            }
            // This is set only after a successful Parse, which keeps a failed Open from ever
            // writing.
            m_file->AllowModifications = forUpdate ? 1 : 0;
        }

        /// <summary>
        /// Closes the file; a file opened for update is written back first.
        /// </summary>
        public unsafe void Close()
        {
            // Write runs before Free because it reads the native headers that Free releases.
            if (m_file != null && m_file->AllowModifications != 0)
                Write();
            Free();
        }

        /// <summary>
        /// Frees the native file.
        /// </summary>
        unsafe void CleanupUnmanaged()
        {
            Free();
            if (m_file == null)
                return;
            // The sentinel and the file struct are freed only here; Free has already emptied the
            // list.
            Module1.delete(m_file->m_modules._Myhead, (uint)sizeof(fn));
            Module1.delete(m_file, (uint)sizeof(CQualeliaFile));
            m_file = null;
        }

        /// <summary>
        /// Frees what Open read: the file's info fields, its modules and its channel headers.
        /// </summary>
        unsafe void Free()
        {
            // This flag is shared with every channel reader of this file, which then refuse to
            // read.
            m_bFileClosed.fileClosed = true;
            if (m_file == null)
                return;
            foreach (QualeliaFileChannelReader channel in m_channels)
            {
                CHeader.Free(channel.m_header);
                Module1.delete(channel.m_header, (uint)sizeof(CHeader));
            }
            m_channels.Clear();
            fn* head = m_file->m_modules._Myhead;
            // The next pointer is saved before the node is deleted, since it lives inside that
            // node.
            for (fn* node = head->_Next; node != head; )
            {
                fn* next = node->_Next;
                CHeader.Free(&node->m_header);
                Module1.delete(node, (uint)sizeof(fn));
                node = next;
            }
            // The sentinel is relinked to itself, leaving the list empty but still usable for the
            // next Open.
            head->_Next = head->_Prev = head;
            m_file->m_modules._Mysize = 0;
            CHeader.Free(&m_file->m_header);
            // Clearing the header also sets the version and the start and end ticks back to 0.
            m_file->m_header = default(CHeader);
            m_file->AllowModifications = 0;
        }

        unsafe void Parse(string[] lines)
        {
            CHeader* header = &m_file->m_header;
            // The version is the second word of the first line: "QUALELIA 3 encrypted" gives 3.
            header->m_fileFormatVersion = int.Parse(lines[0].Split(' ')[1], CultureInfo.InvariantCulture);
            QualeliaFileChannelReader channel = null;
            for (int i = 1; i < lines.Length; ++i)
            {
                string key, value;
                // Empty lines, such as the one after a final line break, are skipped.
                if (!SplitLine(lines[i], out key, out value))
                    continue;
                if (key == "data")
                {
                    if (channel == null)
                        throw new FormatException("data line outside a channel: line " + (i + 1));
                    // Data lines are stored verbatim and are not added as info fields.
                    channel.m_samples.Add(value);
                    continue;
                }
                if (key == "beginmodule")
                {
                    fn* head = m_file->m_modules._Myhead;
                    // New nodes are linked just before the sentinel, so modules stay in file
                    // order.
                    fn* node = (fn*)Module1.@new((uint)sizeof(fn));
                    node->m_moduleNr = int.Parse(value, CultureInfo.InvariantCulture);
                    node->_Next = head;
                    node->_Prev = head->_Prev;
                    head->_Prev->_Next = node;
                    head->_Prev = node;
                    m_file->m_modules._Mysize++;
                    // Later info lines belong to this module, and channel is set to null so a data
                    // line here fails.
                    header = &node->m_header;
                    channel = null;
                    continue;
                }
                if (key == "beginchannel")
                {
                    // There is no continue after this, so the beginchannel key is also stored as
                    // the channel's first info field, and Write puts the section header back from
                    // it.
                    channel = new QualeliaFileChannelReader(this, ChannelID.Parse(value), value);
                    m_channels.Add(channel);
                    header = channel.m_header;
                }
                fixed (char* k = key, v = value)
                    CHeader.Set(header, k, v);
            }

            IDictionary<string, string> infos = InfoFields;
            string start, frames, clk;
            // Without starttime both times stay at 0 ticks.
            if (infos.TryGetValue("starttime", out start))
            {
                m_file->m_header.m_startTime = ParseTime(start).Ticks;
                m_file->m_header.m_endTime = m_file->m_header.m_startTime;
                // The end time is starttime plus frames times clk seconds: frames 1000 and clk
                // 0.001 give one second later.
                if (infos.TryGetValue("frames", out frames) && infos.TryGetValue("clk", out clk))
                    m_file->m_header.m_endTime += TimeSpan.FromSeconds(ParseDouble(frames) * ParseDouble(clk)).Ticks;
            }
        }

        /// <summary>
        /// Writes the info fields of file, modules and channels and the unchanged samples back.
        /// </summary>
        unsafe void Write()
        {
            // The version line is rebuilt without " encrypted"; WriteFile adds that marker again
            // when there is a password.
            StringBuilder text = new StringBuilder("QUALELIA " + m_file->m_header.m_fileFormatVersion + "\r\n");
            AppendLines(text, &m_file->m_header);
            fn* head = m_file->m_modules._Myhead;
            // All modules are written first, each as a beginmodule line followed by its fields,
            // and then the channels.
            for (fn* node = head->_Next; node != head; node = node->_Next)
            {
                text.Append("beginmodule:" + node->m_moduleNr + "\r\n");
                AppendLines(text, &node->m_header);
            }
            foreach (QualeliaFileChannelReader channel in m_channels)
            {
                // Each channel's fields start with its stored beginchannel entry, followed by its
                // data lines.
                AppendLines(text, channel.m_header);
                foreach (string sample in channel.m_samples)
                    text.Append("data:" + sample + "\r\n");
            }
            // An encrypted file is encrypted again with the password it was opened with.
            WriteFile(m_fileName, text.ToString(), m_bEncrypted ? m_password : null);
        }

        static unsafe void AppendLines(StringBuilder text, CHeader* header)
        {
            for (int i = 0; i < header->m_count; ++i)
                text.Append(new string(header->m_entries[i].m_key) + ":" + new string(header->m_entries[i].m_value) + "\r\n");
        }

        /// <summary>
        /// Reads the samples of a channel from the file again.
        /// </summary>
        internal List<string> ReadSamples(string channelKey)
        {
            bool encrypted;
            List<string> samples = new List<string>();
            bool inChannel = false;
            foreach (string line in ReadLines(m_fileName, m_password, out encrypted))
            {
                string key, value;
                if (!SplitLine(line, out key, out value))
                    continue;
                // Any section start ends the current channel, so only data lines directly inside
                // the matching beginchannel section are collected.
                if (key == "beginmodule" || key == "beginchannel")
                    inChannel = key == "beginchannel" && value == channelKey;
                else if (key == "data" && inChannel)
                    samples.Add(value);
            }
            return samples;
        }

        static bool SplitLine(string line, out string key, out string value)
        {
            // Only the first colon splits the line, so "starttime:2021-03-04 05:06:07.000000"
            // keeps the colons of the time in its value; a line with no colon becomes a key with
            // an empty value.
            int colon = line.IndexOf(':');
            key = colon < 0 ? line : line.Substring(0, colon);
            value = colon < 0 ? "" : line.Substring(colon + 1);
            return line.Length > 0;
        }

        internal static DateTime ParseTime(string text)
        {
            return DateTime.ParseExact(text.Trim(), TimeFormat, CultureInfo.InvariantCulture);
        }

        internal static double ParseDouble(string text)
        {
            return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The lines of a .dat file, decrypted where it is a password file.
        /// </summary>
        static string[] ReadLines(string fileName, string password, out bool encrypted)
        {
            // Line breaks are normalized to '\n' before splitting, so CRLF and LF files parse the
            // same way.
            string[] lines = File.ReadAllText(fileName, Encoding.UTF8).Replace("\r\n", "\n").Split('\n');
            if (!lines[0].StartsWith("QUALELIA "))
                throw new InvalidDataException(fileName + " is no qualelia measurement file");
            encrypted = lines[0].EndsWith(" encrypted");
            if (!encrypted)
                return lines;

            string text = null;
            try
            {
                // The second line is base64 of the 16-byte salt, the 16-byte IV and the AES-CBC
                // ciphertext, the layout WriteFile produces.
                byte[] blob = Convert.FromBase64String(lines[1]);
                using (Aes aes = Aes.Create())
                {
                    // The key is derived from the password with PBKDF2-SHA256 over 10000
                    // iterations to 32 bytes; a null password is used as an empty string.
                    aes.Key = Rfc2898DeriveBytes.Pbkdf2(password ?? "", blob.AsSpan(0, 16), 10000, HashAlgorithmName.SHA256, 32);
                    text = Encoding.UTF8.GetString(aes.DecryptCbc(blob.AsSpan(32), blob.AsSpan(16, 16)));
                }
            }
            catch (CryptographicException)
            {
            }
            // Only a CryptographicException or a plaintext that does not start with "QUALELIA "
            // becomes the wrong-password error.
            if (text == null || !text.StartsWith("QUALELIA "))
                throw new UnauthorizedAccessException("The password for " + fileName + " is wrong");
            return text.Replace("\r\n", "\n").Split('\n');
        }

        /// <summary>
        /// Writes the text of a .dat file, as a password file when a password is given.
        /// </summary>
        internal static void WriteFile(string fileName, string text, string password)
        {
            if (password != null)
            {
                // A fresh salt and IV on each write mean the same text never encrypts to the same
                // output twice.
                byte[] salt = RandomNumberGenerator.GetBytes(16);
                byte[] iv = RandomNumberGenerator.GetBytes(16);
                using (Aes aes = Aes.Create())
                {
                    aes.Key = Rfc2898DeriveBytes.Pbkdf2(password, salt, 10000, HashAlgorithmName.SHA256, 32);
                    byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(text), iv);
                    // The version line is taken from the plaintext: "QUALELIA 3\r\n..." gives
                    // "QUALELIA 3", which the whole plaintext, that line included, is encrypted
                    // behind.
                    string version = text.Substring(0, text.IndexOfAny(new char[] { '\r', '\n' }));
                    byte[] blob = new byte[salt.Length + iv.Length + cipher.Length];
                    salt.CopyTo(blob, 0);
                    iv.CopyTo(blob, salt.Length);
                    cipher.CopyTo(blob, salt.Length + iv.Length);
                    text = version + " encrypted\r\n" + Convert.ToBase64String(blob) + "\r\n";
                }
            }
            // The file is written as UTF-8 without a byte order mark.
            File.WriteAllText(fileName, text, new UTF8Encoding(false));
        }
    }
}
