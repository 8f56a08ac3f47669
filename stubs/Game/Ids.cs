// Stand-in for the game's id structs and recipe data.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

namespace PerfectRandom.Sulfur.Core
{
    [Serializable]
    [TypeConverter(typeof(ItemIdConverter))]
    public struct ItemId
    {
        public static readonly ItemId None = default(ItemId);

        public ushort value;

        public ItemId(ushort value)
        {
            this.value = value;
        }

        public bool IsValid => value != 0;

        public override string ToString() => value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Lets a save spell an item id as a dictionary key.</summary>
    public sealed class ItemIdConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
            => sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
            => value is string text ? new ItemId(ushort.Parse(text, CultureInfo.InvariantCulture)) : base.ConvertFrom(context, culture, value);
    }

    [Serializable]
    public struct EnchantmentId
    {
        public static readonly EnchantmentId None = default(EnchantmentId);

        public ushort value;

        public EnchantmentId(ushort value)
        {
            this.value = value;
        }

        public bool IsValid => value != 0;
    }

    [Serializable]
    public struct RecipeId
    {
        public ushort value;

        public RecipeId(ushort value)
        {
            this.value = value;
        }

        public bool IsValid => value != 0;
    }

    [Serializable]
    public struct IngredientDefinition
    {
        public ItemId item;
        public int quantity;
    }

    [Serializable]
    public struct RecipeData
    {
        public enum Types
        {
            Standard,
            Requires,
            Enchantment,
        }

        public RecipeId id;
        public string name;
        public ItemId createsItem;
        public int quantityCreated;
        public List<IngredientDefinition> itemsNeeded;
        public Types type;
        public bool canBeCrafted;
    }
}
