namespace PeldeBex.Cartographer.Render
{
    /// <summary>
    /// The zone PathSnapshot last looked up, one for the kinds and one for the distances, so
    /// consecutive lookups in one zone skip the dictionary. Each painting thread keeps its own.
    /// </summary>
    internal struct PathCursor
    {
        public bool Valid;
        public long Key;
        public byte[] Zone;

        public bool DValid;
        public long DKey;
        public byte[] DZone;
    }
}
