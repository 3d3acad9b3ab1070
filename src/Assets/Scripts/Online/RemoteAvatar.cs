/*
 * Shows another player from replicated snapshots. Create stores the id, name, team, look and
 * StateBuffer, and builds no body yet. Each Tick samples the buffer at a render time. It builds
 * the body with a sketch-in when needed, then places it and drives the mannequin pose, reload,
 * weapon scale and footsteps. Bodies are copies of cached inactive templates chosen by body team.
 * Die ragdolls the body and detaches it so it can erase on its own, and _dead stops Tick from
 * showing the avatar again until Respawn. Decals are always detached before a body is destroyed.
 */
using Graphite.AI;
using Graphite.Weapons;
using UnityEngine;

namespace Graphite.Online
{
    /// <summary>
    /// One other player: the same sketch mannequin driven by snapshot interpolation instead of
    /// input. A remote is purely visual: it has no movement or gun controller and ignores hits.
    /// It exposes AimPoint/EyePoint/HeadPosition so a local camera or cursor can target it.
    /// </summary>
    public class RemoteAvatar : MonoBehaviour, ICombatant
    {
        /// <summary>
        /// Static cache shared by every avatar and filled lazily by Template, so each body type is
        /// built only once per run.
        /// </summary>
        static readonly GameObject[] _templates = new GameObject[3];   // [0] ink, then Pencils/Inks
        /// <summary>
        /// Two materials copied once from the enemy paper and ink materials; index 0 is the Pencils
        /// side and index 1 is the Inks side.
        /// </summary>
        static Material[] _teamBody;

        public byte Id { get; private set; }
        public string PlayerName { get; set; }
        public byte Team { get; set; }
        public string UgsId { get; set; }

        /// <summary>Cosmetic look applied over the body.</summary>
        string _look;
        /// <summary>
        /// Template maps -1 to the plain ink slot; SetLook compares against this value to decide
        /// whether to rebuild.
        /// </summary>
        int _bodyTeam = -1;   // host-authoritative: which body this avatar wears (-1 = none/plain ink)

        /// <summary>
        /// Starts at 0 on the first reloading tick and grows by dt/2.2, capped at 0.97; after 1.1 s
        /// of reloading it reads 0.5.
        /// </summary>
        float _reload = -1f;   // locally simulated reload progress, -1 = not reloading
        /// <summary>
        /// -1 never matches a replicated weapon index, so the next Tick after a body is built
        /// reshapes the weapon.
        /// </summary>
        int _shownWeapon = -1;
        public StateBuffer Buffer { get; private set; }
        public PlayerState Shown { get; private set; }
        public bool Visible { get; private set; }
        public string Name => PlayerName;
        public bool IsAlive => !_dead && Visible;
        public Vector3 Position => transform.position;
        /// <summary>
        /// Falls back to a fixed height above the root when there is no body, for example after
        /// death or before the first alive sample.
        /// </summary>
        public Vector3 AimPoint => _body != null && _body.chest != null
            ? _body.chest.position + Vector3.up * 0.22f : transform.position + Vector3.up * 1.3f;
        public Vector3 EyePoint => HeadPosition;
        public Vector3 Velocity => Shown.vel;
        public MatchEntry Entry => null;
        public void TakeHit(float damage, Vector3 from, ICombatant attacker) { }
        public Vector3 HeadPosition => _body != null && _body.head != null
            ? _body.head.position + Vector3.up * 0.11f : transform.position + Vector3.up * 1.7f;
        public Transform Muzzle => _body != null ? _body.muzzle : null;

        bool _dead;
        bool _sketching;
        Mannequin _body;
        Camera _cam;

        /// <summary>
        /// Builds no mannequin; the first Tick with an alive sample builds one with a sketch-in.
        /// </summary>
        public static RemoteAvatar Create(byte id, string name, byte team, string look,
                                          StateBuffer buffer, int bodyTeam)
        {
            var go = new GameObject("Remote " + name);
            var r = go.AddComponent<RemoteAvatar>();
            r.Id = id;
            r.PlayerName = name;
            r.Team = team;
            r._look = look;
            r._bodyTeam = bodyTeam;
            r.Buffer = buffer;
            return r;
        }

