// Stand-in for the game's content (game): ids, entities, the content database with its base units and factions, localisation and the game state.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Landfall.TABS.GameState;

namespace Landfall.TABS
{
    [Serializable]
    public struct DatabaseID : IEquatable<DatabaseID>
    {
        int modID, id;
        public DatabaseID(int modID, int id) { this.modID = modID; this.id = id; }
        public bool Equals(DatabaseID other) { return modID == other.modID && id == other.id; }
        public override bool Equals(object obj) { return obj is DatabaseID d && Equals(d); }
        public override int GetHashCode() { return modID * 397 ^ id; }
        public override string ToString() { return modID + "/" + id; }
    }

    [Serializable]
    public class DatabaseEntity
    {
        public DatabaseID GUID;
        public string Name;
        string m_spriteIconPath;
        Sprite m_spriteIcon;
        internal DatabaseEntity(DatabaseID id, string name, string iconPath) { GUID = id; Name = name; m_spriteIconPath = iconPath; }
        public void SetSpriteIconPath(string path) { m_spriteIconPath = path; }
        public void SetSpriteIcon(Sprite sprite) { m_spriteIcon = sprite; }
        // A path wins over the sprite in memory; no icon asset can be loaded here, so a path gives null.
        public Sprite GetSpriteIcon() { return string.IsNullOrEmpty(m_spriteIconPath) ? m_spriteIcon : null; }
    }

    [Serializable]
    public class PropItemData { }

    public class Faction : ScriptableObject
    {
        public DatabaseEntity Entity;
        public UnitBlueprint[] Units;
        public int index;
        public bool m_displayFaction;
        internal Faction(DatabaseEntity entity, int index, UnitBlueprint[] units) { Entity = entity; this.index = index; Units = units; m_displayFaction = true; name = entity.Name; }
    }

    public class LandfallContentDatabase
    {
        Dictionary<DatabaseID, UnitBlueprint> m_unitBlueprints = new Dictionary<DatabaseID, UnitBlueprint>();
        Dictionary<DatabaseID, Faction> m_factions = new Dictionary<DatabaseID, Faction>();
        internal LandfallContentDatabase() { }
        public UnitBlueprint[] GetUnitBlueprints() { return m_unitBlueprints.Values.ToArray(); }
        public Faction[] GetFactions() { return m_factions.Values.ToArray(); }
        internal void Add(UnitBlueprint unit) { m_unitBlueprints.Add(unit.Entity.GUID, unit); }
        internal void Add(Faction faction) { m_factions.Add(faction.Entity.GUID, faction); }
    }

    public class AssetLoader
    {
        Dictionary<DatabaseID, UnityEngine.Object> m_nonStreamableAssets = new Dictionary<DatabaseID, UnityEngine.Object>();
        internal AssetLoader() { }
        internal void Add(DatabaseID id, UnityEngine.Object asset) { m_nonStreamableAssets.Add(id, asset); }
    }

    public class ContentDatabase
    {
        static ContentDatabase instance;
        internal readonly GameStateManager manager;
        public LandfallContentDatabase LandfallContentDatabase { get; }
        public AssetLoader AssetLoader { get; }
        public static ContentDatabase Instance() { return instance ?? (instance = new ContentDatabase()); }

        ContentDatabase()
        {
            LandfallContentDatabase = new LandfallContentDatabase();
            AssetLoader = new AssetLoader();
            manager = new GameObject("GameStateManager").AddComponent<GameStateManager>();
            // Prefabs live under an inactive holder: never found as live units, copies come out active.
            var holder = new GameObject("GameContent");
            holder.SetActive(false);
            GameObject unitBase = Humanoid.Build(holder.transform);
            GameObject sword = Armory.Sword(holder.transform), shield = Armory.Shield(holder.transform), bow = Armory.Bow(holder.transform);
            GameObject cap = Humanoid.Part(holder.transform, "CP_Cap", new Vector3(0f, 1.98f, 0f));
            cap.AddComponent<MeshRenderer>();
            var capId = new DatabaseID(0, 3001);
            AssetLoader.Add(capId, cap);
            Func<int, string, float, int, GameObject, GameObject, UnitBlueprint> unit = (id, key, health, cost, right, left) =>
            {
                var u = new UnitBlueprint(new DatabaseEntity(new DatabaseID(0, id), key, "Icons/" + key), health, cost, unitBase, right, left, cap, capId);
                LandfallContentDatabase.Add(u);
                AssetLoader.Add(u.Entity.GUID, u);
                return u;
            };
            var boxer = unit(1001, "UNIT_BOXER", 100f, 70, null, null);
            var squire = unit(1002, "UNIT_SQUIRE", 120f, 100, sword, null);
            var knight = unit(1003, "UNIT_KNIGHT", 400f, 650, sword, shield);
            var archer = unit(1004, "UNIT_ARCHER", 60f, 140, null, bow);
            var peasant = unit(1005, "UNIT_PEASANT", 60f, 40, null, null);
            int index = 0;
            foreach (var f in new[] { new Faction(new DatabaseEntity(new DatabaseID(0, 2001), "FACTION_MEDIEVAL", "Icons/FACTION_MEDIEVAL"), index++, new[] { boxer, squire, knight, archer }),
                                      new Faction(new DatabaseEntity(new DatabaseID(0, 2002), "FACTION_LEGACY", "Icons/FACTION_LEGACY"), index++, new[] { peasant }) })
            {
                LandfallContentDatabase.Add(f);
                AssetLoader.Add(f.Entity.GUID, f);
            }
        }
    }
}

namespace Landfall.TABS.GameState
{
    public enum GameState { PlacementState, BattleState }

    public class GameStateManager : MonoBehaviour
    {
        GameState m_gameState = GameState.PlacementState;
        public GameState GameState { get { return m_gameState; } }
        internal bool InPlacement { get { return m_gameState == GameState.PlacementState; } }
        // stand-in only: the host's way to start the battle; the bodies and held weapons of every live unit this
        // manager runs turn dynamic.
        public void EnterBattle()
        {
            m_gameState = GameState.BattleState;
            foreach (Unit unit in FindObjectsOfType<Unit>())
                if (unit.data != null && unit.data.Manager == this) foreach (Rigidbody body in unit.GetComponentsInChildren<Rigidbody>(true)) body.isKinematic = false;
        }
    }
}

namespace DM
{
    public static class Localizer
    {
        public enum Language { English, Japanese }
        /// <summary>A language's table: the indexer gives null for a key it lacks.</summary>
        public sealed class Table : Dictionary<string, string>
        {
            public new string this[string key] { get { return TryGetValue(key, out var v) ? v : null; } }
        }
        static readonly Table english = new Table
        {
            { "UNIT_BOXER", "Boxer" }, { "UNIT_SQUIRE", "Squire" }, { "UNIT_KNIGHT", "Knight" }, { "UNIT_ARCHER", "Archer" },
            { "UNIT_PEASANT", "Peasant" }, { "FACTION_MEDIEVAL", "Medieval" }, { "FACTION_LEGACY", "Legacy" }
        };
        public static Table GetLanguage(Language language)
        {
            return language == Language.English ? english : new Table();
        }
    }
}
