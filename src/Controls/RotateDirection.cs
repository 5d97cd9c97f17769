/*
 * Lists the two rotation directions, CW and CCW, used by controls.
 */
namespace Paprika.Controls
{
	public enum RotateDirection { CW, CCW };
}
