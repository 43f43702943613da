/*
 * Each frame, copies this component's world position and rotation onto the assigned canvas and
 * floating screen so that both follow it. Either target may be left unset or destroyed and is then
 * skipped, and either setter can swap a target at any time.
 */
using UnityEngine;

namespace BELRORIA
{
    public class FlyingHudPositionTracker : MonoBehaviour
    {
        public Canvas canvas;
        public BeatSaberMarkupLanguage.FloatingScreen.FloatingScreen screen;

        internal void SetCanvas(Canvas canvas) => this.canvas = canvas;

        internal void SetScreen(BeatSaberMarkupLanguage.FloatingScreen.FloatingScreen screen) => this.screen = screen;

        private void OnDestroy()
        {
        }

        private void Update()
        {
            if (this.canvas != null)
            {
                this.canvas.transform.SetPositionAndRotation(transform.position, transform.rotation);
            }

            if (this.screen != null)
            {
                this.screen.transform.SetPositionAndRotation(transform.position, transform.rotation);
            }
        }
    }
}
