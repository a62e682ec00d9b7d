// Unity engine stand-in: the frame loop, Time and Application.
// Each EngineLoop.Frame(dt): Time advances by dt; FixedUpdate steps of Time.fixedDeltaTime (0.02 s) run until the
// fixed clock catches up, each followed by a physics step; then every animator updates; then Start (once) and
// Update run on active behaviours; then LateUpdate, ordered by [DefaultExecutionOrder] (lower first).
// Application.Quit ends EngineLoop.Run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        public static bool quitting { get; private set; }
        public static void Quit() => quitting = true;
    }

    public static class EngineLoop
    {
        public static void Frame(float dt)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            float frameTime = Time.time + dt;
            // The catch-up loop has no upper bound, so a large dt runs that many fixed steps.
            // Unity caps each frame's fixed catch-up at Time.maximumDeltaTime.
            while (Time.fixedTime + Time.fixedDeltaTime <= frameTime + 1e-5f)
            {
                Time.fixedTime += Time.fixedDeltaTime;
                Time.time = Time.fixedTime;
                Time.deltaTime = Time.fixedDeltaTime;
                Run("FixedUpdate");
                Physics.Step(Time.fixedDeltaTime);
            }
            Time.time = frameTime;
            Time.deltaTime = dt;
            // Animators advance before Start and Update here. Unity evaluates animators after
            // Update and before LateUpdate, so a trigger set in Update takes effect in this stub
            // only on the next frame.
            Animator.UpdateAll(dt);
            foreach (MonoBehaviour b in Active())
                if (!b.started && b.isActiveAndEnabled) { b.started = true; b.Message("Start"); }
            Run("Update");
            Run("LateUpdate");
        }

        /// <summary>Runs frames of dt until the given time has passed or Application.Quit was called.</summary>
        public static void Run(float seconds, float dt = 1f / 50f)
        {
            for (float t = 0f; t < seconds - 1e-5f && !Application.quitting; t += dt) Frame(dt);
        }

        private static IEnumerable<MonoBehaviour> Active() =>
            MonoBehaviour.All.Where(b => b.isActiveAndEnabled).OrderBy(Order).ToArray();

        private static int Order(MonoBehaviour b) => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;

        private static void Run(string message)
        {
            foreach (MonoBehaviour b in Active())
            {
                if (!b.isActiveAndEnabled) continue;
                if (!b.started) { b.started = true; b.Message("Start"); }
                b.Message(message);
            }
        }
    }

    public struct LayerMask
    {
        private static readonly string[] Names = new string[32];
        static LayerMask()
        {
            string[] layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "character", "piece",
                "terrain", "item", "static_solid", "Default_small", "effect", "vehicle", "weapon", "character_trigger" };
            for (int i = 0; i < layers.Length; i++) Names[i] = layers[i];
        }
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Names[layer] ?? "" : "";
        public static int NameToLayer(string name) => Array.IndexOf(Names, name);
        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (string name in names) { int layer = NameToLayer(name); if (layer >= 0) mask |= 1 << layer; }
            return mask;
        }
    }
}
