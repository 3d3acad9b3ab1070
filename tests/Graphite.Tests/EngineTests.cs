using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Graphite.Tests
{
    [Collection("engine")]
    public class EngineTests
    {
        sealed class Probe : MonoBehaviour
        {
            public static readonly List<string> Seen = new List<string>();
            void Awake() => Seen.Add("Awake");
            void OnEnable() => Seen.Add("OnEnable");
            void Start() { Seen.Add("Start"); StartCoroutine(Later()); }
            void Update() { if (!Seen.Contains("Update")) Seen.Add("Update"); }
            void OnDestroy() => Seen.Add("OnDestroy");
            IEnumerator Later()
            {
                Seen.Add("co:begin");
                yield return new WaitForSeconds(0.5f);
                Seen.Add("co:after " + Time.time.ToString("0.0"));
            }
        }

        [Fact]
        public void MessagesAndCoroutineRunInUnityOrder()
        {
            EngineLoop.Reset();
            Probe.Seen.Clear();
            var go = new GameObject("probe");
            go.AddComponent<Probe>();
            Assert.Equal(new[] { "Awake", "OnEnable" }, Probe.Seen);
            float start = Time.time;
            while (Time.time - start < 0.6f) EngineLoop.RunFrame(0.1f);
            Object.Destroy(go);
            Assert.True(go != null);            // destroyed at the end of the frame, not at once
            EngineLoop.RunFrame(0.1f);
            Assert.True(go == null);
            Assert.Equal(new[] { "Awake", "OnEnable", "Start", "co:begin", "Update" }, Probe.Seen.GetRange(0, 5));
            Assert.StartsWith("co:after", Probe.Seen[5]);
            Assert.Equal("OnDestroy", Probe.Seen[^1]);
        }
    }
}
