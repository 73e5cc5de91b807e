/*
 * Lists the categories an offline progress error can report; Undefined is the default when no
 * category is given.
 */
using System;
using UnityEngine;

namespace BelvoTo.ContentSystem
{
    public enum OfflineErrorType
    {
        Undefined,
        Content,
        ChildContent,
        ContentSpace,
        Environment,
        Procedure,
        TipsAndTricks,
        PPEEquipment,
    }
}
