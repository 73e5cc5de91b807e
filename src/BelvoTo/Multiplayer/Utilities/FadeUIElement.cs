/*
 * Each time the object is enabled, it sets every active child Graphic to full opacity, waits
 * FadingStartDelay seconds, then lowers alpha linearly over FadeDuration seconds. Disabling the
 * object stops the fade wherever it is.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace BelvoTo.Multiplayer.Utilities
{
    public class FadeUIElement: MonoBehaviour
    {
        /// <summary>
        /// Never assigned, so it stays 0 and the fade ends fully transparent.
        /// </summary>
        private float _toAlpha;
        public float FadingStartDelay = 4f;
        public float FadeDuration = 2f;
        
        private float _fromAlpha = 1;
        private Graphic[] _graphics;
        private void OnEnable() {
            // Collected again on each enable; only Graphics on active children are found.
            _graphics = GetComponentsInChildren<Graphic>();
            
            StartCoroutine( Fade() );
        }

        private IEnumerator Fade() {
            foreach (var g in _graphics) {
                g.color = new Color( g.color.r, g.color.g, g.color.b, _fromAlpha );
            }
            
            yield return new WaitForSeconds( FadingStartDelay );
            var alpha = _fromAlpha;
            while( alpha > _toAlpha ) {
                // With FadeDuration 2, alpha drops by 0.5 per second, so going from 1 to 0 takes
                // about 2 seconds. The last step can push alpha below zero, which the loop after
                // this one sets back to _toAlpha.
                alpha -=  Time.deltaTime / FadeDuration;
                foreach (var p in _graphics) {
                    p.color = new Color( p.color.r, p.color.g, p.color.b, alpha );
                }
                yield return null;
            }
            foreach (var g in _graphics) {
                g.color = new Color( g.color.r, g.color.g, g.color.b, _toAlpha );
            }
        }

        private void OnDisable() {
            StopAllCoroutines();
        }
    }
}
