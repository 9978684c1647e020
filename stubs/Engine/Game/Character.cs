// Stand-in for the game's Character (anything that lives): only the members the plug-in uses.
using UnityEngine;

public class Character : MonoBehaviour
{
    public bool m_boss;
    public string m_defeatSetGlobalKey = "";
    public float m_health = 100f;

    public bool IsDead() => m_health <= 0f;

    // A plain character has no skills and reads no messages; the player does.
    public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;

    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool unique = false)
    {
    }
}
