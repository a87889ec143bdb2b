namespace DrateRo
{
    /// <summary>
    /// Receives the progress text of MBOXFileReader.MboxReader; the library's caller implements it.
    /// </summary>
    public interface IProgressCallback
    {
        void SetText(string text);
    }
}
