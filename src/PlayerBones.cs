/*
 * Holds a snapshot of a player's humanoid bone transforms, looked up once through the Animator's
 * human bone mapping. Find fills in whatever it can and returns a record even when the player, the
 * animator or a humanoid rig is missing, so callers check Valid or the individual fields.
 * GetSpineChain copies the spine bones that are present into an array the caller owns, without
 * allocating.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace VikingEyes
{
    /// <summary>The bones the body animates, plus the transform <see cref="BodyPresence"/> drives.</summary>
    internal sealed class PlayerBones
    {
        public Player Player;
        public Animator Animator;
        /// <summary>
        /// The transform of the player's visual object. It is null when GetVisual returns none.
        /// </summary>
        public Transform Visual;

        public Transform Hips;
        public Transform Spine;
        public Transform Chest;
        public Transform UpperChest;
        public Transform Neck;
        public Transform Head;

        public Transform LeftShoulder, RightShoulder;
        public Transform LeftUpperArm, RightUpperArm;
        public Transform LeftLowerArm, RightLowerArm;
        public Transform LeftHand, RightHand;

        /// <summary>
        /// Valid needs only the player, the animator and the head. Other bones can still be null,
        /// for example UpperChest on rigs that don't map it.
        /// </summary>
        public bool Valid => Player != null && Animator != null && Head != null;

        /// <summary>Resolves the bones; never throws, leaves unfound bones null.</summary>
        public static PlayerBones Find(Player player)
        {
            var bones = new PlayerBones { Player = player };
            if (player == null)
            {
                return bones;
            }

            GameObject visual = player.GetVisual();
            bones.Visual = visual != null ? visual.transform : null;
            // Without a visual object, the animator is searched for under the player itself.
            bones.Animator = visual != null ? visual.GetComponentInChildren<Animator>() : player.GetComponentInChildren<Animator>();

            Animator animator = bones.Animator;
            // A non-human animator has no bone mapping, so Find returns with only Player, Visual
            // and Animator set.
            if (animator == null || !animator.isHuman)
            {
                return bones;
            }

            bones.Hips = animator.GetBoneTransform(HumanBodyBones.Hips);
            bones.Spine = animator.GetBoneTransform(HumanBodyBones.Spine);
            bones.Chest = animator.GetBoneTransform(HumanBodyBones.Chest);
            bones.UpperChest = animator.GetBoneTransform(HumanBodyBones.UpperChest);
            bones.Neck = animator.GetBoneTransform(HumanBodyBones.Neck);
            bones.Head = animator.GetBoneTransform(HumanBodyBones.Head);
            bones.LeftShoulder = animator.GetBoneTransform(HumanBodyBones.LeftShoulder);
            bones.RightShoulder = animator.GetBoneTransform(HumanBodyBones.RightShoulder);
            bones.LeftUpperArm = animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            bones.RightUpperArm = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
            bones.LeftLowerArm = animator.GetBoneTransform(HumanBodyBones.LeftLowerArm);
            bones.RightLowerArm = animator.GetBoneTransform(HumanBodyBones.RightLowerArm);
            bones.LeftHand = animator.GetBoneTransform(HumanBodyBones.LeftHand);
            bones.RightHand = animator.GetBoneTransform(HumanBodyBones.RightHand);
            return bones;
        }

        /// <summary>Fills <paramref name="buffer"/> with the spine chain that bends with a look target.</summary>
        public int GetSpineChain(Transform[] buffer)
        {
            // The chain bends with a look target, lowest to highest.
            int used = 0;
            // Missing bones are skipped, so the chain is packed: with no UpperChest and a buffer
            // of 3 it returns 2 (Spine, Chest). A shorter buffer drops the upper bones.
            if (Spine != null && used < buffer.Length)
            {
                buffer[used++] = Spine;
            }
            if (Chest != null && used < buffer.Length)
            {
                buffer[used++] = Chest;
            }
            if (UpperChest != null && used < buffer.Length)
            {
                buffer[used++] = UpperChest;
            }
            // The count tells how many leading buffer slots are valid. Later slots are not cleared
            // and keep whatever they held before.
            return used;
        }
    }
}