        static GameObject Template(int bodyTeam)
        {
            // Slot 0: the plain ink body (no team); slots 1 and 2: the Pencils and Inks team bodies.
            var a = GraphiteAssets.I;
            // Mapping: -1 gives slot 0, team 0 gives slot 1, team 1 gives slot 2, and any team
            // above 1 is clamped to slot 2.
            int slot = bodyTeam < 0 ? 0 : 1 + Mathf.Clamp(bodyTeam, 0, 1);
            if (_templates[slot] != null) return _templates[slot];
            if (slot == 0)
            {
                _templates[0] = MakeTemplate("Remote Ink", a.enemyInk, a.enemyEyes);
                return _templates[0];
            }
            int side = slot - 1;
            if (_teamBody == null)
                _teamBody = new[] { new Material(a.enemyPaper) { name = "Remote_Pencils" }, new Material(a.enemyInk) { name = "Remote_Inks" } };
            // Tints the copied material with the team colour just before the slot's template is
            // made; a cached slot returns earlier and skips this.
            _teamBody[side].SetColor("_BaseColor", Game.TeamColors.Of(side, false));
            _templates[slot] = MakeTemplate("Remote " + NetConst.TeamNames[side], _teamBody[side],
                side == 0 ? a.enemyEyesDark : a.enemyEyes);
            return _templates[slot];
        }

        static GameObject MakeTemplate(string name, Material body, Material eyes)
        {
            var go = new GameObject(name + " (template)");
            // Kept inactive so the template is never shown in the scene; BuildBody activates each
            // copy it makes.
            go.SetActive(false);
            Mannequin.Build(go, false, body, eyes, GraphiteAssets.I.weaponDark, false);
            return go;
        }

        /// <summary>Host-authoritative look + body team: rebuilds the mannequin when either changed.</summary>
        public void SetLook(string look, int bodyTeam)
        {
            // No change means no rebuild, so repeated host updates with the same look cost
            // nothing.
            if (look == _look && bodyTeam == _bodyTeam) return;
            _look = look;
            _bodyTeam = bodyTeam;
            // With no body, or while dead, only the fields change; the next BuildBody picks up the
            // new look.
            if (_body != null && !_dead)
            {
                DropBody(true);
                // No sketch-in when swapping looks, and the next line keeps the current
                // visibility.
                BuildBody(false);
                _body.gameObject.SetActive(Visible);
            }
        }

        void BuildBody(bool sketchIn)
        {
            var go = Instantiate(Template(_bodyTeam), transform);
            go.name = "Body";
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.SetActive(true);
            _body = go.GetComponent<Mannequin>();
            _body.CollectParts();
            // The new mesh has the template's default weapon scale, so the cached weapon index is
            // reset to force ShapeWeapon.
            _shownWeapon = -1;
            OnlineCosmetics.Apply(_body, _look);
            if (sketchIn) StartCoroutine(SketchIn());
        }

        System.Collections.IEnumerator SketchIn()
        {
            _sketching = true;
            // Holds its own reference so the fade keeps working on this body even if _body is
            // later swapped; the loop stops if the body is destroyed.
            var body = _body;
            body.SetErase(1f);
            GameAudio.Play3D("spawn", transform.position + Vector3.up, 0.7f, 3f, 40f, 0.05f);
            FX.SketchFX.SketchIn(transform.position, 1.9f);
            float t = 0f;
            while (t < 1f && body != null)
            {
                // A full fade from erased to drawn takes 0.6 s.
                t += Time.deltaTime / 0.6f;
                body.SetErase(1f - Ease.InOut(Mathf.Clamp01(t)));
                yield return null;
            }
            if (body != null) body.SetErase(0f);
            _sketching = false;
        }

