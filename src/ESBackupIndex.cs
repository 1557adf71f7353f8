namespace ESBackupExporter
{
    /// <summary>
    /// One index of the backup: its name and the id of its folder under "indices".
    /// </summary>
    public class ESBackupIndex
    {
        public readonly string Name;
        public readonly string Id;

        public ESBackupIndex(string name, string id)
        {
            Name = name;
            Id = id;
        }
    }
}
