/*
 * Splits an mbox mailbox into one .eml file per message and returns a list describing each file
 * written. MboxReader resolves tempPath, then clears and recreates an "mbox-output" subfolder. It
 * confirms through checkMbox that the file starts with "From ", then streams the lines, closing a
 * message whenever a line begins with the current separator or the stream ends. X-Gmail-Labels
 * headers set the folder name stored with each item and are collected into
 * GoogleTakeOutFolderList, which is de-duplicated at the end. Progress goes to an optional
 * callback and an optional label, which is updated on its UI thread when needed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace DrateRo
{
    public class MBOXFileReader
    {
        /// <summary>
        /// MboxReader replaces this with a new list on each call. It holds the first label of each
        /// X-Gmail-Labels header, or "Mail" when no such header comes before the first written
        /// message.
        /// </summary>
        public List<string> GoogleTakeOutFolderList { get; set; }
        /// <summary>
        /// MboxReader rebuilds this on each call and returns this same instance, with one entry per
        /// .eml file in file-number order.
        /// </summary>
        public List<mbox_mime_items> _emlPathList { get; set; }

        /// <summary>
        /// When null or empty, MboxReader sets this to an "mbox-output" folder under the system
        /// temp path. Messages are then written to a further "mbox-output" subfolder inside it.
        /// </summary>
        public string tempPath { get; set; }

        /// <summary>
        /// Reads only the first line, decoded with Encoding.Default unless a byte order mark says
        /// otherwise. Any open or read error is swallowed and yields false.
        /// </summary>
        public bool checkMbox(string mboxPath)
        {
            bool isMbox = false;
            try
            {
                using (FileStream stream = File.OpenRead(mboxPath))
                {
                    using (StreamReader reader = new StreamReader(stream, Encoding.Default, true, 0x400))
                    {
                        string firstLine = reader.ReadLine();
                        if (!string.IsNullOrEmpty(firstLine) && firstLine.StartsWith("From "))
                        {
                            isMbox = true;
                        }
                    }
                }
            }
            catch
            {
            }
            return isMbox;
        }

        /// <summary>
        /// Splits append on backslashes and joins each non-empty piece in turn, so "x\\y" and
        /// "\\x\\\\y" both add the segments x and y. A null or empty append returns sourcePath
        /// unchanged.
        /// </summary>
        private string PathCombine(string sourcePath, string append)
        {
            if (!string.IsNullOrEmpty(append))
            {
                string[] parts = append.Split(new char[] { '\\' });
                for (int i = 0; i < parts.Length; i++)
                {
                    if (!string.IsNullOrEmpty(parts[i]))
                    {
                        sourcePath = Path.Combine(sourcePath, parts[i]);
                    }
                }
            }
            return sourcePath;
        }

        /// <summary>
        /// Delete all files in the folder specified by folderPath. The sub-folders can optionally be removed.
        /// </summary>
        /// <param name="recursive">A System.Boolean specifying whether or not to remove sub-folders.</param>
        public static bool EraseDirectory(string folderPath, bool recursive)
        {
            try
            {
                if (!Directory.Exists(folderPath))
                {
                    return false;
                }
                try
                {
                    string[] files = Directory.GetFiles(folderPath);
                    for (int i = 0; i < files.Length; i++)
                    {
                        try
                        {
                            File.Delete(files[i]);
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
                // Sub-folders are emptied depth-first before this folder is deleted.
                // Directory.Delete is called without recursion, so it fails on a folder that still
                // has content, and that failure is swallowed. The method therefore returns true
                // whenever the folder existed, whether or not every delete succeeded.
                if (recursive)
                {
                    try
                    {
                        foreach (string directory in Directory.GetDirectories(folderPath))
                        {
                            try
                            {
                                EraseDirectory(directory, recursive);
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                try
                {
                    Directory.Delete(folderPath);
                }
                catch
                {
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// With mboxCheck true, reading stops as soon as more than three messages are written.
        /// Every exception below is swallowed, so the caller gets whatever entries were built
        /// before a failure.
        /// </summary>
        public List<mbox_mime_items> MboxReader(string mboxPath, bool mboxCheck = false, IProgressCallback _callback = null, Label pr_status = null)
        {
            // Each message gets its zero-based count as an eight-digit file name, for example
            // 00000000.eml for the first and 00000009.eml for the tenth.
            int messageCount;
            _emlPathList = new List<mbox_mime_items>();
            GoogleTakeOutFolderList = new List<string>();
            if (string.IsNullOrEmpty(tempPath))
            {
                tempPath = PathCombine(Path.GetTempPath(), "mbox-output");
                if (!Directory.Exists(tempPath))
                {
                    Directory.CreateDirectory(tempPath);
                }
            }
            try
            {
                string outputFolder = "";
                try
                {
                    // outputFolder is always empty at this point, so this branch always runs. An
                    // existing folder is erased and recreated, which removes files from an earlier
                    // run before the numbering restarts at zero.
                    if (string.IsNullOrEmpty(outputFolder))
                    {
                        outputFolder = PathCombine(tempPath, "mbox-output");
                        if (Directory.Exists(outputFolder))
                        {
                            EraseDirectory(outputFolder, true);
                            Directory.CreateDirectory(outputFolder);
                        }
                        else
                        {
                            Directory.CreateDirectory(outputFolder);
                        }
                    }
                }
                catch
                {
                }
                // If the first line is not an mbox "From " line, nothing is read and the empty
                // list is returned.
                if (checkMbox(mboxPath))
                {
                    using (FileStream stream = File.OpenRead(mboxPath))
                    {
                        using (StreamReader reader = new StreamReader(stream, Encoding.Default, true, 0x400))
                        {
                            StringBuilder builder = new StringBuilder();
                            messageCount = 0;
                            string line = null;
                            bool googleTakeOut = false;
                            string folderName = "Mail";
                            string[] labels = null;
                            bool xHtml = false;
                            // The separator starts as "From ". It becomes "From ???@???" once an
                            // x-html marker has been seen and such a line appears, and it never
                            // switches back, so from then on only lines with that longer prefix
                            // split messages.
                            string separator = "From ";
                            while ((line = reader.ReadLine()) != null)
                            {
                                // Empty lines skip the marker and header checks below but still
                                // reach the builder, so blank lines inside a message are kept.
                                if (!string.IsNullOrEmpty(line))
                                {
                                    // Both cases of the x-html tags are stripped from the line.
                                    // The flag stays set until the current message is written.
                                    if (line.Contains("x-html>"))
                                    {
                                        line = line.Replace("<x-html>", "");
                                        line = line.Replace("</x-html>", "");
                                        line = line.Replace("<X-HTML>", "");
                                        line = line.Replace("</X-HTML>", "");
                                        xHtml = true;
                                    }
                                    if (xHtml)
                                    {
                                        if (line.StartsWith("From ???@???"))
                                        {
                                            separator = "From ???@???";
                                        }
                                        if (line.StartsWith("Content-Type"))
                                        {
                                            // On a single line the pattern reaches the first
                                            // semicolon, so "Content-Type: multipart/alternative;
                                            // boundary=x" becomes "Content-Type: text/html;
                                            // boundary=x".
                                            line = System.Text.RegularExpressions.Regex.Replace(line, "Content-Type: multipart(.|\n)*?;", "Content-Type: text/html;");
                                        }
                                    }
                                    try
                                    {
                                        // "X-Gmail-Labels: Inbox,Important" gives labels {"Inbox",
                                        // "Important"} and folderName "Inbox". Tokens are not
                                        // trimmed, so "Inbox, Important" yields " Important".
                                        if (line.StartsWith("X-Gmail-Labels:"))
                                        {
                                            googleTakeOut = true;
                                            folderName = line.Replace("X-Gmail-Labels:", "").TrimStart();
                                            labels = folderName.Split(',');
                                            folderName = labels[0];
                                            GoogleTakeOutFolderList.Add(folderName);
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                                // This runs before the line is handled. After the fourth message
                                // is written, messageCount is 4, and the next line read ends the
                                // loop.
                                if (mboxCheck && (messageCount > 3))
                                {
                                    break;
                                }
                                // An exception while handling one line, such as a failed file
                                // write, drops only that line, and reading goes on with the next.
                                try
                                {
                                    // A line starting with the current separator, or the last line
                                    // read, closes the message collected so far; a last line that is
                                    // not a separator joins that message first. On the first
                                    // separator the builder is still empty, so nothing is written.
                                    if (line.StartsWith(separator) || reader.EndOfStream)
                                    {
                                        if (!line.StartsWith(separator))
                                        {
                                            builder.AppendLine(line);
                                        }
                                        if (builder.Length > 0)
                                        {
                                            string message = builder.ToString();
                                            string fileName = messageCount.ToString("D8");
                                            string emlPath = PathCombine(outputFolder, fileName + ".eml");
                                            // Clearing the flag means the next message has its
                                            // Content-Type lines rewritten only if it carries its
                                            // own x-html marker.
                                            if (xHtml)
                                            {
                                                xHtml = false;
                                            }
                                            File.WriteAllText(emlPath, message);
                                            // This only runs when no X-Gmail-Labels header came
                                            // before the first written message, so the list then
                                            // starts with "Mail".
                                            if (GoogleTakeOutFolderList.Count == 0)
                                            {
                                                GoogleTakeOutFolderList.Add(folderName);
                                            }
                                            mbox_mime_items mboxItem = new mbox_mime_items();
                                            mboxItem.email_file_path = emlPath;
                                            mboxItem.folder_name = folderName;
                                            mboxItem.labels = labels;
                                            mboxItem.google_takeout = googleTakeOut;

                                            _emlPathList.Add(mboxItem);

                                            messageCount++;
                                            if (_callback != null)
                                            {
                                                _callback.SetText("Please wait - reading MBOX Messages : " + messageCount.ToString());
                                            }
                                            if (pr_status != null)
                                            {
                                                // Invoke blocks this reader until the label's thread
                                                // has set the text. Errors while setting the text
                                                // are ignored on either path.
                                                if (pr_status.InvokeRequired)
                                                {
                                                    pr_status.Invoke(new MethodInvoker(() =>
                                                    {
                                                        try
                                                        {
                                                            pr_status.Text = "Please wait - reading MBOX Messages : " + messageCount.ToString();
                                                        }
                                                        catch
                                                        {
                                                        }

                                                    }));
                                                }
                                                else
                                                {
                                                    try
                                                    {
                                                        pr_status.Text = "Please wait - reading MBOX Messages : " + messageCount.ToString();
                                                    }
                                                    catch
                                                    {
                                                    }
                                                }
                                            }
                                        }
                                        // The separator line opens the next message and is kept as
                                        // its first line; googleTakeOut is reset for each message,
                                        // while folderName and labels keep the last values seen
                                        // until another X-Gmail-Labels header replaces them.
                                        if (!reader.EndOfStream)
                                        {
                                            googleTakeOut = false;
                                            builder = new StringBuilder();
                                            builder.AppendLine(line);
                                        }
                                    }
                                    else
                                    {
                                        // Non-separator lines, including header lines rewritten
                                        // above, are appended with a fresh line ending.
                                        builder.AppendLine(line);
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
                // Distinct keeps each name at its first position, so the folder order follows the
                // order in which labels first appeared.
                if ((GoogleTakeOutFolderList != null) && (GoogleTakeOutFolderList.Count > 0))
                {
                    GoogleTakeOutFolderList = GoogleTakeOutFolderList.Distinct().ToList();
                }
            }
            catch
            {
            }
            // Returns the list also stored in _emlPathList. If reading failed, it holds only the
            // messages written before the failure.
            return _emlPathList;
        }
    }
}
