namespace Branedor.Sulfur.ContentLib.Registry
{
    // Content keys: "<owner>:<name>" with exactly one ':', all other characters from A-Z, a-z, 0-9, '.', '_' and '-',
    // at most 128 characters. Every owner prefixes every name with its own id, so owners cannot collide and names can
    // be short. Never lower, trim, or rewrite a key: the stored string is the key.
    internal static class ContentKey
    {
        internal const int MaxLength = 128;
        internal const char Separator = ':';

        internal static bool TryValidate(string key, out string error)
        {
            if (key == null) { error = "the key is null"; return false; }
            if (key.Length == 0) { error = "the key is empty"; return false; }
            // Rejecting overlong keys comes before the character scan, so a 10,000-character key
            // is not scanned.
            if (key.Length > MaxLength)
            {
                error = "the key is " + key.Length + " characters long; the limit is " + MaxLength;
                return false;
            }
            int separator = -1;
            for (int index = 0; index < key.Length; index++)
            {
                char c = key[index];
                if (c == Separator)
                {
                    // A second ':' is reported where it occurs, even if a disallowed character
                    // appears after it.
                    if (separator >= 0) { error = "the key has more than one ':'"; return false; }
                    separator = index;
                    continue;
                }
                if (!IsAllowed(c))
                {
                    error = "the key contains '" + c + "' at position " + index
                        + "; only A-Z, a-z, 0-9, '.', '_' and '-' are allowed";
                    return false;
                }
            }
            // These checks run after the scan, so a disallowed character is reported before a
            // missing or misplaced ':'. "a:" and ":b" fail, while "a:b" is the shortest valid key.
            if (separator < 0) { error = "the key has no ':' between the owner GUID and the name"; return false; }
            if (separator == 0) { error = "the owner GUID before ':' is empty"; return false; }
            if (separator == key.Length - 1) { error = "the name after ':' is empty"; return false; }
            error = null;
            return true;
        }

        private static bool IsAllowed(char c)
        {
            // The alphabet is ASCII only, so a letter like 'é' is refused and every key is one
            // UTF-8 byte per character.
            return (c >= 'A' && c <= 'Z')
                || (c >= 'a' && c <= 'z')
                || (c >= '0' && c <= '9')
                || c == '.' || c == '_' || c == '-';
        }
    }
}
