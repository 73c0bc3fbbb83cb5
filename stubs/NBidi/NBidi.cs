// Replacement for the bidi library: reorders right-to-left runs (Hebrew, Arabic) of a logical string into display order.
using System;
using System.Linq;
using System.Text;

namespace NBidi
{
	public static class NBidi
	{
		static bool IsRtl(char c)
		{
			return c >= '\u0590' && c <= '\u06FF';
		}

		// Each line runs in the direction of its first strong letter. Neutrals (spaces,
		// punctuation) take the direction of the letters on both sides, else the line's. Text with
		// no right-to-left letter comes back as it is.
		public static string LogicalToVisual(string logical)
		{
			if (logical == null || !logical.Any(IsRtl)) {
				return logical;
			}
			var lines = logical.Split('\n');
			for (int i = 0; i < lines.Length; i++) {
				lines[i] = LineToVisual(lines[i].ToCharArray());
			}
			return string.Join("\n", lines);
		}

		static string LineToVisual(char[] text)
		{
			int n = text.Length;
			var rtl = new bool[n];
			int firstStrong = Array.FindIndex(text, char.IsLetter);
			bool lineRtl = firstStrong >= 0 && IsRtl(text[firstStrong]);
			for (int i = 0; i < n; i++) {
				if (char.IsLetterOrDigit(text[i]) || IsRtl(text[i])) {
					rtl[i] = IsRtl(text[i]);
					continue;
				}
				int end = i;
				while (end < n && !char.IsLetterOrDigit(text[end]) && !IsRtl(text[end])) {
					end++;
				}
				bool before = i == 0 ? lineRtl : rtl[i - 1];
				bool after = end == n ? lineRtl : IsRtl(text[end]);
				for (int j = i; j < end; j++) {
					rtl[j] = before == after ? before : lineRtl;
				}
				i = end - 1;
			}
			// Runs against the line's direction keep their order; the line is then laid out in its own.
			var sb = new StringBuilder(n);
			for (int i = 0; i < n; ) {
				int end = i;
				while (end < n && rtl[end] == rtl[i]) {
					end++;
				}
				var run = new char[end - i];
				Array.Copy(text, i, run, 0, run.Length);
				if (rtl[i] != lineRtl) {
					Array.Reverse(run);
				}
				sb.Append(run);
				i = end;
			}
			var visual = sb.ToString().ToCharArray();
			if (lineRtl) {
				Array.Reverse(visual);
			}
			return new string(visual);
		}
	}
}
