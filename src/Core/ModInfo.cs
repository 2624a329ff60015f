namespace PeldeBex.Core
{
    /// <summary>Who the mod is: its id, the name it logs under and its version.</summary>
    internal sealed class ModInfo
    {
        public readonly string Id;
        public readonly string Name;
        public readonly string Version;

        public ModInfo(string id, string name, string version)
        {
            Id = id;
            Name = name;
            Version = version;
        }
    }
}
