/*
 * Post categories, which System.Text.Json reads and writes as their names rather than numbers.
 */
using System.Text.Json.Serialization;

namespace Blog.Models
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum PostTag
    {
        Science,
        Cooking,
        Nature,
        Sport,
        Other
    }
}
