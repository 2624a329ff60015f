/*
 * Maps Valheim prefab names to a marker Kind and gives each kind its display text. Dug objects and
 * placed locations are looked up in separate tables through TryObject and TryLocation. Label gives
 * a fixed legend name, while Hover picks singular or plural from a count, which is what
 * Group.Describe builds its hover line from. TryParse turns a kind's enum name back into the kind,
 * matching the names the marker and legend files write with ToString.
 */
using System;
using System.Collections.Generic;

namespace PeldeBex.Cartographer.Discovery {
  /// <summary>
  /// What a mark stands for, and which Valheim prefab names stand for it. The name tables are
  /// keyed by an ordinal, case-sensitive compare, and the prefab names are Valheim's own.
  /// </summary>
  enum Kind {
    /// <summary>
    /// The order of the members matters: IsDeposit counts every kind up to Flametal as a deposit,
    /// and arrays sized by Kinds.Count are indexed by each kind's numeral.
    /// </summary>
    Copper,
    Tin,
    Iron,     // muddy scrap piles
    Silver,
    Obsidian,
    Flametal,
    Tar,      // tar pits
    Dungeon,  // crypts, caves and other dungeon entrances
    BossAltar,
    Trader,   // vendors and bog witches
  }

  static class Kinds {
    /// <summary>
    /// Must equal the number of Kind members, ten. PerKind and the per-kind count arrays are sized
    /// by it, and TryParse tries only the numerals below it.
    /// </summary>
    public const int Count = 10;

    /// <summary>
    /// Prefab names of diggable objects; location prefabs are kept apart in Locations.
    /// </summary>
    public static readonly Dictionary<string, Kind> Objects = new Dictionary<string, Kind>(StringComparer.Ordinal) {
      { "rock4_copper", Kind.Copper }, { "rock4_copper_frac", Kind.Copper },
      { "MineRock_Copper", Kind.Copper },

      { "MineRock_Tin", Kind.Tin }, { "Pickable_Tin", Kind.Tin },

      { "mudpile", Kind.Iron }, { "mudpile2", Kind.Iron },
      { "mudpile_beacon", Kind.Iron }, { "mudpile_old", Kind.Iron },
      { "mudpile_frac", Kind.Iron }, { "mudpile2_frac", Kind.Iron },
      { "MineRock_Iron", Kind.Iron },

      { "silvervein", Kind.Silver }, { "silvervein_frac", Kind.Silver },
      { "rock3_silver", Kind.Silver }, { "rock3_silver_frac", Kind.Silver },

      { "MineRock_Obsidian", Kind.Obsidian }, { "Pickable_Obsidian", Kind.Obsidian },

      { "MineRock_Meteorite", Kind.Flametal }, { "LeviathanLava", Kind.Flametal },
    };

    public static readonly Dictionary<string, Kind> Locations = new Dictionary<string, Kind>(StringComparer.Ordinal) {
      { "TarPit1", Kind.Tar }, { "TarPit2", Kind.Tar }, { "TarPit3", Kind.Tar }, { "TarPit3_1", Kind.Tar },

      { "Crypt2", Kind.Dungeon }, { "Crypt3", Kind.Dungeon }, { "Crypt4", Kind.Dungeon },
      { "TrollCave02", Kind.Dungeon }, { "SunkenCrypt4", Kind.Dungeon }, { "MountainCave02", Kind.Dungeon },
      { "Mistlands_DvergrTownEntrance1", Kind.Dungeon }, { "Mistlands_DvergrTownEntrance2", Kind.Dungeon },
      { "Hildir_cave", Kind.Dungeon }, { "Hildir_crypt", Kind.Dungeon }, { "Hildir_plainsfortress", Kind.Dungeon },

      { "Eikthyrnir", Kind.BossAltar }, { "GDKing", Kind.BossAltar }, { "Bonemass", Kind.BossAltar },
      { "Dragonqueen", Kind.BossAltar }, { "GoblinKing", Kind.BossAltar },
      { "Mistlands_DvergrBossEntrance1", Kind.BossAltar }, { "FaderLocation", Kind.BossAltar },

      { "Vendor_BlackForest", Kind.Trader }, { "Hildir_camp", Kind.Trader },
      { "BogWitch_Camp", Kind.Trader },
    };

    // The tar a player picks up in a tar pit.
    public static readonly HashSet<string> TarPickables = new HashSet<string>(StringComparer.Ordinal) {
      "Pickable_Tar", "Pickable_TarBig",
    };

    /// <summary>
    /// On a false result, kind is left as Copper. A null prefab returns false before the lookup,
    /// because a Dictionary throws on a null key.
    /// </summary>
    public static bool TryObject(string prefab, out Kind kind) {
      kind = Kind.Copper;
      return prefab != null && Objects.TryGetValue(prefab, out kind);
    }

    public static bool TryLocation(string prefab, out Kind kind) {
      kind = Kind.Copper;
      return prefab != null && Locations.TryGetValue(prefab, out kind);
    }

    public static bool IsDeposit(Kind k) {
      // Works only while Copper through Flametal hold numerals 0 to 5 and every later kind is not
      // a deposit.
      return k <= Kind.Flametal;
    }

    public static string Label(Kind k) {
      switch (k) {
        case Kind.Copper:   return "Copper";
        case Kind.Tin:      return "Tin";
        case Kind.Iron:     return "Iron";
        case Kind.Silver:   return "Silver";
        case Kind.Obsidian: return "Obsidian";
        case Kind.Flametal: return "Flametal";
        case Kind.Tar:      return "Tar pits";
        case Kind.Dungeon:  return "Dungeons";
        case Kind.BossAltar: return "Boss altars";
        case Kind.Trader:   return "Traders";
        // Reached only for a numeral outside the enum, which ToString prints as the bare number.
        default:            return k.ToString();
      }
    }

    // Hover names depend on the number, so they are chosen through this rather than a table.
    public static string Hover(Kind k, int count) {
      string one, many;
      switch (k) {
        case Kind.Copper:   one = "Copper deposit";  many = "Copper deposits";  break;
        // Tin, Obsidian and Flametal use one word for both one and many.
        case Kind.Tin:      one = "Tin";             many = "Tin";              break;
        case Kind.Iron:     one = "Muddy scrap pile";    many = "Muddy scrap piles";    break;
        case Kind.Silver:   one = "Silver vein";     many = "Silver veins";     break;
        case Kind.Obsidian: one = "Obsidian";        many = "Obsidian";         break;
        case Kind.Flametal: one = "Flametal";        many = "Flametal";         break;
        case Kind.Tar:      one = "Tar pit";         many = "Tar pits";         break;
        case Kind.Dungeon:  one = "Dungeon";         many = "Dungeons";         break;
        case Kind.BossAltar: one = "Boss altar";       many = "Boss altars";      break;
        case Kind.Trader:   one = "Trader";          many = "Traders";          break;
        default:            one = many = k.ToString(); break;
      }
      // A count of 1 gives "Silver vein", and a count of 3 gives "Silver veins (3)". A count of
      // zero or less reads as one, with no number.
      return count <= 1 ? one : many + " (" + count + ")";
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "copper" and a null string fail. A numeral such as
    /// "2" also fails, unlike Enum.Parse.
    /// </summary>
    public static bool TryParse(string s, out Kind kind) {
      for (int i = 0; i < Count; i++) {
        if (string.Equals(((Kind)i).ToString(), s, StringComparison.Ordinal)) {
          kind = (Kind)i;
          return true;
        }
      }
      // A failed parse leaves kind as Copper, the same as the Try lookups above.
      kind = Kind.Copper;
      return false;
    }
  }
}
