/// <summary>
/// Payload pairing an object with a layer name; both fields start null.
/// </summary>
public class HighLightMessage
{
    public object gameobject;
    public string layer;
    public HighLightMessage()
    {
        
    }
}
