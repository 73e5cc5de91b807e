/*
 * Data shapes for tips: each Tip has text fields, target platforms, an image and an optional
 * duration. Tips holds the list and an optional defaultDuration.
 */
namespace BelvoTo.InternalBackend {
    using System.Collections.Generic;
    using UnityEngine;
    public class Tip {
        public string id { get; set; }
        public string category { get; set; }
        public string title { get; set; }
        public string shortDescription { get; set; }
        public string longDescription { get; set; }
        public List<string> platforms { get; set; }
        public float? duration { get; set; }
        public string image { get; set; }
    }

    public class Tips {
        public List<Tip> tips { get; set; } = new List<Tip>();
        public float? defaultDuration;
    }
}
