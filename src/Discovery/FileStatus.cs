namespace PeldeBex.Cartographer.Discovery {
  /// <summary>What reading one of the discovery's files gave.</summary>
  enum FileStatus {
    Ok,
    Missing,
    Corrupt,
  }
}
