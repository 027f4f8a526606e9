using System;
using System.Collections.Generic;
using System.Text;
using Welremex;
using Welremex.UI.Localization;

/// <summary>
/// The recipes the player crafts by hand, from the inventory (the crafting tab of the inventory menu). The server sends
/// them as ClientMessageType.SendPlayerCraftables, compressed: the count (variable uint), then per recipe its first
/// result and its requirements (Recipe.ToBytesPlayerCraftable on the server).
/// </summary>
public static class Crafting
{
	static List<Recipe> recipes = new List<Recipe>();
	static bool isDirtyUI;

	public static List<Recipe> Recipes
	{
		get
		{
			return recipes;
		}
	}

	/// <summary>
	/// True once after new recipes arrived: the crafting menu, which reads it each frame, rebuilds then.
	/// </summary>
	public static bool IsDirtyUI
	{
		get
		{
			if (isDirtyUI)
			{
				isDirtyUI = false;
				return true;
			}
			return false;
		}
	}

	/// <summary>
	/// ClientMessageType.SendPlayerCraftables: the recipes the player can craft now (the default ones and the unlocked ones).
	/// </summary>
	public static void ReceiveRecipes(ByteReader data)
	{
		using (ByteReader reader = data.ReadCompressed())
		{
			int count = (int)reader.ReadVariableUInt();
			List<Recipe> received = new List<Recipe>(count);
			for (int i = 0; i < count; i++)
			{
				received.Add(new Recipe(reader));
			}
			recipes = received;
		}
		isDirtyUI = true;
	}

	/// <summary>
	/// The requirements, one a line as "name (amount)"; those that isMet refuses in red.
	/// </summary>
	public static string GetRequirementsString(List<InventoryItem> requirements, Func<InventoryItem, bool> isMet)
	{
		if (requirements == null || requirements.Count == 0)
		{
			return string.Empty;
		}
		StringBuilder builder = new StringBuilder();
		for (int i = 0; i < requirements.Count; i++)
		{
			InventoryItem item = requirements[i];
			if (i > 0)
			{
				builder.Append('\n');
			}
			string line = string.Format("{0} ({1})", Locale.GetTypeTranslation(item.Type), item.Amount);
			if (isMet(item))
			{
				builder.Append(line);
			}
			else
			{
				builder.Append("<color=red>").Append(line).Append("</color>");
			}
		}
		return builder.ToString();
	}

	public class Recipe
	{
		public readonly InventoryItem Output;
		public readonly List<InventoryItem> Requirements;

		public Recipe(ByteReader reader)
		{
			Output = new InventoryItem(reader);
			int count = (int)reader.ReadVariableUInt();
			Requirements = new List<InventoryItem>(count);
			for (int i = 0; i < count; i++)
			{
				Requirements.Add(new InventoryItem(reader));
			}
		}

		/// <summary>
		/// Whether the inventory holds all the requirements now.
		/// </summary>
		public bool HasRequirements
		{
			get
			{
				for (int i = 0; i < Requirements.Count; i++)
				{
					if (Inventory.Contains(Requirements[i].Type) < Requirements[i].Amount)
					{
						return false;
					}
				}
				return true;
			}
		}
	}
}
