using System.Runtime.CompilerServices;

// The tests load a fresh AppManager / settings from the data folder to check that state survives a restart,
// and take free loopback ports from Utils.FreePort.
[assembly: InternalsVisibleTo("ServiceLib.Tests")]
