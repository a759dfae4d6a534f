using System.Globalization;

namespace PeldeBex.Knattleikr
{
    // A sign is a goal when its text starts, after any spaces or tabs, with
    // "[goal]" or with "[goal N]", where N has up to four digits. The bare
    // tag's score is 0. The rest of the first line after the tag names the
    // side, and "Goal" is used when it is empty.
    internal static class GoalText
    {
        public const string Tag = "[goal]";
        public const string NoName = "Goal";
        public const int MaxScore = 9999;

        public static bool TryParse(string text, out GoalSign goal)
        {
            goal = new GoalSign();
            if (string.IsNullOrEmpty(text)) return false;

            int start = 0;
            while (start < text.Length && (text[start] == ' ' || text[start] == '\t')) start++;
            // At least six characters must remain, so that text[start + 5], the character after
            // "[goal", can be read.
            if (text.Length - start < 6 || text[start] != '['
                || string.Compare(text, start + 1, "goal", 0, 4, System.StringComparison.OrdinalIgnoreCase) != 0)
                return false;

            int pos = start + 5, score = 0;
            if (text[pos] == ' ')
            {
                // A score in decimal right after the tag: "[goal 12]". Anything
                // else there between tag and ']' makes the whole text not a goal.
                int digits = pos + 1, end = digits;
                while (end < text.Length && end - digits < 4 && text[end] >= '0' && text[end] <= '9') end++;
                if (end == digits || end >= text.Length || text[end] != ']') return false;
                // Four decimal digits at most, so the parse cannot overflow and never goes above
                // 9999.
                score = int.Parse(text.Substring(digits, end - digits), NumberStyles.None, CultureInfo.InvariantCulture);
                pos = end;
            }
            if (pos >= text.Length || text[pos] != ']') return false;

            // Lead keeps the leading spaces and Rest keeps everything after ']', so Format changes
            // only the tag. Example: "  [goal 3] Red" gives Lead "  ", Rest " Red" and side "Red".
            goal.Lead = text.Substring(0, start);
            goal.Rest = text.Substring(pos + 1);
            goal.Score = score > MaxScore ? MaxScore : score;
            int lineEnd = goal.Rest.IndexOf('\n');
            // Only the first line names the side. A CR from CRLF line endings is removed before
            // trimming.
            string side = (lineEnd < 0 ? goal.Rest : goal.Rest.Substring(0, lineEnd)).Replace("\r", "").Trim();
            goal.Side = side.Length > 0 ? side : NoName;
            return true;
        }

        public static string Format(GoalSign goal, int score)
        {
            if (score < 0) score = 0;
            if (score > MaxScore) score = MaxScore;
            // A score of 0 is written as the bare tag, so Strip turns "[goal 7]" into "[goal]".
            string tag = score == 0 ? Tag : "[goal " + score.ToString(CultureInfo.InvariantCulture) + "]";
            return goal.Lead + tag + goal.Rest;
        }

        // Adds one point to the sign's own score and leaves the rest of the
        // text alone. Returns null when the text is not a goal.
        public static string AddPoint(string text)
        {
            GoalSign goal;
            if (!TryParse(text, out goal)) return null;
            // At 9999 this returns the text unchanged, apart from a bare tag standing for 0.
            return Format(goal, goal.Score + 1);
        }

        // Resets the score to zero. Text that is not a goal is returned
        // unchanged.
        public static string Strip(string text)
        {
            GoalSign goal;
            if (!TryParse(text, out goal)) return text;
            return Format(goal, 0);
        }
    }
}
