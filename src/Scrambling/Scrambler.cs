namespace EvneVex.Scrambling
{
    internal static class Scrambler
    {
        /// <summary>
        /// Replaces letters with random letters of the same case and, when <paramref name="digits"/>,
        /// digits with random digits. Any other character is kept, which preserves accents,
        /// apostrophes, emoji and line breaks.
        /// </summary>
        public static string Scramble(string value, bool digits)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            return string.Create(value.Length, (value, digits), static (span, state) =>
            {
                Random random = Random.Shared;
                for (int i = 0; i < span.Length; i++)
                {
                    span[i] = state.value[i] switch
                    {
                        >= 'a' and <= 'z' => (char)('a' + random.Next(26)),
                        >= 'A' and <= 'Z' => (char)('A' + random.Next(26)),
                        >= '0' and <= '9' when state.digits => (char)('0' + random.Next(10)),
                        _ => state.value[i],
                    };
                }
            });
        }
    }
}
