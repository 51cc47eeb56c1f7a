/*
 * Opens a source file for splitting and decides, for a header key, whether it is allowed. Open
 * refuses a second file while one is open. It opens a QualeliaFileReader with the given password,
 * switches it to raw mode, and builds one QualeliaFileSplitterChannel for each channel that
 * QualeliaFileSplitterChannel.Create accepts. Close and Dispose close the reader and empty the
 * channel list. IsAllowedHeaderItem rejects keys by case-insensitive prefix and suffix, using
 * lists shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace qualelia.nordaVo
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    class QualeliaFileSplitter : IDisposable
    {
        QualeliaFileReader srcFile;
        string password;
        /// <summary>
        /// Filled by Open and emptied by Close, so it only holds channels of the file that is
        /// currently open.
        /// </summary>
        List<QualeliaFileSplitterChannel> splitterChannels;

        /// <summary>
        /// Static lists, built on the first IsAllowedHeaderItem call and then shared by every
        /// instance.
        /// </summary>
        static List<string> prefixList;
        static List<string> suffixList;

        /// <summary>
        /// Creates an instance of <see cref="QualeliaFileSplitter" />.
        /// </summary>
        public QualeliaFileSplitter()
        {
            this.srcFile = null;
            this.splitterChannels = new List<QualeliaFileSplitterChannel>();
        }

        #region IDisposable Members

        /// <summary>
        /// Closes the currently opened file
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
            }
        }
        /// <summary>
        /// Closes the currently opened file
        /// </summary>
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        /// <summary>
        /// Opens an .qualeliaFile.
        /// </summary>
        /// <param name="fileName">Full filename to open</param>
        public void Open(string fileName, string password)
        {
            // Only one source file can be open at a time, so Close must run before another file is
            // opened.
            if (this.srcFile != null)
                throw new Exception("Another file is still open.");

            this.password = password;
            this.srcFile = new QualeliaFileReader();
            try
            {
                this.srcFile.Open(fileName, password);
            }
            catch
            {
                // A failed Open releases the reader, so the next Open can start afresh.
                this.srcFile.Dispose();
                this.srcFile = null;
                throw;
            }
            // Raw mode is switched on before Channels is read below, so the splitter channels are
            // created from the reader in that mode.
            this.srcFile.RawMode = true;

            // Clears leftovers from any earlier file; a channel for which Create returns null is
            // skipped.
            this.splitterChannels.Clear();
            foreach (QualeliaChannelReader chan in this.srcFile.Channels)
            {
                QualeliaFileSplitterChannel splitterChannel = QualeliaFileSplitterChannel.Create(chan);
                if (splitterChannel != null)
                    this.splitterChannels.Add(splitterChannel);
            }
        }

        /// <summary>
        /// Closes the currently opened file
        /// </summary>
        public void Close()
        {
            // A second Close finds srcFile null and only clears the channel list.
            if (this.srcFile != null)
            {
                this.srcFile.Close();
                this.srcFile = null;
            }

            this.splitterChannels.Clear();
        }

        bool IsAllowedHeaderItem(string keyName)
        {
            // A null prefixList marks the first use. suffixList is filled in the same block, so
            // both lists exist after the first call.
            if (prefixList == null)
            {
                prefixList = new List<string>();
                prefixList.Add("starttrigger");
                prefixList.Add("stoptrigger");

                prefixList.Add("$pda_tbase");
                prefixList.Add("$pda_typ");
                prefixList.Add("$pda_comment");
                prefixList.Add("$pda_camera");
                prefixList.Add("$pda_reftimestamp");

                prefixList.Add("$qdr");

                prefixList.Add("starttime");
                prefixList.Add("clk");
                prefixList.Add("frames");
                prefixList.Add("typ");
                prefixList.Add("export");

                prefixList.Add("$ibaanalyzer");

                prefixList.Add("ibafiles");
                prefixList.Add("$datcoor");

                prefixList.Add("synchtime");
                prefixList.Add("dcftime");

                suffixList = new List<string>();
                suffixList.Add(".capturecam");
                suffixList.Add(".capturecam.videoserver");
                suffixList.Add(".capturecam.user");
                suffixList.Add(".capturecam.pass");
                suffixList.Add(".capture");
                suffixList.Add(".capture.path");
                suffixList.Add(".capture.user");
                suffixList.Add(".capture.pass");
            }

            // Lowercasing the key once makes matching against the all-lowercase lists ignore case.
            // For example, "StartTrigger.Mode" becomes "starttrigger.mode", which starts with
            // "starttrigger" and is rejected; "Cam1.Capture.Path" ends with ".capture.path" and is
            // rejected; "operator" matches nothing and is allowed. Prefixes match loosely, so
            // "typ" also rejects "typename". A null key throws NullReferenceException.
            keyName = keyName.ToLower();
            foreach (string prefix in prefixList)
                if (keyName.StartsWith(prefix))
                    return false;
            foreach (string suffix in suffixList)
                if (keyName.EndsWith(suffix))
                    return false;
            return true;
        }
    }
}
