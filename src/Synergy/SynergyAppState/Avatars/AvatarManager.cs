namespace Synergy.SynergyAppState.Avatars
{
    /// <summary>
    /// Holds the avatar setting type names, modify or add more if it has to be added.
    /// </summary>
    [System.Serializable]
    public enum AvatarSetting
    {
        /// <summary>
        /// Implicitly numbered and serializable, so add new settings only at the end to keep saved
        /// values valid.
        /// </summary>
        LogoVisibility,
        SkinTone,
        ClothingType,
        ClothingColor,
        HairType,
        HairColor,
        Face,
        Eyes,
        Shirt,
        Glasses,
        Hat,
        Beard,
        Stubble
    }

    // Avatar Gender
    public enum Gender
    {
        /// <summary>
        /// Explicit values keep saved gender values stable.
        /// </summary>
        Male = 0,
        Female = 1,
    }

    // Avatar Clothes Types
    public enum ClothesType
    {
        /// <summary>
        /// The prefix groups styles, with f and m entries, and values are positional, so append
        /// rather than insert.
        /// </summary>
        fShirt,
        fSuit,
        fTShirt,
        mShirt,
        mSuit,
        mTShirt,
        mHLShirt,
        mPCShirt
    }

}
