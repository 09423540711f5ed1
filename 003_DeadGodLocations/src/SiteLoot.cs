using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.AddressableAssets;
using Random=UnityEngine.Random;

namespace DeadGodLocations;

/// <summary>Ставит на местах мира интерактивы по виду места: тайник, лагерь врагов, костёр, руины,
/// жилища. Работает только на хосте.
///
/// ОГРАНИЧИВАЕМ КРЕДИТАМИ, не числом: берём треть кредитов интерактивов стадии (они зависят от
/// сложности), а потраченное в конце вычитаем из кредитов стадии.</summary>
public static class SiteLoot
{
    /// <summary>
    /// Unknown kinds give null, and Spawn skips those sites without spending anything.
    /// </summary>
    private static string CardFor(string kind) => kind switch
    {
        "тайник"          => "RoR2/Base/Chest1/iscChest1.asset",
        "лагерь врагов"  => "RoR2/Base/ShrineCombat/iscShrineCombat.asset",
        "костёр"         => "RoR2/Base/Barrel1/iscBarrel1.asset",
        "руины"          => "RoR2/Base/ShrineChance/iscShrineChance.asset",
        // Жилища — целое семейство видов, а не одна хижина.
        _ when Homes.Contains(kind) => "RoR2/Base/TripleShop/iscTripleShop.asset",
        _ => null,
    };

    static readonly HashSet<string> Homes = new()
        { "поселение", "лагерь охотников", "руины храма", "посёлок на сваях", "стоянка", "кузня" };

    public static int Spawn(WorldData d)
    {
        // Only the host places interactables, so clients and stages without a director get 0 and
        // nothing is deducted.
        if (!NetworkServer.active || !DirectorCore.instance) return 0;
        bool sacrifice = RunArtifactManager.instance && RunArtifactManager.instance.IsArtifactEnabled(RoR2Content.Artifacts.sacrificeArtifactDef);
        // The generator is seeded from the run seed, so the same run repeats the same placement
        // rolls.
        var rng = new Xoroshiro128Plus((ulong)d.runSeed * 7 + 3);
        var made = new Dictionary<string, int>();
        int n = 0;

        // Свой бюджет в ТОЙ ЖЕ шкале, что у стадии (`sceneDirectorInteractibleCredits`, она
        // скейлится сложностью): берём её здесь, до ПЕРВОГО же нашего кредита, и в конце вычитаем
        // потраченное. Меряем не штуками, а кредитами.
        ClassicStageInfo csi = ClassicStageInfo.instance;
        // The budget is read before anything is spent. Without stage info the fallback is 220,
        // which gives a share of 220 / 3 = 73 credits.
        int creditsBudget = csi ? csi.sceneDirectorInteractibleCredits : 220;
        int mine = creditsBudget / 3;
        int spent = 0;

        foreach (var s in d.sites)
        {
            string card = CardFor(s.kind);
            if (card == null) continue;
            // С Жертвой сундуки и магазины не ставим.
            if (sacrifice && (card.Contains("Chest") || card.Contains("TripleShop"))) continue;
            // The cap is per kind within one call: up to two caches and one of every other kind.
            int cap = s.kind == "тайник" ? 2 : 1;
            made.TryGetValue(s.kind, out int done);
            if (done >= cap) continue;

            InteractableSpawnCard isc = Addressables.LoadAssetAsync<InteractableSpawnCard>(card).WaitForCompletion();
            if (!isc) { Plugin.Log.LogWarning($"[DGL] места: нет карточки {card}"); continue; }
            // A card that no longer fits is skipped rather than ending the loop, so a cheaper card
            // at a later site can still use the rest of the share.
            if (spent + isc.directorCreditCost > mine) continue;

            // A site position is 2D, and its y becomes world z.
            float y = StageBuilder.GroundY(s.pos.x, s.pos.y, d);
            var placement = new DirectorPlacementRule
            {
                placementMode = DirectorPlacementRule.PlacementMode.NearestNode,
                position = new Vector3(s.pos.x, y, s.pos.y),
                minDistance = 0f, maxDistance = 10f,
            };
            var req = new DirectorSpawnRequest(isc, placement, rng);
            GameObject go = DirectorCore.instance.TrySpawnObject(req);
            if (!go) continue;
            // Цену денежных мест масштабируем сложностью.
            var pp = go.GetComponent<PurchaseInteraction>();
            // The scaled cost goes through Networkcost so clients see it, and it is scaled from
            // the card's base cost.
            if (pp && pp.costType == CostTypeIndex.Money) pp.Networkcost = Run.instance.GetDifficultyScaledCost(pp.cost);
            // Counts and credits change only after a successful spawn, so a failed placement costs
            // nothing.
            made[s.kind] = done + 1;
            spent += isc.directorCreditCost;
            n++;
        }
        // Вычитаем потраченное из кредитов стадии.
        if (csi) csi.sceneDirectorInteractibleCredits = creditsBudget - spent;
        var list = new List<string>();
        foreach (var kv in made) list.Add(kv.Key + " x" + kv.Value);
        Plugin.Log.LogInfo($"[DGL] места: поставлено {n} на {spent} из {creditsBudget} кредитов ({string.Join(", ", list)})");
        return n;
    }
}
