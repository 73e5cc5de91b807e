/// <summary>
/// Payload wrapping one integer, set by the constructor and writable afterward.
/// </summary>
public class IntegerMessage
{
    public int integer;

	public IntegerMessage(int _integer)
	{
		this.integer = _integer;
	}
}
