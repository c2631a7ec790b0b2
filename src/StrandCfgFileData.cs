namespace pegasus
{
    /// <summary>
    /// Has the same fields as ZenreroCfgFileData.
    /// </summary>
    public class StrandCfgFileData
    {
        public int fileType;
        public int lumId;
        public int loadAddr;
        public string fileName;
    }
}
