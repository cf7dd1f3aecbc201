using System.Text.Json.Serialization;

namespace Stormbreak.Core.Persistence;

/// <summary>
/// Compile-time source-generation context for the on-disk POCOs (<see cref="SettingsDocument"/>,
/// <see cref="ProgressDocument"/>, plus the nested <see cref="CampaignState"/> /
/// <see cref="ScoreRecord"/>). Generated at build time rather than emitted via reflection
/// at runtime.
///
/// Field <c>PropertyName</c> defaults to the C# member name; no
/// <see cref="JsonPropertyNameAttribute"/> needed.
/// </summary>
[JsonSourceGenerationOptions(WriteIndented = true, UseStringEnumConverter = true)]
[JsonSerializable(typeof(SettingsDocument))]
[JsonSerializable(typeof(ProgressDocument))]
internal sealed partial class SaveJson : JsonSerializerContext
{
}
