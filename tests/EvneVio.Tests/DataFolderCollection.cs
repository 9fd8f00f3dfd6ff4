/*
 * Makes the "DataFolder" test collection run its tests one at a time.
 */
using Xunit;

namespace EvneVio.Tests;

[CollectionDefinition("DataFolder", DisableParallelization = true)]
public class DataFolderCollection {}
