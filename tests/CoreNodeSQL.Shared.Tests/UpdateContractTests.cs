/*
 * Checks that an update agent request, with its nested install instruction and artifact,
 * serializes to JSON and deserializes to an equal value with System.Text.Json.
 */
using System.Text.Json;

namespace CoreNodeSQL.Shared.Tests;

public class UpdateContractTests
{
    [Fact]
    public void AgentRequestRoundTripsThroughJson()
    {
        var request = new UpdateAgentRequest(
            default,
            "correlation-1",
            new UpdateInstallInstruction(
                "1.2.3",
                new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero),
                new UpdateArtifact("linux-x64", default, "https://updates.example/corenodesql.tar.gz", "ab12"),
                "/opt/corenodesql",
                "corenodesql",
                "localhost",
                5400,
                "https://updates.example/feed"));

        var json = JsonSerializer.Serialize(request);

        Assert.Equal(request, JsonSerializer.Deserialize<UpdateAgentRequest>(json));
    }
}
