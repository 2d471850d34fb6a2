using System.Runtime.CompilerServices;

// The core server registers the internal DependencyResolution.
[assembly: InternalsVisibleTo("XtuCoreServer")]
