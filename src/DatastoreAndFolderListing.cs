namespace Valritra
{
    /// <summary>
    /// The datastore browser's HTML listing of one folder of a datastore
    /// </summary>
    class DatastoreAndFolderListing
    {
        public string Datastore { get; set; }
        public string Folder { get; set; }
        public string FileListing { get; set; }
    }
}
