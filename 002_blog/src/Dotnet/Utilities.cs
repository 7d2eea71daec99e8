// The namespace that about, admin/About, admin/setting and api/uploadpic name in a using line.
namespace Dotnet.Utilities { }
