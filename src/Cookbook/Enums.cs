/*
 * Defines three enums with fixed integer values: table columns from Name to Station, four food
 * types, and three ways of grouping (by type, by station, or none).
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using SolveRa;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Cookbook
{
    internal enum Column
    {
        Name = 0,
        Health = 1,
        Stamina = 2,
        Eitr = 3,
        Total = 4,
        Duration = 5,
        Healing = 6,
        Station = 7,
    }

    internal enum FoodType
    {
        Health = 0,
        Stamina = 1,
        Eitr = 2,
        Balanced = 3,
    }

    internal enum GroupBy
    {
        Type = 0,
        Station = 1,
        None = 2,
    }
}
