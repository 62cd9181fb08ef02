using System.Text.Json.Serialization;
using LauncherV2;

namespace PatchJson;

[JsonSerializable(typeof(PatchManifest))]
[JsonSerializable(typeof(PatchNotesDocument))]
internal partial class LauncherJsonContext : JsonSerializerContext
{
}