        /// <summary>Detaches the body so it can finish its own animation while this avatar follows new state.</summary>
        void DropBody(bool instant)
        {
            if (_body == null) return;
            var b = _body;
            // _body is cleared first so the next alive Tick builds a new body instead of reusing
            // this one.
            _body = null;
            if (instant)
            {
                DetachDecals(b.gameObject);
                Destroy(b.gameObject);
            }
            else StartCoroutine(EraseAway(b));
        }

        System.Collections.IEnumerator EraseAway(Mannequin body)
        {
            // Let the ragdoll settle before erasing it.
            body.transform.SetParent(null, true);
            // The body waits 2.6 s and then erases over 1.1 s, about 3.7 s in total.
            float wait = Time.time + 2.6f;
            while (Time.time < wait && body != null) yield return null;
            if (body == null) yield break;
            GameAudio.Play3D("erase", body.CenterOfMass, 0.6f, 3f, 35f, 0.05f);
            float t = 0f;
            while (t < 1f && body != null)
            {
                t += Time.deltaTime / 1.1f;
                body.SetErase(Ease.InOut(Mathf.Clamp01(t)));
                // Crumbs spawn on about half of the frames during the erase.
                if (UnityEngine.Random.value < 0.5f) FX.SketchFX.EraseCrumbs(body.CenterOfMass, 0.6f, 3);
                yield return null;
            }
            if (body != null)
            {
                DetachDecals(body.gameObject);
                Destroy(body.gameObject);
            }
        }

        // ---- decals are unparented and hidden before the body they sit on is destroyed ----
        static void DetachDecals(GameObject root)
        {
            // Passing true includes inactive children, so decals on a hidden body are found too.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t != null && t.name == "Decal" && t.parent != null)
                {
                    t.SetParent(null, true);
                    t.gameObject.SetActive(false);
                }
            }
        }

        void OnDestroy()
        {
            // Keeps decals on the current body from being destroyed along with this avatar.
            if (_body != null) DetachDecals(_body.gameObject);
        }

        /// <summary>Derives a 0..1 crouch value from the replicated eye height.</summary>
        public static float CrouchFromEye(float eye) => Mathf.Clamp01(Mathf.InverseLerp(1.62f, 1.0f, eye));

        public void Tick(float renderTime, float dt)
        {
            // Hidden when the buffer has no sample for this render time; the body is kept for when
            // samples return.
            if (Buffer == null || !Buffer.Sample(renderTime, out var s))
            {
                SetVisible(false);
                return;
            }
            // Shown updates even while dead, so Velocity and the death ragdoll use current data.
            Shown = s;

            if (_dead) return;   // death is owned by Die/Respawn, not by a stale-but-flickering snapshot
            if (!s.Alive)
            {
                SetVisible(false);
                return;
            }
            // First alive sample, or the first one after a drop: the body is built lazily and
            // sketches in.
            if (_body == null) BuildBody(true);
            SetVisible(true);

            // Eye 1.62 gives 0, eye 1.0 gives 1, and eye 1.31 gives 0.5, which lowers the body by
            // 0.06.
            float crouch = CrouchFromEye(s.eye);
            // Crouching lowers the body slightly.
            transform.SetPositionAndRotation(s.pos + Vector3.down * 0.12f * crouch,
                                             Quaternion.Euler(0f, s.yaw, 0f));

            bool reloading = s.Has(StateFlags.Reloading);
            if (reloading)
                _reload = _reload < 0f ? 0f : Mathf.Min(0.97f, _reload + dt / 2.2f);
            else
                _reload = -1f;

            // Velocity is turned into the avatar's local frame for the leg animation, the gun is
            // raised unless sprinting, and pitch is negated for the rig.
            var pose = new Mannequin.Pose
            {
                localVelocity = Quaternion.Inverse(transform.rotation) * new Vector3(s.vel.x, 0f, s.vel.z),
                aiming = !s.Has(StateFlags.Sprinting),
                aimPitch = -s.pitch,
                headPitch = -s.pitch,
                headYaw = 0f,
                crouch = crouch,
                reloading = reloading,
                reload = Mathf.Max(0f, _reload)
            };
            _body.Animate(pose, dt);
            if (s.weapon != _shownWeapon) ShapeWeapon(s.weapon);

            // Footsteps play only while grounded and within 26 m of the camera; the distance check
            // is done on squared values.
            if (_body.ConsumeFootfall() && s.Has(StateFlags.Grounded))
            {
                var cam = Cam();
                if (cam != null && (transform.position - cam.transform.position).sqrMagnitude < 26f * 26f)
                {
                    float spd = new Vector2(s.vel.x, s.vel.z).magnitude;
                    // At 4 m/s InverseLerp gives 0.5 and the volume is 0.41; it is halved to 0.205
                    // when crouch is above 0.5.
                    float vol = Mathf.Lerp(0.22f, 0.6f, Mathf.InverseLerp(1f, 7f, spd)) * (crouch > 0.5f ? 0.5f : 1f);
                    GameAudio.Play3D("step", transform.position + Vector3.up * 0.05f, vol, 1.5f, 24f, 0.12f);
                }
            }
        }

