/*
 * Runs MBOXFileReader on the mbox path given first: prints the checkMbox result, optionally sets
 * the output folder, splits the file, then prints each item's path, folder, labels and Takeout
 * flag, and finally the collected folder list. This class is also the progress callback, so
 * progress text reaches the console through SetText.
 */
using System;
using DrateRo;

namespace Example
{
    /// <summary>
    /// Usage: Example.exe file.mbox [output folder] [check]
    /// Splits the mbox into .eml files and prints each one with its folder and labels.
    /// </summary>
    class Program : IProgressCallback
    {
        public void SetText(string text)
        {
            Console.WriteLine(text);
        }

        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: Example.exe file.mbox [output folder] [check]");
                return 1;
            }
            MBOXFileReader reader = new MBOXFileReader();
            Console.WriteLine("checkMbox: " + reader.checkMbox(args[0]));
            if ((args.Length > 1) && (args[1] != "check"))
            {
                reader.tempPath = args[1];
            }
            // Index 0 is the mbox path, so "check" only counts as a later argument; for example
            // "a.mbox out check" gives true and also sets tempPath to "out".
            bool check = Array.IndexOf(args, "check") > 0;
            foreach (mbox_mime_items item in reader.MboxReader(args[0], check, new Program()))
            {
                Console.WriteLine(item.email_file_path + "  folder: " + item.folder_name
                    + "  labels: " + (item.labels == null ? "" : string.Join(",", item.labels))
                    + "  google_takeout: " + item.google_takeout);
            }
            Console.WriteLine("GoogleTakeOutFolderList: " + string.Join(", ", reader.GoogleTakeOutFolderList));
            return 0;
        }
    }
}
