namespace Gardanix.Galileo.Library.SystemTest
{
    /// <summary>
    /// The text of a test script, stored once per MD5 hash (table ScriptContents).
    /// </summary>
    public class ScriptContents
    {
        public int ScriptContentsID { get; set; }
        public string MD5 { get; set; }
        public string Script { get; set; }
    }
}
