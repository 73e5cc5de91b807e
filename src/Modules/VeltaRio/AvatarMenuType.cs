/*
 * Lists the four avatar menu categories with fixed integer values.
 */
namespace Modules.VeltaRio
{
    public enum AvatarMenuType
    {
        Face = 0,
        Hair = 1,
        Clothes = 2,
        Accessory = 3,
    }
}
