/*
 * Holds the tunable gameplay numbers and panel tint, with field defaults that JSON can override,
 * and exposes one lazily loaded instance through Current. Loading reads an embedded text resource
 * and passes it to Parse, which fills a fresh instance and rejects out-of-range values by
 * throwing. Load then turns cheats off whatever the resource says. A before-scene-load hook logs a
 * few values, and reading Current there forces the first load at startup.
 */
using System;
using UnityEngine;

namespace Brickwork
{
    [Serializable]
    public class GameplayTuning
    {
        public int initialExperience = 200;
        public int hireCost = 200;
        public int hireBrickCount = 1000;
        public int dailyBrickLimit = 1000;
        public int brickExperience = 1;
        public int formExperience = 2;
        public int lintelExperience = 80;
        public int delayPenalty = 20;
        public int lintelCureDays = 2;
        public int finishedLintelCost = 200;
        public bool enableCheats = true;
        public float panelRed = 1.4f;
        public float panelGreen = 1.25f;
        public float panelBlue = 1.25f;
        public float panelBrightness = 1f;
        public float workerSecondsPerBrick = 1.8f;
        /// <summary>
        /// Each channel is multiplied by brightness, so the defaults give (1.4, 1.25, 1.25);
        /// components above 1 go into the Color as they are.
        /// </summary>
        public Color PanelColor => new Color(panelRed*panelBrightness,panelGreen*panelBrightness,panelBlue*panelBrightness);

        /// <summary>
        /// Stays null until Current is first read; if Load throws, nothing is cached and the next
        /// read tries again.
        /// </summary>
        static GameplayTuning current;
        public static string Warning = "";
        public bool showCheatTools => false;
        public static GameplayTuning Current => current ?? (current = Load());

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void ReportConfiguration()
        {
            // Reading Current here means a missing or invalid settings asset throws before the
            // first scene loads.
            Debug.Log("GAMEPLAY_CONFIG: development="+Debug.isDebugBuild+", cheats="+Current.showCheatTools+", hireCost="+Current.hireCost);
        }
        public static GameplayTuning Parse(string json)
        {
            var tuning=new GameplayTuning();
            // FromJsonOverwrite replaces only the keys present in the JSON, so any field the file
            // omits keeps its default above.
            JsonUtility.FromJsonOverwrite(json,tuning);
            // 文件只调整形状模板材质的 RGB 表现，不能影响梁、框或其他状态判定。
            foreach (float value in new[]{tuning.panelRed,tuning.panelGreen,tuning.panelBlue,tuning.panelBrightness})
                if (float.IsNaN(value)||float.IsInfinity(value)||value<.1f||value>2) throw new Exception("模板颜色参数应在 0.1–2 之间");
            // The bounds are inclusive: hireBrickCount 10000 passes and 0 fails, and
            // workerSecondsPerBrick must be finite and at least 0.05.
            bool valid = tuning.finishedLintelCost >= 0 && tuning.initialExperience >= 0 && tuning.hireCost >= 0
                && tuning.hireBrickCount >= 1 && tuning.hireBrickCount <= 10000
                && tuning.dailyBrickLimit >= 1 && tuning.dailyBrickLimit <= 10000
                && tuning.brickExperience >= 0 && tuning.formExperience >= 0
                && tuning.lintelExperience >= 0 && tuning.delayPenalty >= 0
                && tuning.lintelCureDays >= 0 && tuning.workerSecondsPerBrick >= 0.05f
                && !float.IsNaN(tuning.workerSecondsPerBrick) && !float.IsInfinity(tuning.workerSecondsPerBrick);
            if (!valid) throw new Exception("参数数值超出范围");
            return tuning;
        }

        /// <summary>
        /// Only the embedded asset is read, and enableCheats is forced to false after parsing.
        /// </summary>
        static GameplayTuning Load()
        {
            // 发布版只读内嵌配置，不再暴露或读取任何可被玩家放置的 JSON 参数。
            var tuning=LoadEmbedded(); tuning.enableCheats=false; return tuning;
        }

        static GameplayTuning LoadEmbedded()
        {
            var asset = Resources.Load<TextAsset>("Config/gameplay-settings");
            // Uses Unity's object truthiness, so a resource that fails to load reports an error
            // instead of parsing null text.
            if (!asset) throw new InvalidOperationException("Missing embedded gameplay settings");
            return Parse(asset.text);
        }
    }
}