        /// <summary>
        /// Camera.main is looked up only until a camera is found, then cached.
        /// </summary>
        Camera Cam() => _cam != null ? _cam : (_cam = Camera.main);

        void SetVisible(bool v)
        {
            if (Visible == v) return;
            Visible = v;
            if (_body != null) _body.gameObject.SetActive(v);
        }

        void ShapeWeapon(int weapon)
        {
            // The mannequin holds one pencil mesh; scale it a little by class so a sniper/DMR reads
            // as a bigger tool and an SMG or sidearm as a smaller one (a glance at who has what).
            _shownWeapon = weapon;
            // _shownWeapon is set before this return, so a body without a socket is not retried
            // every tick.
            if (_body == null || _body.weaponSocket == null) return;
            var mesh = _body.weaponSocket.Find("RifleMesh");
            if (mesh == null) return;
            var catalog = WeaponCatalog.Weapons;
            // An index outside the catalog keeps the default length of 1.
            var def = weapon >= 0 && weapon < catalog.Count ? catalog[weapon] : null;
            float long_ = 1f;
            if (def != null)
            {
                if (def.sidearm) long_ = 0.5f;
                else if (def.kind == WeaponKind.Sniper || def.kind == WeaponKind.DMR) long_ = 1.3f;
                else if (def.kind == WeaponKind.SMG) long_ = 0.8f;
            }
            mesh.localScale = new Vector3(1f, 1f, long_);
            // The muzzle moves with the mesh length: a sniper at 1.3 puts it at z 0.661, a sidearm
            // at 0.5 puts it at z 0.285.
            if (_body.muzzle != null) _body.muzzle.localPosition = new Vector3(0f, 0.015f, 0.05f + 0.47f * long_);
        }

        /// <summary>
        /// Replays a shot event: a tracer from the muzzle to each landing, a muzzle flash,
        /// a bullet whiz past the camera when one passes close, and the weapon's own report.
        /// </summary>
        public void FireFx(Vector3[] ends, int count, int weapon)
        {
            // Shots from hidden or bodiless avatars are dropped entirely, including their sound.
            if (_body == null || !Visible) return;
            Vector3 muzzle = _body.muzzle != null ? _body.muzzle.position : HeadPosition;
            var cam = Cam();
            Vector3 toCam = cam != null ? (cam.transform.position - muzzle).normalized : -transform.forward;
            var catalog = WeaponCatalog.Weapons;
            var def = weapon >= 0 && weapon < catalog.Count ? catalog[weapon] : null;
            // Bursts use a lighter tracer value and a stronger recoil flinch than single shots.
            bool burst = count > 1;
            for (int i = 0; i < count; i++)
            {
                FX.SketchFX.Tracer(muzzle, ends[i], burst ? 0.6f : 1.2f);
                if (cam != null)
                {
                    Vector3 cp = cam.transform.position;
                    Vector3 d = ends[i] - muzzle;
                    // The camera is projected onto the shot line. The whiz plays only when that
                    // point lies between 3 m from the muzzle and the landing point, and within 2 m
                    // of the camera.
                    float along = Vector3.Dot(cp - muzzle, d.normalized);
                    if (along > 3f && along < d.magnitude)
                    {
                        Vector3 closest = muzzle + d.normalized * along;
                        if (Vector3.Distance(closest, cp) < 2f)
                            GameAudio.Play3D("whizz", closest, 0.7f, 1f, 10f, 0.05f);
                    }
                }
            }
            FX.SketchFX.WorldFlash(muzzle, toCam, def != null && def.sidearm ? 0.8f : 1.1f);
            GameAudio.Play3D(def != null && !string.IsNullOrEmpty(def.fireSound) ? def.fireSound
                : "enemyShot", muzzle, 0.9f, 5f, 110f, 0.05f);
            _body.Flinch(-transform.forward, burst ? 0.3f : 0.12f, false);
        }

