/*
 * Decides whether native save JSON contains an object key equal to the reserved API name, without
 * building a parse tree. It walks the text, checks characters outside strings against a fixed
 * allowed set, and decodes each string's escapes while comparing it to the name. A match followed
 * by optional whitespace and a colon counts as a key at any nesting depth. Text it cannot read
 * with confidence yields Uncertain rather than Absent.
 */
namespace BelteTra.BossMaker.Runtime;

/// <summary>
/// Conservatively detects the reserved metadata key in native JSON text.
/// </summary>
internal static class BossReservedMetadataScanner
{
    internal static BossReservedMetadataPresence Scan(string? json)
    {
        if (json is null) return BossReservedMetadataPresence.Uncertain;
        const string reserved = "__BossMakerAPI";
        for (var index = 0; index < json.Length;)
        {
            var character = json[index++];
            if (character != '"')
            {
                // Outside strings it accepts only whitespace, structural marks, number characters
                // and the letters of true, false and null, without checking their order; any other
                // character makes the result Uncertain.
                if (!IsNativeJsonTokenCharacter(character)) return BossReservedMetadataPresence.Uncertain;
                continue;
            }
            var exact = true;
            var matched = 0;
            var closed = false;
            while (index < json.Length)
            {
                character = json[index++];
                if (character == '"')
                {
                    closed = true;
                    break;
                }
                // A raw control character inside a string stops the scan as Uncertain.
                if (character < ' ') return BossReservedMetadataPresence.Uncertain;
                if (character == '\\')
                {
                    if (index == json.Length) return BossReservedMetadataPresence.Uncertain;
                    character = json[index++];
                    switch (character)
                    {
                        case '"': case '/': case '\\': break;
                        case 'b': character = '\b'; break;
                        case 'f': character = '\f'; break;
                        case 'n': character = '\n'; break;
                        case 'r': character = '\r'; break;
                        case 't': character = '\t'; break;
                        case 'u':
                            if (json.Length - index < 4) return BossReservedMetadataPresence.Uncertain;
                            var value = 0;
                            for (var digit = 0; digit < 4; digit++)
                            {
                                var hex = Hex(json[index++]);
                                if (hex < 0) return BossReservedMetadataPresence.Uncertain;
                                value = value * 16 + hex;
                            }
                            character = (char)value;
                            break;
                        default: return BossReservedMetadataPresence.Uncertain;
                    }
                }
                // exact stays true only while each decoded character equals the name at the same
                // position; matched stops at one past the name length, so a longer string never
                // counts as equal.
                if (matched >= reserved.Length || reserved[matched] != character) exact = false;
                if (matched <= reserved.Length) matched++;
            }
            if (!closed) return BossReservedMetadataPresence.Uncertain;
            while (index < json.Length && IsWhitespace(json[index])) index++;
            // Only a string followed by a colon counts as a key; the same text used as a value is
            // skipped and scanning continues.
            if (exact && matched == reserved.Length && index < json.Length && json[index] == ':')
            {
                return BossReservedMetadataPresence.Present;
            }
        }
        // Reached only when the whole text was scanned with no uncertain token and no matching
        // key.
        return BossReservedMetadataPresence.Absent;
    }

    private static bool IsWhitespace(char value) => value is ' ' or '\t' or '\r' or '\n';

    private static bool IsNativeJsonTokenCharacter(char value) =>
        IsWhitespace(value) || value is '{' or '}' or '[' or ']' or ',' or ':' or '-' or '+' or '.' ||
        value is >= '0' and <= '9' || value is 't' or 'r' or 'u' or 'e' or 'f' or 'a' or 'l' or 's' or 'n' or 'E';

    private static int Hex(char value) => value switch
    {
        >= '0' and <= '9' => value - '0',
        >= 'a' and <= 'f' => value - 'a' + 10,
        >= 'A' and <= 'F' => value - 'A' + 10,
        _ => -1,
    };
}
