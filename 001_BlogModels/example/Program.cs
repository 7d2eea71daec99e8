// Shows a PostTag written to JSON by its name and read back from JSON.
using System;
using System.Text.Json;
using Blog.Models;

string json = JsonSerializer.Serialize(PostTag.Cooking);
Console.WriteLine(json);
Console.WriteLine(JsonSerializer.Deserialize<PostTag>("\"Nature\""));
