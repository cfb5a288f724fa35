/*
 * Toggles an avatar animator and a sidebar animator together from one call. Each animator gets its
 * trigger fired and its bool parameter flipped, so the two stay in step as long as their bools
 * start equal. Nothing happens unless both animators are assigned.
 */
using UnityEngine;

namespace Anim.Sidebar
{
    public class AnimatorTrigger : MonoBehaviour
    {
        [SerializeField] private Animator avatarAnimator;
        [SerializeField] private string avatarIsActive = "IsActive";

        [SerializeField] private Animator sidebarAnimator;
        [SerializeField] private string sidebarIsActive = "IsActive";

        [SerializeField] private string avatarTrigger = "Click";
        [SerializeField] private string sidebarTrigger = "Click";


        public void ToggleBool()
        {
            if (avatarAnimator == null || sidebarAnimator == null) return;

            avatarAnimator.SetTrigger(avatarTrigger);
            sidebarAnimator.SetTrigger(sidebarTrigger);

            var avatarBool = avatarAnimator.GetBool(avatarIsActive);
            avatarAnimator.SetBool(avatarIsActive, !avatarBool);

            var sidebarBool = sidebarAnimator.GetBool(sidebarIsActive);
            sidebarAnimator.SetBool(sidebarIsActive, !sidebarBool);
        }
    }
}
