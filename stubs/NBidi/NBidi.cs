// Replacement for the bidi library: reorders right-to-left runs (Hebrew, Arabic) of a logical string into display order.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace NBidi
{
	public static class NBidi
	{
		enum Kind { L, R, Number, Neutral }

		static bool IsRtl(char c)
		{
			return c >= '\u0590' && c <= '\u06FF' && !char.IsDigit(c);
		}

		// Each line runs in the direction of its first strong letter. Text with no right-to-left
		// letter comes back as it is.
		public static string LogicalToVisual(string logical)
		{
			if (logical == null || !logical.Any(IsRtl)) {
				return logical;
			}
			var lines = logical.Split('\n');
			for (int i = 0; i < lines.Length; i++) {
				lines[i] = LineToVisual(lines[i]);
			}
			return string.Join("\n", lines);
		}

		static Kind KindOf(string element)
		{
			if (IsRtl(element[0])) {
				return Kind.R;
			}
			if (char.IsDigit(element[0])) {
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
			var kinds = elements.Select(KindOf).ToArray();
			int firstStrong = Array.FindIndex(kinds, k => k == Kind.L || k == Kind.R);
			bool lineRtl = firstStrong >= 0 && kinds[firstStrong] == Kind.R;

			// Numbers after a left-to-right letter (or at the start of a left-to-right line) are plain L.
			bool lastStrongL = !lineRtl;
			for (int i = 0; i < n; i++) {
				if (kinds[i] == Kind.L || kinds[i] == Kind.R) {
					lastStrongL = kinds[i] == Kind.L;
				} else if (kinds[i] == Kind.Number && lastStrongL) {
					kinds[i] = Kind.L;
				}
			}

			// Levels: right-to-left letters 1, numbers among them 2, left-to-right text 0, or 2 on a
			// right-to-left line. Neutrals take the direction on both sides of them (numbers count as
			// right-to-left), else the line's.
			int lineLevel = lineRtl ? 1 : 0;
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
				bool before = i == 0 ? lineRtl : kinds[i - 1] != Kind.L;
				bool after = end == n ? lineRtl : kinds[end] != Kind.L;
				int level = before == after ? (before ? 1 : lineLevel * 2) : lineLevel;
				for (int j = i; j < end; j++) {
					levels[j] = level;
				}
				i = end - 1;
			}

			// Every run at level 2, then every run at level 1 or above, is reversed.
			var order = Enumerable.Range(0, n).ToArray();
			for (int k = 2; k >= 1; k--) {
				for (int i = 0; i < n; i++) {
					int end = i;
					while (end < n && levels[order[end]] >= k) {
						end++;
					}
					Array.Reverse(order, i, end - i);
					i = end;
				}
			}

			var sb = new StringBuilder(line.Length);
			foreach (int i in order) {
				sb.Append(levels[i] == 1 ? Mirror(elements[i]) : elements[i]);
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
