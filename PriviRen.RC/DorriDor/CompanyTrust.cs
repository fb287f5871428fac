using System.Text.Json;
using System.Text.Json.Serialization;
using PriviRen.RC.Config;

namespace DorriDor;

// ---------------------------------------------------------------------------
// File shape. Files are handled per ENTRY: an entry is either a current object
// ({"Id":..,"Name":..,"AddedUtc":..}) or a legacy bare string whose id was the
// display name. New writes are always the object shape.
// ---------------------------------------------------------------------------

/// <summary>One trust row. <see cref="FromLegacyId"/> is load-only and never saved.</summary>
[JsonConverter(typeof(CompanyRecordJsonConverter))]
internal sealed class CompanyRecord
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string AddedUtc { get; set; } = "";

    /// <summary>Set when this row came from the pre-2026-07-24 bare-string shape, whose id was the DISPLAY NAME.</summary>
    [JsonIgnore]
    public bool FromLegacyId { get; set; }

    /// <summary>
    /// Load raw rows into the trust table.
    /// <para>Legacy rows (bare-string shape, Id == display name) are lifted too: silently dropping them would downgrade
    /// every previously trusted company into demanding Accept on its next connection. Rows are keyed by their id; a later
    /// row with the same id replaces an earlier one.</para>
    /// <para>Returns whether any legacy name-id row was seen (and the table is non-empty), so the caller can rewrite the
    /// file in the current shape.</para>
    /// </summary>
    /// <param name="records">Raw deserialized rows; null and blank-Id entries are skipped.</param>
    /// <param name="into">The table to load into.</param>
    public static bool LiftInto(IEnumerable<CompanyRecord>? records, IDictionary<string, CompanyRecord> into)
    {
        if (records is null) return false;
        var sawLegacy = false;
        foreach (var record in records)
        {
            if (record is null || string.IsNullOrEmpty(record.Id)) continue;
            if (record.FromLegacyId) sawLegacy = true;
            into[record.Id] = record;
        }
        return sawLegacy && into.Count > 0;
    }
}

/// <summary>
/// Tolerant per-entry JSON for the company-trust lists.
/// <para>Accepts both the CURRENT object shape (<c>{"Id":"&lt;guid&gt;","Name":"X"}</c>) and the legacy bare-string shape
/// (<c>["X"]</c>, Id == display name). Reads must never lose a row a viewer already trusted; writes are always the object
/// shape, so a legacy row upgrades itself on the first save that follows a lift.</para>
/// </summary>
internal sealed class CompanyRecordJsonConverter : JsonConverter<CompanyRecord>
{
    /// <inheritdoc />
    public override CompanyRecord Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String)
            // Legacy shape: the id of these rows was the DISPLAY NAME.
            return new CompanyRecord { Id = reader.GetString() ?? "", FromLegacyId = true };

        if (reader.TokenType != JsonTokenType.StartObject)
            throw new JsonException($"A company entry must be an object or a bare id string, not {reader.TokenType}.");

        var record = new CompanyRecord();
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject) return record;
            if (reader.TokenType != JsonTokenType.PropertyName) continue;
            var name = reader.GetString() ?? "";
            if (!reader.Read()) break;
            if (name.Equals(nameof(CompanyRecord.Id), StringComparison.OrdinalIgnoreCase)) record.Id = ReadText(ref reader);
            else if (name.Equals(nameof(CompanyRecord.Name), StringComparison.OrdinalIgnoreCase)) record.Name = ReadText(ref reader);
            else if (name.Equals(nameof(CompanyRecord.AddedUtc), StringComparison.OrdinalIgnoreCase)) record.AddedUtc = ReadText(ref reader);
            else reader.Skip();
        }
        throw new JsonException("A company entry ended before its closing brace.");
    }

    /// <summary>A string value as text; any other token type (number, true, null, object...) reads as empty rather than throwing.</summary>
    /// <param name="reader">Positioned at the value.</param>
    private static string ReadText(ref Utf8JsonReader reader) => reader.TokenType == JsonTokenType.String ? reader.GetString() ?? "" : "";

    /// <inheritdoc />
    public override void Write(Utf8JsonWriter writer, CompanyRecord value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString(nameof(CompanyRecord.Id), value.Id ?? "");
        writer.WriteString(nameof(CompanyRecord.Name), value.Name ?? "");
        writer.WriteString(nameof(CompanyRecord.AddedUtc), value.AddedUtc ?? "");
        writer.WriteEndObject();
    }
}

/// <summary>
/// The file read every company-trust load makes, in one place.
/// </summary>
internal static class CompanyList
{
    /// <summary>
    /// Load one company-trust file (trusted OR blocked — the schema is identical) into a table keyed by the id.
    /// When the file held legacy bare-string rows, it is rewritten in the current shape.
    /// </summary>
    /// <param name="file">The list file.</param>
    /// <param name="into">The table to load into.</param>
    /// <param name="log">Operator log.</param>
    public static void LoadInto(string file, IDictionary<string, CompanyRecord> into, Action<string> log)
    {
        if (!CompanyRecord.LiftInto(HardenedConfig.TryLoad<List<CompanyRecord>>(file, log, shape: null, restoreIfBroken: true), into)) return;
        // Rewrite in the current shape now, so the legacy lift happens once per machine rather than on every read.
        var upgraded = System.Linq.Enumerable.ToList(into.Values);
        if (HardenedConfig.Save(file, upgraded, log))
            log($"[CFG] '{Path.GetFileName(file)}' was written by a pre-2026-07-24 build (bare ids) — {upgraded.Count} entr{(upgraded.Count == 1 ? "y" : "ies")} kept, " +
                "file upgraded in place.");
    }
}

/// <summary>
/// Moves a company's trust (or block) from its old id to the id the broker now knows it by, in
/// both lists, keeping the row's added date.
/// </summary>
internal static class TrustRename
{
    /// <summary>Re-key <paramref name="from"/> to <paramref name="to"/> in each list that holds it,
    /// storing <paramref name="name"/> as its display name. Returns which lists moved ("trusted",
    /// "blocked" or "trusted+blocked"), or "" when neither held the old id.</summary>
    public static string Apply(Dictionary<string, CompanyRecord> trusted, Dictionary<string, CompanyRecord> blocked,
                               string from, string to, string name)
    {
        if (string.IsNullOrEmpty(from) || string.IsNullOrEmpty(to) || from == to) return "";
        var moved = new List<string>();
        if (Move(trusted, from, to, name)) moved.Add("trusted");
        if (Move(blocked, from, to, name)) moved.Add("blocked");
        return string.Join("+", moved);
    }

    private static bool Move(Dictionary<string, CompanyRecord> list, string from, string to, string name)
    {
        if (!list.TryGetValue(from, out var row)) return false;
        list.Remove(from);
        list[to] = new CompanyRecord
        {
            Id = to,
            Name = string.IsNullOrEmpty(name) ? row.Name : name,
            AddedUtc = row.AddedUtc,
        };
        return true;
    }
}
