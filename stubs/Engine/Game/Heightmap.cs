// Stand-in for the game's Heightmap: only its Biome flags.
using System;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        BlackForest = 2,
        Swamp = 4,
        Ocean = 8,
        Mountain = 16,
        Plains = 32,
        Mistlands = 64,
        AshLands = 256,
        DeepNorth = 512
    }
}
