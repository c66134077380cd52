using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanlevan.Core.Updates;

[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(UpdateManifest))]
internal sealed partial class UpdateManifestJson : JsonSerializerContext { }
