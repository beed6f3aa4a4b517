/*
 * Builds a sampled speedscope JSON document spanning 0 to wallMs, with one sample per method, each
 * weighted by that method's self time, so a reader finds each method's self time equal to its
 * weight.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace VsClaudeMcp.Vsix.Tests
{
    /// <summary>Writes a sampled speedscope profile: each method's self time in milliseconds, one sample each.</summary>
    internal static class Speedscope
    {
        public static string Profile(double wallMs, params (string Frame, double SelfMs)[] methods)
        {
            var frames = new JArray(methods.Select(m => new JObject { ["name"] = m.Frame }));
            // The thread frame goes last, so its index equals methods.Length, and each sample is
            // the stack [root, i] with method i as the leaf.
            frames.Add(new JObject { ["name"] = "Thread (1)" });
            int root = methods.Length;
            return new JObject
            {
                ["shared"] = new JObject { ["frames"] = frames },
                ["profiles"] = new JArray(new JObject
                {
                    ["type"] = "sampled",
                    ["unit"] = "milliseconds",
                    ["startValue"] = 0,
                    ["endValue"] = wallMs,
                    ["samples"] = new JArray(methods.Select((m, i) => new JArray(root, i))),
                    ["weights"] = new JArray(methods.Select(m => m.SelfMs)),
                }),
            }.ToString();
        }
    }
}
