/*
 * Maps a language code and a whole number to the name of a CLDR plural category, from "zero"
 * through "other". Category takes the absolute value first, so -3 is treated the same as 3. Most
 * rules test only n's last one or two digits, and any code not listed falls to the rule of "one"
 * for exactly 1 and "other" for everything else.
 */
namespace Tempo;

/// <summary>
/// CLDR cardinal plural categories for whole numbers, for the codes in L.Languages.
/// </summary>
public static class Plural
{
    public static string Category(string code, long n)
    {
        n = Math.Abs(n);
        long m10 = n % 10, m100 = n % 100;
        // Any nonzero multiple of 1,000,000 counts, so for fr 2000000 gives "many" and 2000001
        // gives "other".
        bool million = n != 0 && n % 1000000 == 0;
        switch (code)
        {
            case "zh-cn": case "zh-tw": case "ja": case "ko": case "vi": case "th": case "id":
            case "ms": case "km":
                return "other";
            case "fr": case "pt":
                return n <= 1 ? "one" : million ? "many" : "other";
            case "es": case "it":
                return n == 1 ? "one" : million ? "many" : "other";
            case "hy": case "fa": case "am": case "kn": case "pa":
                return n <= 1 ? "one" : "other";
            // For example, 103 gives "few" (m100 is 3), 111 gives "many" and 100 gives "other"
            // (m100 is 0).
            case "ar":
                return n == 0 ? "zero" : n == 1 ? "one" : n == 2 ? "two"
                    : m100 is >= 3 and <= 10 ? "few" : m100 >= 11 ? "many" : "other";
            case "he":
                return n == 1 ? "one" : n == 2 ? "two" : "other";
            // For example, 21 gives "one", 22 gives "few", while 12 and 111 give "many" because
            // m100 is 12 and 11.
            case "ru": case "uk":
                return m10 == 1 && m100 != 11 ? "one"
                    : m10 is >= 2 and <= 4 && m100 is < 12 or > 14 ? "few" : "many";
            case "sr":
                return m10 == 1 && m100 != 11 ? "one"
                    : m10 is >= 2 and <= 4 && m100 is < 12 or > 14 ? "few" : "other";
            case "pl":
                return n == 1 ? "one" : m10 is >= 2 and <= 4 && m100 is < 12 or > 14 ? "few" : "many";
            case "cs": case "sk":
                return n == 1 ? "one" : n is >= 2 and <= 4 ? "few" : "other";
            case "ro":
                return n == 1 ? "one" : n == 0 || m100 is >= 2 and <= 19 ? "few" : "other";
            case "sl":
                return m100 == 1 ? "one" : m100 == 2 ? "two" : m100 is 3 or 4 ? "few" : "other";
            case "mk":
                return m10 == 1 && m100 != 11 ? "one" : "other";
            case "gd":
                return n is 1 or 11 ? "one" : n is 2 or 12 ? "two" : n is >= 3 and <= 19 ? "few" : "other";
            // Only a last digit of 4, 6 or 9 gives "other", so 0, 1 and 15 all give "one".
            case "fil":
                return m10 is 4 or 6 or 9 ? "other" : "one";
            default:
                return n == 1 ? "one" : "other";
        }
    }
}
