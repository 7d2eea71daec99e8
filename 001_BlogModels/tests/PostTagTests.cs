/*
 * Checks that PostTag values are written to JSON as their names and read back the same way, and
 * that a name PostTag lacks throws JsonException.
 */
using System.Text.Json;
using Blog.Models;
using Xunit;

public class PostTagTests
{
    [Fact]
    public void SerialisesAsItsNameBothWays()
    {
        Assert.Equal("\"Cooking\"", JsonSerializer.Serialize(PostTag.Cooking));
        Assert.Equal(PostTag.Sport, JsonSerializer.Deserialize<PostTag>("\"Sport\""));
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<PostTag>("\"Baking\""));
    }
}
