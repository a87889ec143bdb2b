namespace DrateRo
{
    /// <summary>
    /// One message that MBOXFileReader.MboxReader wrote out: its .eml file, folder, Gmail labels
    /// and whether it came from a Google Takeout mbox.
    /// </summary>
    public class mbox_mime_items
    {
        public string email_file_path { get; set; }
        public string folder_name { get; set; }
        public string[] labels { get; set; }
        public bool google_takeout { get; set; }
    }
}
