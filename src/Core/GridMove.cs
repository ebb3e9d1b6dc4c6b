using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Nodes;

namespace Based.Core;

/// <summary>Moves a Base's stored furniture coordinates from its old grids to its new grid.</summary>
public static class GridMove
{
    /// <summary>An old grid's name and the shift that maps its coordinates onto the new grid.</summary>
    public readonly record struct OldGrid(string Name, float ShiftX, float ShiftY);

    /// <summary>
    /// Rewrites one saved item's <c>GridGUID</c> and its <c>OriginCoordinate</c>.
    /// </summary>
    /// <returns>The moved item, or <c>null</c> when the data is empty, not a JSON object, not
    /// grid-scoped, or its grid is not one of the given old grids.</returns>
    /// <exception cref="FormatException">The item is on one of this Base's old grids but kept no readable <c>OriginCoordinate</c>; the caller must not guess coordinates.</exception>
    public static Moved Rewrite(string baseData, Guid newGrid, IReadOnlyDictionary<Guid, OldGrid> oldGrids)
    {
        if (string.IsNullOrEmpty(baseData)) return null;
        // Malformed JSON makes JsonNode.Parse throw; valid JSON that is not an object, such as an
        // array or a literal, is skipped.
        if (JsonNode.Parse(baseData) is not JsonObject document) return null;
        // A missing or unparsable GridGUID, or a grid not in oldGrids, means the item belongs
        // elsewhere and is left untouched.
        if (document["GridGUID"] is not JsonValue gridValue
            || !gridValue.TryGetValue<string>(out var gridText)
            || !Guid.TryParse(gridText, out var grid)
            || !oldGrids.TryGetValue(grid, out var old)) return null;
        // An item that is on an old grid must have coordinates; without them it throws instead of
        // being skipped.
        if (document["OriginCoordinate"] is not JsonObject origin)
            throw new FormatException("the item on the " + old.Name + "'s old grid has no OriginCoordinate");
        var fromX = Number(origin, "x", old.Name);
        var fromY = Number(origin, "y", old.Name);
        // The shift is added, so x 2.5 on a grid shifted by 10 lands at 12.5.
        var toX = fromX + old.ShiftX;
        var toY = fromY + old.ShiftY;
        document["GridGUID"] = newGrid.ToString();
        // Coordinates read from numeric strings are written back as JSON numbers.
        origin["x"] = toX;
        origin["y"] = toY;
        // An item without a readable GUID is reported as "?".
        var itemGuid = document["GUID"] is JsonValue guidValue && guidValue.TryGetValue<string>(out var guidText)
            ? guidText ?? "?"
            : "?";
        return new Moved(document.ToJsonString(), itemGuid, old.Name, fromX, fromY, toX, toY);
    }

    /// <remarks>Accepts a JSON number or a numeric string in the invariant culture.</remarks>
    private static float Number(JsonObject origin, string axis, string grid)
    {
        if (origin[axis] is JsonValue value)
        {
            // Numbers are read as double and narrowed to float, which can round very precise
            // values.
            if (value.TryGetValue<double>(out var number)) return (float)number;
            if (value.TryGetValue<string>(out var text) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)) return parsed;
        }
        throw new FormatException("the item on the " + grid + "'s old grid has no readable OriginCoordinate." + axis);
    }

    /// <summary>A moved item, with its coordinates before and after.</summary>
    public sealed record Moved(string Json, string ItemGuid, string OldGridName, float FromX, float FromY, float ToX, float ToY);
}
