/*
 * Estimates how far the present moment lies between two network updates. Each UpdateInterval call
 * measures the real time since the previous call and stores it in a ten-slot window. GetScalar
 * divides the time since the last update by the window's mean and clamps the result to 0..1. While
 * the window is filling, intervals over one second are skipped, at most twice in the object's
 * lifetime; once the window is full, the oldest value shifts out for each new one.
 */
using UnityEngine;

namespace BelvoTo.Multiplayer.Utilities
{
    public class LerpCalculator
    {
        const int SizeOfIntervalAverageArray = 10;
        const int MaximumTooLargeInterval = 2;
        const float TooLargeInterval = 1;

        /// <summary>
        /// Starts at 0, so the first measured interval is the whole time since startup. It is
        /// dropped if it exceeds one second while a skip remains.
        /// </summary>
        private float _lastTime;
        private float _avarageInterval;

        float[] _intervalArray;
        int _intervalArrayIndex;

        int _didNotAddCounter;

        public LerpCalculator()
        {
            AllocateIntervalAverageArray(SizeOfIntervalAverageArray);
        }

        public void UpdateInterval()
        {
            float intervalValue = CalculateIntervalValue();

            AddInterval(intervalValue);

            _avarageInterval = GetAverageInterval();
        }

        public float GetScalar()
        {
            // If the average is 0.1 s and 0.05 s have passed since the last update, this gives
            // 0.5; after 0.2 s it stays clamped at 1.
            return Mathf.Clamp01((Time.realtimeSinceStartup - _lastTime) / _avarageInterval);
        }
        
        private float CalculateIntervalValue()
        {
            float now = Time.realtimeSinceStartup;
            float intervalResult = now - _lastTime;
            _lastTime = now;
            return intervalResult;
        }

        private void AllocateIntervalAverageArray( int size )
        {
            _intervalArray = new float[size];
            _intervalArrayIndex = 0;
        }

        private void AddInterval( float interval )
        {
            if( _intervalArrayIndex < SizeOfIntervalAverageArray )
            {
                // Counts toward the two-skip limit; once two intervals have been skipped, large
                // values are stored like any other.
                if( interval > TooLargeInterval && _didNotAddCounter < MaximumTooLargeInterval )
                {
                    //is too large, ignore it
                    _didNotAddCounter += 1;
                    return;                          
                }

                _intervalArray[_intervalArrayIndex++] = interval;
            }
            else
            {
                // Shifts the window left by one, dropping the oldest interval. Once the window is
                // full, large intervals are no longer filtered.
                for( int i = 0; i < SizeOfIntervalAverageArray - 1; i++ )
                {
                    _intervalArray[i] = _intervalArray[i + 1];
                }
                _intervalArray[SizeOfIntervalAverageArray - 1] = interval;
            }
        }

        private float GetAverageInterval()
        {
            // Divides by the number of filled slots, so a partly filled window averages only real
            // entries. With no entries, the sum 0 divided by 1 gives 0.
            int intervalCount = _intervalArrayIndex == 0 ? 1 : _intervalArrayIndex;
            float avarageValue = 0;
            for( int i = 0; i < _intervalArrayIndex; i++ )
            {
                avarageValue += _intervalArray[i];
            }

            return avarageValue / intervalCount;
        }

    }
}
