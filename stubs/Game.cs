// Stand-in for the game's own code (Assembly-CSharp.dll): the player, with only the fields that the mod
// and the framework read.
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public bool performingEmote;
        public Animator playerBodyAnimator;
        public bool isPlayerDead;
    }
}
