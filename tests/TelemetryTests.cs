/*
 * TelemetryManager is tested against a backend server that each test starts on a free local port,
 * with the engine running in real time and a UnitySystem object present. Manager builds the
 * telemetry object and fills the manager's private Endpoints and Parsers lists through reflection.
 * Initialize then names the endpoint and parser types and an interval of 2. Wait turns the
 * manager's callback methods into blocking calls by running engine frames until the callback
 * delivers a result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using BelvoTo.ContentSystem.Testing;
using BelvoTo.Telemetry;
using BelvoTo.UnityHook;
using Microsoft.AspNetCore.Builder;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace App.Tests
{
    public class TelemetryTests : TestBase
    {
        readonly WebApplication _backend;

        public TelemetryTests()
        {
            // Port 0 lets the system choose a free port; the real address is read later from the
            // server's Urls.
            _backend = BackendServer.Start("http://127.0.0.1:0", System.IO.Path.Combine(TempDir, "backend"));
            Engine.RealTime = true;
            new GameObject("System", typeof(UnitySystem));
        }

        public override void Dispose()
        {
            // The async disposal runs on the thread pool and the test blocks until the server has
            // stopped.
            Task.Run(() => _backend.DisposeAsync().AsTask()).Wait();
            base.Dispose();
        }

        // The scene's telemetry object: the manager with its endpoint and parser components listed.
        static TelemetryManager Manager<TEndpoint, TParser>() where TEndpoint : Component where TParser : Component
        {
            var go = new GameObject("Telemetry");
            var manager = go.AddComponent<TelemetryManager>();
            // Each private instance field gets a one-item list holding the component just added to
            // the same object.
            foreach (var (field, component) in new[] { ("Endpoints", (Component)go.AddComponent<TEndpoint>()), ("Parsers", go.AddComponent<TParser>()) })
                typeof(TelemetryManager).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(manager, new List<Component> { component });
            return manager;
        }

        TelemetryManager Synergy()
        {
            var manager = Manager<SynergyTestEndpoint, SynergyTestParser>();
            // The /telemetry route on the backend's actual address, the two type names matching
            // the added components, and 2 as the last argument.
            manager.Initialize(_backend.Urls.First() + "/telemetry", "app", "key", null,
                typeof(SynergyTestEndpoint).FullName, typeof(SynergyTestParser).FullName, 2);
            return manager;
        }

        static T Wait<T>(Action<Action<T>> call) where T : class
        {
            T result = null;
            call(r => result = r);
            // The result must be non-null, so a callback that delivers null never ends the wait;
            // the unknown-device check uses its own callback for that reason.
            Assert.True(Engine.RunUntil(() => result != null, 600));
            return result;
        }

        [Fact]
        public void Newest_values_for_all_and_one_device_are_served_and_polled()
        {
            var manager = Synergy();
            var all = Wait<List<Telemetry>>(r => manager.GetNewestTelemetryForAll(r));
            Assert.Equal(new[] { "boiler-level", "pump1-pressure", "pump1-temperature" }, all.Select(t => t.DeviceName).OrderBy(n => n));
            Assert.True(manager.TelemetryInitialized);

            var pressure = Wait<Telemetry>(r => manager.GetNewestTelemetryForID("pump1-pressure", r));
            Assert.InRange(pressure.Value, 2.5f, 3.5f);
            // The direct fetch must give a timestamp within 5 seconds of the one already fetched.
            Assert.Equal(pressure.UtcTimeStamp, Wait<Telemetry>(r => manager.GetNewestTelemetryForIdDirect("pump1-pressure", r)).UtcTimeStamp, TimeSpan.FromSeconds(5));

            int polls = 0;
            manager.NewTelemetryAvailable += () => polls++;
            // At least two NewTelemetryAvailable events must follow, and the next value must be
            // newer.
            Assert.True(Engine.RunUntil(() => polls >= 2, 600));
            Assert.True(Wait<Telemetry>(r => manager.GetNewestTelemetryForID("pump1-pressure", r)).UtcTimeStamp > pressure.UtcTimeStamp);

            // The "none" sentinel tells a null reply apart from no reply at all.
            var unknown = "none";
            manager.GetNewestTelemetryForID("pump9-speed", t => unknown = t?.DeviceName);
            Assert.True(Engine.RunUntil(() => unknown == null, 600));
        }

        [Fact]
        public void Two_overlapping_time_spans_are_merged_without_duplicates()
        {
            var manager = Synergy();
            var now = DateTime.UtcNow;
            // Truncates now to a whole second; for example, 12:00:07.600 becomes 12:00:07.000.
            var t = new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
            var first = Wait<List<Telemetry>>(r => manager.GetTelemetryForTimeSpan("boiler-level", t.AddSeconds(-60), t.AddSeconds(-30), r));
            // Entries fall on whole seconds strictly inside the span: -59 s through -31 s makes
            // 29.
            Assert.Equal(29, first.Count);

            var second = Wait<List<Telemetry>>(r => manager.GetTelemetryForTimeSpan("boiler-level", t.AddSeconds(-45), t.AddSeconds(-10), r));
            // The second span overlaps the first by -45 to -30 s, yet each timestamp appears once,
            // and the entries run from -44 s to -11 s.
            Assert.Equal(second.Count, second.Select(x => x.UtcTimeStamp).Distinct().Count());
            Assert.Equal(t.AddSeconds(-44), second.First().UtcTimeStamp);
            Assert.Equal(t.AddSeconds(-11), second.Last().UtcTimeStamp);
        }

        [Fact]
        public void Active_alarms_of_the_debug_endpoint_are_listed_after_a_poll()
        {
            var manager = Manager<DebugTelemetryEndpoint, DebugTelemetryParser>();
            // The debug endpoint needs no URL, app or key.
            manager.Initialize(null, null, null, null, typeof(DebugTelemetryEndpoint).FullName, typeof(DebugTelemetryParser).FullName, 2);
            Assert.Equal(8, Wait<List<Telemetry>>(r => manager.GetNewestTelemetryForAll(r)).Count);

            List<TelemetryAlarm> alarms = null;
            // Asks for the active alarms again on each check until a poll has produced at least
            // one.
            Assert.True(Engine.RunUntil(() => { manager.GetActiveAlarms(a => alarms = a); return alarms.Count > 0; }, 600));
            Assert.All(alarms, a => Assert.Equal("Active", a.State));
        }
    }
}
