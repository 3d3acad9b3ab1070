/*
 * Calls menu.TickOnline once a frame from Update, and does nothing while menu is unassigned or
 * destroyed.
 */
using Graphite.Game;
using UnityEngine;
using UnityEngine.UI;
using Graphite.Online;

namespace Graphite.UI
{
    public class OnlineMenuDriver : MonoBehaviour
    {
        public MenuUI menu;
        private void Update() { if (menu != null) menu.TickOnline(); }
    }
}
