using System;

/// <summary>
/// Receives the implementation type chosen for an interface type.
/// </summary>
public interface IImplementationsListener
{
	/// <summary>
	/// Maps an interface type to the implementation type chosen for it.
	/// </summary>
	void SetInterfaceImplementation(Type interfaceType, Type implementationType);
}
