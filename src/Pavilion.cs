/*
 * Serializable records for pavilion parts, assembly groups, saves and yard poses, plus two
 * helpers. PavilionPress is a hold-to-confirm timer that fires once per press and keeps its state
 * across Tick calls. ProcessRewards collects process keys with a completion flag through Add or
 * Lintels, then Pay awards each finished one through SiteDayState.Award.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Brickwork
{
    [Serializable] public class PavilionCell { public Vector3[] points, normals, edges; public Vector3 lo, hi; }

    [Serializable] public class PavilionPart
    {
        public bool automatic; public int id, batch, stage, delivery;
        public Vector3[] edgeVertices;
        public PavilionMatch[] matches;
        public int action; public int[] members; public Vector3 fitOffset;
        public string name, note;
        public Vector3 position, approach;
        public Vector3[] vertices;
        public int[] triangles;
        public PavilionCell[] cells;
        public int[] supports;
        public string connection;
        public Vector3[] seatPoints;
        public Vector3 tenonPoint;
        public int group = -1;
    }
    [Serializable] public class PavilionMatch { public int target; public float angle; public Vector3 offset; }
    [Serializable] public class PavilionPlacement { public int source, slot; public Quaternion rotation; }
    [Serializable] public class PavilionData
    {
        public int version; public string sourceSha256, previousSha256;
        public string[] batches, tips;
        public PavilionPart[] parts, fixedParts;
        public PavilionAssemblyGroup[] groups;
    }
    [Serializable] public class PavilionSave
    {
        public int version = 10, yardLayout;
        public string sourceSha256;
        public List<PavilionPlacement> placements = new List<PavilionPlacement>();
        public List<int> installed = new List<int>();
        public List<PavilionYardPose> yard = new List<PavilionYardPose>();
    }
    [Serializable] public class PavilionYardPose { public int id; public Vector3 position; public Quaternion rotation; }
    [Serializable] public class PavilionAssemblyGroup
    {
        public int[] members; public int close, lift;
        public Vector3 workOffset, mountOffset;
        public float liftHeight;
    }

    public sealed class PavilionPress
    {
        private int heldTarget = -1;
        public float progress;
        public bool needsRelease;
        public void Block() { progress = 0; heldTarget = -1; needsRelease = true; }
        public void Cancel() { progress = 0; heldTarget = -1; }
        /// <summary>
        /// Returns true only on the frame the charge completes, which takes .65 seconds of holding
        /// one valid target; with dt = .1, progress is .92 after six frames and 1.08 on the
        /// seventh, which fires.
        /// </summary>
        public bool Tick(bool down, int target, bool valid, float dt)
        {
            // Letting go of the button is the only thing that clears needsRelease, so a finished
            // press cannot repeat until the button goes up.
            if (!down) { needsRelease = false; Cancel(); return false; }
            if (needsRelease || !valid) { Cancel(); return false; }
            // Switching to a different target restarts the charge from zero.
            if (heldTarget != target) { progress = 0; heldTarget = target; }
            progress += dt / .65f;
            if (progress < 1) return false;
            // Block sets needsRelease so the still-held button cannot fire again on the next
            // frame.
            Block();
            return true;
        }
    }

    public sealed class PavilionPieceView : MonoBehaviour { public int id; public bool ghost; }

    public sealed class ProcessRewards
    {
        private readonly Dictionary<string, bool> complete = new Dictionary<string, bool>();
        private readonly Dictionary<string, string> labels = new Dictionary<string, string>();
        private readonly Dictionary<string, int> amounts = new Dictionary<string, int>();
        public void Add(string key, bool done, int amount = 200, string label = null)
        {
            labels[key] = label ?? "施工工序";
            // Completion is ANDed across repeated Adds for one key, so a single false keeps it
            // false; label and amount take the latest call's values.
            complete[key] = (!complete.ContainsKey(key) || complete[key]) && done;
            amounts[key] = amount;
        }
        public void Pay(SiteDayState state, Action<string, int> notify = null)
        {
            // Only keys that are still complete are awarded, under a "process:" prefix; notify is
            // called only when Award returns true.
            foreach (var item in complete)
                if (item.Value && state.Award("process:" + item.Key, amounts[item.Key]))
                    if (notify != null) notify(labels[item.Key], amounts[item.Key]);
        }
        public void Lintels(FormworkPlan.State stock, string prefix)
        {
            if (stock == null) return;
            foreach (var item in LintelCasting.Specs)
            {
                var job = LintelCasting.Find(stock, item.id);
                var key = prefix + ":lintel:" + item.id;
                // A lintel strip counts as done once its casting job exists and its pour has
                // reached 1.
                Add(key + ":strip", job != null && job.pour >= 1, 200, item.name + "浇筑");
            }
        }
    }
}
