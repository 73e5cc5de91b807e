/*
 * Hands out square regions of the unit UV square in power-of-two sizes. A block of side 0.5^c is
 * one quadrant of a block from the next larger category, which is split on demand. GetSpace
 * returns each block twice: first with flip false, then the same corner with flip true.
 */
using UnityEngine;

namespace Modules.TextureScanSystem {

        public class UvMapArray
        {
            /// <summary>
            /// Category c holds squares of side 0.5^c; a width of 1024 gives 10 categories.
            /// </summary>
            private int _categoryCount;
            /// <summary>
            /// Next free quadrant (0 to 3) of each category's current parent block; 4 means a new
            /// parent must be split. For category 0 the value is 0 while the whole square is free.
            /// </summary>
            private int[] _subIndex;
            private Vector2[] _botLeft;
            private bool[] _flip;
            private Vector2[] _flipBotLeft;

            public UvMapArray(int textureWidth)
            {
                _categoryCount = Mathf.RoundToInt(Mathf.Log(textureWidth, 2));
                _subIndex = new int[_categoryCount];
                _botLeft = new Vector2[_categoryCount];
                _flip = new bool[_categoryCount];
                _flipBotLeft = new Vector2[_categoryCount];
                Reset();
            }

            public void Reset()
            {
                for (int i = 0; i < _categoryCount; i++)
                {
                    _subIndex[i] = 4;
                    _botLeft[i] = Vector2.zero;
                    _flip[i] = false;
                    _flipBotLeft[i] = Vector2.zero;
                }

                _subIndex[0] = 0;
                _botLeft[0] = Vector2.zero;
                _flip[0] = false;
            }

            /// <summary>
            /// Expects a negative exponent: -2 becomes category 2 with side 0.25. Positive values
            /// clamp to the whole square.
            /// </summary>
            internal bool GetSpace(int sizeCategory, out Vector2 botLeft, out float width, out float height, out bool flip)
            {
                sizeCategory = -sizeCategory;
                sizeCategory = Mathf.Max(0, sizeCategory);
                sizeCategory = Mathf.Min(_categoryCount - 1, sizeCategory);
                width = height = Mathf.Pow(0.5f, sizeCategory);

                if (_flip[sizeCategory])
                {
                    flip = true;
                    botLeft = _flipBotLeft[sizeCategory];
                    _flip[sizeCategory] = false;
                    return true;
                }

                flip = false;
                if (GetBlock(sizeCategory, width, out botLeft))
                {
                    _flip[sizeCategory] = true;
                    _flipBotLeft[sizeCategory] = botLeft;
                    return true;
                }

                return false;
            }

            private bool GetBlock(int sizeCategory, float size, out Vector2 botLeft)
            {
                botLeft = _botLeft[sizeCategory];
                if (sizeCategory == 0)
                {
                    if (_subIndex[0] > 0)
                        return false;
                    _subIndex[0] = 1;
                    return true;
                }

                int subIndex = _subIndex[sizeCategory];
                if (subIndex < 4)
                {
                    // Bit 0 picks x and bit 1 picks y, so quadrants 1, 2 and 3 sit at (size,0),
                    // (0,size) and (size,size) from the parent corner.
                    botLeft = _botLeft[sizeCategory] + new Vector2(size * (subIndex & 1), size * ((subIndex >> 1) & 1));
                    _subIndex[sizeCategory]++;
                    return true;
                }

                // The parent is used up, so a new block is taken from the next larger category,
                // recursing up to category 0; failure there means the square is full.
                if (!GetBlock(sizeCategory - 1, size * 2, out botLeft))
                {
                    return false;
                }

                _botLeft[sizeCategory] = botLeft;
                _subIndex[sizeCategory] = 1;
                return true;
            }

            public static int SafeCategory(float size)
            {
                // A zero or negative size becomes Epsilon and maps to a very negative category,
                // which GetSpace clamps to the smallest. A size of 0.3 rounds from about -1.74 to
                // -2.
                size = Mathf.Max(size, Mathf.Epsilon);
                return Mathf.RoundToInt(Mathf.Log(size, 2));
            }
        }
}
