/*
 * Replaces the game's startup-phase runner with its own coroutine through a hook that never calls
 * the original. Each call collects every InitDuringStartupPhaseAttribute, sorts them by SortOrder
 * and invokes the methods of the requested phase. It yields a frame after every batch. Failures
 * are counted and logged instead of stopping the phase, and a summary is logged at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HG.Reflection;
using RoR2;

namespace DeadGodLocations
{
    // Подменяет исполнитель методов InitDuringStartupPhaseAttribute: собираем
    // тот же список, сортируем по SortOrder и вызываем методы нужной фазы,
    // не больше maxPerFrame за кадр. Ошибка одного метода не останавливает
    // остальные.
    public static class StartupFix
    {
        /// <summary>
        /// The hook only affects startup runs that begin after it is installed.
        /// </summary>
        public static void Init()
        {
            On.RoR2.InitDuringStartupPhaseAttribute.Execute += (orig, phase, maxPerFrame) =>
                Execute(phase, maxPerFrame);
        }

        private static IEnumerator Execute(GameInitPhase phase, int maxPerFrame)
        {
            List<SearchableAttribute> all = SearchableAttribute.GetInstances<InitDuringStartupPhaseAttribute>();
            if (all == null)
            {
                yield break;
            }
            List<InitDuringStartupPhaseAttribute> list = new List<InitDuringStartupPhaseAttribute>();
            foreach (SearchableAttribute sa in all)
            {
                if (sa is InitDuringStartupPhaseAttribute a)
                {
                    list.Add(a);
                }
            }
            // порядок вызова — по SortOrder
            list.Sort(delegate (InitDuringStartupPhaseAttribute a, InitDuringStartupPhaseAttribute b)
            {
                // List.Sort is not stable, so methods with equal SortOrder have no guaranteed
                // relative order.
                return a.SortOrder - b.SortOrder;
            });
            int pass = 0, ok = 0, failed = 0;
            foreach (InitDuringStartupPhaseAttribute entry in list)
            {
                if (entry.InitPhase != phase)
                {
                    continue;
                }
                try
                {
                    // Only static parameterless void methods bind to Action; anything else,
                    // including a target that is not a MethodInfo, throws here and is counted as
                    // failed.
                    Action act = (Action)Delegate.CreateDelegate(typeof(Action), entry.target as System.Reflection.MethodInfo);
                    act();
                    ok++;
                }
                catch (Exception e)
                {
                    // падение одного метода не останавливает остальные
                    failed++;
                    System.Reflection.MethodInfo mi = entry.target as System.Reflection.MethodInfo;
                    Plugin.Log.LogWarning($"[DGL] подготовка {mi?.DeclaringType?.FullName}.{mi?.Name} упала (остальные продолжают): {e.GetType().Name}: {e.Message}");
                }
                // Successes and failures both count toward the batch, and a maxPerFrame of 0 or
                // less acts as 1. With 5 and 12 matching methods, frames break after the 5th and
                // 10th, and the last two run in the same frame as the summary log.
                if (++pass >= Math.Max(1, maxPerFrame))
                {
                    pass = 0;
                    yield return null;
                }
            }
            Plugin.Log.LogInfo($"[DGL] подготовка систем {phase}: готово {ok}, с ошибкой {failed}");
        }
    }
}
