/*
 * Selects the cross-section profile that ExtrudeShape.GetShape builds for drawn lines.
 */
namespace BelvoTo.DrawingSystem
{
	public enum DrawShapeType
	{
		Pipe = 0,
		LineOneSided = 1,
		LineTwoSided = 2
	}
}
