/*
 * Groups the skill-related pack features. Tick passes each call on to the training yard and
 * spearfishing code, and Aside lists the StepAside rules for the three features here.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// The skills group of the curated pack.
/// </summary>
internal static class PackSkills
{
    internal static void Init() { }

    internal static void Register() { }

    /// <summary>
    /// Only two of the three features named in Aside tick from here. Ground effects has a rule but
    /// no call in this group.
    /// </summary>
    internal static void Tick()
    {
        TrainingYard.Tick();
        Spearfishing.Tick();
    }

    /// <summary>What happens when one of these lands here while the others are off.</summary>
    internal static readonly StepAside.Rule[] Aside =
    {
        new StepAside.Rule("training_yard",
            "faster skill training at the training dummy and archery target",
            new[] { "4 - Combat/Training yard skill cap", "4 - Combat/Training yard XP multiplier" },
            new[] { "OdinPlus-OdinTrainingPlace" }, new[] { "trainingplace$" }),
        new StepAside.Rule("spearfishing",
            "catching fish with spears and arrows",
            new[] { "6 - World/Spearfishing" },
            new[] { "Korppis-Spearfishing", "AstralBeauty-SpearFishing" },
            new[] { "spearfishing" }),
        new StepAside.Rule("ground_effects",
            "the ground changing how you move",
            new[] { "2 - Player/Ground effects" },
            new[] { "RustyMods-UsefulPaths", "Menthus-Useful_Paths" },
            new[] { "usefulpaths" }),
    };
}
