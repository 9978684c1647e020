using System.Collections.Generic;
using UnityEngine;

namespace Cookbook
{
    /// <summary>One line of the recipe: how much of it goes in.</summary>
    internal sealed class Ingredient
    {
        public string Name;
        public Sprite Icon;
        public int Amount;
        public ItemDrop Item;
        /// <summary>
        /// Set on a line that was itself made from other items, which are listed after it.
        /// </summary>
        public bool Before;   // something was made first, and this is what it was made from
        public bool Apart;    // there is a second material, so this one gets its own line
        /// <summary>
        /// Carried down to every deeper level once any level above had a line of its own.
        /// </summary>
        public bool Nested;   // it is itself a compound block's own material, one more level in
        public string Note;   // printed on its own line
    }

    /// <summary>A food, as the game sees it.</summary>
    internal sealed class Food
    {
        public ItemDrop Item;
        public string Name;
        public Sprite Icon;
        public float Health, Stamina, Eitr, Duration, Healing;
        /// <summary>
        /// Worked out once from the numbers by FoodData.TypeOf.
        /// </summary>
        public FoodType Type;                            // by what it feeds, not how the color happens to look
        public float Total => Health + Stamina + Eitr;
        public string Station = "Gathered";              // where it is made, with the level
        public string StationGroup = "Gathered";         // the same thing, without the level
        public int Yield = 1;                            // how many one craft makes
        public bool Known;                               // you have it, or a recipe for it
        public string Effect;                            // what a mead does, and for how long
        public string EffectTip;                         // what it does, for the tooltip
        /// <summary>
        /// Meads are told apart by having an Effect. Collect sets it, possibly to "", only for
        /// fermented items.
        /// </summary>
        public bool IsMead => Effect != null;
        public readonly List<Ingredient> Ingredients = new List<Ingredient>();
    }
}
