namespace Paprika.Data {
    /// <summary>
    /// The last known server revision of one synced entity set. Name is one of the
    /// SyncStatusEntity names.
    /// </summary>
    public class SyncStatus {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Revision { get; set; }
    }
}
