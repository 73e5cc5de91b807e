/*
 * Feeds a USGraph with generated test data and lets two inspector flags drive redraws and
 * removals. Start builds a 500-point random walk, overwrites its first five points with a spike,
 * and adds it under the label "SimpleData" followed by a counter. Update reruns Start with the
 * counter incremented when redraw is set, and removes the line whose number is ToRemove when
 * remove is set.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

namespace BelvoTo.GraphFramework.Test
{
    public class TestDataGeneratoru : MonoBehaviour
    {
        public GraphDrawer graph;

        public USGraph USgraph;

        List<Vector2> SimpleData = new List<Vector2>();

        public int ToRemove = 1;

        public bool redraw;

        public bool remove;

        /// <summary>
        /// Suffix for line labels. It starts at 1, so the first line is "SimpleData1", and each
        /// redraw increments it so the new label does not hit the duplicate check in
        /// MakeNewGraphLine, which throws.
        /// </summary>
        private int i = 1;

        void Start()
        {
            var num = 500;
            SimpleData = GenerateDataLineLarge(num);
            // Points 0 to 4 get x = (index + 1) / 500, so point 4 and the untouched point 5 share
            // x = 0.01. The 200 and -200 values form a spike that usually dominates the auto-sized
            // y range.
            SimpleData[0] = new Vector2(1*(1f/num), 1);
            SimpleData[1] = new Vector2(2*(1f/num), 1);
            SimpleData[2] = new Vector2(3*(1f/num), 200);
            SimpleData[3] = new Vector2(4*(1f/num), -200);
            SimpleData[4] = new Vector2(5*(1f / num), 1);

            // All four bounds are zero (000 is just 0), so NormalizeData sizes both axes from the
            // data.
            USgraph.MakeNewGraphLine(SimpleData, "SimpleData"+i, Color.white,0,000,0,000);
        }

        public void Update()
        {
            // Each flag is cleared before it acts, so one toggle in the inspector triggers one
            // action.
            if (redraw)
            {
                redraw = false;
                i++;
                Start();
            }
            if (remove)
            {
                remove = false;
                // RemoveLine returns false for an unknown label, so a ToRemove that was never
                // drawn or was already removed does nothing.
                USgraph.RemoveLine("SimpleData" + ToRemove);
            }

        }

        List<Vector2> GenerateRandomData(int samples)
        {
            var tempData = new List<Vector2>();
            tempData.Add(new Vector2(0, Random.Range(0f, 1f)));
            for (int i = 1; i < samples; i++)
            {
                tempData.Add(new Vector2((float)i / (float)samples, Random.Range(0f, 1f)));
            }
            return tempData;
        }

        List<Vector2> GenerateDataLineNormal(int samples)
        {
            var tempData = new List<Vector2>();
            tempData.Add(new Vector2(0, 0.5f));
            for (int i = 1; i < samples; i++)
            {
                // Random walk starting at 0.5 with steps of up to ±0.01; x runs from 0 to (samples
                // - 1) / samples.
                tempData.Add(new Vector2((float)i / (float)samples, tempData[i-1].y + Random.Range(-0.01f, 0.01f)));
            }
            return tempData;
        }

        List<Vector2> GenerateDataLineLarge(int samples)
        {
            var tempData = new List<Vector2>();
            tempData.Add(new Vector2(0, 0));
            for (int i = 1; i < samples; i++)
            {
                tempData.Add(new Vector2((float)i / (float)samples, tempData[i - 1].y + Random.Range(-90f, 90f)));
            }
            return tempData;
        }

        List<Vector2> GenerateDataLineLargeXRandomLarge(int samples)
        {
            var tempData = new List<Vector2>();
            tempData.Add(new Vector2(-20, 0));
            for (int i = 1; i < samples; i++)
            {
                // x starts at -20 and grows by 0.5 to 20 each step, so it is strictly increasing
                // but unevenly spaced.
                tempData.Add(new Vector2( tempData[i - 1].x + Random.Range(0.5f, 20), tempData[i - 1].y + Random.Range(-90f, 90f)));
            }
            return tempData;
        }

        void DebugVisualizeData(List<Vector2> data)
        {
            foreach (var v2 in data)
            {
                // Draws a unit ray along z at each point, which stays in the scene view for 50
                // seconds.
                Debug.DrawRay(v2, Vector3.forward, Color.blue, 50f);
            }
        }
    }
}
