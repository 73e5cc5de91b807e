/*
 * Lazily creates one shared scene GameObject on first read of StaticInstance.
 */
using UnityEngine;

namespace BelvoTo.ContentSystem.UI
{
    public class ViewerUIParent
    {
        private static GameObject _instance;

        public static GameObject StaticInstance
        {
            get
            {
                // Unity's null check is true for a destroyed object too, so it is recreated.
                if (_instance == null)
                {
                    CreateNewInstance();
                }

                return _instance;
            }
        }

        private static void CreateNewInstance()
        {
            _instance = new GameObject("ViewerUIParent");
        }
    }
}
