// Replacement for the bidi library: reorders right-to-left runs (Hebrew, Arabic) of a logical string into display order.
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace NBidi
{
	public static class NBidi
	{
		enum Kind { L, R, Number, Neutral }

		// A simplified Unicode bidi algorithm, line by line: the line is right-to-left when its first
		// strong letter is; right-to-left runs (with the neutrals between two of their letters) are
		// reversed, and on a right-to-left line the order of the runs is reversed too. Numbers keep
		// their left-to-right digits. Text with no right-to-left letter is returned as it is.
		public static string LogicalToVisual(string logical)
		{
			if (logical == null || !HasRtl(logical)) {
				return logical;
			}
			var lines = logical.Split('\n');
			for (int i = 0; i < lines.Length; i++) {
				lines[i] = LineToVisual(lines[i]);
			}
			return string.Join("\n", lines);
		}

		static bool HasRtl(string s)
		{
			foreach (char c in s) {
				if (IsRtl(c)) {
					return true;
				}
			}
			return false;
		}

		static bool IsRtl(char c)
		{
			return c >= '\u0590' && c <= '\u06FF' && !char.IsDigit(c);
		}

		static Kind KindOf(string element)
		{
			char c = element[0];
			if (IsRtl(c)) {
				return Kind.R;
			}
			if (char.IsDigit(c)) {
				return Kind.Number;
			}
			return char.IsLetter(element, 0) ? Kind.L : Kind.Neutral;
		}

		static string LineToVisual(string line)
		{
			// Text elements keep surrogate pairs and combining marks (vowel points) with their letter.
			var elements = new List<string>();
			var e = StringInfo.GetTextElementEnumerator(line);
			while (e.MoveNext()) {
				elements.Add((string)e.Current);
			}
			int n = elements.Count;
			var kinds = new Kind[n];
			bool rtlLine = false, foundStrong = false;
			for (int i = 0; i < n; i++) {
				kinds[i] = KindOf(elements[i]);
				if (!foundStrong && (kinds[i] == Kind.L || kinds[i] == Kind.R)) {
					foundStrong = true;
					rtlLine = kinds[i] == Kind.R;
				}
			}
			int lineLevel = rtlLine ? 1 : 0;

			// Numbers after a left-to-right letter (or at the start of a left-to-right line) are plain L.
			bool lastStrongL = !rtlLine;
			for (int i = 0; i < n; i++) {
				if (kinds[i] == Kind.L || kinds[i] == Kind.R) {
					lastStrongL = kinds[i] == Kind.L;
				} else if (kinds[i] == Kind.Number && lastStrongL) {
					kinds[i] = Kind.L;
				}
			}

			// Neutrals take the direction on both sides of them (numbers count as R), else the line's.
			var levels = new int[n];
			for (int i = 0; i < n; i++) {
				if (kinds[i] != Kind.Neutral) {
					levels[i] = kinds[i] == Kind.R ? 1 : kinds[i] == Kind.Number ? 2 : lineLevel * 2;
					continue;
				}
				int end = i;
				while (end < n && kinds[end] == Kind.Neutral) {
					end++;
				}
				bool beforeR = i == 0 ? rtlLine : kinds[i - 1] != Kind.L;
				bool afterR = end == n ? rtlLine : kinds[end] != Kind.L;
				int level = beforeR == afterR ? (beforeR ? 1 : 0) : lineLevel;
				if (level == 0 && lineLevel == 1) {
					level = 2;
				}
				for (int j = i; j < end; j++) {
					levels[j] = level;
				}
				i = end - 1;
			}

			// Reverse every run at level k or above, from the highest level down to 1.
			int maxLevel = 0;
			foreach (int level in levels) {
				maxLevel = level > maxLevel ? level : maxLevel;
			}
			var order = new int[n];
			for (int i = 0; i < n; i++) {
				order[i] = i;
			}
			for (int k = maxLevel; k >= 1; k--) {
				for (int i = 0; i < n; i++) {
					if (levels[order[i]] < k) {
						continue;
					}
					int end = i;
					while (end < n && levels[order[end]] >= k) {
						end++;
					}
					System.Array.Reverse(order, i, end - i);
					i = end - 1;
				}
			}

			var sb = new StringBuilder(line.Length);
			foreach (int i in order) {
				sb.Append(levels[i] % 2 == 1 ? Mirror(elements[i]) : elements[i]);
			}
			return sb.ToString();
		}

		// Paired punctuation shows mirrored inside right-to-left text.
		static string Mirror(string element)
		{
			const string pairs = "()[]{}<>";
			int k = element.Length == 1 ? pairs.IndexOf(element[0]) : -1;
			return k < 0 ? element : pairs[k ^ 1].ToString();
		}
	}
}
