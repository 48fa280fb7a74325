/*
 * Compile-time build constants: version string, a payload hash, payload byte count and required
 * byte count.
 */
namespace UpShowInstaller;

internal static class BuildInfo
{
    internal const string Version = "0.1.48";
    internal const string PayloadHash = "b8b9561fd0842ec11273c8d771641126807c26b207f87544cf5d31b4924989e0";
    internal const long PayloadBytes = 118252094;
    internal const long RequiredBytes = 1102548086;
}
