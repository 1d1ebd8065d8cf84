using IaVideoCutty.Models;
using IaVideoCutty.Services;
using Xunit;

namespace IaVideoCutty.Tests;

public sealed class AiServiceTests
{
    private static async Task<string> AskAsync(AiService ai, string text)
    {
        var chunks = new List<string>();
        await foreach (string chunk in ai.StreamResponseAsync(text, null, TimeSpan.Zero, null, [], [], null, false, null, default))
            chunks.Add(chunk);
        Assert.True(chunks.Count > 1);
        return string.Concat(chunks);
    }

    [Fact]
    public async Task StreamsTheReplyAndParsesItsBlocksInOrderSkippingABadOne()
    {
        var ai = new AiService(Harness.Config());
        string text = """
            Seek, then refresh.
            ```json
            {"type":"VlcNavigate","vlcNavCommand":{"action":"seek","seconds":4}}
            ```
            ```json
            {"type": nonsense}
            ```
            ```json
            {"type":"RefreshDirectory"}
            ```
            """;
        Assert.Equal(text, await AskAsync(ai, text));
        IReadOnlyList<ExecutableAction> actions = ai.ParseLastResponse();
        Assert.Equal([ActionType.VlcNavigate, ActionType.RefreshDirectory], actions.Select(a => a.Type));
        Assert.Equal(4, actions[0].VlcNavCommand!.Seconds);

        await AskAsync(ai, "no action here");
        Assert.Equal(ActionType.Chat, Assert.Single(ai.ParseLastResponse()).Type);
    }
}
