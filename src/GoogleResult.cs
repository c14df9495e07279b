namespace GoogleSpeech2
{
    /// <summary>
    /// The JSON record of one DoJob run.
    /// </summary>
    public class GoogleResult
    {
        public int status;
        public string statusstr;
        public int words;
        public string transcript;
    }
}
