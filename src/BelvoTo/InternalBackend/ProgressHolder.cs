/*
 * Tracks progress as a tree. A node without children reports the value last set on it. A node with
 * children reports the weighted average of their progress, clamped to 0..1. RunningRequestBundler
 * attaches one shared inner node as a weight-1 child of each requester's node, so a single
 * download's progress shows under every requester.
 */
namespace BelvoTo.InternalBackend {
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    
    public class ProgressHolder {
        private readonly string _debugName;
        private float _progress = 0;

        private readonly List<(float weight, ProgressHolder child)> _children = new List<(float weight, ProgressHolder child)>();
        
        public ProgressHolder(string name) {
            _debugName = name;
        }
        
        /// <summary>
        /// Ignores a non-positive total; 512 of 2048 bytes gives 0.25, and the result is not
        /// clamped here.
        /// </summary>
        public void SetProgress(long bytesRead, long expectedBytes) {
            if (expectedBytes > 0)
                _progress = bytesRead / (float)expectedBytes;
        }

        public void SetProgress(float progress) {
            _progress = progress;
        }

        public void AddChild(float weight, ProgressHolder child) {
            _children.Add((weight, child));
        }

        /// <summary>
        /// Weights 1 and 3 with child progress 1 and 0 give (1*1+3*0)/4 = 0.25, which is also
        /// cached in _progress; all-zero weights yield 0 through the epsilon guard.
        /// </summary>
        public float GetProgress() {
            if (_children.Count > 0) {
                float accumulatedWeight = 0;
                float accumulatedProgress = 0;
                foreach (var (childWeight, childProgressHolder) in _children) {
                    var childProgress = childProgressHolder.GetProgress();
                    accumulatedWeight += childWeight;
                    accumulatedProgress += childWeight * childProgress;
                }

                // Avoid divide by 0 errors
                if (accumulatedWeight < Mathf.Epsilon)
                    accumulatedWeight = Mathf.Epsilon;
                
                accumulatedProgress = Mathf.Clamp01(accumulatedProgress / accumulatedWeight);

                _progress = accumulatedProgress;
            }
            
            return _progress;
        }

        /// <summary>
        /// Dropping the children makes later GetProgress calls return the fixed 1.
        /// </summary>
        public void SetFinished() {
            _children.Clear();
            _progress = 1;
        }

        public override string ToString() {
            var sum = _debugName + ": " + _progress;
            foreach (var child in _children) {
                var childString = "\n" + child.ToString();
                var adjustedChildString = childString.Replace("\n", "\n  ");
                sum += adjustedChildString;
            }

            return sum;
        }
    }
}
