/*
 * Equipment categories an EquipmentEntry can carry; TagsFromEquipmentType looks entries up by
 * these values, and Undefined is the zero default.
 */
namespace Synergy.Common.Multiplayer.Avatars
{
    public enum EquipmentType
    {
        Undefined = 0,
        Hats = 1,
        Shirts = 2,
        Glasses = 3,
        Gloves = 4,
        EarMuffs = 5,
        FaceMasks = 6,
        Vests = 7,
        Head = 8,
        Hair = 9,
        Eyes = 10,
        Beard = 11,
        Suit = 12,
        UnderGlove = 13,
        Shoes = 14,
        Stubble = 15,
        HEADSET_BASE = 16,
        FACE_TEXTURE = 17,
        LEFT_ARM = 18,
    }
}
