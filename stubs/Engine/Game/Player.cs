// Stand-in for the game's Player: only the members the plug-in uses, doing the plain state change.
// Messages it is given are kept in Messages, for tests to read.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public bool m_noPlacementCost;
    public Skills m_skills = new Skills();

    // What this stand-in keeps of the game's build mode: whether the build tool is out, and the piece chosen.
    public bool m_inPlaceMode;
    public Piece m_selectedPiece;

    // Every message given to this player, oldest first (test-facing).
    public readonly List<(MessageHud.MessageType Type, string Text)> Messages = new List<(MessageHud.MessageType, string)>();

    private List<Food> m_foods = new List<Food>();
    private float m_foodRegenTimer;
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    private CraftingStation m_currentStation;
    private long m_playerID = 1L;
    private string m_playerName = "Player";

    public enum RequirementMode
    {
        CanBuild,
        IsKnown,
    }

    public class Food
    {
        public ItemDrop.ItemData m_item;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
        public float m_time;
    }

    private void Awake()
    {
        if (m_localPlayer == null) m_localPlayer = this;
    }

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public string LastMessage => Messages.Count > 0 ? Messages[Messages.Count - 1].Text : null;

    public long GetPlayerID() => m_playerID;

    public string GetPlayerName() => m_playerName;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool unique = false)
    {
        Messages.Add((type, msg));
    }

    // ---- stations, known things -----------------------------------------------------------------

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    public void SetCraftingStation(CraftingStation station)
    {
        m_currentStation = station;
    }

    public void AddKnownRecipe(Recipe recipe)
    {
        if (recipe?.m_item != null) m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
    }

    public void AddKnownItem(ItemDrop.ItemData item)
    {
        if (item?.m_shared != null) m_knownMaterial.Add(item.m_shared.m_name);
    }

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);

    public bool IsKnownMaterial(string name) => m_knownMaterial.Contains(name);

    // The known, enabled recipes that can be made here: without a station, or at one of this station's name.
    internal void GetAvailableRecipes(ref List<Recipe> available)
    {
        available.Clear();
        if (ObjectDB.instance == null) return;
        foreach (var recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe == null || !recipe.m_enabled || recipe.m_item == null) continue;
            if (!m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name)) continue;
            var station = recipe.GetRequiredStation(1);
            if (station != null && (m_currentStation == null || station.m_name != m_currentStation.m_name)) continue;
            available.Add(recipe);
        }
    }

    // ---- skills ---------------------------------------------------------------------------------

    public float GetSkillLevel(Skills.SkillType skill) => m_skills.GetSkillLevel(skill);

    public override float GetSkillFactor(Skills.SkillType skill) => m_skills.GetSkillFactor(skill);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        m_skills.RaiseSkill(skill, value);
    }

    // ---- food -----------------------------------------------------------------------------------

    // Up to three foods at once; eating one already eaten renews it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EatFood(ItemDrop.ItemData item)
    {
        var s = item?.m_shared;
        if (s == null || s.m_food <= 0f && s.m_foodStamina <= 0f && s.m_foodEitr <= 0f) return false;
        Food food = m_foods.Find(f => f.m_item.m_shared.m_name == s.m_name);
        if (food == null)
        {
            if (m_foods.Count >= 3) return false;
            food = new Food();
            m_foods.Add(food);
        }
        food.m_item = item;
        food.m_health = s.m_food;
        food.m_stamina = s.m_foodStamina;
        food.m_eitr = s.m_foodEitr;
        food.m_time = s.m_foodBurnTime;
        return true;
    }

    // Time runs down on each food; what it gives shrinks with the time left, and it is gone at zero.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFood(float dt, bool forceUpdate)
    {
        for (int i = m_foods.Count - 1; i >= 0; i--)
        {
            var food = m_foods[i];
            food.m_time -= dt;
            if (food.m_time <= 0f)
            {
                m_foods.RemoveAt(i);
                continue;
            }
            var s = food.m_item.m_shared;
            float left = s.m_foodBurnTime > 0f ? Mathf.Clamp01(food.m_time / s.m_foodBurnTime) : 1f;
            food.m_health = s.m_food * left;
            food.m_stamina = s.m_foodStamina * left;
            food.m_eitr = s.m_foodEitr * left;
        }
        // every 10 s the foods' healing per tick heals the player
        m_foodRegenTimer += dt;
        if (m_foodRegenTimer < 10f) return;
        m_foodRegenTimer = 0f;
        foreach (var food in m_foods) m_health += food.m_item.m_shared.m_foodRegen;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = stamina = eitr = 0f;
        foreach (var food in m_foods)
        {
            hp += food.m_health;
            stamina += food.m_stamina;
            eitr += food.m_eitr;
        }
    }

    public List<Food> GetFoods() => m_foods;

    // ---- requirements and paying ----------------------------------------------------------------

    public bool NoCostCheat() => m_noPlacementCost;

    // Whether the bag holds the materials (or, when discovering, has seen them all).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirementItems(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        bool any = false;
        foreach (var req in recipe.m_resources)
        {
            if (req?.m_resItem == null) continue;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            bool have = discover
                ? m_knownMaterial.Contains(name)
                : m_inventory.CountItems(name) >= req.GetAmount(qualityLevel) * amount;
            if (recipe.m_requireOnlyOneIngredient)
            {
                if (have) return true;
                any = true;
            }
            else if (!have) return false;
        }
        return !any;
    }

    // A recipe: the right station at a high enough level, and the materials.
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        var station = recipe.GetRequiredStation(qualityLevel);
        if (!discover && station != null && (m_currentStation == null || m_currentStation.m_name != station.m_name
            || m_currentStation.GetLevel() < recipe.GetRequiredStationLevel(qualityLevel)))
            return false;
        if (!discover && NoCostCheat()) return true;
        return HaveRequirementItems(recipe, discover, qualityLevel, amount);
    }

    // A piece: known (IsKnown), or its materials in the bag (CanBuild).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (mode == RequirementMode.IsKnown) return m_knownRecipes.Contains(piece.m_name);
        if (NoCostCheat()) return true;
        foreach (var req in piece.m_resources)
            if (req?.m_resItem != null && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.m_amount)
                return false;
        return true;
    }

    // Takes the materials from the bag: each requirement's amount for that quality, times the multiplier.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (var req in requirements)
        {
            if (req?.m_resItem == null) continue;
            int amount = req.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
        }
    }

    // ---- building -------------------------------------------------------------------------------

    public bool InPlaceMode() => m_inPlaceMode;

    public Piece GetSelectedPiece() => m_selectedPiece;

    // With the build tool out and input taken, the attack button places the chosen piece, paying for it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode() || !takeInput || m_selectedPiece == null || !ZInput.GetButtonDown("Attack")) return;
        if (!HaveRequirements(m_selectedPiece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        if (!m_noPlacementCost) ConsumeResources(m_selectedPiece.m_resources, 0);
        var placed = Instantiate(m_selectedPiece.gameObject, transform.position, Quaternion.identity);
        placed.GetComponent<Piece>()?.SetCreator(m_playerID);
    }

    private void Update()
    {
        if (this != m_localPlayer) return;
        var controller = GetComponent<PlayerController>();
        UpdatePlacement(controller == null || controller.TakeInput(), Time.deltaTime);
        UpdateFood(Time.deltaTime, false);
    }
}
