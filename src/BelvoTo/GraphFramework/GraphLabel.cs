/*
 * Holds inspector references to a label's template root and text.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BelvoTo.GraphFramework
{
    public class GraphLabel : MonoBehaviour
    {
        public GameObject TemplateRoot;
        public Text LabelText;
    }
}
