/*
 * Swaps only the last occurrence of one character for another and returns the input unchanged when
 * that character is absent.
 */
using System;

namespace KHelperFunctions.LockChat.LockChatFunctions
{
	public static class Extensions
	{
		public static string ReplaceLast(this string s, char oldC, char newC)
		{
			char[] chars = null;
			var index = s.LastIndexOf(oldC);
			if(-1 != index)
			{
				chars = s.ToCharArray();
				chars[index] = newC;
			}
			return chars != null ? new string(chars) : s;
		}

	}
}
