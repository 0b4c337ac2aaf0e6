/*
 * Splits text on each carriage return and line feed separately, so "\r\n" yields an empty entry
 * unless empty lines are removed.
 */
namespace Debugger
{
    public static class StringExtension
    {
        public static string[] SplitLines(this string Value, bool RemoveEmptyLines)
        {
            return Value.Split(new[] { '\r', '\n' }, RemoveEmptyLines ? System.StringSplitOptions.RemoveEmptyEntries : System.StringSplitOptions.None);
        }

        public static string[] SplitLines(this string Value)
        {
            return SplitLines(Value, false);
        }
    }
}
