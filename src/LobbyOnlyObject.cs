/*
 * Declares a component with no fields or methods, so attaching it adds no behaviour.
 */
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

public class LobbyOnlyObject : MonoBehaviour
{
   
}
