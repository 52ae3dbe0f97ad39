// Stand-in for the ModelReplacementAPI body-replacement framework (ModelReplacementAPI.dll), which runs
// only inside the game: suit registration, the body replacement on a player with its emote and death
// events, and the piece that places the model under the player, with only the members that the mod calls.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using ModelReplacement.AvatarBodyUpdater;
using UnityEngine;

namespace ModelReplacement
{
    public static class ModelReplacementAPI
    {
        private static readonly Dictionary<string, Type> suits = new Dictionary<string, Type>();

        public static void RegisterSuitModelReplacement(string suitNameToReplace, Type bodyReplacementType)
        {
            suits[suitNameToReplace] = bodyReplacementType;
        }

        /// <summary>Puts the player into the suit: its registered body replacement takes the place of any already there.</summary>
        public static void SetPlayerSuit(PlayerControllerB player, string suitName)
        {
            BodyReplacementBase old = player.GetComponent<BodyReplacementBase>();
            if (old != null)
            {
                if (old.replacementModel != null)
                    UnityEngine.Object.Destroy(old.replacementModel);
                UnityEngine.Object.Destroy(old);
            }
            if (suits.TryGetValue(suitName, out Type type))
                player.gameObject.AddComponent(type);
        }
    }

    /// <summary>
    /// Sits on the player. At start it places the model as replacementModel under the player; each frame it
    /// turns the player's performingEmote and isPlayerDead into OnEmoteStart, OnEmoteEnd and OnDeath, the
    /// dead body being the model instantiated again as a separate object.
    /// </summary>
    public abstract class BodyReplacementBase : MonoBehaviour
    {
        public GameObject replacementModel;
        public GameObject replacementDeadBody;
        private GameObject model;
        private PlayerControllerB player;
        private bool wasEmoting;
        private bool wasDead;

        protected abstract GameObject LoadAssetsAndReturnModel();

        protected virtual void OnEmoteStart(int emoteId) { }

        protected virtual void OnEmoteEnd() { }

        protected virtual void OnDeath() { }

        private void Start()
        {
            player = GetComponent<PlayerControllerB>();
            model = LoadAssetsAndReturnModel();
            replacementModel = AvatarUpdater.PlaceUnderPlayer(Instantiate(model), gameObject);
        }

        private void Update()
        {
            if (player.performingEmote != wasEmoting)
            {
                wasEmoting = player.performingEmote;
                if (wasEmoting)
                    OnEmoteStart(player.playerBodyAnimator != null ? player.playerBodyAnimator.GetInteger("emoteNumber") : 0);
                else
                    OnEmoteEnd();
            }
            if (player.isPlayerDead && !wasDead)
            {
                wasDead = true;
                replacementDeadBody = Instantiate(model);
                OnDeath();
            }
        }
    }
}

namespace ModelReplacement.AvatarBodyUpdater
{
    public static class AvatarUpdater
    {
        public static GameObject PlaceUnderPlayer(GameObject model, GameObject player)
        {
            model.SetParent(player);
            return model;
        }
    }
}
