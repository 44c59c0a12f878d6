// Plain stand-in for the game's two types that the plugin reads by reflection, in the global
// namespace as the game has them.
using UnityEngine;

public class LungProp : MonoBehaviour
{
    // Both true while the apparatus sits in its dock.
    public bool isLungDocked;
    public bool isLungPowered;
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance { get; set; }

    public bool shipIsLeaving;
}
