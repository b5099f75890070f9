/*
 * Log formatting helpers and a byte array comparison; ArrayToString writes each byte as two
 * uppercase hex digits separated by spaces, so {0x0A, 0xFF} gives "0A FF".
 */
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;

namespace QuariRo.Jupiter.Protocol
{
	public class ByteHelper
	{
		public static string ArrayToString(IEnumerable<byte> array)
		{
			StringBuilder sb = new StringBuilder();

			// A null array gives an empty string.
			if(array != null)
			foreach (byte b in array)
			{
				sb.AppendFormat("{0:X2} ", b);
			}
			return sb.ToString().Trim();
		}

		/// <summary>
		/// Each item is followed by ";", including the last one.
		/// </summary>
		public static string ItemsToString(IEnumerable items)
		{
			StringBuilder builder = new StringBuilder();

			foreach (object item in items)
			{
				builder.AppendFormat("{0};", item);
			}

			return builder.ToString();
		}

		public static bool Equals(byte[] arr1, byte[] arr2)
		{
			// Arrays of different length are never equal; otherwise the elements are compared in
			// order.
			if (arr1.Length != arr2.Length) return false;

			for (int i = 0; i < arr1.Length; i++)
			{
			    if (arr1[i] != arr2[i])
			        return false;
			}

			return true;
		}
	}
}
