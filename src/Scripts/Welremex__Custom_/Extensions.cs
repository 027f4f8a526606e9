/*
 * Extension helpers: array insert and shift routines that treat only the first arrayLength slots
 * as used, a reflection-based List reset, a culture-aware object conversion, and small Unity and
 * JSON conveniences.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Welremex.JSON;
using UnityEngine;
using UnityEngine.UI;

namespace Welremex
{
	public static class Extensions
	{
		private static object List_Size0;

		public static void FillWithDefault<T>(this IList<T> collection, int upToCount)
		{
			while (collection.Count < upToCount)
			{
				collection.Add(default(T));
			}
		}

		public static void Insert<T>(this T[] array, T item, int index, int arrayLength = -1)
		{
			if (arrayLength == -1)
			{
				// By default the last slot is treated as spare and overwritten: for length 4 and
				// index 1, elements 1-2 move to 2-3 and item lands at 1.
				arrayLength = array.Length - 1;
			}
			Array.Copy(array, index, array, index + 1, arrayLength - index);
			array[index] = item;
		}

		public static void Insert<T>(this T[] array, T item1, T item2, int index, int arrayLength = -1)
		{
			if (arrayLength == -1)
			{
				arrayLength = array.Length - 2;
			}
			Array.Copy(array, index, array, index + 2, arrayLength - index);
			array[index] = item1;
			array[index + 1] = item2;
		}

		public static void Shift<T>(this T[] array, int index, int count, int offset)
		{
			if (offset != 0)
			{
				// Array.Copy handles overlapping source and destination, so a negative offset
				// shifts elements left without corrupting them.
				Array.Copy(array, index, array, index + offset, count);
			}
		}

		public static T[] ToArray<T>(this HashSet<T> hashset)
		{
			T[] array = new T[hashset.Count];
			int index = 0;
			foreach (T item in hashset)
			{
				array[index++] = item;
			}
			return array;
		}

		public static void DirtyClear<T>(this List<T> list)
		{
			Type type = list.GetType();
			FieldInfo fieldInfo = null;
			while (fieldInfo == null && type != null)
			{
				// Finds the private size field on List or one of its base types and sets it to
				// zero; the backing array is not cleared, so old elements stay referenced.
				fieldInfo = type.GetField("_size", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
				type = type.BaseType;
			}
			if (List_Size0 == null)
			{
				// The boxed zero is cached so later calls do not box again.
				List_Size0 = 0;
			}
			fieldInfo.SetValue(list, List_Size0);
		}

		public static T ChangeType<T>(this object value, CultureInfo cultureInfo)
		{
			Type targetType = typeof(T);
			if (value == null)
			{
				return default(T);
			}
			if (value.GetType() == targetType)
			{
				return (T)value;
			}
			if (value is string)
			{
				if (targetType.IsEnum)
				{
					return (T)Enum.Parse(targetType, (string)value);
				}
				if (targetType == typeof(Guid))
				{
					return (T)((object)new Guid((string)value));
				}
				if (targetType == typeof(DateTime))
				{
					return (T)((object)DateTime.Parse((string)value, cultureInfo));
				}
				// An empty string that reaches this point yields default for any non-string
				// target.
				if (targetType != typeof(string) && (string)value == string.Empty)
				{
					return default(T);
				}
			}
			else if (targetType == typeof(string))
			{
				if (value is bool)
				{
					// Writes lowercase true or false rather than the capitalised form that
					// Convert.ToString gives.
					if ((bool)value)
					{
						return (T)((object)"true");
					}
					return (T)((object)"false");
				}
				else
				{
					return (T)((object)Convert.ToString(value, cultureInfo));
				}
			}
			if (targetType.IsGenericType && targetType.GetGenericTypeDefinition() == typeof(Nullable<>))
			{
				// Nullable targets convert to their underlying type: "5" to int? reaches
				// Convert.ChangeType with int and returns 5.
				targetType = Nullable.GetUnderlyingType(targetType);
			}
			if (targetType is IConvertible || (targetType.IsValueType && targetType.IsEnum == false))
			{
				return (T)Convert.ChangeType(value, targetType, cultureInfo);
			}
			return (T)value;
		}

		public static T ChangeType<T>(this object value)
		{
			// Tries the invariant culture first; any exception makes it retry with the current
			// culture, and a second failure propagates.
			try
			{
				return value.ChangeType<T>(CultureInfo.InvariantCulture);
			}
			catch (Exception)
			{
			}
			return value.ChangeType<T>(CultureInfo.CurrentCulture);
		}

		public static Color32 Linear(this Color32 col)
		{
			// Converts through Color to linear space, then back to Color32, which requantises each
			// channel to a byte.
			return ((Color)col).linear;
		}

		public static Bounds Shift(this Bounds bounds, Vector3 vector)
		{
			return new Bounds(bounds.center + vector, bounds.size);
		}

		public static void UpdateTextIfDifferent(this Text text, string newText)
		{
			if (text.text != newText)
			{
				text.text = newText;
			}
		}

		public static JSONNode ToJSON(this Vector3 vector)
		{
			return new JSONNode(NodeType.Object).SetAs<float>("x", vector.x).SetAs<float>("y", vector.y).SetAs<float>("z", vector.z);
		}

		public static Vector3 ToVector3(this JSONNode node)
		{
			return new Vector3(node["x"].GetAs<float>(), node["y"].GetAs<float>(), node["z"].GetAs<float>());
		}
	}
}
