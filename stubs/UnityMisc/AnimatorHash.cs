// Stand-in for Unity's Animator (UnityEngine): parameters set by their hash id.
namespace UnityEngine
{
    public partial class Animator
    {
        public void SetFloat(int id, float value) => _parameters[id] = value;
    }
}
