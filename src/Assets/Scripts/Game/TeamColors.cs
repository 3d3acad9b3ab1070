/*
 * Supplies each team's body colour and repaints enemy characters in it. Of turns a team index into
 * a colour from the current art style, and Paint uses it to recolour two shared body materials
 * before swapping them into an enemy's renderers. Paint builds those materials on its first call
 * and then reuses them for every enemy. Only teams 0 and 1 exist. Of clamps any other index, while
 * Paint ignores it.
 */
using Graphite.AI;
using UnityEngine;

namespace Graphite.Game
{
    public static class TeamColors
    {
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly Color[] Grey = { new Color(0.86f, 0.86f, 0.84f), new Color(0.16f, 0.16f, 0.18f) };
        private static readonly Color[] Hue =
        {
            new Color(0.42f, 0.6f, 0.98f), // blue
            new Color(0.92f, 0.26f, 0.24f), // red
        };
        private static Material[] _body;

        // Team body color. The classic style uses plain greys; the pastel style tints them with the team hue.
        public static Color Of(int team, bool forUi = false)
        {
            // Out-of-range teams fall to the nearest one, so -3 reads as team 0 and 5 as team 1.
            team = Mathf.Clamp(team, 0, 1);
            if (!ArtStyle.IsPastel) return Grey[team];
            // In pastel, team 0 takes its brightness from a mid grey instead of its own light
            // grey, while team 1 keeps its dark grey as the reference.
            var raw = team == 0 ? new Color(0.6f, 0.6f, 0.6f) : Grey[team];
            // UI callers get the pure hue, and bodies get the hue run through
            // ArtStyle.MatchBrightness against raw.
            return forUi ? Hue[team] : ArtStyle.MatchBrightness(Hue[team], raw);
        }

        // Swaps the enemy body material for the shared per-team body and picks the matching eye material.
        public static void Paint(EnemyAI ai, int team)
        {
            if (ai == null || team < 0 || team > 1) return;
            var a = GraphiteAssets.I;
            if (_body == null)
            {
                // Created once and shared by every painted enemy. Team 0 is copied from the paper
                // material and team 1 from the ink material.
                _body = new[] { new Material(a.enemyPaper) { name = "Team_Pencils" }, new Material(a.enemyInk) { name = "Team_Inks" } };
            }
            // Both team colours are reapplied on each call, so they follow the current Of result,
            // for example after ArtStyle.IsPastel changes.
            for (var t = 0; t < 2; t++) _body[t].SetColor(BaseColorId, Of(t));
            // The light team 0 body gets the dark eyes, and team 1 gets the normal ones.
            var eyes = team == 0 ? a.enemyEyesDark : a.enemyEyes;
            var m = ai.GetComponent<Mannequin>();
            var socket = m != null ? m.weaponSocket : null;
            foreach (var r in ai.GetComponentsInChildren<Renderer>(true))
            {
                // Weapon meshes keep their own materials.
                if (socket != null && r.transform.IsChildOf(socket)) continue;
                var mats = r.sharedMaterials;
                var hit = false;
                for (var i = 0; i < mats.Length; i++)
                {
                    // Matching either team body as well as the ink template lets an enemy that was
                    // already painted be repainted to the other team.
                    if (mats[i] == a.enemyInk || mats[i] == _body[0] || mats[i] == _body[1])
                    {
                        mats[i] = _body[team]; hit = true;
                    }
                    else if (mats[i] == a.enemyEyes || mats[i] == a.enemyEyesDark)
                    {
                        mats[i] = eyes; hit = true;
                    }
                }
                // sharedMaterials hands back a copy of the array, so edits only take effect when
                // it is assigned back. Renderers with no match are left untouched.
                if (hit) r.sharedMaterials = mats;
            }
        }
    }
}
