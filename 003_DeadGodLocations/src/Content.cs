/*
 * Registers a content pack provider that creates one stage SceneDef per Biomes.All entry, chained
 * so each stage leads to the next, plus a heal buff and a game mode. A language hook answers DGL_
 * tokens in Russian or English. Once the scene catalog is available, LinkVanilla copies music and
 * visuals from each biome's vanilla stage, sends the last stage to moon2 and calls
 * VanillaRuns.Link. The static sceneDefs map is filled during content loading and read afterwards.
 */
using RoR2; using RoR2.ContentManagement; using System;
using System.Collections; using System.Collections.Generic; using UnityEngine;
namespace DeadGodLocations {
public class Content : IContentPackProvider {
 public static readonly ContentPack pack = new ContentPack();
 public static readonly Dictionary<string,SceneDef> sceneDefs = new Dictionary<string,SceneDef>();
 /// <summary>
 /// The dictionary indexer throws if this is read before LoadStaticContentAsync has filled
 /// sceneDefs.
 /// </summary>
 public static SceneDef First => sceneDefs[Biomes.All[0].scene];
 public string identifier => "com.galveno.deadgodlocations";
 /// <summary>
 /// This must run before content collection, because it registers the provider, the token hook and
 /// the catalog callback.
 /// </summary>
 public static void Init() {
  ContentManager.collectContentPackProviders += add => add(new Content());
  On.RoR2.Language.GetLocalizedStringByToken += Language_GetLocalizedStringByToken;
  SceneCatalog.availability.CallWhenAvailable(LinkVanilla);
 }
 public System.Collections.IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args) {
  pack.identifier = identifier;
  var defs = new List<SceneDef>();
  foreach (var b in Biomes.All) {
   var sd = ScriptableObject.CreateInstance<SceneDef>();
   sd.cachedName = b.scene; sd.sceneType = SceneType.Stage; sd.isOfflineScene = false;
   // The tokens embed b.index; Text later resolves that number back through a position in
   // Biomes.All.
   sd.stageOrder = 100 + b.index; sd.nameToken = "DGL_STAGE_"+b.index+"_NAME"; sd.subtitleToken = "DGL_STAGE_"+b.index+"_SUB";
   // Because the stages are excluded from random selection, they are reached only through the
   // destinationsGroup links.
   sd.loreToken = "DGL_STAGE_"+b.index+"_LORE"; sd.validForRandomSelection = false; sd.shouldIncludeInLogbook = false;
   sd.sceneAddress = new AssetReferenceScene(""); sd.environmentColor = b.fog; defs.Add(sd); sceneDefs[b.scene] = sd;
  }
  // Each stage leads to the next one. For example, with seven biomes stages 0–5 link forward, and
  // the last has no destination until LinkVanilla points it at moon2.
  for (int i=0;i<defs.Count-1;i++) defs[i].destinationsGroup = Collection(defs[i+1]);
  pack.sceneDefs.Add(defs.ToArray());
  var healBuff = ScriptableObject.CreateInstance<BuffDef>();
  healBuff.name = "bdDGLSpringHeal"; healBuff.buffColor = new Color(.5f,1,.6f); healBuff.canStack = false; healBuff.isDebuff = false;
  WorldTraits.HealBuff = healBuff;
  pack.buffDefs.Add(new[]{healBuff});
  var gm = GameMode.Create();
  // A game mode is registered only when Create returns a live object, and it is added both as a
  // game mode and as a networked prefab.
  if (gm) { pack.gameModePrefabs.Add(new[]{gm}); pack.networkedObjectPrefabs.Add(new[]{gm}); }
  args.ReportProgress(1f); yield break;
 }
 public static SceneCollection Collection(params SceneDef[] defs) {
  var c = ScriptableObject.CreateInstance<SceneCollection>();
  var entries = new SceneCollection.SceneEntry[defs.Length];
  for (int i=0;i<defs.Length;i++) { entries[i].sceneDef = defs[i]; entries[i].weight = 1f; }
  c._sceneEntries = entries; return c;
 }
 static void LinkVanilla() {
  foreach (var b in Biomes.All) {
   var me = sceneDefs[b.scene]; var orig = SceneCatalog.FindSceneDef(b.vanilla);
   // Copies music, preview and portal and diorama references from the vanilla stage. If that stage
   // is missing, the mod stage keeps its defaults and a warning is logged.
   if (orig) { me.mainTrack = orig.mainTrack; me.bossTrack = orig.bossTrack; me.previewTexture = orig.previewTexture;
    me.previewTextureReference = orig.previewTextureReference; me.portalMaterial = orig.portalMaterial;
    me.portalMaterialReference = orig.portalMaterialReference; me.dioramaPrefab = orig.dioramaPrefab;
    me.dioramaPrefabAddress = orig.dioramaPrefabAddress; }
   else Plugin.Log.LogWarning("[DGL] нет обычного этапа " + b.vanilla);
  }
  var moon = SceneCatalog.FindSceneDef("moon2");
  var last = sceneDefs[Biomes.All[Biomes.All.Length-1].scene];
  if (moon) last.destinationsGroup = Collection(moon); else Plugin.Log.LogError("[DGL] нет moon2");
  VanillaRuns.Link(); // всегда, даже если обычные этапы не нашлись
  Plugin.Log.LogInfo("[DGL] этапы связаны с обычными, язык игры: " + Language.currentLanguageName);
 }
 public System.Collections.IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args) {
  ContentPack.Copy(pack, args.output); args.ReportProgress(1f); yield break;
 }
 public System.Collections.IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { args.ReportProgress(1f); yield break; }
 // токены DGL_ берут тексты мода, если такой текст есть; остальное — игре
 static string Language_GetLocalizedStringByToken(On.RoR2.Language.orig_GetLocalizedStringByToken orig, Language self, string token)
  => token != null && token.StartsWith("DGL_") && Text(token, IsRussian(self?.name ?? Language.currentLanguageName)) is string text
   ? text : orig(self, token);
 /// <summary>
 /// Any language name starting with ru, in any letter case, counts as Russian.
 /// </summary>
 public static bool IsRussian(string lang) => !string.IsNullOrEmpty(lang) && lang.ToLowerInvariant().StartsWith("ru");
 // тексты этапов и режима на русском или английском; null — токен не мода
 static string Text(string token, bool ru) {
  if (token.StartsWith("DGL_STAGE_")) {
   var p = token.Split('_');
   // Example: DGL_STAGE_2_SUB splits into DGL, STAGE, 2 and SUB and returns the subtitle of
   // Biomes.All[2]. Bad indexes or unknown suffixes fall through to the switch below and end in
   // null.
   if (p.Length >= 4 && int.TryParse(p[2], out var i) && i >= 0 && i < Biomes.All.Length) switch (p[3]) {
    case "NAME": return ru ? Biomes.All[i].ru : Biomes.All[i].en;
    case "SUB": return ru ? Biomes.All[i].ruSub : Biomes.All[i].enSub;
    case "LORE": return ru ? "Земли мёртвого бога." : "The lands of a dead god.";
   }
  }
  switch (token) {
   case "DGL_GAMEMODE_NAME": return ru ? "Земли мёртвого бога" : "Dead God Lands";
   case "DGL_GAMEMODE_DESC": return ru ? "Семь новых миров, каждый раз другие. Номер мира виден в углу." : "Seven generated worlds, new every run. The world seed is shown on screen.";
  }
  return null;
 }
}}
