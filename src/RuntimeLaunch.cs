/*
 * Registers a hook before the first scene loads that adds a new Workshop object on every scene
 * load. SiteDayState is the serializable day record: experience, paid reward keys, the player's
 * brick count, and hired-worker output pooled in workerBricks with separate tile, paint and marble
 * counters. NextDay clears the daily counters. WorkerBrick carries one worker target.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Brickwork {

static class RuntimeLaunch {
  public static string[] Arguments => Environment.GetCommandLineArgs();
  // Scene 0 holds the workshop object; every level change reloads it.
  [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
  static void Begin() { SceneManager.sceneLoaded += (scene, mode) => new GameObject("Workshop").AddComponent<Workshop>(); }
}

[Serializable] public class SiteDayState {
  /// <summary>
  /// These values are read from GameplayTuning.Current on each access, so tuning changes apply at
  /// once.
  /// </summary>
  public static int DailyLimit => GameplayTuning.Current.dailyBrickLimit;
  public static int HireCost => GameplayTuning.Current.hireCost;
  public static int DelayPenalty => GameplayTuning.Current.delayPenalty;
  public static int BrickXP => GameplayTuning.Current.brickExperience;
  public static int FormXP => GameplayTuning.Current.formExperience;
  public static int LintelXP => GameplayTuning.Current.lintelExperience;
  // Each reward key pays out only once.
  public bool Award(string key, int amount) { if (rewards.Contains(key)) return false; rewards.Add(key); experience += amount; return true; }
  /// <summary>
  /// The key joins prefix, level and slot, so the same lintel pays 100 only once.
  /// </summary>
  public bool PlayerLintel(string level, int slot) => Award("player-lintel:" + level + ":" + slot, 100);
  public bool PlayerFinish(string trade, int id) => Award("player-finish:" + trade + ":" + id, 3);
  public bool PlayerTile(string level, int id) => Award("player-tile:" + level + ":" + id, 3);
  public bool PlayerBrick(int id) {
    if (playerBricks >= DailyLimit) return false;
    // Counts toward the daily limit even when the reward key was already paid.
    playerBricks++; Award("brick:" + id, BrickXP); return true;
  }
  // Older saves kept no per-trade counters; credit the pooled work to the
  // trade that was active.
  public void MigrateWorkerQuotas() {
    // workerQuotaVersion 0 marks a state that has not been migrated; after migration it is set to
    // 1, so this runs once.
    if (workerQuotaVersion != 0) return;
    if (marbling) workerMarble = workerBricks; else if (painting) workerPaint = workerBricks; else if (tiling) workerTiles = workerBricks;
    workerQuotaVersion = 1;
  }
  /// <summary>
  /// Tile, paint and marble work is capped at 300 per day; bricks use DailyLimit.
  /// </summary>
  public static int TradeLimit(bool tiles = false, bool paint = false, bool marble = false) => tiles || paint || marble ? 300 : DailyLimit;
  /// <summary>
  /// Brick work is derived from the pool. With 20 pooled, 5 tiles and 3 paint, bricks done is 12.
  /// </summary>
  public int TradeDone(bool tiles = false, bool paint = false, bool marble = false) => marble ? workerMarble : paint ? workerPaint : tiles ? workerTiles : workerBricks - workerTiles - workerPaint - workerMarble;
  public int WorkerLimit => TradeLimit(tiling, painting, marbling);
  public int WorkerDone => TradeDone(tiling, painting, marbling);
  public void RecordWorker() {
    // Setting the version here stops a new state's counters from being migrated later.
    workerQuotaVersion = 1;
    workerBricks++;
    if (marbling) workerMarble++; else if (painting) workerPaint++; else if (tiling) workerTiles++;
  }
  public bool Hire(bool tiles = false, bool paint = false, bool marble = false) {
    // Hiring needs no outstanding credit. Credit is capped by the quota left: with a limit of 300,
    // 290 done and a hire count of 20, only 10 is granted.
    if (experience < HireCost || workCredit > 0 || TradeDone(tiles, paint, marble) >= TradeLimit(tiles, paint, marble)) return false;
    experience -= HireCost;
    workCredit += Mathf.Min(GameplayTuning.Current.hireBrickCount, TradeLimit(tiles, paint, marble) - TradeDone(tiles, paint, marble));
    working = true; tiling = tiles; painting = paint; marbling = marble; return true;
  }
  public int NextDay(bool lintelBlocked) {
    // The penalty is capped at current experience, so experience cannot go negative.
    int penalty = lintelBlocked ? Math.Min(experience, DelayPenalty) : 0;
    experience -= penalty; day++; playerBricks = workerBricks = workerTiles = workerPaint = workerMarble = 0; workCredit = 0; working = false;
    workerWall = -1; workerBand = -1;
    return penalty;
  }
  /// <summary>
  /// The initial experience is read once, when the state is constructed.
  /// </summary>
  public int day = 1, experience = GameplayTuning.Current.initialExperience, playerBricks, workerBricks, workCredit;
  public bool working, tiling, painting, marbling;
  public int workerWall = -1, workerBand = -1;
  public int workerTiles, workerPaint, workerMarble, workerQuotaVersion;
  public List<string> rewards = new List<string>();
}

public class WorkerBrick {
  public int id, wall, row;
  public Vector3 position;
  /// <summary>
  /// Nullable; WorkerTiles always sets it.
  /// </summary>
  public Vector3? roofStand;
  public float floor;
}

}
