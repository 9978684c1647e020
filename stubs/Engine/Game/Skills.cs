// Stand-in for the game's Skills (a character's skill levels): only the members the plug-in uses.
using System.Collections.Generic;
using UnityEngine;

public class Skills
{
    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    public float GetSkillLevel(SkillType skillType) => m_levels.TryGetValue(skillType, out var level) ? level : 0f;

    // 0 at level 0, 1 at level 100.
    public float GetSkillFactor(SkillType skillType) => GetSkillLevel(skillType) / 100f;

    // Raises the skill by the amount, up to 100.
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        m_levels[skillType] = Mathf.Clamp(GetSkillLevel(skillType) + factor, 0f, 100f);
    }

    public enum SkillType
    {
        None,
        Swords,
        Knives,
        Clubs,
        Polearms,
        Spears,
        Axes,
        Bows,
        Crossbows,
        ElementalMagic,
        BloodMagic,
        Unarmed,
        Pickaxes,
        Fishing,
        Cooking,
        Crafting,
    }
}