        /// <summary>Hit reaction: flinches the body, scaled by the damage.</summary>
        public void Flinch(Vector3 dir, float amount)
        {
            // Damage is divided by 30 and clamped: 15 damage gives 0.5, and 90 damage gives 3,
            // which is clamped to 1.6.
            if (_body != null && Visible) _body.Flinch(dir, Mathf.Clamp(amount / 30f, 0.4f, 1.6f), true);
        }

        /// <summary>Death: ragdolls the body with a kick, then erases it.</summary>
        public void Die(Vector3 dir, bool head)
        {
            // A repeated death event is ignored until Respawn clears the flag.
            if (_dead) return;
            _dead = true;
            // With no visible body there is nothing to ragdoll, so any body is destroyed
            // immediately.
            if (_body == null || !Visible)
            {
                DropBody(true);
                return;
            }
            // Stops a running sketch-in so it cannot keep changing the erase value, then shows the
            // body fully drawn.
            StopAllCoroutines();
            _body.SetErase(0f);
            var rb = head && _body.head != null ? _body.head.GetComponent<Rigidbody>()
                   : _body.chest != null ? _body.chest.GetComponent<Rigidbody>() : null;
            float kick = 120f;
            Vector3 at = head ? HeadPosition : AimPoint;
            // A head shot pushes with dir × 192, a body shot with dir × 144, plus an upward 30 in
            // both cases.
            _body.Ragdoll(Shown.vel, rb,
                          dir * kick * (head ? 1.6f : 1.2f) + Vector3.up * kick * 0.25f, at);
            FX.SketchFX.InkBurst(at, head ? 1.3f : 1f);
            GameAudio.Play3D("crumple", at, 0.8f, 3f, 40f, 0.05f);
            DropBody(false);
            // Set directly rather than through SetVisible, because the body is already detached
            // and must stay active for its ragdoll.
            Visible = false;
        }

        public void Respawn(Vector3 pos, float yaw)
        {
            // _dead is cleared first, so the next alive sample is shown instead of being ignored.
            _dead = false;
            _reload = -1f;
            // Always build a fresh body; a body still shown is dropped first.
            if (_body != null) DropBody(true);
            transform.SetPositionAndRotation(pos, Quaternion.Euler(0f, yaw, 0f));
            Visible = false;
            BuildBody(true);
            // Built hidden; Tick shows it once the buffer yields an alive sample.
            _body.gameObject.SetActive(false);
        }

        /// <summary>Erases the body and destroys this avatar shortly after.</summary>
        public void Remove()
        {
            // A dead avatar's body is already erasing on its own, so only a live body is erased
            // here.
            if (_body != null && !_dead)
            {
                var b = _body;
                _body = null;
                StartCoroutine(EraseAway(b));
            }
            // 4.5 s outlasts EraseAway's 3.7 s, so the erase finishes before the coroutine dies
            // with the object.
            Destroy(gameObject, 4.5f);
            // Disabling a MonoBehaviour does not stop its coroutines, so the erase keeps running.
            enabled = false;
        }
    }
}
