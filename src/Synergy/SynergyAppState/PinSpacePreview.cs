/*
 * Holds a sprite with its title for a preview; private setters mean only the constructor assigns
 * them.
 */
using System;
using UnityEngine;

namespace Synergy.SynergyAppState
{
    public class PinSpacePreview
    {
        public Sprite Sprite { get; private set; }
        public String Title { get; private set; }

        public PinSpacePreview(Sprite sprite,String title)
        {
            Sprite = sprite;
            Title = title;
        }
    }
}
