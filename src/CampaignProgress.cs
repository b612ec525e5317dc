/*
 * Tracks which campaign levels a player has completed or bought, and works out what still locks
 * each level. One profile is loaded lazily into a shared static field from player-profile.json.
 * That file lives in a per-run test folder when the menu-test argument is present, and in
 * persistent data otherwise. Completing a level copies the profile, adds the level, writes the
 * copy through a temp-file swap, and only then replaces the cached profile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
namespace Brickwork
{
    [Serializable] public sealed class CampaignProfile { public int version = 1; public List<string> completed = new List<string>(); public List<string> purchases = new List<string>(); public int rank; }
    public sealed class CampaignLevel
    {
        public string id, title, description, goal, prerequisite, product; public int rank;
        /// <summary>
        /// Lists every unlock condition without looking at any profile, joined into one sentence; a
        /// level with no conditions gets the default-open text.
        /// </summary>
        public string UnlockDescription()
        {
            var s = new List<string>();
            if (!string.IsNullOrEmpty(prerequisite)) s.Add("完成一次「" + CampaignProgress.Find(prerequisite).title + "」");
            // A rank of 1 gets one label and any higher rank gets the other.
            if (rank > 0) s.Add(rank == 1 ? "达到专业级" : "达到大师级");
            if (!string.IsNullOrEmpty(product)) s.Add("购买此关卡");
            return s.Count == 0 ? "默认开放" : string.Join("，并且", s);
        }
        /// <summary>
        /// Lists only the conditions this profile has not yet met, so an empty result means the
        /// level is unlocked.
        /// </summary>
        public string LockedReason(CampaignProfile profile)
        {
            var s = new List<string>();
            if (!string.IsNullOrEmpty(prerequisite) && !profile.completed.Contains(prerequisite)) s.Add("完成一次「" + CampaignProgress.Find(prerequisite).title + "」");
            if (rank > profile.rank) s.Add(rank == 1 ? "达到专业级" : "达到大师级");
            if (!string.IsNullOrEmpty(product) && !profile.purchases.Contains(product)) s.Add("购买此关卡");
            return string.Join("，并且", s);
        }
    }
    public static class CampaignProgress
    {
        public static readonly CampaignLevel[] Levels = {
            new CampaignLevel{id="cottage",title="简屋",description="从第一块砖开始，亲手盖起一间乡村小屋。",goal="完成全部墙体、两根过梁、木结构屋顶、瓦片与收口。"},
            new CampaignLevel{id="villa",title="两层宅邸",description="走进更大的工地，体验两层住宅从主体到装饰的完整建造。",goal="完成两层墙体、回填、楼板与天沟、混凝土屋顶、铺瓦、雨水管及全部装饰。",prerequisite="cottage"}
        };
        static CampaignProfile profile;
        /// <summary>
        /// Created once per process, so each menu-test run gets a fresh data folder.
        /// </summary>
        static readonly string testSession = Guid.NewGuid().ToString("N");
        public static bool MenuTest { get { return Array.IndexOf(RuntimeLaunch.Arguments, "--menu-test") >= 0; } }
        /// <summary>
        /// Matches any argument ending in "-test", including --menu-test itself.
        /// </summary>
        public static bool Regression { get { foreach (var a in RuntimeLaunch.Arguments) if (a.EndsWith("-test")) return true; return false; } }
        public static string Root { get { return MenuTest ? Path.GetFullPath(Path.Combine(Application.dataPath, "../MenuTestData/" + testSession)) : Application.persistentDataPath; } }
        public static string PathFor(string name) { return Path.Combine(Root, name); }
        /// <summary>
        /// Any id other than "cottage" maps to the villa file.
        /// </summary>
        public static string SavePath(string id) { return PathFor(id == "cottage" ? "house-v6.json" : "villa-level2-live-v1.json"); }
        public static string ExistingSave(string id)
        {
            var p = SavePath(id); if (File.Exists(p)) return p;
            // With no v6 save, this checks house-v5 down to house-v2 and returns the newest one
            // that exists.
            if (id == "cottage") for (var v = 5; v >= 2; v--) { p = PathFor("house-v" + v + ".json"); if (File.Exists(p)) return p; }
            if (id == "villa") { p = PathFor("villa-level2-v7.json"); if (File.Exists(p)) return p; }
            return null;
        }
        public static CampaignLevel Find(string id) { return Array.Find(Levels, l => l.id == id); }
        public static string Error { get; private set; }
        public static CampaignProfile Profile
        {
            get
            {
                // Loaded once; later calls reuse the cache until ResetTestCache clears it.
                if (profile != null) return profile;
                var p = PathFor("player-profile.json");
                try { profile = File.Exists(p) ? Read(File.ReadAllText(p)) : new CampaignProfile(); Error = ""; }
                catch (Exception ex) { profile = new CampaignProfile(); Error = "玩家档案读取失败，原文件已保留：" + ex.Message; }
                return profile;
            }
        }
        public static CampaignProfile Read(string json)
        {
            var p = JsonUtility.FromJson<CampaignProfile>(json);
            // A wrong version, missing lists or a negative rank all count as an invalid profile.
            if (p == null || p.version != 1 || p.completed == null || p.purchases == null || p.rank < 0) throw new Exception("档案格式无效");
            return p;
        }
        public static bool Complete(string id)
        {
            // Test runs other than menu-test never record progress.
            if (Regression && !MenuTest) return false;
            var p = Profile;
            if (!string.IsNullOrEmpty(Error)) return false;
            if (p.completed.Contains(id)) return true;
            // Round-tripping through JSON gives a separate copy, so the cached profile stays
            // unchanged if the write fails.
            var next = Read(JsonUtility.ToJson(p));
            next.completed.Add(id);
            try { Write(PathFor("player-profile.json"), JsonUtility.ToJson(next, true)); profile = next; return true; }
            catch (Exception ex) { Debug.LogWarning("通关档案保存失败：" + ex.Message); return false; }
        }
        public static void Write(string path, string json)
        {
            // The data goes to a .tmp file first; File.Replace swaps it in and keeps the old file
            // as .bak, while a first save just moves it into place.
            Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path + ".tmp", json);
            if (File.Exists(path)) File.Replace(path + ".tmp", path, path + ".bak"); else File.Move(path + ".tmp", path);
        }
        /// <summary>
        /// Clearing the cache makes the next Profile access read from disk again.
        /// </summary>
        public static void ResetTestCache() { if (!MenuTest) throw new InvalidOperationException(); profile = null; Error = ""; }
    }
}
