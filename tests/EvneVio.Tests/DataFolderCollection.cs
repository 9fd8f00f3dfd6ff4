using Xunit;

namespace EvneVio.Tests;

/// <summary>
/// Tests that point LocalApplicationData (XDG_DATA_HOME) at their own folder share process-wide
/// state, so they run one at a time.
/// </summary>
[CollectionDefinition("DataFolder", DisableParallelization = true)]
public class DataFolderCollection {}
