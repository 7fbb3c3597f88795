/*
 * Declares static frame, event and exclusion markers and a debug-output call, plus a private
 * per-event record of tick total, count and name.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using System;

namespace welmeLor {
    public class Profiler {
        //kvp has to be a struct, so it doesn't get boxed
        private struct EventValue : IComparable<EventValue> {
            public long Ticks;
            /// <summary>
            /// The constructor starts Count at zero whatever tick value is passed in.
            /// </summary>
            public int Count;
            public string Name;
            public EventValue(long ticks, string name) {
                Ticks = ticks;
                Count = 0;
                Name = name;
            }

            /// <summary>
            /// The negated compare sorts in descending order, so an event with 500 ticks comes
            /// before one with 200.
            /// </summary>
            public int CompareTo(EventValue v) {
                return -Ticks.CompareTo(v.Ticks);
            }
        }

        public static void BeginFrame() {

        }

        public static void EndFrame() {

        }

        public static void Begin(string eventName) {

        }

        public static void End() {

        }

        public static void BeginExclude() {

        }

        public static void EndExclude() {

        }

        public static void ToDebugOutput() {

        }
    }
}
